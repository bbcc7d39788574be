/*
 * Tests for the shockwave and what it breaks or hurts. They cover the module's key binding and
 * unloading, the reach and cooldown of the wave, and the flag it sets in "mid_" rooms. They also
 * cover the fragments left by spinners and blocks, FrostHelper ice spinners and soul boss
 * fireballs. The helper methods below build controller, spinner and block elements. The Keyboard
 * helper sets MonoGame's keyboard state through reflection, so the default key can be pressed
 * without hardware.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;
using Element = Celeste.BinaryPacker.Element;

namespace LastCelesteMountain.Tests;

// The player stands at (40, 168), centre (40, 162.5); the wave starts at radius 10 and grows to the
// controller's radius (24) in 0.16 s.
public class WaveTests {
    /// <summary>
    /// The controller is placed at the origin, and any values given become its attributes.
    /// </summary>
    static Element Controller(params (string, object)[] values) => Maps.Entity("LastCelesteMountain/WaveController", 0, 0, values);
    static Element Spinner(float x, float y) => Maps.Entity("LastCelesteMountain/WaveSpinner", x, y);
    static Element Block(float x, float y, int w, int h) => Maps.Entity("LastCelesteMountain/WaveBlock", x, y, ("width", w), ("height", h));

    // The keyboard as MonoGame reads it, set from code.
    static void Keyboard(params Keys[] keys) =>
        typeof(Microsoft.Xna.Framework.Input.Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { keys.ToList() });

    [Fact]
    public void ModuleHooksFireOnTheDefaultKeyAndLeaveOnUnload() => Host.Run(() => {
        Element room = Maps.Room("a", Controller(), Spinner(64, 150));
        Host.Start("a", room);
        Assert.Single(Host.All<RainLens>());
        try {
            // Pressing A alone fires the wave, so A is the default key; the finally block clears
            // the keys so no later frame sees A held.
            Keyboard(Keys.A);
            Host.Step();
        } finally { Keyboard(); }
        // After 0.3 s the spinner the wave broke is gone.
        Host.Seconds(0.3f);
        Assert.Empty(Host.All<WaveSpinner>());

        // With the module unregistered, a new level gets no lens and the wave breaks nothing;
        // registering it again in finally restores it for later tests.
        Everest.Unregister(Host.Module);
        try {
            Host.Start("a", room);
            Assert.Empty(Host.All<RainLens>());
            Host.Wave();
            Assert.Single(Host.All<WaveSpinner>());
        } finally { Everest.Register(Host.Module); }
    });

    [Fact]
    public void WaveBreaksWhatItReachesOnly() => Host.Run(() => {
        // The block at x 56 and the spinner at x 20 are 16 and 20 px from the player at x 40; the
        // others are 80 and 160 px away.
        Host.Start("a", Maps.Room("a", Controller(),
            Block(56, 144, 8, 24), Spinner(20, 140), Block(120, 144, 8, 24), Spinner(200, 150)));
        Host.Wave();
        Assert.Equal(new[] { 120f }, Host.All<WaveBlock>().Select(b => b.X));
        Assert.Equal(new[] { 200f }, Host.All<WaveSpinner>().Select(s => s.X));
    });

    [Fact]
    public void WaveHitsStormAndSoulFoesInReach() => Host.Run(() => {
        Level level = Host.Start("a", Maps.Room("a", Controller(),
            Maps.Entity("LastCelesteMountain/StormPuffer", 16, 150),
            Maps.Entity("LastCelesteMountain/StormBoss", 60, 140, ("health", 1), ("defeatFlag", "storm_down")),
            Maps.Entity("LastCelesteMountain/SoulEnemy", 40, 132)));
        Host.Wave();
        Assert.False(Host.All<StormPuffer>().Single().CanTouch);
        Assert.Empty(Host.All<StormBoss>());
        Assert.True(level.Session.GetFlag("storm_down"));
        // One wave takes one health from the soul enemy.
        Assert.Equal(SoulEnemy.RequiredWaves - 1, Host.All<SoulEnemy>().Single().Health);
        Assert.False(Host.Player.Dead);
    });

    [Fact]
    public void SecondPressWithinTheCooldownDoesNothing() => Host.Run(() => {
        // The cooldown is set to 1 s. Each Press holds the key for one frame, counts Shockwave
        // entities, and then waits 0.5 s.
        Host.Start("a", Maps.Room("a", Controller(("cooldown", 1f))));
        int waves = 0;
        void Press() {
            Host.Shockwave.SetDown(true);
            Host.Step();
            waves += Host.All<Shockwave>().Count();
            Host.Shockwave.SetDown(false);
            Host.Seconds(0.5f);
        }
        Press();
        Press();
        // The second press, about 0.5 s after the first, falls inside the cooldown; a count of 1
        // also shows the first wave was already gone by then.
        Assert.Equal(1, waves);
        Host.Seconds(0.2f);
        // The extra 0.2 s puts this press past the 1 s cooldown, so a new wave fires.
        Press();
        Assert.Equal(2, waves);
    });

    [Theory]
    [InlineData("a", true, true, false)]
    [InlineData("mid_a", true, true, true)]
    [InlineData("mid_a", false, false, false)]
    public void WaveNeedsAControllerAndMarksMidpointRooms(string name, bool controller, bool breaks, bool flag) => Host.Run(() => {
        // The case "a" with a controller breaks the spinner without a flag; "mid_a" with a
        // controller also sets the midpoint flag; "mid_a" without a controller does neither.
        List<Element> entities = new() { Spinner(64, 150) };
        if (controller) entities.Add(Controller());
        Level level = Host.Start(name, Maps.Room(name, entities.ToArray()));
        Host.Wave();
        Assert.Equal(breaks, !Host.All<WaveSpinner>().Any());
        Assert.Equal(flag, level.Session.GetFlag("lcm_midpoint_wave_used"));
    });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SpinnerKillsUntilTheWaveBreaksItIntoFragments(bool wave) => Host.Run(() => {
        // The spinner at x 70 lies in the path of the player walking right.
        Host.Start("a", Maps.Room("a", Controller(), Spinner(70, 160)));
        if (wave) {
            // The key is held down for 0.2 s, and one set of fragments results.
            Host.Shockwave.SetDown(true);
            Host.Seconds(0.2f);
            Assert.Single(Host.All<SpinnerFragments>());
        }
        Input.MoveX.SetValue(1);
        Host.Seconds(1f);
        Assert.Equal(!wave, Host.Player.Dead);
        // With the spinner broken, one second of walking carries the player past x 80.
        if (wave) Assert.True(Host.Player.X > 80f);
    });

    [Fact]
    public void WaveBlockIsSolidUntilBroken() => Host.Run(() => {
        Host.Start("a", Maps.Room("a", Controller(), Block(64, 136, 16, 32)));
        Input.MoveX.SetValue(1);
        Host.Seconds(1f);
        // The block spans x 64 to 80, so the player stops with its right edge at 64.
        Assert.Equal(64f, Host.Player.Right);
        Host.Shockwave.SetDown(true);
        Host.Step();
        Assert.Single(Host.All<WaveBlockFragments>());
        Host.Seconds(0.5f);
        Assert.True(Host.Player.X > 80f);
    });

    [Fact]
    public void WaveDestroysOnlyWaveBreakableFrostSpinners() => Host.Run(() => {
        // Both ice spinners are within reach of the player, but only the one at x 64 has
        // waveBreakable set.
        Host.Start("a", Maps.Room("a", Controller(),
            Maps.Entity("FrostHelper/IceSpinner", 64, 150, ("waveBreakable", true)),
            Maps.Entity("FrostHelper/IceSpinner", 16, 150)));
        Host.Wave();
        Assert.Equal(new[] { 16f }, Host.All<FrostHelper.CustomSpinner>().Select(s => s.X));
    });

    // A breakable fireball is broken by the wave also while it is still a warning.
    [Fact]
    public void WaveBreaksABreakableFireballStillAWarning() => Host.Run(() => {
        Element boss = Maps.Entity("LastCelesteMountain/SoulBoss", 160, 60);
        // The boss's node is at (40, 168), the player's position.
        boss.Children.Add(new Element { Name = "node", Attributes = { ["x"] = 40f, ["y"] = 168f } });
        Host.Start("boss", Maps.Room("boss", Controller(), boss));
        SoulBoss soul = Host.All<SoulBoss>().Single();
        // Time runs at four times speed until combat starts, then goes back to normal before the
        // shot.
        Engine.TimeRate = 4f;
        Assert.True(Host.Until(() => soul.CombatActive, 3f));
        Engine.TimeRate = 1f;
        // The player is made non-collidable so the fireball cannot hurt it.
        Host.Player.Collidable = false;
        // A breakable fireball is fired 16 px above the player's centre with no velocity and a .6
        // s warning.
        soul.Fire(Host.Player.Center - new Vector2(0f, 16f), Vector2.Zero, breakable: true, warning: .6f);
        Host.Step();
        SoulFireball fireball = Host.All<SoulFireball>().Single(f => f.Breakable && f.Position.X == Host.Player.CenterX);
        // During its warning the fireball does not collide, yet the wave still deactivates it.
        Assert.False(fireball.Collidable);
        Host.Wave();
        Assert.False(fireball.IsActive);
    });
}
