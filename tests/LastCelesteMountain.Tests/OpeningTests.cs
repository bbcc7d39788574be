/*
 * Tests the opening cutscene. When the chapter begins in room "01" it starts at once: it locks the
 * player in the dummy state, pauses the music and mutes the rain, shows the panels, walks the
 * player in and holds Badeline's conversation before freeing the player. Elsewhere only its
 * trigger starts it, and it then shows the panels alone. FastUntil runs game time ten times faster
 * to get through the 25 s of panels, and RainVolume reads the private rain event of the storm
 * atmosphere.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using FMOD.Studio;
using Monocle;
using MonoMod.Utils;
using Xunit;
using Element = Celeste.BinaryPacker.Element;

namespace LastCelesteMountain.Tests;

// The opening: 25 s of story panels, the walk-in, Badeline's conversation (start rooms only), then the player is free.
public class OpeningTests {
    /// <summary>
    /// Full-height opening trigger, `width` px wide from x.
    /// </summary>
    static Element Trigger(int x, int width) =>
        Maps.Entity("LastCelesteMountain/Opening", x, 0, ("width", width), ("height", 184));

    // Game time runs ten times faster while the panels are shown.
    static bool FastUntil(Func<bool> condition, float gameSeconds) {
        Engine.TimeRate = 10f;
        // Frames are counted in real seconds, so 26 game seconds become 2.6 s (156 frames) at rate
        // 10; finally restores the rate even when the condition throws.
        try { return Host.Until(condition, gameSeconds / 10f); } finally { Engine.TimeRate = 1f; }
    }

    static float RainVolume() {
        // The rain event is a private field, read through DynamicData.
        new DynamicData(Host.All<StormAtmosphere>().Single()).Get<EventInstance>("rainEvent").getVolume(out float volume);
        return volume;
    }

    [Fact]
    public void PlaysOnceInTheStartRoomWhenTheChapterBeginsThere() => Host.Run(() => {
        // Beginning the chapter in "01" starts the opening without touching the trigger at x 100
        // to 116.
        Level level = Host.Start("01", Maps.Room("01", Trigger(100, 16)));
        Player player = level.Player;
        OpeningCutscene opening = OpeningCutscene.Current;
        Assert.NotNull(opening);
        Assert.Same(player, opening.LockedPlayer);
        Assert.True(level.InCutscene);
        Assert.Equal(Player.StDummy, player.StateMachine.State);
        Assert.True(level.Session.GetFlag(MountainMusic.PauseFlag));
        Assert.Equal(0f, RainVolume());

        // The player waits through the panels, then walks in from the left edge to the entrance mark.
        Assert.True(FastUntil(() => player.X != 40f, 26f));
        // The walk-in begins with the player placed at the room's left edge.
        Assert.True(player.X < 10f);
        Assert.True(Host.Until(() => Host.All<Textbox>().Any(), 3f));
        // By the time a textbox shows, the walk-in has stopped at x 44.
        Assert.Equal(44f, player.X);
        Assert.Single(Host.All<BadelineDummy>());
        Host.Seconds(1f);
        Assert.True(Host.All<Textbox>().Single().Opened);
        Assert.Same(opening, OpeningCutscene.Current);

        // Held down, confirm closes each textbox of the conversation.
        Input.MenuConfirm.SetDown(true);
        Assert.True(Host.Until(() => OpeningCutscene.Current == null, 5f));
        Assert.False(level.InCutscene);
        Assert.Empty(Host.All<BadelineDummy>());
        Assert.Equal(Player.StNormal, player.StateMachine.State);
        Assert.True(player.Collidable);
        Assert.True(level.Session.GetFlag(OpeningCutscene.SeenFlag));
        Assert.True(level.Session.GetFlag("lcm_start_conversation_seen"));
        Assert.False(level.Session.GetFlag(MountainMusic.PauseFlag));
        // Once the opening ends, the rain returns to 0.16.
        Assert.Equal(.16f, RainVolume());

        // Its trigger does not start it again.
        Input.MoveX.SetValue(1);
        // Left past 116 means the player crossed the whole trigger.
        Assert.True(Host.Until(() => player.Left > 116f, 2f));
        Assert.Null(OpeningCutscene.Current);
        Assert.False(level.InCutscene);
    });

    [Fact]
    public void ElsewhereOnlyTheTriggerStartsItAndItShowsOnlyThePanels() => Host.Run(() => {
        // Room "a" at x 0 holds the trigger at x 80 to 96; room "01" is the next room to the
        // right.
        Level level = Host.Start("a", Maps.Room("a", Trigger(80, 16)), Maps.Room("01", 320, 0, 320, 184));
        Assert.Null(OpeningCutscene.Current);
        // Teleporting into "01" checks that reaching the start room later does not start the
        // opening.
        level.TeleportTo(level.Player, "01", Player.IntroTypes.Transition);
        Host.Step();
        Assert.Null(OpeningCutscene.Current); // a start room, but the chapter did not begin here
        level.TeleportTo(level.Player, "a", Player.IntroTypes.Transition);

        Input.MoveX.SetValue(1);
        Assert.True(Host.Until(() => OpeningCutscene.Current != null, 1f));
        Player player = level.Player;
        Assert.Same(player, OpeningCutscene.Current.LockedPlayer);
        Assert.Equal(Player.StDummy, player.StateMachine.State);
        float x = player.X;
        bool talked = false;
        // talked records whether a textbox showed on any frame up to the end; 27 game seconds take
        // 2.7 s of real time.
        Assert.True(FastUntil(() => { talked |= Host.All<Textbox>().Any(); return OpeningCutscene.Current == null; }, 27f));
        Assert.False(talked);
        // The player never moves, so no walk-in happened.
        Assert.Equal(x, player.X);
        Assert.Equal(Player.StNormal, player.StateMachine.State);
        Assert.True(level.Session.GetFlag(OpeningCutscene.SeenFlag));
        Assert.False(level.Session.GetFlag("lcm_start_conversation_seen"));
    });
}
