// Stand-in for the game's API that the add-on calls: add-on loading, events, scenes, the solar
// system and the vessel, cameras, time warp, settings files, messages, science, parts and crew,
// and the game's loaded models. Written from the add-on's calls; the world is computed for real
// from what the host (example/) sets up, with public host-side hooks where it needs them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only two startup values exist here; the game's KSPAddon.Startup has more, among them
    /// SpaceCentre, TrackingStation and EveryScene.
    /// </summary>
    public enum Startup { MainMenu, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }

    internal bool Matches(GameScenes scene) =>
        startup == Startup.MainMenu ? scene == GameScenes.MAINMENU : scene == GameScenes.FLIGHT;
}

public delegate void Callback();

public class EventVoid
{
    readonly List<Callback> handlers = new List<Callback>();
    public void Add(Callback handler) { handlers.Add(handler); }
    public void Remove(Callback handler) { handlers.Remove(handler); }
    public void Fire() { foreach (Callback handler in handlers.ToList()) handler(); }
}

public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> handler) { handlers.Add(handler); }
    public void Remove(Action<T> handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (Action<T> handler in handlers.ToList()) handler(data); }
}

public class EventData<T1, T2, T3, T4>
{
    readonly List<Action<T1, T2, T3, T4>> handlers = new List<Action<T1, T2, T3, T4>>();
    public void Add(Action<T1, T2, T3, T4> handler) { handlers.Add(handler); }
    public void Remove(Action<T1, T2, T3, T4> handler) { handlers.Remove(handler); }
    public void Fire(T1 a, T2 b, T3 c, T4 d) { foreach (Action<T1, T2, T3, T4> handler in handlers.ToList()) handler(a, b, c, d); }
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady;
    public static EventVoid onGUIApplicationLauncherDestroyed;
    public static EventData<ConfigNode> onGameStateLoad;
    public static EventData<float, ScienceSubject, ProtoVessel, bool> OnScienceRecieved;
    public static EventData<ScienceData> OnExperimentDeployed;

    internal static void Reset()
    {
        onGUIApplicationLauncherReady = new EventVoid();
        onGUIApplicationLauncherDestroyed = new EventVoid();
        onGameStateLoad = new EventData<ConfigNode>();
        OnScienceRecieved = new EventData<float, ScienceSubject, ProtoVessel, bool>();
        OnExperimentDeployed = new EventData<ScienceData>();
    }
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, FLIGHT, TRACKSTATION }

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; }
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static void LoadScene(GameScenes scene) { Engine.RequestScene(scene); }
}

public static class FlightGlobals
{
    static Vessel active;
    public static Vessel ActiveVessel => active == null ? null : active;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static void SetActiveVessel(Vessel vessel) { active = vessel; }
}

public class Orbit
{
    public CelestialBody referenceBody;
    public double semiMajorAxis;
    /// <summary>The velocity along the orbit; the host holds its vessels still, so it is zero unless set.</summary>
    public Vector3d velocity;
    public Vector3d GetVel() => velocity;
}

public class PQS { }

public class BiomeAttribute
{
    public string name;
}

public class BiomeMap
{
    readonly Func<double, double, string> biomeAt;
    public BiomeMap(Func<double, double, string> biomeAt) { this.biomeAt = biomeAt; }
    public BiomeAttribute GetAtt(double latitude, double longitude) => new BiomeAttribute { name = biomeAt(latitude, longitude) };
}

/// <summary>A sphere with a radius, a terrain height (metres above sea level by latitude and
/// longitude in degrees) and, where it has one, an ocean at height zero.</summary>
public class CelestialBody
{
    public string bodyName;
    public double Radius;
    public Vector3d position;
    public bool ocean;
    public double gravParameter;
    public Orbit orbit;
    public PQS pqsController;
    public BiomeMap BiomeMap;
    public Func<double, double, double> terrainHeight = (latitude, longitude) => 0;

    /// <summary>
    /// worldToLocal is ignored and bodies never rotate here, so latitude and longitude stay fixed
    /// to the world axes; in the game bodies rotate and a fixed world point's longitude changes
    /// with time.
    /// </summary>
    public double GetLatitude(Vector3d worldPosition, bool worldToLocal = false)
    {
        Vector3d r = (worldPosition - position).normalized;
        return Math.Asin(Math.Max(-1, Math.Min(1, r.y))) * 180 / Math.PI;
    }

    public double GetLongitude(Vector3d worldPosition, bool worldToLocal = false)
    {
        Vector3d r = worldPosition - position;
        return Math.Atan2(r.z, r.x) * 180 / Math.PI;
    }

    /// <summary>The outward direction at a latitude and longitude.</summary>
    public static Vector3d Direction(double latitude, double longitude)
    {
        double lat = latitude * Math.PI / 180, lon = longitude * Math.PI / 180;
        return new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
    }

    public Vector3d GetWorldSurfacePosition(double latitude, double longitude, double altitude) =>
        position + Direction(latitude, longitude) * (Radius + altitude);

    /// <summary>The terrain's height; on an ocean body the sea floor counts as zero unless asked for.</summary>
    public double TerrainAltitude(double latitude, double longitude, bool allowNegative = false)
    {
        double height = terrainHeight(latitude, longitude);
        return ocean && !allowNegative ? Math.Max(0, height) : height;
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
}

public class FlightCamera
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public static class PlanetariumCamera
{
    public static Camera Camera;
}

public static class ScaledSpace
{
    public const double ScaleFactor = 6000;
    public static Vector3d LocalToScaledSpace(Vector3d localSpacePosition) => localSpacePosition / ScaleFactor;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public static class TimeWarp
{
    static readonly float[] rates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };
    public static int CurrentRateIndex { get; internal set; }
    public static float deltaTime => Time.deltaTime * rates[CurrentRateIndex];
    /// <summary>
    /// Both flags are ignored and the index is set at once without a range check; in the game
    /// instant false eases into the new rate and postScreenMessage shows the rate on screen.
    /// </summary>
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage) { CurrentRateIndex = rateIndex; }
}

/// <summary>Settings as "key = value" lines, which Save then Load reads back.</summary>
public class ConfigNode
{
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public string name;

    public ConfigNode(string name = "") { this.name = name; }

    /// <summary>
    /// Only flat "key = value" lines are read: lines with braces but no = are skipped, so values
    /// inside nested nodes, which the game's format supports, land in the top node.
    /// </summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        ConfigNode node = new ConfigNode(Path.GetFileNameWithoutExtension(path));
        foreach (string line in File.ReadAllLines(path))
        {
            string text = line.Split(new[] { "//" }, StringSplitOptions.None)[0];
            int equals = text.IndexOf('=');
            if (equals > 0) node.AddValue(text.Substring(0, equals).Trim(), text.Substring(equals + 1).Trim());
        }
        return node;
    }

    public bool HasValue(string name) => values.Any(v => v.Key == name);
    public string GetValue(string name) => values.Where(v => v.Key == name).Select(v => v.Value).FirstOrDefault();
    public void AddValue(string name, object value) { values.Add(new KeyValuePair<string, string>(name, Convert.ToString(value))); }

    public bool Save(string path)
    {
        File.WriteAllLines(path, values.Select(v => v.Key + " = " + v.Value));
        return true;
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
}

public enum ScreenMessageStyle { UPPER_LEFT }

public static class ScreenMessages
{
    /// <summary>Host side: every message posted, in order.</summary>
    public static readonly List<string> Posted = new List<string>();
    /// <summary>
    /// Duration and style are ignored and the text is only recorded; the game shows it on screen
    /// for the given time.
    /// </summary>
    public static void PostScreenMessage(string message, float durationSeconds, ScreenMessageStyle style) { Posted.Add(message); }
}

public enum TransactionReasons { ScienceTransmission }

public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance;
    public float Science { get; private set; }
    public void AddScience(float value, TransactionReasons reason) { Science += value; }
}

public class ScienceSubject
{
    public string id;
    public ScienceSubject(string id) { this.id = id; }
}

public class ScienceData
{
    public string subjectID;
    public string title;
    public string extraResultString = "";
    public ScienceData(string subjectID, string title) { this.subjectID = subjectID; this.title = title; }
}

public class ProtoVessel { }

public class ProtoCrewMember
{
    public string name;
    public float courage;
}

public class PartModule : MonoBehaviour { }

public class InternalModel : MonoBehaviour { }

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public InternalModel internalModel;

    public T FindModuleImplementing<T>() where T : class => gameObject.components.OfType<PartModule>().OfType<T>().FirstOrDefault();

    /// <summary>The part is destroyed and leaves its vessel.</summary>
    public void explode()
    {
        vessel?.parts.Remove(this);
        Destroy(gameObject);
    }
}

/// <summary>The Kerbal on EVA; the add-on reaches its speeds by reflection.</summary>
public class KerbalEVA : PartModule
{
    private float runSpeed = 2.2f;
    private float boundSpeed = 1.3f;
    public float RunSpeed => runSpeed;
    public float BoundSpeed => boundSpeed;
}

/// <summary>A Kerbal's face; the add-on forces its fields by reflection.</summary>
public class kerbalExpressionSystem : MonoBehaviour
{
#pragma warning disable CS0169, CS0649 // set by the add-on through reflection
    private float panicLevel;
    private float fearFactor;
    private float wheeLevel;
    private float targetExpression;
    private float expression;
#pragma warning restore CS0169, CS0649
    public float PanicLevel => panicLevel;
    public float FearFactor => fearFactor;

    // The game's expression system sets its levels every frame: calm here, unless the add-on forces them after.
    void Update() { panicLevel = fearFactor = 0f; }
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING, ESCAPING }

    Vector3d worldPosition;
    public Situations situation;
    public bool Splashed;
    public bool isEVA;
    public CelestialBody mainBody;
    public Orbit orbit;
    public List<Part> parts = new List<Part>();
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();

    public Vector3d GetWorldPos3D() => worldPosition;
    public void SetPosition(Vector3d position)
    {
        worldPosition = position;
        transform.position = position;
    }

    public double altitude => (worldPosition - mainBody.position).magnitude - mainBody.Radius;
    public double latitude => mainBody.GetLatitude(worldPosition);
    public double longitude => mainBody.GetLongitude(worldPosition);
    /// <summary>Height above the terrain below, the sea floor included.</summary>
    public float heightFromTerrain => (float)(altitude - mainBody.TerrainAltitude(latitude, longitude, true));

    public List<ProtoCrewMember> GetVesselCrew() => crew;
    public void Die() { Destroy(gameObject); }
}

public class GameDatabase
{
    public static GameDatabase Instance;

    /// <summary>A blank placeholder (a root with one rendered, skinned child) when GameData/url.mu exists.</summary>
    public GameObject GetModel(string url)
    {
        if (!File.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url + ".mu"))) return null;
        GameObject root = new GameObject(Path.GetFileName(url));
        GameObject mesh = new GameObject("mesh");
        mesh.transform.SetParent(root.transform);
        mesh.AddComponent<SkinnedMeshRenderer>().bones = new[] { mesh.transform };
        return root;
    }
}

public class AvailablePart
{
    public string name;
    public Part partPrefab;
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
}

namespace StandIn
{
    /// <summary>Host side: puts the game's services back to their first state.</summary>
    public static class Game
    {
        internal static void Reset()
        {
            GameEvents.Reset();
            HighLogic.LoadedScene = GameScenes.LOADING;
            FlightGlobals.SetActiveVessel(null);
            FlightGlobals.Bodies = new List<CelestialBody>();
            Planetarium.fetch = new Planetarium();
            FlightCamera.fetch = null;
            PlanetariumCamera.Camera = null;
            MapView.MapIsEnabled = false;
            ScreenMessages.Posted.Clear();
            ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
            GameDatabase.Instance = new GameDatabase();
            PartLoader.LoadedPartsList = new List<AvailablePart> { new AvailablePart { name = "kerbalEVA", partPrefab = BlankKerbal() } };
            KSP.UI.Screens.ApplicationLauncher.Ready = false;
            KSP.UI.Screens.ApplicationLauncher.Instance = null;
            TUFX.TexturesUnlimitedFXLoader.INSTANCE.Profile = null;
        }

        /// <summary>The EVA part's prefab: a blank Kerbal, one skinned renderer over a few named bones.</summary>
        static Part BlankKerbal()
        {
            GameObject root = new GameObject("kerbalEVA");
            Part part = root.AddComponent<Part>();
            root.AddComponent<KerbalEVA>();
            GameObject body = new GameObject("body");
            body.transform.SetParent(root.transform);
            body.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.bones = new[] { "spine", "head", "upper_arm.l", "upper_arm.r", "upper_leg.l", "upper_leg.r" }.Select(name =>
            {
                GameObject bone = new GameObject(name);
                bone.transform.SetParent(body.transform);
                bone.transform.localPosition = new Vector3(name.EndsWith(".r") ? 0.2f : -0.2f, name.Contains("leg") ? -0.3f : 0.3f, 0f);
                return bone.transform;
            }).ToArray();
            root.SetActive(false);
            Engine.MakeAsset(root);
            return part;
        }
    }
}
