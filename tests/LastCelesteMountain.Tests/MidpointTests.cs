/*
 * Drives the midpoint story. A booster in the start room launches the player into
 * MidpointCutscene, which passes through the bridge room mid_intro_1 into the fall room
 * mid_intro_2 and leaves session flags set behind it. Story advances frames while pressing menu
 * confirm on alternate frames whenever a textbox shows, and the soul tests reuse it. The tests
 * cover the full run, skipping when the story was seen or a room is missing, per-room staging with
 * death mid-story, and the pure name rules Normalize and LargeLightAfterRoom.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using Element = Celeste.BinaryPacker.Element;

namespace LastCelesteMountain.Tests;

// The player spawns at (40, 168) in each room; the booster's circle (radius 16) sits in its way at x 120.
public class MidpointTests {
    static Element Start_ => Maps.Room("start", Maps.Entity("LastCelesteMountain/MidpointBooster", 120, 160));
    /// <summary>
    /// The rooms sit side by side, starting at x 0, 400 and 800 with 80 px gaps, so moving between
    /// them needs a teleport rather than a walk.
    /// </summary>
    static Element Bridge => Maps.Room("mid_intro_1", 400, 0, 320, 184);
    static Element Fall => Maps.Room("mid_intro_2", 800, 0, 320, 184);

    // Steps the story until the condition holds, closing each textbox with menu confirm.
    internal static bool Story(Func<bool> condition, float seconds) {
        bool down = false;
        return Host.Until(() => {
            // Presses only if the button was up on the frame before, so each press is a fresh one:
            // with a textbox showing the button goes down, up, down…; without one it stays up.
            down = !down && Host.All<Textbox>().Any();
            Input.MenuConfirm.SetDown(down);
            return condition();
        }, seconds);
    }

    [Fact]
    public void BoosterLaunchesTheStoryOverTheBridgeAndDownIntoTheFallRoom() => Host.Run(() => {
        Level level = Host.Start("start", Start_, Bridge, Fall);
        Player player = level.Player;
        Assert.Null(MidpointCutscene.Current);
        Engine.TimeRate = 2f;
        Input.MoveX.SetValue(1);
        // The summit launch state shows the booster has taken the player.
        Assert.True(Host.Until(() => player.StateMachine.State == Player.StSummitLaunch, 3f));
        Input.MoveX.SetValue(null);
        Assert.True(level.InCutscene);
        Assert.Same(player, MidpointCutscene.Current.LockedPlayer);
        Assert.NotEmpty(Host.All<BadelineDummy>());
        Assert.True(level.Session.GetFlag("lcm_midpoint_wind"));

        Assert.True(Story(() => level.Session.Level == "mid_intro_1", 10f));
        Host.Step();
        MidpointBridge bridge = Host.All<MidpointBridge>().Single();
        Assert.Single(Host.All<MidpointWind>());
        // The bridge stops colliding while the player is still in mid_intro_1, before the story
        // moves on.
        Assert.True(Story(() => !bridge.Collidable, 15f));
        Assert.Equal("mid_intro_1", level.Session.Level);
        Assert.True(Story(() => level.Session.Level == "mid_intro_2", 5f));
        Assert.True(Story(() => MidpointCutscene.Current == null, 30f));

        Assert.False(level.InCutscene);
        Assert.False(player.Dead);
        Assert.Equal(Player.StNormal, player.StateMachine.State);
        // (840, 168) is the fall room's spawn: room x 800 + 40, and height 184 − 16.
        Assert.Equal(new Vector2(840, 168), player.Position);
        Assert.Equal(player.Position, level.Session.RespawnPoint);
        foreach (string flag in new[] { "lcm_midpoint_seen", "lcm_wave_unlocked", "lcm_midpoint_wind", "lcm_midpoint_darkness" })
            Assert.True(level.Session.GetFlag(flag), flag);
        Assert.False(level.Session.GetFlag("last_mountain_music_paused"));
        Assert.Same(level, MidpointDarkness.Current?.Scene);
    });

    [Fact]
    public void SeenStoryOrMissingRoomsSkipTheBridge() => Host.Run(() => {
        // Without the bridge room the booster starts no story: the player walks past the booster
        // at x 120 and it stays collidable.
        Level level = Host.Start("start", Start_, Fall);
        Input.MoveX.SetValue(1);
        Assert.False(Host.Until(() => MidpointCutscene.Current != null, 2f));
        Assert.True(level.Player.X > 150f);
        Assert.Single(Host.All<MidpointBooster>(), b => b.Collidable);

        // A second Start in the same test replaces the scene with a new map and session.
        level = Host.Start("start", Start_, Bridge, Fall);
        // With the seen flag set, the booster still starts the cutscene, but it ends within a
        // second straight in the fall room at its spawn.
        level.Session.SetFlag(MidpointRooms.SeenFlag);
        Assert.True(Host.Until(() => MidpointCutscene.Current != null, 2f));
        Input.MoveX.SetValue(null);
        Assert.True(Host.Until(() => MidpointCutscene.Current == null, 1f));
        Assert.Equal("mid_intro_2", level.Session.Level);
        Assert.Equal(new Vector2(840, 168), level.Player.Position);
        Assert.Equal(Player.StNormal, level.Player.StateMachine.State);
    });

    [Fact]
    public void RoomsSetTheStageTheyBelongTo() => Host.Run(() => {
        Level level = Host.Start("start", Start_, Bridge, Fall);
        Host.Step();
        Assert.Empty(Host.All<MidpointWind>());
        Assert.Null(MidpointDarkness.Current);

        // Starting inside the bridge room begins the story there on its own, with wind and bridge
        // staged.
        level = Host.Start("mid_intro_1", Start_, Bridge, Fall);
        Assert.True(Host.Until(() => MidpointCutscene.Current != null, 1f));
        Assert.Single(Host.All<MidpointWind>());
        Assert.Single(Host.All<MidpointBridge>());

        // Dying mid-story cancels it and gives back what it took.
        level.Player.Die(Vector2.UnitY);
        // Two frames are enough for the death to end the cutscene and clear the wind and seen
        // flags.
        Host.Step(2);
        Assert.Null(MidpointCutscene.Current);
        Assert.False(level.InCutscene);
        Assert.False(level.Session.GetFlag(MidpointRooms.WindFlag));
        Assert.False(level.Session.GetFlag(MidpointRooms.SeenFlag));

        level = Host.Start("mid_intro_2", Start_, Bridge, Fall);
        Engine.TimeRate = 2f;
        // In the fall room the story also starts on its own, and it ends with the darkness flag
        // set and the darkness entity in this level.
        Assert.True(Story(() => MidpointCutscene.Current != null, 1f));
        Assert.True(Story(() => MidpointCutscene.Current == null, 20f));
        Assert.Equal("mid_intro_2", level.Session.Level);
        Assert.True(level.Session.GetFlag(MidpointRooms.DarknessFlag));
        Assert.Same(level, MidpointDarkness.Current?.Scene);
    });

    /// <summary>
    /// The rows show a lowercase prefix up to the first underscore dropped ("lvl_5_t" gives "5_t"),
    /// names without an underscore kept as they are, and null passed through.
    /// </summary>
    [Theory]
    [InlineData("lcm_01", "01")]
    [InlineData("mid_final", "final")]
    [InlineData("lvl_5_t", "5_t")]
    [InlineData("boss", "boss")]
    [InlineData("lcm01", "lcm01")]
    [InlineData(null, null)]
    public void NormalizeDropsTheChapterPrefix(string room, string normal) => Assert.Equal(normal, MidpointRooms.Normalize(room));

    /// <summary>
    /// Room "3" gives the large light whatever came before; "4" and "boss" keep the previous value,
    /// while "03", "2", "mid_intro_2" and "lcm_3" never turn it on.
    /// </summary>
    [Theory]
    [InlineData("3", false, true)]
    [InlineData("lvl_3", false, true)]
    [InlineData("4", true, true)]
    [InlineData("4", false, false)]
    [InlineData("boss", true, true)]
    [InlineData("03", true, false)]
    [InlineData("2", true, false)]
    [InlineData("mid_intro_2", true, false)]
    [InlineData("lcm_3", true, false)]
    public void LargeLightFromRoomThreeOnwards(string room, bool previous, bool large) =>
        Assert.Equal(large, MidpointDarkness.LargeLightAfterRoom(room, previous));
}
