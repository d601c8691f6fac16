// Stand-in for the game's toolbar (the app launcher) and for the TUFX loader that the add-on finds
// by reflection. The host clicks a launcher button through Click; the loader records the profile set.
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        public ApplicationLauncher.AppScenes scenes;
        public Texture texture;
        public bool isOn;

        /// <summary>Host side: a click turns the button on or off and calls the matching callback.</summary>
        public void Click()
        {
            isOn = !isOn;
            (isOn ? onTrue : onFalse)?.Invoke();
        }
    }

    public class ApplicationLauncher
    {
        [System.Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, TRACKSTATION = 4 }

        public static bool Ready;
        public static ApplicationLauncher Instance;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton
            {
                onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture
            };
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }
}

namespace TUFX
{
    public class TexturesUnlimitedFXLoader
    {
        public static TexturesUnlimitedFXLoader INSTANCE = new TexturesUnlimitedFXLoader();
        /// <summary>Host side: the profile last set.</summary>
        public string Profile;
        public void SetCurrentProfile(string profile) { Profile = profile; }
    }
}
