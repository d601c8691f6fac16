// The start: a console host that plays the game for the add-on through the stand-in in stubs/. It
// builds a small solar system, loads scenes (which create the [KSPAddon] components), places the
// vessel, runs frames and prints what a player would see and hear. Commands come one a line on
// standard input; see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Holds the world the add-on runs in: the bodies' fixed system positions, the host's own kept
/// objects, the current vessel and the flight camera's heading, which later calls in this class
/// read and update.
/// </summary>
public class Host
{
    /// <summary>
    /// Each body's position with the Sun at the origin; Body fills it, and CenterOn derives every
    /// body's world position from it by subtracting one point.
    /// </summary>
    readonly Dictionary<CelestialBody, Vector3d> systemPositions = new Dictionary<CelestialBody, Vector3d>();
    /// <summary>
    /// Objects the host made for itself; SceneRoots leaves them out, so status and quit deal only
    /// with what the scene and the add-on created.
    /// </summary>
    readonly List<GameObject> ownObjects = new List<GameObject>();
    readonly Camera mapCamera;
    /// <summary>
    /// How many screen messages and opened URLs Status has already printed, so each status shows
    /// only the new ones.
    /// </summary>
    int messagesShown, urlsShown;
    /// <summary>
    /// Remembered so that a vessel placed later gets the heading last asked for.
    /// </summary>
    float cameraHeading;

    public Vessel Vessel { get; private set; }
    public AudioSource Music { get; }

    /// <summary>
    /// Reset must come first: it clears the body list, makes a new Planetarium.fetch and nulls
    /// FlightCamera.fetch, so the system and the flight camera are built only after it.
    /// </summary>
    public Host(string rootPath)
    {
        Engine.Reset();
        KSPUtil.ApplicationRootPath = rootPath;
        // Calling this again with a second Host adds no duplicates, as RegisterAddons skips types
        // it already holds.
        Engine.RegisterAddons(typeof(EntityTracker).Assembly);
        CelestialBody kerbin = BuildSolarSystem();
        FlightCamera.fetch = new FlightCamera();
        mapCamera = Keep(new GameObject("PlanetariumCamera")).AddComponent<Camera>();
        PlanetariumCamera.Camera = mapCamera;
        Music = Keep(new GameObject("MusicLogic")).AddComponent<AudioSource>();
        Music.volume = 0.6f;
        // Until a vessel is placed, the world is centred on Kerbin's centre.
        CenterOn(systemPositions[kerbin]);
    }

    /// <summary>
    /// Marks the object to survive scene loads and records it in ownObjects so it is left out of
    /// the scene listings.
    /// </summary>
    GameObject Keep(GameObject gameObject)
    {
        Object.DontDestroyOnLoad(gameObject);
        ownObjects.Add(gameObject);
        return gameObject;
    }

    CelestialBody BuildSolarSystem()
    {
        // With no parent and distance 0, the Sun sits at the system origin.
        CelestialBody sun = Body("Sun", 261600000, 1.1723328e18, null, 0, false);
        Planetarium.fetch.Sun = sun;
        Body("Moho", 250000, 1.6860938e11, sun, 5263138304, false);
        Body("Eve", 700000, 8.1717302e12, sun, 9832684544, true);
        // Bodies are built parents first, as Body reads the parent's system position.
        CelestialBody kerbin = Body("Kerbin", 600000, 3.5316e12, sun, 13599840256, true);
        Body("Mun", 200000, 6.5138398e10, kerbin, 12000000, false);
        CelestialBody jool = Body("Jool", 6000000, 2.82528e14, sun, 68773560320, false);
        Body("Laythe", 500000, 1.962e12, jool, 27184000, true);
        Body("Vall", 300000, 2.074815e11, jool, 43152000, false);
        Body("Tylo", 600000, 2.82528e12, jool, 68500000, false);
        Body("Bop", 65000, 2.4868349e9, jool, 128500000, false);
        Body("Pol", 44000, 7.2170208e8, jool, 179890000, false);
        Body("Eeloo", 210000, 7.4410815e10, sun, 90118820000, false);
        sun.pqsController = jool.pqsController = null;
        // Uses the terrain height with the sea floor included: at latitude 0, longitude 0 the
        // height is -1500, so Ocean; at longitude 90 it is 1, so Grasslands; at latitude 70,
        // longitude 180 it is Arctic.
        kerbin.BiomeMap = new BiomeMap((latitude, longitude) =>
            kerbin.TerrainAltitude(latitude, longitude, true) <= 0 ? "Ocean" : Math.Abs(latitude) >= 60 ? "Arctic" : "Grasslands");
        return kerbin;
    }

    /// <summary>Every body lies on the far side of its parent from the Sun, so longitude 0 is noon
    /// and 180 is midnight. Ocean bodies have a sea from longitude -60 to 60, 1500 m deep at 0, and
    /// land 1 m up elsewhere; the others are flat land.</summary>
    CelestialBody Body(string name, double radius, double gravParameter, CelestialBody parent, double distance, bool ocean)
    {
        CelestialBody body = new CelestialBody
        {
            bodyName = name, Radius = radius, gravParameter = gravParameter, ocean = ocean, pqsController = new PQS(),
            orbit = parent == null ? null : new Orbit { referenceBody = parent, semiMajorAxis = distance },
            terrainHeight = (latitude, longitude) =>
            {
                // Depth follows cos(longitude) - 0.5 times 3000: at longitude 30 that is (0.866 -
                // 0.5) × -3000 ≈ -1098 m, while at 90 the value is negative and the land stands at
                // 1 m.
                double sea = Math.Cos(longitude * Math.PI / 180) - 0.5;
                return !ocean || sea < 0 ? 1 : -3000 * sea;
            }
        };
        // Each body sits its orbit distance further along -x than its parent: Kerbin at
        // (-13599840256, 0, 0), the Mun 12000000 m beyond it. Since Direction(0, 0) is +x,
        // longitude 0 faces back toward the Sun.
        systemPositions[body] = (parent == null ? Vector3d.zero : systemPositions[parent]) - new Vector3d(distance, 0, 0);
        // A starting world position only; CenterOn overwrites it whenever the origin moves.
        body.position = systemPositions[body];
        FlightGlobals.Bodies.Add(body);
        return body;
    }

    /// <summary>Moves the world so that the given system position is at the origin, as the game
    /// keeps the origin near the vessel.</summary>
    void CenterOn(Vector3d systemPosition)
    {
        // Every body is moved by the same offset, so their relative positions never change.
        foreach (KeyValuePair<CelestialBody, Vector3d> entry in systemPositions) entry.Key.position = entry.Value - systemPosition;
        // The map camera looks down on the Sun from high enough to frame every orbit.
        mapCamera.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(Planetarium.fetch.Sun.position) + new Vector3(0f, 3e7f, 0f);
        // Looks straight down -y, with +z as the top of the picture.
        mapCamera.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
    }

    /// <summary>
    /// Moves the world so the chosen surface point is the origin, then builds a vessel there. Its
    /// latitude, longitude and altitude are then read back from the body's shifted position, so
    /// they match the arguments.
    /// </summary>
    public void PlaceVessel(CelestialBody body, Vessel.Situations situation, double altitude, double latitude, double longitude, bool eva)
    {
        CenterOn(systemPositions[body] + CelestialBody.Direction(latitude, longitude) * (body.Radius + altitude));
        // Any earlier vessel is destroyed with its parts and camera, and its components get
        // OnDestroy.
        if (Vessel != null) Object.Destroy(Vessel.gameObject);
        GameObject root = new GameObject(eva ? "Kerbal on EVA" : "Vessel");
        Vessel = root.AddComponent<Vessel>();
        Vessel.mainBody = body;
        Vessel.situation = situation;
        Vessel.Splashed = situation == Vessel.Situations.SPLASHED;
        Vessel.isEVA = eva;
        Vessel.orbit = new Orbit { referenceBody = body, semiMajorAxis = body.Radius + altitude };
        // Forward is north and up is outward, so local +z points north and turning about local up
        // gives a compass heading.
        root.transform.rotation = Quaternion.LookRotation(North(), Up());
        Vessel.SetPosition(Vector3d.zero);
        // An EVA vessel is one part with the Kerbal and one face; a ship has three parts, with two
        // faces in the pod, one on a child and one on the cabin's internal model.
        if (eva)
        {
            GameObject kerbal = AddPart("kerbalEVA");
            kerbal.AddComponent<KerbalEVA>();
            kerbal.AddComponent<kerbalExpressionSystem>();
        }
        else
        {
            GameObject pod = AddPart("pod");
            GameObject face = new GameObject("face");
            face.transform.SetParent(pod.transform);
            face.AddComponent<kerbalExpressionSystem>();
            GameObject cabin = new GameObject("cabin");
            cabin.transform.SetParent(pod.transform);
            pod.GetComponent<Part>().internalModel = cabin.AddComponent<InternalModel>();
            cabin.AddComponent<kerbalExpressionSystem>();
            AddPart("tank");
            AddPart("engine");
        }
        // Every vessel gets one crew member with courage 0.5, which Status reports.
        Vessel.crew.Add(new ProtoCrewMember { name = "Pilot", courage = 0.5f });
        FlightGlobals.SetActiveVessel(Vessel);
        // A new camera is made for each vessel as a child of it, so it goes away with that vessel.
        GameObject camera = new GameObject("FlightCamera");
        camera.transform.SetParent(root.transform);
        camera.transform.localPosition = new Vector3(0f, 2f, 0f);
        FlightCamera.fetch.mainCamera = camera.AddComponent<Camera>();
        // Applies the stored heading to the new camera.
        TurnCamera(cameraHeading);
    }

    /// <summary>
    /// The part is parented to the vessel, points back to it and joins its parts list, which Status
    /// counts.
    /// </summary>
    GameObject AddPart(string name)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(Vessel.transform);
        Part component = part.AddComponent<Part>();
        component.vessel = Vessel;
        Vessel.parts.Add(component);
        return part;
    }

    Vector3 Up() => CelestialBody.Direction(Vessel.latitude, Vessel.longitude);

    /// <summary>
    /// The derivative of Direction with respect to latitude: at latitude 0, longitude 0 it is (0,
    /// 1, 0), the body's pole axis.
    /// </summary>
    Vector3 North()
    {
        double lat = Vessel.latitude * Math.PI / 180, lon = Vessel.longitude * Math.PI / 180;
        return new Vector3d(-Math.Sin(lat) * Math.Cos(lon), Math.Cos(lat), -Math.Sin(lat) * Math.Sin(lon));
    }

    /// <summary>Turns the flight camera, which rides 2 m above the vessel, level to a compass heading.</summary>
    public void TurnCamera(float heading)
    {
        cameraHeading = heading;
        // Without a vessel there is no flight camera, so the heading is only stored for the next
        // PlaceVessel. The rotation is local to the vessel, whose forward is north, so 90 faces
        // east.
        if (Vessel != null) FlightCamera.fetch.mainCamera.transform.localRotation = Quaternion.AngleAxis(heading, Vector3.up);
    }

    /// <summary>The compass heading from the vessel to a world position.</summary>
    public float HeadingTo(Vector3 position)
    {
        // Up × north gives east: at latitude 0, longitude 0, (1, 0, 0) × (0, 1, 0) = (0, 0, 1),
        // the direction Direction(0, 90) points.
        Vector3 up = Up(), north = North(), east = Vector3.Cross(up, north);
        Vector3 offset = position - (Vector3)Vessel.GetWorldPos3D();
        // Atan2 of the east and north parts gives 0 for north, 90 for east and -90 for west, in
        // the range -180 to 180.
        return (float)(Math.Atan2(Vector3.Dot(offset, east), Vector3.Dot(offset, north)) * 180 / Math.PI);
    }

    /// <summary>
    /// Leaves out the host's own objects and the current vessel, so only objects that scenes and
    /// the add-on created are listed or destroyed.
    /// </summary>
    public IEnumerable<GameObject> SceneRoots => Engine.Roots.Where(o => !ownObjects.Contains(o) && o != (Vessel == null ? null : Vessel.gameObject));

    /// <summary>Runs one command line and returns what it prints.</summary>
    public string Execute(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        // Everything after the command word, inner spaces kept, so multi-word arguments reach
        // click and the others whole.
        string rest = line.Trim().Substring(words[0].Length).Trim();
        try
        {
            // Command words must match exactly; the enum arguments below are parsed ignoring case.
            switch (words[0])
            {
                case "scene":
                    Engine.LoadScene(Enum.Parse<GameScenes>(rest, true));
                    return "";
                case "vessel":
                    // For example "vessel kerbin landed 0 0 90 eva" puts a Kerbal on EVA on Kerbin
                    // at altitude 0, latitude 0, longitude 90. An unknown body makes First throw
                    // InvalidOperationException, and missing words give IndexOutOfRangeException;
                    // both end in the catch below.
                    CelestialBody body = FlightGlobals.Bodies.First(b => string.Equals(b.bodyName, words[1], StringComparison.OrdinalIgnoreCase));
                    PlaceVessel(body, Enum.Parse<Vessel.Situations>(words[2], true), Number(words[3]), Number(words[4]), Number(words[5]),
                        words.Length > 6 && words[6] == "eva");
                    return "";
                case "key":
                    Engine.PressKey(Enum.Parse<KeyCode>(rest, true));
                    return "";
                case "click":
                    Gui.Click(rest);
                    return "";
                case "toolbar":
                    // Scenes without a toolbar flag give 0, which no button's scenes match.
                    ApplicationLauncher.AppScenes here = HighLogic.LoadedScene == GameScenes.FLIGHT ? ApplicationLauncher.AppScenes.FLIGHT :
                        HighLogic.LoadedScene == GameScenes.SPACECENTER ? ApplicationLauncher.AppScenes.SPACECENTER :
                        HighLogic.LoadedScene == GameScenes.TRACKSTATION ? ApplicationLauncher.AppScenes.TRACKSTATION : 0;
                    // In the main menu no launcher exists, so the null check gives "no toolbar
                    // button"; otherwise the first button shown in this scene is clicked.
                    ApplicationLauncherButton button = ApplicationLauncher.Instance?.Buttons.FirstOrDefault(b => (b.scenes & here) != 0);
                    if (button == null) return "no toolbar button";
                    button.Click();
                    return "";
                case "run":
                    Engine.Run((float)Number(rest));
                    return "";
                case "gui":
                    return string.Join("\n", Gui.LastPass);
                case "science":
                    return Science(rest);
                case "load":
                    // Fires the game-load event with an empty GAME node.
                    GameEvents.onGameStateLoad.Fire(new ConfigNode("GAME"));
                    return "";
                case "map":
                    // Any word but on or off throws, which the catch turns into "bad arguments".
                    MapView.MapIsEnabled = rest == "on" ? true : rest == "off" ? false : throw new FormatException();
                    return "";
                case "camera":
                    TurnCamera((float)Number(rest));
                    return "";
                case "status":
                    return Status();
                case "quit":
                    // As when the game quits: the scene's objects go, kept ones too, and their OnDestroy runs.
                    foreach (GameObject root in SceneRoots.ToList()) Object.Destroy(root);
                    return "";
                default:
                    return "unknown command: " + words[0];
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidOperationException)
        {
            return "bad arguments: " + line.Trim();
        }
    }

    /// <summary>
    /// Invariant culture so that "1.5" parses the same under every locale.
    /// </summary>
    static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// "crewReport@KerbinSrfLanded" gives the title "crewReport from KerbinSrfLanded"; an id
    /// without @ is used whole. Both events get the same ScienceData object, so the printed text is
    /// whatever the handlers left in extraResultString.
    /// </summary>
    string Science(string subjectId)
    {
        if (subjectId.Length == 0) throw new FormatException();
        string[] parts = subjectId.Split('@');
        ScienceData data = new ScienceData(subjectId, parts[0] + (parts.Length > 1 ? " from " + parts[1] : ""));
        GameEvents.OnExperimentDeployed.Fire(data);
        // The science event carries an amount of 0 and no vessel.
        GameEvents.OnScienceRecieved.Fire(0f, new ScienceSubject(subjectId), null, false);
        return "title: " + data.title + "\ntext: " + data.extraResultString;
    }

    string Status()
    {
        List<string> lines = new List<string> { "scene " + HighLogic.LoadedScene };
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) lines.Add("vessel none");
        else
        {
            // Finds the EVA module on whichever part carries one; ships have none, so the run
            // speed is left out.
            KerbalEVA eva = vessel.parts.Select(p => p.FindModuleImplementing<KerbalEVA>()).FirstOrDefault(m => m != null);
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "vessel {0} {1} altitude {2:F0} m, latitude {3:F2}, longitude {4:F2}, parts {5}, crew courage {6}{7}, expressions {8}",
                vessel.mainBody.bodyName, vessel.situation, vessel.altitude, vessel.latitude, vessel.longitude, vessel.parts.Count,
                string.Join(" ", vessel.crew.Select(c => c.courage.ToString("F2", CultureInfo.InvariantCulture))),
                eva == null ? "" : string.Format(CultureInfo.InvariantCulture, ", eva run speed {0:F2}", eva.RunSpeed),
                string.Join(" ", vessel.GetComponentsInChildren<kerbalExpressionSystem>(true).Select(e =>
                    string.Format(CultureInfo.InvariantCulture, "{0:F2}/{1:F2}", e.PanicLevel, e.FearFactor)))));
        }
        lines.Add(string.Format(CultureInfo.InvariantCulture, "science {0:F0}, music volume {1:F2}",
            ResearchAndDevelopment.Instance.Science, Music.volume));
        lines.Add("fog " + (RenderSettings.fog ? "on" : "off"));
        // Prints only messages posted since the last status, then records the new count.
        lines.AddRange(ScreenMessages.Posted.Skip(messagesShown).Select(m => "message: " + m.Replace("\n", " / ")));
        messagesShown = ScreenMessages.Posted.Count;
        lines.AddRange(Application.OpenedUrls.Skip(urlsShown).Select(u => "url: " + u));
        urlsShown = Application.OpenedUrls.Count;
        if (Application.QuitRequested) lines.Add("quit");
        if (TUFX.TexturesUnlimitedFXLoader.INSTANCE.Profile != null) lines.Add("post-processing profile " + TUFX.TexturesUnlimitedFXLoader.INSTANCE.Profile);
        // Lists every playing source, the host's music included.
        lines.AddRange(Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).Select(s => "playing: " + s.clip.name));
        // Each scene root with its distance from the vessel, when there is one.
        foreach (GameObject root in SceneRoots)
            lines.Add("object " + root.name + (vessel == null ? "" :
                string.Format(CultureInfo.InvariantCulture, " {0:F0} m", (root.transform.position - vessel.GetWorldPos3D()).magnitude)));
        return string.Join("\n", lines);
    }
}

public static class Program
{
    public static void Main()
    {
        // The working directory, ending in a separator, becomes the game's root path.
        string root = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
        // Only a warning: the host still starts.
        if (!Directory.Exists(Path.Combine(root, "GameData"))) Console.Error.WriteLine("no GameData folder in " + root);
        Host host = new Host(root);
        string line;
        // Reads commands until the end of input; commands that print nothing add no line.
        while ((line = Console.ReadLine()) != null)
        {
            string output = host.Execute(line);
            if (output.Length > 0) Console.WriteLine(output);
        }
    }
}
