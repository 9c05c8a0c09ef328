/*
 * Checks three parts of the game's sound: which music track the static AudioService picks for a
 * location or scene, how SpotScheduler spaces its one-off sounds over time, and how TownSoundMix
 * weights ambient beds by distance and hour. The first test must initialise AudioService with a
 * content manager rooted at "Content" before calling SetLocation or SetScene. The other two tests
 * build their own spots and emitters, and use a fixed seed so the scheduler's random draws repeat
 * on every run.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using WelneLia.Core.Audio;
using Xunit;

namespace WelneLia.Tests;

public class AudioTests
{
    [Fact]
    public void EachLocationAndVenueGetsItsOwnMusic()
    {
        // Without a sound card this is where the game meets NoAudioHardwareException: it must go on silently.
        AudioService.Initialize(new ContentManager(new GameServiceContainer(), "Content"));

        // For "home", a second argument of 0 picks the "_day" track and 1 picks the "_night"
        // track. "menu" is called without that argument and plays a track of the same name.
        AudioService.SetLocation("home", 0f);
        Assert.Equal("home_day", AudioService.CurrentMusic);
        AudioService.SetLocation("home", 1f);
        Assert.Equal("home_night", AudioService.CurrentMusic);
        AudioService.SetLocation("menu");
        Assert.Equal("menu", AudioService.CurrentMusic);

        // ForStyle gives a soundscape for "gym", "park" and "clinic", but null for "Cafe" with a
        // capital letter. A "clinic" scene leaves no music playing.
        AudioService.SetScene(Soundscapes.ForStyle("gym")!, 0f);
        Assert.Equal("venue_gym", AudioService.CurrentMusic);
        AudioService.SetScene(Soundscapes.ForStyle("park")!, 1f);
        Assert.Equal("town_night", AudioService.CurrentMusic);
        AudioService.SetScene(Soundscapes.ForStyle("clinic")!, 0f);
        Assert.Null(AudioService.CurrentMusic);
        Assert.Null(Soundscapes.ForStyle("Cafe"));
        // No assertion follows; without audio hardware the call only has to return without
        // throwing.
        AudioService.PlaySfx("ui_click");
    }

    [Fact]
    public void SpotsComeDueWithinTheirRangeAndKeepTheirQuietGap()
    {
        // The "rare" spot's range starts at 100 s, past the 60 s run, so every play checked below
        // must come from "a" or "b".
        var often = new Spot(new[] { "a", "b" }, 3, 9, 0.5f, 0.1f, 2f);
        var rare = new Spot(new[] { "c" }, 100, 200, 1f, 0f, 0f);
        var scheduler = new SpotScheduler(new[] { often, rare }, seed: 7);

        var plays = new List<(float Time, SpotScheduler.Play Play)>();
        // 600 frames of 0.1 s make 60 s, and each play is stamped with its frame's time.
        for (int frame = 1; frame <= 600; frame++)
            foreach (var play in scheduler.Update(0.1f)) plays.Add((frame * 0.1f, play));

        // With gaps of 3 to 9 s, a 60 s run holds from 60/9 = 6 plays (integer division) up to
        // 60/3 = 20.
        Assert.InRange(plays.Count, 60 / 9, 60 / 3);
        Assert.All(plays, p =>
        {
            Assert.Contains(p.Play.Name, new[] { "a", "b" });
            Assert.InRange(p.Play.Volume, 0.45f, 0.55f);
            Assert.InRange(p.Play.Pan, -0.8f, 0.8f);
        });
        // The bound is 2.9 rather than 3 so that float drift from summing 0.1 steps cannot fail
        // the check.
        for (int i = 1; i < plays.Count; i++) Assert.True(plays[i].Time - plays[i - 1].Time >= 2.9f);
    }

    [Fact]
    public void TheTownMixWeightsEmittersByDistanceAndHour()
    {
        var water = new[] { new Emitter(new Vector2(0, 0), 24f, EmitterKind.Water) };
        // Beds returns bed levels keyed by name; an absent "bed_water" reads as 0.
        float Water(Vector2 at) => TownSoundMix.Beds(at, water, 0, 100f, 0, 12, 0f, "central").GetValueOrDefault("bed_water");

        // The expected values are 0.7 at the emitter, 0.7 × 0.25 at half its 24-unit radius, and 0
        // at the edge.
        Assert.Equal(0.7f, Water(Vector2.Zero), 3);
        Assert.Equal(0.7f * 0.25f, Water(new Vector2(12, 0)), 3);
        Assert.Equal(0f, Water(new Vector2(24, 0)));

        var playground = new[] { new Emitter(Vector2.Zero, 24f, EmitterKind.Playground) };
        Assert.True(TownSoundMix.Beds(Vector2.Zero, playground, 0, 100f, 0, 12, 0f, "park").ContainsKey("bed_kids"));
        // Moving the hour from 12 to 20 and the night value from 0 to 1 removes the playground's
        // "bed_kids" bed.
        Assert.False(TownSoundMix.Beds(Vector2.Zero, playground, 0, 100f, 0, 20, 1f, "park").ContainsKey("bed_kids"));
    }
}
