/*
 * Tests the soul mechanics. A wave controller lets the Shockwave binding fire waves, a SoulEnemy
 * loses one health per wave that hits it, a SoulDoor holds until no living soul of its room is
 * left, and the SoulBoss fight runs through its phases into mid_final. Press holds the binding for
 * one frame and then releases it for one. Run and Times drive the boss's pattern classes frame by
 * frame at 60 Hz without the game and compare the gaps between their events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using Element = Celeste.BinaryPacker.Element;

namespace LastCelesteMountain.Tests;

// The player spawns at (40, 168), centre (40, 162.5); a wave reaches 24 px from that centre.
public class SoulTests {
    /// <summary>
    /// The cooldown attribute sets the time between waves the controller allows.
    /// </summary>
    static Element Controller(float cooldown) => Maps.Entity("LastCelesteMountain/WaveController", 0, 0, ("cooldown", cooldown));
    static Element Enemy(float x, float y) => Maps.Entity("LastCelesteMountain/SoulEnemy", x, y);

    static void Press() {
        Host.Shockwave.SetDown(true);
        Host.Step();
        Host.Shockwave.SetDown(false);
        Host.Step();
    }

    /// <summary>
    /// Measured from the entity's position to the player's centre, the point a wave spreads from.
    /// </summary>
    static float Distance(Entity e) => Vector2.Distance(e.Position, Host.Player.Center);

    [Fact]
    public void DoorHoldsUntilTheWaveBreaksTheChasingSoul() => Host.Run(() => {
        // The door stands at x 200 to 216, reaching from the top to the floor at 168; the soul
        // starts up and to the left of the spawn.
        Level level = Host.Start("a", Maps.Room("a", Controller(0.4f), Enemy(20, 120),
            Maps.Entity("LastCelesteMountain/SoulDoor", 200, 0, ("width", 16), ("height", 168))));
        SoulEnemy enemy = Host.All<SoulEnemy>().Single();
        SoulDoor door = Host.All<SoulDoor>().Single();
        Player player = level.Player;

        Input.MoveX.SetValue(1);
        // Speed turning negative marks the player thrown back off the closed door.
        Assert.True(Host.Until(() => player.Speed.X < 0f, 4f));
        Assert.True(player.Right <= door.Left && door.Collidable && !door.Opening);
        Input.MoveX.SetValue(null);

        float far = Distance(enemy);
        // The soul starts over 100 px away and is waited for until it chases within 28 px, inside
        // the wave's 24 px reach plus some slack.
        Assert.True(Host.Until(() => Distance(enemy) < 28f, 10f));
        Assert.True(far > 100f);
        // Each press is followed by 0.4 s, the controller's cooldown, so the next press can fire a
        // wave.
        for (int hits = 1; hits <= SoulEnemy.RequiredWaves; hits++) {
            Press();
            Host.Seconds(0.4f);
            Assert.Equal(SoulEnemy.RequiredWaves - hits, enemy.Health);
        }
        Assert.False(enemy.Collidable);
        Assert.True(Host.Until(() => door.Opening && !door.Collidable, 0.5f));

        Input.MoveX.SetValue(1);
        Assert.True(Host.Until(() => player.Left > door.Right, 2f));
        Assert.False(player.Dead);
    });

    [Fact]
    public void SoulKillsOnTouch() => Host.Run(() => {
        Level level = Host.Start("a", Maps.Room("a", Enemy(100, 150)));
        Assert.True(Host.Until(() => level.Player.Dead, 6f));
    });

    [Fact]
    public void DoorOpensWhenNoLivingSoulOfItsRoomIsLeft() => Host.Run(() => {
        // Builds a soul without a map: the private HomeRoom is set by reflection and waves are
        // applied straight through WaveHit.
        SoulEnemy Soul(string room, int waves) {
            var enemy = new SoulEnemy(new EntityData { Values = new() }, Vector2.Zero);
            typeof(SoulEnemy).GetProperty("HomeRoom", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(enemy, room);
            for (int i = 0; i < waves; i++) enemy.WaveHit();
            return enemy;
        }
        Assert.True(SoulDoor.CanOpen(new SoulEnemy[0], "a"));
        // A soul of room "a" hit three times no longer blocks, and one of another room never does;
        // one of "a" hit twice does.
        Assert.True(SoulDoor.CanOpen(new[] { Soul("b", 0), Soul("a", 3) }, "a"));
        Assert.False(SoulDoor.CanOpen(new[] { Soul("b", 3), Soul("a", 2) }, "a"));
    });

    [Theory]
    [InlineData(-5f, 20f, 0f, 20f)]   // outside: the nearest point of the door
    [InlineData(20f, 40f, 16f, 30f)]  // outside a corner: the corner
    [InlineData(2f, 15f, 3f, 15f)]    // inside, nearest the left edge: pushed out to the left
    [InlineData(14f, 15f, 13f, 15f)]  // nearest the right edge
    [InlineData(8f, 1f, 8f, 2f)]      // nearest the top
    [InlineData(8f, 29f, 8f, 28f)]    // nearest the bottom
    public void RepelOriginPushesOutThroughTheNearestSide(float x, float y, float ox, float oy) =>
        Assert.Equal(new Vector2(ox, oy), SoulDoor.RepelOrigin(new Vector2(x, y), new Rectangle(0, 0, 16, 30)));

    // The boss hovers at (160, 130 ± 3); the intro walks the player to its node (160, 168), centre 32.5 px
    // below it, inside the wave's reach of the boss (24 + 16).
    [Fact]
    public void WavesTakeTheSoulThroughItsPhasesToTheFinalRoom() => Host.Run(() => {
        Element boss = Maps.Entity("LastCelesteMountain/SoulBoss", 160, 130);
        // The boss's node is where the intro walks the player: 160 past the room's left edge.
        boss.Children.Add(new Element { Name = "node", Attributes = { ["x"] = 160f, ["y"] = 168f } });
        // The final room sits at x 400, so its spawn is (440, 168).
        Level level = Host.Start("boss", Maps.Room("boss", Controller(0.1f), boss), Maps.Room("mid_final", 400, 0, 320, 184));
        SoulBoss soul = Host.All<SoulBoss>().Single();
        Player player = level.Player;
        Engine.TimeRate = 2f;
        // The intro starts on its own within half a second of real time.
        Assert.True(Host.Until(() => SoulBossCutscene.Current != null, 0.5f));
        Assert.Equal(Player.StDummy, player.StateMachine.State);
        Assert.True(MidpointTests.Story(() => SoulBossCutscene.Current == null, 6f));
        Assert.True(soul.CombatActive);
        Assert.Equal(new Vector2(160, 168), player.Position);
        Assert.Equal(2, Host.All<SoulBossBarrier>().Count());
        Assert.Single(Host.All<SoulBossHud>());
        Assert.Same(level, SoulBossMusic.Current?.Scene);

        player.Collidable = false; // no fireball or summoned soul ends the run
        var titles = new List<string>();
        // One press per loop; health falls by one only when the boss was vulnerable at the press.
        while (soul.Health > 0) {
            int health = soul.Health;
            bool vulnerable = soul.Vulnerable;
            Press();
            // Seven frames after Press, the wave is over before the health check.
            Host.Step(7); // the wave has run out
            Assert.Equal(vulnerable ? health - 1 : health, soul.Health);
            // The first loop that sees a new title checks the phase's entry: health 50 in phase 2
            // and 25 in phase 3, not yet vulnerable, and as many living souls as the phase number.
            if (soul.PhaseTitle != null && !titles.Contains(soul.PhaseTitle)) {
                titles.Add(soul.PhaseTitle);
                Assert.Equal(soul.Phase == 2 ? 50 : 25, soul.Health);
                Assert.False(soul.Vulnerable);
                Assert.Equal(soul.Phase, Host.All<SoulEnemy>().Count(e => e.IsAlive));
                // Phase 2 is expected to bring a scatter attack and phase 3 an orange ring.
                Func<SoulFireball, bool> attack = soul.Phase == 2 ? f => f.Scatter : f => f.OrangeRing;
                Assert.True(Host.Until(() => Host.All<SoulFireball>().Any(attack), 8f));
            }
        }
        Assert.Equal(new[] { "Phase II", "Phase III" }, titles);
        Assert.True(soul.Dying);

        Assert.True(MidpointTests.Story(() => SoulBossCutscene.Current != null, 2f));
        Assert.True(MidpointTests.Story(() => SoulBossCutscene.Current == null, 10f));
        Assert.Equal("mid_final", level.Session.Level);
        Assert.True(level.Session.GetFlag(SoulBoss.DefeatedFlag));
        Assert.True(level.Session.GetFlag("lcm_soul_final_seen"));
        // (440, 168) is mid_final's spawn: room x 400 + 40.
        Assert.Equal(new Vector2(440, 168), player.Position);
        Assert.Equal(Player.StNormal, player.StateMachine.State);
        Assert.False(player.Dead);
        Assert.Empty(Host.All<SoulBoss>());
    });

    // Walked into, the boss room's intro waits out the transition, then walks the player to the boss's node;
    // killed in the fight, the player is back there in the room made again: the intro skips the walk, the
    // fight begins again with a whole boss and its music plays on.
    [Fact]
    public void AfterADeathTheFightBeginsAgainWithoutTheWalk() => Host.Run(() => {
        Element boss = Maps.Entity("LastCelesteMountain/SoulBoss", 160, 130);
        boss.Children.Add(new Element { Name = "node", Attributes = { ["x"] = 160f, ["y"] = 168f } });
        // The boss room is at x 320, so its node is at 320 + 160 = 480 in level space.
        Level level = Host.Start("a", Maps.Room("a"), Maps.Room("boss", 320, 0, 320, 184, Controller(0.1f), boss));
        Input.MoveX.SetValue(1);
        Assert.True(Host.Until(() => level.Transitioning, 4f));
        Input.MoveX.SetValue(null);
        // For the first 0.4 s neither the intro starts nor the transition ends, showing that the
        // intro waits for the transition.
        Assert.False(Host.Until(() => SoulBossCutscene.Current != null || !level.Transitioning, .4f));
        Assert.True(Host.Until(() => SoulBossCutscene.Current != null, .6f));
        Engine.TimeRate = 2f;
        Assert.True(Host.Until(() => SoulBossCutscene.Current == null, 2.2f)); // 1.45 s walk, 2.15 s title
        Assert.Equal(new Vector2(480, 168), level.Player.Position);
        Assert.True(Host.All<SoulBoss>().Single().CombatActive);

        Player dead = level.Player;
        // With the player collidable the fight kills the player within 20 s.
        Assert.True(Host.Until(() => dead.Dead, 20f));
        // A different Player object shows the room was made again after the death.
        Assert.True(Host.Until(() => level.Player != dead, 1f));
        Assert.Equal(new Vector2(480, 168), level.Player.Position);
        SoulBoss again = Host.All<SoulBoss>().Single();
        // 60 is the full health of a new fight.
        Assert.Equal(60, again.Health);
        Assert.True(Host.Until(() => SoulBossCutscene.Current != null, .2f));
        Assert.True(Host.Until(() => SoulBossCutscene.Current == null, 1.2f)); // the title alone
        Assert.True(again.CombatActive);
        Assert.Same(level, SoulBossMusic.Current?.Scene);
    });

    /// <summary>
    /// Plain class tests without the game thread.
    /// </summary>
    [Fact]
    public void HealthFallsOnlyWhenVulnerableAndSetsThePhase() {
        var health = new SoulBossHealth();
        Assert.Equal((60, 1), (health.Health, health.Phase));
        Assert.False(health.Hit(false));
        Assert.Equal(60, health.Health);
        var phases = new List<int>();
        while (health.Hit(true)) phases.Add(health.Phase);
        Assert.Equal(0, health.Health);
        // 60 true hits in all, the 61st call at 0 returning false: hits 1–9 leave phase 1 (health
        // 59–51), hits 10–34 phase 2 (50–26) and hits 35–60 phase 3 (25–0).
        Assert.Equal(new[] { 9, 25, 26 }, phases.GroupBy(p => p).Select(g => g.Count()));
        // Index 9 is the 10th hit, down to 50, and index 34 the 35th, down to 25, each the first
        // hit of its new phase.
        Assert.Equal((2, 3), (phases[9], phases[34]));
    }

    // Runs a pattern for the time at 60 frames a second: the (time, value) of each frame it answered.
    static List<(float at, int value)> Run(float seconds, Func<float, float, int> tick) {
        var events = new List<(float, int)>();
        // Frame n runs at time n / 60 with a step of 1/60 s; a negative value means the pattern
        // did nothing that frame.
        for (int frame = 1; frame <= seconds * 60; frame++) {
            int value = tick(frame / 60f, 1 / 60f);
            if (value >= 0) events.Add((frame / 60f, value));
        }
        return events;
    }

    // Each time, measured from the one before, to within a frame and a half.
    static void Times(float[] expected, IEnumerable<(float at, int value)> events) {
        float[] actual = events.Select(e => e.at).ToArray();
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++) {
            // Each gap is taken from the previous actual event, so timing errors don't add up
            // along the list.
            float gap = actual[i] - (i > 0 ? actual[i - 1] : 0f), want = expected[i] - (i > 0 ? expected[i - 1] : 0f);
            // Allows 0.01 s early and 0.025 s late, one and a half frames.
            Assert.InRange(gap, want - 0.01f, want + 0.025f);
        }
    }

    [Fact]
    public void PhaseTwoRunsFiveOneThreeAndWaitsForAClearField() {
        var pattern = new SoulPhaseTwoPattern();
        // Only positive skill numbers are counted as events.
        var events = Run(17f, (t, dt) => pattern.Tick(dt, true) is int skill and > 0 ? skill : -1);
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 3, 3, 3, 1 }, events.Select(e => e.value));
        Times(new[] { 1.2f, 3f, 4.8f, 6.6f, 8.4f, 9.3f, 10.2f, 12.7f, 15.2f, 16.1f }, events);

        pattern.Reset();
        // With the field clear only from 12 s, the five 1s still come, then skill 2 waits, and 17
        // s leaves room for just eight events.
        events = Run(17f, (t, dt) => pattern.Tick(dt, t >= 12f) is int skill and > 0 ? skill : -1);
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 3, 3 }, events.Select(e => e.value));
        Assert.InRange(events[5].at, 12.85f, 12.92f); // 0.9 s after the field cleared
    }

    [Fact]
    public void RingsLaunchOneAtATimeThenRest() {
        var pattern = new SoulRingPattern();
        // Values are ring indices 0 to 2, 1.5 s apart, with a 4.85 s rest before the next set.
        var events = Run(14f, (t, dt) => pattern.Tick(dt, true));
        Assert.Equal(new[] { 0, 1, 2, 0, 1, 2 }, events.Select(e => e.value));
        Times(new[] { 2.85f, 4.35f, 5.85f, 10.7f, 12.2f, 13.7f }, events);

        pattern = new SoulRingPattern();
        // Firing is held between 2.5 and 3.5 s, so the first ring goes at 3.5 s, as soon as it is
        // allowed, and the rest follow 1.5 s apart.
        events = Run(9f, (t, dt) => pattern.Tick(dt, t < 2.5f || t >= 3.5f));
        Times(new[] { 3.5f, 5f, 6.5f }, events);
    }

    [Fact]
    public void ScatterFormsThenLaunchesOnceWhenItMayFire() {
        var pattern = new SoulScatterPattern();
        // Held until 2 s, the scatter launches exactly then and only once, and its spread is then
        // 1.
        var events = Run(5f, (t, dt) => pattern.Tick(dt, t >= 2f) ? 1 : -1);
        Times(new[] { 2f }, events);
        Assert.Equal(1f, pattern.Spread);

        pattern = new SoulScatterPattern();
        // Never held, it launches once, 1.45 s in.
        Times(new[] { 1.45f }, Run(5f, (t, dt) => pattern.Tick(dt, true) ? 1 : -1));
    }
}
