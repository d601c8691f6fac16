// Test helper: a game session through the start's host, in a copy of the mod's data folder.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Session : IDisposable
{
    public const string ModFolder = "GameData/Kraken's Quavitro/";
    public readonly string Root;
    public Host Host { get; private set; }

    /// <summary>A session whose settings.cfg has the given "key = value" lines in place of the defaults.</summary>
    public Session(params string[] settings)
    {
        Root = Path.Combine(Path.GetTempPath(), "entity-tracker-" + Guid.NewGuid().ToString("N")) + "/";
        string source = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "GameData"))) source = Path.GetDirectoryName(source.TrimEnd('/'));
        foreach (string file in Directory.GetFiles(Path.Combine(source, "GameData"), "*", SearchOption.AllDirectories))
        {
            string target = Root + Path.GetRelativePath(source, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        string path = Root + ModFolder + "settings.cfg";
        File.WriteAllLines(path, File.ReadAllLines(path)
            .Where(line => !settings.Any(s => s.Split('=')[0].Trim() == line.Split('=')[0].Trim())).Concat(settings));
        Restart();
    }

    /// <summary>Starts the game again on the same folder.</summary>
    public void Restart()
    {
        Host = new Host(Root);
        UnityEngine.Random.InitState(7);
    }

    /// <summary>Runs the commands and returns what they print.</summary>
    public string Do(params string[] commands) => string.Join("\n", commands.Select(Host.Execute).Where(o => o.Length > 0));

    /// <summary>Starts flight with the vessel placed and the toolbar panel open.</summary>
    public Session Fly(string vessel)
    {
        Do("scene FLIGHT", "vessel " + vessel, "run 0.1", "toolbar", "run 0.1");
        return this;
    }

    public string Gui => string.Join("\n", StandIn.Gui.LastPass);

    public GameObject Find(string name) => Host.SceneRoots.FirstOrDefault(o => o.name == name);

    public double DistanceTo(string name) => (Find(name).transform.position - Host.Vessel.GetWorldPos3D()).magnitude;

    /// <summary>Runs a frame at a time until the condition holds, for at most the given seconds.</summary>
    public bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float t = 0; t < seconds; t += StandIn.Engine.FrameSeconds)
        {
            StandIn.Engine.Frame();
            if (condition()) return true;
        }
        return false;
    }

    /// <summary>Runs until the vessel has lost its parts; returns the radar's last range before that, in metres.</summary>
    public double RangeWhenCaught(float seconds)
    {
        double range = double.NaN;
        RunUntil(() =>
        {
            if (Host.Vessel.parts.Count == 0) return true;
            string line = StandIn.Gui.LastPass.LastOrDefault(l => l.StartsWith("RANGE "));
            if (line != null) range = double.Parse(line.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture) * (line.EndsWith("km") ? 1000 : 1);
            return false;
        }, seconds);
        Assert.Empty(Host.Vessel.parts);
        return range;
    }

    /// <summary>Places the vessel on the body a little east of an entity, the camera turned toward it or away.</summary>
    public void PlaceNear(string entity, double degreesEast, bool facing)
    {
        CelestialBody body = Host.Vessel.mainBody;
        Vector3 position = Find(entity).transform.position;
        Do(string.Format(System.Globalization.CultureInfo.InvariantCulture, "vessel {0} LANDED 1 {1} {2}",
            body.bodyName, body.GetLatitude(position), body.GetLongitude(position) + degreesEast), "run 0.02");
        Host.TurnCamera(Host.HeadingTo(Find(entity).transform.position) + (facing ? 0 : 180));
    }

    /// <summary>Clicks a spawn button, a frame apart, until the toolbar panel shows the status.</summary>
    public bool SpawnUntil(string button, string status, int tries = 300)
    {
        for (int i = 0; i < tries; i++)
        {
            Do("click " + button, "run 0.04");
            if (Gui.Contains(status)) return true;
        }
        return false;
    }

    public void Dispose() { Directory.Delete(Root, true); }
}
