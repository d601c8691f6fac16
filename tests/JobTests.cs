// One short test for each job of the add-on, driven through the start's host as a player would.
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

public class JobTests
{
    /// <summary>
    /// The last field stays at 180, which SpawnEligibilityPanelBlocksArcticAndDaytime shows is
    /// night: moving it to 80 reports NIGHT: BLOCKED.
    /// </summary>
    const string KerbinNight = "Kerbin LANDED 0 0 180";
    /// <summary>
    /// Turns off the timed rolls, so the only encounters are the ones a test starts by key or
    /// click.
    /// </summary>
    const string Quiet = "randomEncounters = false";

    /// <summary>
    /// With debugTools off the force button is hidden, so the encounter starts from the P key, and
    /// the clip name is read back from the status text after one second of frames.
    /// </summary>
    [Fact]
    public void Job01_LoadsInFlightWithItsSettingsToolbarButtonAndSounds()
    {
        using Session game = new Session("debugTools = false").Fly(KerbinNight);
        Assert.Single(ApplicationLauncher.Instance.Buttons);
        Assert.Contains("NO ACTIVE SIGNAL", game.Gui);
        Assert.DoesNotContain("[Force encounter]", game.Gui);
        game.Do("key P", "run 1");
        Assert.Contains("SIGNAL ACTIVE", game.Gui);
        Assert.Contains("playing: DistantA120.mp3.mpeg", game.Do("status"));
    }

    [Fact]
    public void Job02_ToolbarPanelShowsStatusesAndOpensCredits()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        Assert.Contains("GROUND: NONE", game.Gui);
        Assert.Contains("JOOL EYE: NONE", game.Gui);
        Assert.Contains("[Spawn ground entity]", game.Gui);
        // The credit click is checked only by the URL that then shows in the status text.
        game.Do("click Bloop model credit: model_artist_two", "run 0.1");
        Assert.Contains("url: https://sketchfab.com/model_artist_two", game.Do("status"));
    }

    [Fact]
    public void Job03_BlackBoxApproachesFromFiftyKilometresAndArrivalEndsTheFlight()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        game.Do("key P", "run 0.1");
        // The range is sampled 0.1 s after the start, so a start at fifty kilometres has already
        // closed a little; DISTANCE: 4 then needs only the leading digit of any value in the 49 to
        // 50 km window.
        double start = game.DistanceTo("EntityTracker_SoundSource");
        Assert.InRange(start, 49000, 50000);
        Assert.Contains("DISTANCE: 4", game.Gui);
        Assert.Contains("BEARING: ", game.Gui);
        // Turning the camera onto the source puts the box in view, and only then does its texture
        // appear in the next pass.
        game.Host.TurnCamera(game.Host.HeadingTo(game.Find("EntityTracker_SoundSource").transform.position));
        game.Do("run 0.1");
        Assert.Contains("<texture black-box.png>", game.Gui);
        // Arrival gets up to 300 s; it loads the main menu and leaves the glitch profile selected
        // in the TUFX loader.
        Assert.True(game.RunUntil(() => HighLogic.LoadedScene == GameScenes.MAINMENU, 300));
        Assert.Equal("EntityTracker-Glitch", TUFX.TexturesUnlimitedFXLoader.INSTANCE.Profile);
    }

    /// <summary>
    /// With a chance of 1 and one-second checks, the first roll after one second must succeed; run
    /// 1.1 clears that check with a tenth to spare.
    /// </summary>
    [Fact]
    public void Job04_TimedRollStartsAnEncounter()
    {
        using Session game = new Session("randomCheckSeconds = 1", "baseEncounterChance = 1").Fly("Mun LANDED 1 0 180");
        Assert.Contains("NO ACTIVE SIGNAL", game.Gui);
        game.Do("run 1.1");
        Assert.Contains("SIGNAL ACTIVE", game.Gui);
    }

    [Fact]
    public void Job05_GroundEntityChasesAndCatchesTheVessel()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        // A spawn does not always chase (GroundEntityTests meets scientist, tourist and roaming
        // modes), so each try clicks and runs again, within one second, until CHASING shows.
        Assert.True(game.RunUntil(() => { game.Do("click Spawn ground entity 200 m ahead", "run 0.1"); return game.Gui.Contains("GROUND: CHASING"); }, 1));
        Assert.Contains("playing: horror-thump-made-with-Voicemod.mp3", game.Do("status"));
        // Given up to 15 s, the catch comes with the entity 1 to 2 from the vessel, and one more
        // frame clears it from the panel.
        Assert.InRange(game.RangeWhenCaught(15), 1, 2);
        game.Do("run 0.1");
        Assert.Contains("GROUND: NONE", game.Gui);
    }

    [Fact]
    public void Job06_MohoEveEntityChasesAndCatchesTheVessel()
    {
        using Session game = new Session(Quiet).Fly("Eve LANDED 1 0 180");
        game.Do("click Spawn Moho/Eve entity 200 m ahead", "run 0.1");
        Assert.Contains("MOHO/EVE: CHASING", game.Gui);
        Transform entity = game.Find("EntityTracker_MohoEveEntity").transform;
        Quaternion facing = entity.rotation;
        // At FLYING 50 the vessel is out of reach: for 10 s the entity's rotation must stay within
        // 10 degrees of its facing, so RunUntil is expected to time out and return false.
        game.Do("vessel Eve FLYING 50 0 180");
        Assert.False(game.RunUntil(() => Quaternion.Angle(entity.rotation, facing) > 10f, 10));
        Assert.Contains("MOHO/EVE: CANNOT REACH", game.Gui);
        game.Do("vessel Eve LANDED 1 0 180");
        // Back on the ground the catch comes within 10 s at a range of 7 to 8.
        Assert.InRange(game.RangeWhenCaught(10), 7, 8);
    }

    [Fact]
    public void Job07_EveSeaEntityChasesAndCatchesTheVessel()
    {
        using Session game = new Session(Quiet).Fly("Eve SPLASHED -5 0 0");
        game.Do("click Spawn Eve sea entity 200 m ahead", "run 0.1");
        Assert.Contains("EVE OCEAN: CHASING", game.Gui);
        // The sea entity catches at 17 to 18, a wider range than the land entities.
        Assert.InRange(game.RangeWhenCaught(10), 17, 18);
    }

    /// <summary>
    /// At -150 the vessel is below the -100 m line that CreatureTests shows the Bloop waiting for,
    /// so it chases at once and catches at 119 to 120.
    /// </summary>
    [Fact]
    public void Job08_LaytheBloopSignalsAndCatchesADeepVessel()
    {
        using Session game = new Session(Quiet).Fly("Laythe SPLASHED -150 0 0");
        game.Do("click Spawn Laythe Bloop 200 m ahead", "run 0.1");
        Assert.Contains("LAYTHE BLOOP: CHASING", game.Gui);
        Assert.Contains("playing: earth-leviathan-burrow-1-made-with-Voicemod.mp3", game.Do("status"));
        Assert.InRange(game.RangeWhenCaught(10), 119, 120);
    }

    [Fact]
    public void Job09_RakeSpawnsOnAnEligibleBodyAndCatchesUnseen()
    {
        using Session game = new Session("rakeEncounterChance = 1", "baseEncounterChance = 0", "randomCheckSeconds = 1")
            .Fly("Tylo LANDED 1 0 180");
        // Base chance 0 leaves the Rake roll alone to fire at the first one-second check on Tylo.
        game.Do("run 1.1");
        Assert.Contains("-- RAKE DEBUG RADAR --", game.Gui);
        Assert.Contains("RAKE: CHASING", game.Gui);
        // The Rake is put close and out of the camera's view;
        // RakeFreezesWhileSeenThenStandsDownAndRetreats puts it in view instead, and then no chase
        // sound plays.
        game.PlaceNear("EntityTracker_Rake", 0.2, facing: false);
        game.Do("run 1");
        Assert.Contains("playing: entity-chase-sound-1-(loud-ver)-made-with-Voicemod.mp3", game.Do("status"));
        Assert.InRange(game.RangeWhenCaught(60), 7, 8);
    }

    [Fact]
    public void Job10_JoolEyeWatchesThenHuntsAnEvaKerbalInBop()
    {
        using Session game = new Session(Quiet).Fly("Jool ORBITING 100000 0 0");
        // Half a second after the spawn in Jool orbit, the warning and WATCHING show, with the eye
        // 37 to 63 from the vessel.
        game.Do("click Spawn Jool Eye", "run 0.5");
        Assert.Contains("DON'T GO TO BOP", game.Gui);
        Assert.Contains("JOOL EYE: WATCHING", game.Gui);
        Assert.InRange(game.DistanceTo("EntityTracker_JoolEye"), 37, 63);
        // An EVA kerbal in Bop orbit is caught and the game goes to the main menu within 30 s;
        // JoolEyeDestroysACraftItCatches shows a vessel without the eva flag is stripped of its
        // parts instead.
        game.Do("vessel Bop ORBITING 10000 0 0 eva");
        Assert.True(game.RunUntil(() => HighLogic.LoadedScene == GameScenes.MAINMENU, 30));
    }

    [Fact]
    public void Job11_EvaReportDuringAnEncounterGetsItsLineAndOneBonus()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        game.Do("key P", "run 0.1");
        // The first EVA report during the box gives its line and 8 science; the identical second
        // report adds nothing, so the total stays 8.
        Assert.Contains("It's like a... black box?", game.Do("science evaReport@KerbinSrfLanded"));
        Assert.Equal(8f, ResearchAndDevelopment.Instance.Science);
        game.Do("science evaReport@KerbinSrfLanded");
        Assert.Equal(8f, ResearchAndDevelopment.Instance.Science);
    }

    [Fact]
    public void Job12_ChaseTerrifiesTheCrewAndSpeedsTheEvaKerbalUntilItEnds()
    {
        using Session game = new Session(Quiet).Fly("Kerbin LANDED 1 0 180 eva");
        game.Do("key P", "run 2.1");
        // After 2.1 s of the box, crew courage is 0 and EVA run speed 3.30, which is 1.5 times the
        // 2.20 that comes back after load.
        Assert.Contains("crew courage 0.00, eva run speed 3.30", game.Do("status"));
        Assert.Equal(1f, game.Host.Vessel.GetComponentsInChildren<kerbalExpressionSystem>(true).Single().PanicLevel);
        game.Do("load", "run 2.1");
        Assert.Contains("crew courage 0.50, eva run speed 2.20", game.Do("status"));
    }

    [Theory]
    [InlineData("Kerbin", "sounduser1-scream-horror-sfx-490916.mp3")]
    [InlineData("Laythe", "sounduser2-horror-sound-lurking-horror-monster-189948.mp3")]
    [InlineData("Eve", "sounduser3-cemetery-wind-467488.mp3")]
    public void Job13_NightAmbiencePlaysSomewhereAround(string body, string clip)
    {
        using Session game = new Session(Quiet).Fly(body + " LANDED 1 0 180");
        // At 0.1 s per frame, the wait of up to 4000 s is 40,000 frames; the sound then plays 2200
        // to 4200 from the vessel.
        StandIn.Engine.FrameSeconds = 0.1f;
        Assert.True(game.RunUntil(() => game.Do("status").Contains("playing: " + clip), 4000));
        Assert.InRange(game.DistanceTo("EntityTracker_KerbinAmbient"), 2200, 4200);
    }

    [Fact]
    public void Job14_DebugToolsShowRadarEligibilityFogAndTeleport()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        Assert.Contains("GROUND SPAWN: ELIGIBLE", game.Gui);
        // Without "200 m ahead" the ground entity spawns elsewhere and the radar shows, and the
        // fog button turns RenderSettings.fog off.
        game.Do("click Spawn ground entity", "run 0.1", "click Debug: disable water fog", "run 0.1");
        Assert.Contains("-- GROUND ENTITY DEBUG RADAR --", game.Gui);
        Assert.False(RenderSettings.fog);
        // With immortality on, teleporting to the monster ends it without damage: the panel shows
        // NONE and the vessel keeps its 3 parts.
        game.Do("click Debug: immortality", "run 0.1", "click Debug: teleport to active monster", "run 0.1");
        Assert.Contains("GROUND: NONE", game.Gui);
        Assert.Equal(3, game.Host.Vessel.parts.Count);
        // A second fog click turns fog back on, and the radar button hides the spawn debug
        // section.
        game.Do("click Debug: disable water fog", "click Debug: entity radar / locator", "run 0.1");
        Assert.True(RenderSettings.fog);
        Assert.DoesNotContain("ENTITY SPAWN DEBUG", game.Gui);
    }

    [Fact]
    public void Job15_UnknownContactsAppearInMapView()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        game.Do("map on");
        // Contacts are drawn only in map view: a ? mark shows in the last GUI pass within 210 s
        // and is gone one frame after map off.
        Assert.True(game.RunUntil(() => StandIn.Gui.LastPass.Contains("?"), 210));
        game.Do("map off", "run 0.1");
        Assert.DoesNotContain("?", StandIn.Gui.LastPass);
    }

    [Fact]
    public void Job16_GameLoadAndDestroyTearDownAndRestore()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        game.Do("key P", "click Spawn ground entity 200 m ahead", "click Debug: disable water fog", "run 0.1");
        // Load clears the box, the ground entity and the crew effects, so courage is back at 0.50.
        game.Do("load", "run 0.1");
        Assert.Contains("NO ACTIVE SIGNAL", game.Gui);
        Assert.Contains("GROUND: NONE", game.Gui);
        Assert.Contains("crew courage 0.50", game.Do("status"));
        game.Do("key P", "run 0.1");
        // Destroying the tracker object, even with a box running, removes its toolbar button,
        // restores fog and removes the sound source, and leaves courage at 0.50.
        Object.Destroy(game.Find("EntityTracker"));
        Assert.Empty(ApplicationLauncher.Instance.Buttons);
        Assert.True(RenderSettings.fog);
        Assert.Null(game.Find("EntityTracker_SoundSource"));
        Assert.Contains("crew courage 0.50", game.Do("status"));
    }

    [Fact]
    public void Job17_WelcomeWindowStaysDismissedForThisVersion()
    {
        using Session game = new Session();
        game.Do("scene MAINMENU", "run 0.1");
        Assert.Contains("== Kraken's Quavitro — Update 1.1 ==", game.Gui);
        // The Discord link is checked by its URL in the status; after Do not show again the window
        // stays closed, and Restart shows the choice is kept for this version.
        game.Do("click Open Kraken's Quavitro Discord", "run 0.1", "click Do not show again", "run 0.1");
        Assert.Contains("url: https://discord.example/invite", game.Do("status"));
        Assert.DoesNotContain("Update 1.1", game.Gui);
        game.Restart();
        game.Do("scene MAINMENU", "run 0.1");
        Assert.DoesNotContain("Update 1.1", game.Gui);
    }

    [Fact]
    public void Job18_MohoEveBonesSwingWhileChasingAndSettleAfter()
    {
        using Session game = new Session(Quiet).Fly("Eve LANDED 1 0 180");
        game.Do("click Spawn Moho/Eve entity 200 m ahead", "run 0.1");
        Transform bone = game.Find("EntityTracker_MohoEveEntity").transform.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones[0];
        Assert.True(game.RunUntil(() => Quaternion.Angle(bone.localRotation, Quaternion.identity) > 1f, 1));
        // Per CreatureTests, this one-unit shift puts the vessel past the ten kilometres beyond
        // which the entity stands still; its bones then settle to within 0.1 degree of rest.
        game.Do("vessel Eve LANDED 1 0 179");
        game.Do("run 1");
        Assert.Contains("MOHO/EVE: STANDING STILL", game.Gui);
        Assert.True(Quaternion.Angle(bone.localRotation, Quaternion.identity) < 0.1f);
    }
}
