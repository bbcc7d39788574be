/*
 * Tests for the storm weather, the StormPuffer, and the storm boss with its seal and exit. Each
 * test builds rooms and entities through Maps, starts a level inside Host.Run and steps frames. It
 * then checks the entities present, session flags, collisions and private fields read through Get.
 * Timing is asserted with windows, such as Host.Until with a time limit or Host.Seconds, and not
 * as exact frame counts.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using Xunit;

namespace LastCelesteMountain.Tests;

// The player stands at (40, 168), centre (40, 162.5), and walks right at up to 90 px/s.
public class StormTests {
    /// <summary>
    /// Reads a non-public field by name through MonoMod's DynamicData, so the tests can see the
    /// rain event, the lens clock and the flash level; a misspelled name fails only at run time.
    /// </summary>
    static T Get<T>(object o, string field) => new DynamicData(o).Get<T>(field);

    // ---- The storm weather outdoors

    [Fact]
    public void OutdoorsItRainsAndLightensAndIndoorsTheWeatherStops() => Host.Run(() => {
        // Room "to_fin" starts at x 320, so walking right from the start at x 40 leaves room "a"
        // and enters it.
        Level level = Host.Start("a", Maps.Room("a"), Maps.Room("to_fin", 320, 0, 320, 184));
        StormAtmosphere storm = Assert.Single(Host.All<StormAtmosphere>());
        RainLens lens = Assert.Single(Host.All<RainLens>());
        Assert.Single(Host.All<StormSky>());
        EventInstance rain = Get<EventInstance>(storm, "rainEvent");
        Assert.Equal("event:/new_content/env/10_rain", rain.Path);
        rain.getVolume(out float volume);
        // With no storm entity placed, the automatic outdoor storm plays its rain at .16; compare
        // the placed storm below at .5.
        Assert.Equal(.16f, volume);
        float drops = Get<float>(lens, "clock");
        Assert.True(Host.Until(() => Get<float>(storm, "flash") > 0f, 6f)); // the first bolt comes after 5.5 * .65 s
        // A larger lens clock shows the rain drops moved while the player was outdoors.
        Assert.True(Get<float>(lens, "clock") > drops);

        // Walked into the indoor room beyond the edge, the lens goes along but stays still there; the storm
        // and its rain end once the transition is over.
        Input.MoveX.SetValue(1);
        // Up to 4 s at up to 90 px/s is up to 360 px of walking, which reaches the room edge.
        Assert.True(Host.Until(() => level.Transitioning, 4f));
        Assert.Equal("to_fin", level.Session.Level);
        // The storm still exists while the transition is running.
        Assert.Single(Host.All<StormAtmosphere>());
        Assert.True(Host.Until(() => !level.Transitioning, 1f));
        // One more frame after the transition ends is needed before the storm and sky are gone.
        Host.Step();
        Assert.Empty(Host.All<StormAtmosphere>());
        Assert.Empty(Host.All<StormSky>());
        rain.getPlaybackState(out PLAYBACK_STATE state);
        Assert.Equal(PLAYBACK_STATE.STOPPED, state);
        // The same lens instance is kept across the transition, not created again.
        Assert.Same(lens, Host.All<RainLens>().Single());
        drops = Get<float>(lens, "clock");
        Host.Step(10);
        // Ten frames indoors leave the lens clock unchanged, so the drops are still.
        Assert.Equal(drops, Get<float>(lens, "clock"));
    });

    [Fact]
    public void IndoorRoomsGetNoWeather() => Host.Run(() => {
        // A room named "to_fin" on its own gets neither a lens nor a storm.
        Host.Start("to_fin", Maps.Room("to_fin"));
        Assert.Empty(Host.All<RainLens>());
        Assert.Empty(Host.All<StormAtmosphere>());
    });

    [Fact]
    public void AStormPlacedInTheRoomIsTheOnlyOne() => Host.Run(() => {
        Host.Start("a", Maps.Room("a", Maps.Entity("LastCelesteMountain/StormAtmosphere", 0, 0, ("lightning", false), ("rainVolume", .5f))));
        StormAtmosphere storm = Assert.Single(Host.All<StormAtmosphere>());
        Get<EventInstance>(storm, "rainEvent").getVolume(out float volume);
        Assert.Equal(.5f, volume);
        // The window of 4.5 s is longer than the first bolt in the default storm (5.5 * .65 =
        // 3.575 s), so no flash here shows that lightning is off.
        Assert.False(Host.Until(() => Get<float>(storm, "flash") > 0f, 4.5f));
    });

    // ---- StormPuffer

    [Fact]
    public void StormPufferBurstsOnEnteringWaveRangeKillsOnTouchAndIsSafeWhileGone() => Host.Run(() => {
        // The puffer at x 60 is 20 px right of the player at x 40.
        Host.Start("a", Maps.Room("a", Maps.Entity("LastCelesteMountain/WaveController", 0, 0),
            Maps.Entity("LastCelesteMountain/StormPuffer", 60, 160)));
        StormPuffer puffer = Host.All<StormPuffer>().Single();
        Player player = Host.Player;
        Host.Step(5);
        // After five frames there is exactly one burst, not one per frame.
        Assert.Single(Host.All<PufferRangeBurst>()); // once, on entering the wave's range
        Assert.True(puffer.CanTouch);

        Host.Wave();
        // Once the wave has hit it, the puffer cannot be touched.
        Assert.False(puffer.CanTouch);
        Input.MoveX.SetValue(1);
        Assert.True(Host.Until(() => player.X >= puffer.X, 1.5f)); // pushed away by the explosion first
        Input.MoveX.SetValue(0);
        Host.Step(5);
        Assert.False(player.Dead);
        // After its gone time the puffer can be touched again, and the player, who walked past it,
        // dies within .2 s.
        Assert.True(Host.Until(() => puffer.CanTouch, 3f)); // back after its gone time
        Assert.True(Host.Until(() => player.Dead, .2f));
    });

    [Fact]
    public void OnlyStormPuffersSkipTheVanillaPufferRules() => Host.Run(() => {
        Level level = Host.Start("a", Maps.Room("a", Maps.Entity("LastCelesteMountain/StormPuffer", 60, 160)));
        // The vanilla puffer sits at the player's own x, 40, with the storm puffer 20 px to its
        // right.
        Puffer vanilla = new(new Vector2(40, 160), true);
        level.Add(vanilla);
        StormPuffer storm = Host.All<StormPuffer>().Single();
        Player player = Host.Player;
        Input.Aim.SetValue(-Vector2.UnitY); // dashing up, 20 px from the storm puffer
        Input.Dash.SetDown(true);
        Host.Step(2);
        Assert.True(player.DashAttacking);
        Assert.False(player.Dead);                           // the vanilla one only explodes on touch
        // The vanilla puffer's private state has moved to 2 after the dash, while the storm puffer
        // below stays touchable.
        Assert.Equal(2, Get<int>(vanilla, "state"));
        Assert.True(storm.CanTouch);                         // no proximity explosion
    });

    // ---- StormBoss, StormStrike, BossSeal, SummitExit

    [Fact]
    public void WaveHitsDefeatTheBossOpenTheSealAndTheExitCompletes() => Host.Run(() => {
        // The wave radius is 120. The boss has 2 health. The seal covers x 260 to 276, and the
        // exit covers x 24 to 56 and y 140 to 168, where the player stands.
        Level level = Host.Start("a", Maps.Room("a",
            Maps.Entity("LastCelesteMountain/WaveController", 0, 0, ("radius", 120f)),
            Maps.Entity("LastCelesteMountain/StormBoss", 100, 110, ("health", 2)),
            Maps.Entity("LastCelesteMountain/BossSeal", 260, 0, ("width", 16), ("height", 168)),
            Maps.Entity("LastCelesteMountain/SummitExit", 24, 140, ("width", 32), ("height", 28))));
        const string flag = "last_mountain_boss_defeated";
        Host.Step(2);
        Assert.False(level.Completed);   // the player stands in the exit, but the boss is alive
        // (268, 100) lies inside the seal, so it blocks the way while the boss lives.
        Assert.True(level.CollideCheck<Solid>(new Vector2(268, 100)));

        Host.Wave();
        Host.Seconds(.1f); // past the wave's cooldown, not the boss's invulnerability
        Host.Wave();
        // The second wave, .1 s after the first, does not finish a boss with 2 health, so its
        // invulnerability outlasts .1 s.
        Assert.Single(Host.All<StormBoss>());
        Host.Seconds(.6f);
        // After a further .6 s the third wave lands and removes the boss.
        Host.Wave();
        Assert.Empty(Host.All<StormBoss>());
        Assert.True(level.Session.GetFlag(flag));
        Assert.False(level.CollideCheck<Solid>(new Vector2(268, 100)));
        // With the boss gone, the flag is set, the seal no longer collides and the exit completes
        // the level.
        Assert.True(level.Completed);
        Assert.False(Host.Player.Dead);

        // Defeated, it does not come back with the room.
        level.TeleportTo(level.Player, "a", Player.IntroTypes.Transition);
        Host.Step();
        Assert.Empty(Host.All<StormBoss>());
    });

    [Fact]
    public void TheBossStrikesWhereThePlayerStands() => Host.Run(() => {
        Level level = Host.Start("a", Maps.Room("a", Maps.Entity("LastCelesteMountain/StormBoss", 200, 60)));
        Player player = level.Player;
        Assert.True(Host.Until(() => Host.All<StormStrike>().Any(), 2f));
        // The strike's X equals the player's CenterX at the moment it appears.
        Assert.Equal(player.CenterX, Host.All<StormStrike>().Single().X);
        Host.Seconds(.7f);
        Assert.False(player.Dead); // a warning first
        // Alive after .7 s and dead within .3 s more, so the hit lands between .7 and 1 s after
        // the strike appears.
        Assert.True(Host.Until(() => player.Dead, .3f));
    });
}
