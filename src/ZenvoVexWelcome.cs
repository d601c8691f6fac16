/*
 * Shows a welcome window on the main menu until the player dismisses it for the current release.
 * Awake reads a config file to decide whether to show it. OnGUI centres the window once and
 * redraws it on every GUI pass. The dismiss button writes the file, so later launches of the same
 * release stay hidden. A saved dismissal for a different release value no longer matches, so the
 * window appears again.
 */
using UnityEngine;

/// <summary>
/// The true argument asks for the object to be created once rather than on every visit to the main
/// menu, and the scene check in OnGUI keeps the window hidden elsewhere.
/// </summary>
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public class ZenvoVexWelcome : MonoBehaviour
{
	private const string ConfigFileName = "zenvovex-welcome.cfg";
	private const string ReleaseVersion = "1.1";
	private Rect window = new Rect(0f, 0f, 530f, 290f);
	private bool positioned;
	private bool showWelcome;

	public void Awake()
	{
		showWelcome = !WasDismissed();
	}

	public void OnGUI()
	{
		if (!showWelcome || HighLogic.LoadedScene != GameScenes.MAINMENU) return;
		// Centring waits for the first GUI pass, where the screen size is read. After that, the
		// position the player dragged to is kept.
		if (!positioned)
		{
			window.x = (Screen.width - window.width) * 0.5f;
			window.y = (Screen.height - window.height) * 0.5f;
			positioned = true;
		}
		// The fixed id keeps the window's identity stable across frames, and assigning the
		// returned rect keeps drag moves.
		window = GUI.Window(871442, window, DrawWindow, "Kraken's Quavitro — Update 1.1");
	}

	private void DrawWindow(int id)
	{
		GUILayout.Space(8f);
		GUIStyle textStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
		GUILayout.Label("Welcome to Kraken's Quavitro Update 1.1.\n\nThis release expands the horror across the Kerbol system with the Jool Eye, Laythe Bloop, improved sounds and ambience, encounter fixes, and improved debug tools.\n\nThe unfinished Laythe land creature is deliberately not included in this release. Please report bugs on the Discord.", textStyle, GUILayout.Width(495f));
		GUILayout.FlexibleSpace();
		if (GUILayout.Button("Open Kraken's Quavitro Discord")) Application.OpenURL("https://discord.example/invite");
		if (GUILayout.Button("Do not show again"))
		{
			SaveDismissal();
			showWelcome = false;
		}
		// Only the top 25 pixels act as a drag handle; the very wide rectangle covers any window
		// width.
		GUI.DragWindow(new Rect(0f, 0f, 10000f, 25f));
	}

	private static string ConfigPath
	{
		get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "Kraken's Quavitro", ConfigFileName); }
	}

	private static bool WasDismissed()
	{
		// A missing file, a node that fails to load or a flag that is not true all count as not
		// dismissed. The saved version must also match exactly.
		if (!System.IO.File.Exists(ConfigPath)) return false;
		ConfigNode node = ConfigNode.Load(ConfigPath);
		bool dismissed;
		string version = node != null ? node.GetValue("dismissedVersion") : null;
		return node != null && bool.TryParse(node.GetValue("dismissed"), out dismissed) && dismissed && string.Equals(version, ReleaseVersion, System.StringComparison.Ordinal);
	}

	private static void SaveDismissal()
	{
		ConfigNode node = new ConfigNode("ZENVOVEX_WELCOME");
		node.AddValue("dismissed", true);
		node.AddValue("dismissedVersion", ReleaseVersion);
		// Saving writes a node holding only these two values.
		node.Save(ConfigPath);
	}
}
