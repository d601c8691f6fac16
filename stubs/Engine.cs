// Stand-in for the host side of the Unity engine and the game: the scene's objects, the frame loop
// (Update, LateUpdate, coroutines, one OnGUI pass), object copies and destruction, and the game's
// scene loads that create the [KSPAddon] components. The start (example/) and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Type> addonTypes = new List<Type>();
        static readonly HashSet<Type> createdOnce = new HashSet<Type>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static GameScenes? pendingScene;
        static bool inFrame;
        static int frameCount;

        /// <summary>The length of one frame, in seconds.</summary>
        public static float FrameSeconds = 0.02f;

        /// <summary>Destroys every object and puts the engine and the game back to their first state.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in objects.ToList()) if (gameObject.transform.parent == null) Destroy(gameObject);
            objects.Clear();
            createdOnce.Clear();
            pressed.Clear();
            pendingScene = null;
            FrameSeconds = 0.02f;
            Time.time = Time.realtimeSinceStartup = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
            TimeWarp.CurrentRateIndex = 0;
            Game.Reset();
            Gui.Reset();
            Application.OpenedUrls.Clear();
            Application.QuitRequested = false;
            RenderSettings.fog = true;
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>Adds the [KSPAddon] components of an assembly to those the scene loads create.</summary>
        public static void RegisterAddons(Assembly assembly)
        {
            addonTypes.AddRange(assembly.GetTypes().Where(t => t.GetCustomAttribute<KSPAddon>() != null).Except(addonTypes).ToList());
        }

        public static void PressKey(KeyCode key) { pressed.Add(key); }

        public static IEnumerable<GameObject> Roots => SceneObjects().Where(o => o.transform.parent == null);

        internal static void Register(GameObject gameObject) { objects.Add(gameObject); }
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(o => !o.destroyed);
        internal static IEnumerable<GameObject> SceneObjects() => AllObjects().Where(o => !o.asset);

        /// <summary>Marks an object and its children as a loaded asset: kept out of the scene.</summary>
        internal static void MakeAsset(GameObject gameObject)
        {
            foreach (Transform t in gameObject.GetComponentsInChildren<Transform>(true)) t.gameObject.asset = true;
        }

        /// <summary>Runs frames for the given time.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>One frame: Start, Update, LateUpdate, coroutines, audio, one OnGUI pass.</summary>
        public static void Frame()
        {
            inFrame = true;
            frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup += FrameSeconds;
            Input.down.Clear();
            Input.down.UnionWith(pressed);
            pressed.Clear();

            foreach (MonoBehaviour behaviour in Behaviours().Where(b => !b.started).ToList())
            {
                if (!Live(behaviour)) continue;
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Behaviours().ToList()) if (Live(behaviour)) Send(behaviour, "Update");
            foreach (MonoBehaviour behaviour in Behaviours().ToList()) if (Live(behaviour)) Send(behaviour, "LateUpdate");
            // Coroutines resume here, after LateUpdate; Unity resumes those waiting on null or
            // WaitForSeconds after Update and before LateUpdate.
            foreach (MonoBehaviour behaviour in Behaviours().ToList())
            {
                foreach (Routine routine in behaviour.routines.ToList())
                {
                    if (!Live(behaviour)) break;
                    if (routine.Ready() && !routine.Step()) behaviour.routines.Remove(routine);
                }
            }
            foreach (AudioSource source in SceneObjects().SelectMany(o => o.components).OfType<AudioSource>().ToList())
                source.Advance(Time.unscaledDeltaTime);
            // OnGUI runs once a frame here; Unity calls it at least twice a frame, for layout and
            // for repaint, and again for each input event.
            Gui.BeginPass();
            foreach (MonoBehaviour behaviour in Behaviours().ToList()) if (Live(behaviour)) Send(behaviour, "OnGUI");
            Gui.EndPass();
            Input.down.Clear();
            inFrame = false;
            if (pendingScene.HasValue) LoadScene(pendingScene.Value);
        }

        static IEnumerable<MonoBehaviour> Behaviours() =>
            SceneObjects().Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<MonoBehaviour>().Where(b => b.awoken);

        static bool Live(MonoBehaviour behaviour) =>
            !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        /// <summary>
        /// A Start or other message written to return IEnumerator is invoked here but its
        /// enumerator is dropped, so its body never runs; Unity runs such a Start as a coroutine.
        /// </summary>
        static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            // As in the engine, an exception in one component is logged and the frame goes on.
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            behaviour.awoken = true;
            Send(behaviour, "Awake");
        }

        /// <summary>
        /// Destruction happens at once here, OnDestroy included, during the call; Unity's
        /// Object.Destroy waits until after the current frame's update loop.
        /// </summary>
        internal static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is Component component && !(target is Transform))
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour && behaviour.awoken) Send(behaviour, "OnDestroy");
                return;
            }
            GameObject gameObject = target as GameObject ?? (target as Transform)?.gameObject;
            if (gameObject == null) { target.destroyed = true; return; }
            foreach (Transform child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
            gameObject.destroyed = true;
            foreach (Component part in gameObject.components)
            {
                part.destroyed = true;
                if (part is MonoBehaviour behaviour && behaviour.awoken) Send(behaviour, "OnDestroy");
            }
            gameObject.transform.SetParent(null);
            objects.Remove(gameObject);
        }

        /// <summary>A deep copy of the hierarchy; references inside it point into the copy.</summary>
        internal static GameObject Clone(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (Component component in copy.GetComponentsInChildren<Component>(true))
                component.Remap(o => o != null && map.TryGetValue(o, out Object mapped) ? mapped : o);
            return copy;
        }

        static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { active = source.active, layer = source.layer };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                Component clone = (Component)component.ShallowCopy();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children) Copy(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>The game's scene load: inside a frame it waits for the frame's end.</summary>
        internal static void RequestScene(GameScenes scene)
        {
            if (inFrame) pendingScene = scene;
            else LoadScene(scene);
        }

        /// <summary>Leaves the scene (objects not kept are destroyed) and creates the scene's add-ons.</summary>
        public static void LoadScene(GameScenes scene)
        {
            pendingScene = null;
            if (ApplicationLauncher.Ready)
            {
                ApplicationLauncher.Ready = false;
                GameEvents.onGUIApplicationLauncherDestroyed.Fire();
                ApplicationLauncher.Instance = null;
            }
            foreach (GameObject root in Roots.ToList()) if (!root.kept) Destroy(root);
            MapView.MapIsEnabled = false;
            HighLogic.LoadedScene = scene;
            foreach (Type type in addonTypes)
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                if (!addon.Matches(scene) || (addon.once && createdOnce.Contains(type))) continue;
                GameObject holder = new GameObject(type.Name);
                if (addon.once)
                {
                    createdOnce.Add(type);
                    holder.kept = true;
                }
                holder.AddComponent(type);
            }
            if (scene != GameScenes.MAINMENU)
            {
                ApplicationLauncher.Instance = new ApplicationLauncher();
                ApplicationLauncher.Ready = true;
                GameEvents.onGUIApplicationLauncherReady.Fire();
            }
        }

        /// <summary>A running coroutine: a stack of enumerators and what the top one waits for.</summary>
        public sealed class Routine
        {
            readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            object waitingFor;
            float resumeAt;
            int yieldFrame;

            internal Routine(IEnumerator routine) { stack.Push(routine); }

            internal bool Ready()
            {
                if (yieldFrame == frameCount) return false;
                switch (waitingFor)
                {
                    case WWW request: return request.isDone;
                    case WaitForSeconds _: return Time.time >= resumeAt;
                    case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= resumeAt;
                    default: return true;
                }
            }

            /// <summary>Runs to the next yield; false once the coroutine has ended.</summary>
            internal bool Step()
            {
                while (stack.Count > 0)
                {
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    waitingFor = stack.Peek().Current;
                    yieldFrame = frameCount;
                    if (waitingFor is IEnumerator nested) { stack.Push(nested); continue; }
                    if (waitingFor is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                    if (waitingFor is WaitForSecondsRealtime realtime) resumeAt = Time.realtimeSinceStartup + realtime.seconds;
                    return true;
                }
                return false;
            }
        }
    }
}
