// The rules, branches and error paths that the jobs rest on, through the start's host.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks how bad setting values are read and which panel rows and debug buttons each place shows.
/// </summary>
public class SettingsAndPanelTests
{
    /// <summary>
    /// The debug buttons show by default, as Job02 shows, but maybe fails to parse and turns the
    /// option off like false; soon fails as a float, so the check interval stays at its 45 s
    /// default.
    /// </summary>
    [Fact]
    public void BadBoolTurnsItsOptionOffWhileABadFloatKeepsItsDefault()
    {
        using Session game = new Session("debugTools = maybe", "randomCheckSeconds = soon", "randomEncounters = false")
            .Fly("Kerbin LANDED 1 0 180");
        Assert.DoesNotContain("[Force encounter]", game.Gui);
        Assert.Contains("NEXT SHARED CHECK: 45 s", game.Gui);
    }

    /// <summary>
    /// Each row gives a vessel, a button that must show and one that must not. An empty shown value
    /// always passes Assert.Contains, so the two Kerbin rows only check that the ground spawn
    /// button is gone while splashed or flying.
    /// </summary>
    [Theory]
    [InlineData("Kerbin SPLASHED -1 0 0", "", "[Spawn ground entity]")]
    [InlineData("Kerbin FLYING 500 0 180", "", "[Spawn ground entity]")]
    [InlineData("Eve LANDED 1 0 180", "[Spawn Moho/Eve entity]", "[Spawn Eve sea entity]")]
    [InlineData("Eve SPLASHED -5 0 0", "[Spawn Eve sea entity]", "[Spawn Moho/Eve entity]")]
    [InlineData("Laythe SPLASHED -5 0 0", "[Spawn Laythe Bloop]", "[Spawn ground entity]")]
    [InlineData("Bop ORBITING 10000 0 0", "[Spawn Jool Eye]", "[Spawn Laythe Bloop]")]
    public void DebugSpawnButtonsShowOnlyWhereTheirEntityLives(string vessel, string shown, string hidden)
    {
        using Session game = new Session("randomEncounters = false").Fly(vessel);
        Assert.Contains(shown, game.Gui);
        Assert.DoesNotContain(hidden, game.Gui);
    }

    /// <summary>
    /// The middle field at 70 puts the vessel in the Arctic biome, which blocks ground spawns; the
    /// last field at 80 then blocks them by daylight instead.
    /// </summary>
    [Fact]
    public void SpawnEligibilityPanelBlocksArcticAndDaytime()
    {
        using Session game = new Session("randomEncounters = false").Fly("Kerbin LANDED 1 70 180");
        Assert.Contains("BIOME (Arctic): BLOCKED", game.Gui);
        Assert.Contains("GROUND SPAWN: BLOCKED", game.Gui);
        game.Do("vessel Kerbin LANDED 1 0 80", "run 0.1");
        Assert.Contains("NIGHT: BLOCKED", game.Gui);
        Assert.Contains("GROUND SPAWN: BLOCKED", game.Gui);
    }
}

/// <summary>
/// Tests of the black box encounter, each started by the P key.
/// </summary>
public class BlackBoxTests
{
    /// <summary>
    /// Appends randomEncounters = false after the caller's settings so only P starts the box, then
    /// lands on Kerbin and runs 0.1 s so the approach is showing; the caller owns and disposes the
    /// session.
    /// </summary>
    static Session Encounter(params string[] settings)
    {
        Session game = new Session(settings.Append("randomEncounters = false").ToArray()).Fly("Kerbin LANDED 1 0 180");
        game.Do("key P", "run 0.1");
        return game;
    }

    /// <summary>
    /// P toggles the tracker: a second press hides the status rows and offers Show tracker, whose
    /// click brings them back.
    /// </summary>
    [Fact]
    public void PHidesAndShowsTheTrackerWithoutMovingTheEntity()
    {
        using Session game = Encounter();
        Assert.Contains("STATUS: APPROACHING", game.Gui);
        game.Do("key P", "run 0.1");
        Assert.DoesNotContain("STATUS: APPROACHING", game.Gui);
        Assert.Contains("[Show tracker]", game.Gui);
        game.Do("click Show tracker", "run 0.1");
        Assert.Contains("STATUS: APPROACHING", game.Gui);
    }

    /// <summary>
    /// With a three-second countdown, the test waits up to 120 s for a 3 in the last pass, then up
    /// to 4 s for SAFE; the encounter then ends without leaving flight.
    /// </summary>
    [Fact]
    public void SurvivingTheCountdownShowsSafeAndEndsTheEncounter()
    {
        using Session game = Encounter("survivalEscapeSeconds = 3");
        Assert.True(game.RunUntil(() => StandIn.Gui.LastPass.Contains("3"), 120));
        Assert.True(game.RunUntil(() => StandIn.Gui.LastPass.Contains("SAFE"), 4));
        Assert.Contains("NO ACTIVE SIGNAL", game.Gui);
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
    }

    /// <summary>
    /// Five seconds in, moving the last field from 180 to 170 takes the vessel out of range; the
    /// box ends at once with an 1800 s cooldown and no SAFE, which belongs to surviving the
    /// countdown.
    /// </summary>
    [Fact]
    public void OpeningTheDistanceEscapesAndStartsTheCooldown()
    {
        using Session game = Encounter();
        game.Do("run 5", "vessel Kerbin LANDED 1 0 170", "run 0.1");
        Assert.Contains("NO ACTIVE SIGNAL", game.Gui);
        Assert.Contains("BLACK BOX COOLDOWN: 1800 s", game.Gui);
        Assert.DoesNotContain("SAFE", StandIn.Gui.LastPass);
    }

    /// <summary>
    /// quitOnArrival makes arrival call Application.Quit, which the stub records as QuitRequested;
    /// the scene stays FLIGHT, unlike the main menu load in Job03.
    /// </summary>
    [Fact]
    public void QuitOnArrivalQuitsInsteadOfLoadingTheMenu()
    {
        using Session game = Encounter("quitOnArrival = true");
        Assert.True(game.RunUntil(() => Application.QuitRequested, 300));
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
    }

    /// <summary>
    /// Immortality turns arrival into an end of the encounter: the flight goes on, but the glitch
    /// profile is still applied.
    /// </summary>
    [Fact]
    public void ImmortalityEndsTheEncounterAtArrival()
    {
        using Session game = Encounter();
        game.Do("click Debug: immortality", "run 0.1");
        Assert.True(game.RunUntil(() => game.Gui.Contains("NO ACTIVE SIGNAL"), 300));
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
        Assert.Equal("EntityTracker-Glitch", TUFX.TexturesUnlimitedFXLoader.INSTANCE.Profile);
    }

    /// <summary>
    /// Going to the space centre and back ends the box, and no sound is left playing.
    /// </summary>
    [Fact]
    public void LeavingFlightEvadesTheEncounter()
    {
        using Session game = Encounter();
        game.Do("scene SPACECENTER", "run 0.1", "scene FLIGHT", "vessel Kerbin LANDED 1 0 180", "run 0.1");
        Assert.Contains("NO ACTIVE SIGNAL", game.Gui);
        Assert.DoesNotContain("playing:", game.Do("status"));
    }

    /// <summary>
    /// At the Sun the box starts 990 to 1000 km out, against 49 to 50 km at Kerbin, with its own
    /// sound and a red-box texture once in view.
    /// </summary>
    [Fact]
    public void InSolarOrbitTheRedBoxComesFromAThousandKilometres()
    {
        using Session game = new Session("randomEncounters = false").Fly("Sun ORBITING 10000000000 0 0");
        game.Do("key P", "run 0.1");
        Assert.InRange(game.DistanceTo("EntityTracker_SoundSource"), 990000, 1000000);
        Assert.Contains("playing: orin-ayo-made-with-Voicemod.mp3", game.Do("status"));
        game.Host.TurnCamera(game.Host.HeadingTo(game.Find("EntityTracker_SoundSource").transform.position));
        game.Do("run 0.1");
        Assert.Contains("<texture red-box.png>", game.Gui);
    }
}

/// <summary>
/// Tests of the timed encounter rolls and of where each entity may appear.
/// </summary>
public class RandomEncounterTests
{
    /// <summary>
    /// Adds a one-second check interval after the caller's settings, flies the vessel, runs the
    /// given seconds and reports whether a signal is active; the session is disposed before the
    /// result returns.
    /// </summary>
    static bool SignalAfter(string vessel, float seconds, params string[] settings)
    {
        using Session game = new Session(settings.Concat(new[] { "randomCheckSeconds = 1" }).ToArray()).Fly(vessel);
        game.Do("run " + seconds);
        return game.Gui.Contains("SIGNAL ACTIVE");
    }

    /// <summary>
    /// Vall never gets the box, even at chance 1; on Kerbin a rare multiplier of 0 blocks it; on
    /// Eeloo the high multiplier gives 0.125 × 8 = 1, so the first roll at one second must hit.
    /// </summary>
    [Fact]
    public void BodyListsMakeTheBoxImpossibleRareOrCertain()
    {
        Assert.False(SignalAfter("Vall LANDED 1 0 180", 5, "baseEncounterChance = 1"));
        Assert.False(SignalAfter("Kerbin LANDED 1 0 180", 5, "baseEncounterChance = 1", "rareEncounterMultiplier = 0"));
        Assert.True(SignalAfter("Eeloo LANDED 1 0 180", 1.1f, "baseEncounterChance = 0.125", "highEncounterMultiplier = 8"));
    }

    /// <summary>
    /// The first roll at one second starts the box, and load ends it. At 26.1 s the 30 s cooldown
    /// still holds; by 36.1 s it has run out, and the next roll, at chance 1, succeeds.
    /// </summary>
    [Fact]
    public void CooldownHoldsTheNextRollUntilItRunsOut()
    {
        using Session game = new Session("randomCheckSeconds = 1", "baseEncounterChance = 1", "randomCooldownSeconds = 30")
            .Fly("Mun LANDED 1 0 180");
        game.Do("run 1.1", "load", "run 25");
        Assert.Contains("NO ACTIVE SIGNAL", game.Gui);
        game.Do("run 10");
        Assert.Contains("SIGNAL ACTIVE", game.Gui);
    }

    /// <summary>
    /// Each row forces one entity's chance and names the object it must create within 60 s; the
    /// third row sets the bulk chance to 0 and still expects the sea monster on Eve's water.
    /// </summary>
    [Theory]
    [InlineData("groundEncounterChance = 1", "Kerbin LANDED 1 0 180", "EntityTracker_StretchedKerbal")]
    [InlineData("bulkEncounterChance = 1", "Eve LANDED 1 0 180", "EntityTracker_MohoEveEntity")]
    [InlineData("bulkEncounterChance = 0", "Eve SPLASHED -5 0 0", "EntityTracker_EveSeaMonster")]
    [InlineData("bloopEncounterChance = 1", "Laythe SPLASHED -150 0 0", "EntityTracker_LaytheBloop")]
    [InlineData("rakeEncounterChance = 1", "Vall LANDED 1 0 180", "EntityTracker_Rake")]
    public void RollsSpawnEachEntityWhereItLives(string chance, string vessel, string entity)
    {
        using Session game = new Session(chance, "baseEncounterChance = 0", "randomCheckSeconds = 1").Fly(vessel);
        Assert.True(game.RunUntil(() => game.Find(entity) != null, 60));
    }

    /// <summary>
    /// At the Arctic point the ground spawn is first refused with CONDITIONS BLOCKED, yet a
    /// stretched kerbal must still appear within a further 60 s.
    /// </summary>
    [Fact]
    public void NaturalGroundSpawnInABlockedBiomeIsRefusedUnlessEngineer()
    {
        using Session game = new Session("groundEncounterChance = 1", "baseEncounterChance = 0", "randomCheckSeconds = 1")
            .Fly("Kerbin LANDED 1 70 180");
        Assert.True(game.RunUntil(() => game.Gui.Contains("GROUND: CONDITIONS BLOCKED"), 60));
        Assert.True(game.RunUntil(() => game.Find("EntityTracker_StretchedKerbal") != null, 60));
    }

    /// <summary>
    /// With only the Rake chance left, three seconds each on the Mun, on Kerbin and on Eve's sea
    /// produce no Rake and no radar.
    /// </summary>
    [Fact]
    public void RakeNeverComesToKerbinTheMunOrTheSea()
    {
        using Session game = new Session("rakeEncounterChance = 1", "baseEncounterChance = 0", "randomCheckSeconds = 1",
            "groundEncounterChance = 0", "bulkEncounterChance = 0").Fly("Mun LANDED 1 0 180");
        game.Do("run 3", "vessel Kerbin LANDED 1 0 180", "run 3", "vessel Eve SPLASHED -1 0 0", "run 3");
        Assert.DoesNotContain("RAKE DEBUG RADAR", game.Gui);
        Assert.Null(game.Find("EntityTracker_Rake"));
    }
}

/// <summary>
/// Tests of the ground entity's modes and of its refused spawns.
/// </summary>
public class GroundEntityTests
{
    static Session Kerbin() => new Session("randomEncounters = false").Fly("Kerbin LANDED 1 0 180");

    /// <summary>
    /// SpawnUntil returns true once the given mode shows on the panel. The scientist follows, flees
    /// within 20 s and is gone 6 s later, and the vessel keeps all 3 parts.
    /// </summary>
    [Fact]
    public void ScientistFollowsThenFleesAndVanishes()
    {
        using Session game = Kerbin();
        Assert.True(game.SpawnUntil("Spawn ground entity 200 m ahead", "GROUND: SCIENTIST: FOLLOWING"));
        Assert.True(game.RunUntil(() => game.Gui.Contains("GROUND: SCIENTIST: FLEEING"), 20));
        Assert.True(game.RunUntil(() => game.Gui.Contains("GROUND: NONE"), 6));
        Assert.Equal(3, game.Host.Vessel.parts.Count);
    }

    /// <summary>
    /// A tourist still ignores the vessel after 30 s and never damages it.
    /// </summary>
    [Fact]
    public void TouristWandersAndNeverCatches()
    {
        using Session game = Kerbin();
        Assert.True(game.SpawnUntil("Spawn ground entity 200 m ahead", "GROUND: TOURIST: IGNORING YOU"));
        game.Do("run 30");
        Assert.Contains("GROUND: TOURIST: IGNORING YOU", game.Gui);
        Assert.Equal(3, game.Host.Vessel.parts.Count);
    }

    /// <summary>
    /// Spawned without a position, the entity roams; the RANGE line is read as the number before km
    /// and must exceed 9. Invariant culture keeps the parse from depending on the host's decimal
    /// separator.
    /// </summary>
    [Fact]
    public void EntityOutOfSightBeyondTheHorizonRoams()
    {
        using Session game = Kerbin();
        Assert.True(game.SpawnUntil("Spawn ground entity", "GROUND: ROAMING"));
        string range = game.Gui.Split('\n').First(line => line.StartsWith("RANGE "));
        Assert.EndsWith(" km", range);
        Assert.True(float.Parse(range.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture) > 9f, range);
    }

    /// <summary>
    /// Raising the vessel to FLYING 60 during the chase leaves the entity unable to reach it, and
    /// the vessel keeps its parts.
    /// </summary>
    [Fact]
    public void EntityCannotReachAnAirborneVessel()
    {
        using Session game = Kerbin();
        Assert.True(game.SpawnUntil("Spawn ground entity 200 m ahead", "GROUND: CHASING"));
        game.Do("vessel Kerbin FLYING 60 0 180", "run 10");
        Assert.Contains("GROUND: CANNOT REACH", game.Gui);
        Assert.Equal(3, game.Host.Vessel.parts.Count);
    }

    /// <summary>
    /// The position checks run first, while the models still exist; -1500 gives no spawn place on
    /// Kerbin or Eve. Then three creature models are deleted under the session root, and each
    /// creature reports MODEL UNAVAILABLE. Clearing the loaded parts last makes the ground entity
    /// report its kerbal model missing.
    /// </summary>
    [Fact]
    public void SpawnsAreRefusedWithoutAPlaceOrAModel()
    {
        using Session game = new Session("randomEncounters = false").Fly("Kerbin LANDED -1500 0 0");
        game.Do("click Spawn ground entity", "run 0.1");
        Assert.Contains("GROUND: NO VALID SPAWN POSITION", game.Gui);
        game.Do("vessel Eve LANDED -1500 0 0", "run 0.1", "click Spawn Moho/Eve entity", "run 0.1");
        Assert.Contains("MOHO/EVE: NO LAND SPAWN POSITION", game.Gui);
        foreach (string model in new[] { "nightmare_creature_1", "sea_monster_shark_concept", "bloop" })
            File.Delete(game.Root + Session.ModFolder + "Models/" + model + ".mu");
        game.Do("vessel Eve LANDED 1 0 180", "run 0.1", "click Spawn Moho/Eve entity", "run 0.1");
        Assert.Contains("MOHO/EVE: MODEL UNAVAILABLE", game.Gui);
        game.Do("vessel Eve SPLASHED -5 0 0", "run 0.1", "click Spawn Eve sea entity", "run 0.1");
        Assert.Contains("EVE OCEAN: MODEL UNAVAILABLE", game.Gui);
        game.Do("vessel Laythe SPLASHED -150 0 0", "run 0.1", "click Spawn Laythe Bloop", "run 0.1");
        Assert.Contains("LAYTHE BLOOP: MODEL UNAVAILABLE", game.Gui);
        PartLoader.LoadedPartsList.Clear();
        game.Do("vessel Kerbin LANDED 1 0 180", "run 0.1", "click Spawn ground entity", "run 0.1");
        Assert.Contains("GROUND: KERBAL MODEL UNAVAILABLE", game.Gui);
    }
}

/// <summary>
/// Tests of how the creatures stand down, wait and leave.
/// </summary>
public class CreatureTests
{
    /// <summary>
    /// After the one-unit shift the entity stands still; 5 s later it retreats, at least 50 farther
    /// away, and 30 s after that it is gone, with the vessel unharmed.
    /// </summary>
    [Fact]
    public void MohoEveEntityStandsDownPastTenKilometresThenRetreatsAndLeaves()
    {
        using Session game = new Session("randomEncounters = false").Fly("Eve LANDED 1 0 180");
        game.Do("click Spawn Moho/Eve entity 200 m ahead", "run 0.1", "vessel Eve LANDED 1 0 179", "run 0.1");
        Assert.Contains("MOHO/EVE: STANDING STILL", game.Gui);
        double before = game.DistanceTo("EntityTracker_MohoEveEntity");
        game.Do("run 5");
        Assert.Contains("MOHO/EVE: RETREATING", game.Gui);
        Assert.True(game.DistanceTo("EntityTracker_MohoEveEntity") > before + 50);
        game.Do("run 30");
        Assert.Contains("MOHO/EVE: NONE", game.Gui);
        Assert.Equal(3, game.Host.Vessel.parts.Count);
    }

    /// <summary>
    /// At FLYING 20 the sea entity waits under the surface without harm; at FLYING 100 it leaves.
    /// </summary>
    [Fact]
    public void EveSeaEntityWaitsWhileTheVesselIsOutOfTheWaterAndLeavesOffRange()
    {
        using Session game = new Session("randomEncounters = false").Fly("Eve SPLASHED -5 0 0");
        game.Do("click Spawn Eve sea entity 200 m ahead", "run 0.1", "vessel Eve FLYING 20 0 0", "run 5");
        Assert.Contains("EVE OCEAN: WAITING BELOW SURFACE", game.Gui);
        Assert.Equal(3, game.Host.Vessel.parts.Count);
        game.Do("vessel Eve FLYING 100 0 0", "run 0.1");
        Assert.Contains("EVE OCEAN: NONE", game.Gui);
    }

    /// <summary>
    /// A Bloop forced at -5 waits for the vessel to pass -100 m, and moving the vessel to Vall
    /// removes it.
    /// </summary>
    [Fact]
    public void BloopForcedNearTheSurfaceWaitsForDepthAndLeavesWithTheVessel()
    {
        using Session game = new Session("randomEncounters = false").Fly("Laythe SPLASHED -5 0 0");
        game.Do("click Spawn Laythe Bloop 200 m ahead", "run 10");
        Assert.Contains("LAYTHE BLOOP: WAITING BELOW -100 M", game.Gui);
        Assert.Equal(3, game.Host.Vessel.parts.Count);
        game.Do("vessel Vall LANDED 1 0 180", "run 0.1");
        Assert.Contains("LAYTHE BLOOP: NONE", game.Gui);
    }

    /// <summary>
    /// PlaceNear with facing true puts the Rake in view. While seen, it holds its place to 3
    /// decimals, its first bone stays at rest and no chase sound plays, yet the state stays
    /// CHASING. After 20 s it is over 100 farther off, and after 30 more it is gone, with the
    /// vessel unharmed.
    /// </summary>
    [Fact]
    public void RakeFreezesWhileSeenThenStandsDownAndRetreats()
    {
        using Session game = new Session("rakeEncounterChance = 1", "baseEncounterChance = 0", "randomCheckSeconds = 1")
            .Fly("Tylo LANDED 1 0 180");
        game.Do("run 1.1");
        game.PlaceNear("EntityTracker_Rake", 0.2, facing: true);
        game.Do("run 0.5");
        double seen = game.DistanceTo("EntityTracker_Rake");
        Transform bone = game.Find("EntityTracker_Rake").transform.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones[0];
        game.Do("run 5");
        Assert.Contains("STATE: CHASING", game.Gui);
        Assert.Equal(seen, game.DistanceTo("EntityTracker_Rake"), 3);
        Assert.Equal(Quaternion.identity, bone.localRotation);
        Assert.DoesNotContain("playing: entity-chase", game.Do("status"));
        game.Do("run 20");
        Assert.True(game.DistanceTo("EntityTracker_Rake") > seen + 100);
        game.Do("run 30");
        Assert.Null(game.Find("EntityTracker_Rake"));
        Assert.Equal(3, game.Host.Vessel.parts.Count);
    }

    /// <summary>
    /// Forty entries into Jool orbit, each followed by a move to Laythe that must clear the eye. A
    /// quarter of 40 is 10, and the 3 to 20 window leaves room for chance.
    /// </summary>
    [Fact]
    public void JoolEyeComesOnAboutAQuarterOfEntriesAndLeavesWithTheVessel()
    {
        using Session game = new Session("randomEncounters = false").Fly("Laythe ORBITING 100000 0 0");
        int spawned = 0;
        for (int entry = 0; entry < 40; entry++)
        {
            game.Do("vessel Jool ORBITING 100000 0 0", "run 0.1");
            if (game.Gui.Contains("JOOL EYE: WATCHING")) spawned++;
            game.Do("vessel Laythe ORBITING 100000 0 0", "run 0.1");
            Assert.Contains("JOOL EYE: NONE", game.Gui);
        }
        Assert.InRange(spawned, 3, 20);
    }

    /// <summary>
    /// A vessel that is not on EVA loses all its parts within 30 s, and the game stays in flight,
    /// unlike the EVA kerbal in Job10.
    /// </summary>
    [Fact]
    public void JoolEyeDestroysACraftItCatches()
    {
        using Session game = new Session("randomEncounters = false").Fly("Jool ORBITING 100000 0 0");
        game.Do("click Spawn Jool Eye", "run 0.1", "vessel Bop ORBITING 10000 0 0", "run 0.1");
        Assert.Contains("JOOL EYE: CHASING", game.Gui);
        Assert.True(game.RunUntil(() => game.Host.Vessel.parts.Count == 0, 30));
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
    }
}

public class ScienceWelcomeAndAtmosphereTests
{
    /// <summary>
    /// At 0.1 s frames the random horror event gets up to 6000 s to come; it mutes the music to 0
    /// while its sound plays and sets it back to 0.6 after 1.2 s.
    /// </summary>
    [Fact]
    public void RandomHorrorEventMutesTheMusicThenRestoresIt()
    {
        using Session game = new Session("randomEncounters = false").Fly("Kerbin LANDED 1 0 180");
        StandIn.Engine.FrameSeconds = 0.1f;
        Assert.True(game.RunUntil(() => game.Host.Music.volume == 0f, 6000));
        Assert.Contains("playing: williams-horror-made-with-Voicemod.mp3", game.Do("status"));
        game.Do("run 1.2");
        Assert.Equal(0.6f, game.Host.Music.volume);
    }

    /// <summary>
    /// With a ground chase and the box both running, the EVA report takes the chase's title and
    /// line. The seismic scan on Kerbin pays nothing beyond the report's 8. After load, a Moho/Eve
    /// chase makes the first Eve scan pay 10, for a total of 18, and a repeat adds nothing.
    /// </summary>
    [Fact]
    public void ReportsFollowTheEncounterPriorityAndSeismicScansCountOnlyForMohoEve()
    {
        using Session game = new Session("randomEncounters = false").Fly("Kerbin LANDED 1 0 180");
        Assert.True(game.SpawnUntil("Spawn ground entity 200 m ahead", "GROUND: CHASING"));
        string report = game.Do("key P", "run 0.04", "science evaReport@KerbinSrfLanded");
        Assert.Contains("title: evaReport from KerbinSrfLanded (While getting chased by mimic)", report);
        Assert.Contains("text: GET OUT OF THERE NOW!", report);
        game.Do("science seismicScan@KerbinSrfLanded");
        Assert.Equal(8f, ResearchAndDevelopment.Instance.Science);
        game.Do("load", "vessel Eve LANDED 1 0 180", "run 0.1", "click Spawn Moho/Eve entity 200 m ahead", "run 0.1");
        Assert.Contains("text: You should really be running", game.Do("science seismicScan@EveSrfLanded"));
        game.Do("science seismicScan@EveSrfLanded");
        Assert.Equal(18f, ResearchAndDevelopment.Instance.Science);
    }

    /// <summary>
    /// Load ends the first box, so the second one pays the EVA bonus again: 8 + 8 = 16.
    /// </summary>
    [Fact]
    public void BonusIsPaidAgainInTheNextEncounter()
    {
        using Session game = new Session("randomEncounters = false").Fly("Kerbin LANDED 1 0 180");
        game.Do("key P", "run 0.1", "science evaReport@KerbinSrfLanded", "load", "key P", "run 0.1", "science evaReport@KerbinSrfLanded");
        Assert.Equal(16f, ResearchAndDevelopment.Instance.Science);
    }

    /// <summary>
    /// A saved dismissal for version 1.0 does not hide the 1.1 window, and the window shows in the
    /// main menu but not at the space centre.
    /// </summary>
    [Fact]
    public void WelcomeShowsAgainForAnotherVersionAndOnlyInTheMainMenu()
    {
        using Session game = new Session();
        File.WriteAllText(game.Root + Session.ModFolder + "zenvovex-welcome.cfg", "dismissed = True\ndismissedVersion = 1.0\n");
        game.Do("scene MAINMENU", "run 0.1");
        Assert.Contains("Update 1.1", game.Gui);
        game.Do("scene SPACECENTER", "run 0.1");
        Assert.DoesNotContain("Update 1.1", game.Gui);
    }
}
