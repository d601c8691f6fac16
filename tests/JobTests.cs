// One short test for each job of the add-on, driven through the start's host as a player would.
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

public class JobTests
{
    const string KerbinNight = "Kerbin LANDED 0 0 180";
    const string Quiet = "randomEncounters = false";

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
        game.Do("click Bloop model credit: model_artist_two", "run 0.1");
        Assert.Contains("url: https://sketchfab.com/model_artist_two", game.Do("status"));
    }

    [Fact]
    public void Job03_BlackBoxApproachesFromFiftyKilometresAndArrivalEndsTheFlight()
    {
        using Session game = new Session(Quiet).Fly(KerbinNight);
        game.Do("key P", "run 0.1");
        double start = game.DistanceTo("EntityTracker_SoundSource");
        Assert.InRange(start, 49000, 50000);
        Assert.Contains("DISTANCE: 4", game.Gui);
        Assert.Contains("BEARING: ", game.Gui);
        game.Host.TurnCamera(game.Host.HeadingTo(game.Find("EntityTracker_SoundSource").transform.position));
        game.Do("run 0.1");
        Assert.Contains("<texture black-box.png>", game.Gui);
        Assert.True(game.RunUntil(() => HighLogic.LoadedScene == GameScenes.MAINMENU, 300));
        Assert.Equal("EntityTracker-Glitch", TUFX.TexturesUnlimitedFXLoader.INSTANCE.Profile);
    }
}
