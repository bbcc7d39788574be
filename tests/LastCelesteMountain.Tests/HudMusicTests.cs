/*
 * Tests the on-screen tutorial and the mod's music. Drawn renders one entity alone into an
 * off-screen target the size of the back buffer and reads its pixels back. Channel reads the
 * private FMOD channel of the current MountainMusic, and Playing compares its position across one
 * frame to tell whether the music moves on. Control builds a full-height, 40 px wide music
 * control, and the loop-point theory calls MusicLoop.Bounds directly without the game thread.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using Xunit;
using Element = Celeste.BinaryPacker.Element;

namespace LastCelesteMountain.Tests;

// The player stands at (40, 168) and walks right at up to 90 px/s.
public class HudMusicTests {

    // Draws the HUD entity alone as the level does (1920x1080 scaled onto the window) and reads it back.
    static Color[] Drawn(Entity entity, out int width) {
        GraphicsDevice device = Engine.Instance.GraphicsDevice;
        // Same size as the back buffer Host sets up, 320 by 180.
        width = device.PresentationParameters.BackBufferWidth;
        using RenderTarget2D target = new(device, width, device.PresentationParameters.BackBufferHeight);
        device.SetRenderTarget(target);
        // Cleared to transparent, so any pixel with nonzero alpha was drawn by the entity.
        device.Clear(Color.Transparent);
        HiresRenderer.BeginRender();
        entity.Render();
        HiresRenderer.EndRender();
        device.SetRenderTarget(null);
        Color[] pixels = new Color[target.Width * target.Height];
        target.GetData(pixels);
        return pixels;
    }

    [Fact]
    public void TheTutorialShowsOnlyWhileThePlayerIsInItsArea() => Host.Run(() => {
        Host.Start("a", Maps.Room("a", Maps.Entity("LastCelesteMountain/MechanicTutorial", 0, 0, ("width", 100), ("height", 184))));
        MechanicTutorial tutorial = Host.All<MechanicTutorial>().Single();
        Color[] shown = Drawn(tutorial, out int width);
        // The row maps y 97 of the 1920-wide HUD onto the window: with width 320 it is 320 × 97 /
        // 1920 = 16 in integer maths, so the index is 16 × 320 + 160 = 5280; alpha 0.8 is about
        // 204.
        Assert.InRange(shown[width * 97 / 1920 * width + width / 2].A, 200, 208); // its panel's middle (960, 97), black at 0.8
        Input.MoveX.SetValue(1);
        // Left past 100 means the player has left the tutorial's 100 px area.
        Assert.True(Host.Until(() => Host.Player.Left > 100f, 2f));
        Assert.All(Drawn(tutorial, out _), pixel => Assert.Equal(0, pixel.A));
    });

    /// <summary>
    /// The channel is a private field, so it is read through DynamicData.
    /// </summary>
    static FMOD.Channel Channel() => new DynamicData(MountainMusic.Current).Get<FMOD.Channel>("channel");

    // Whether the music's position moves on over a frame.
    static bool Playing() {
        Channel().getPosition(out uint before, FMOD.TIMEUNIT.MS);
        Host.Step();
        Channel().getPosition(out uint after, FMOD.TIMEUNIT.MS);
        // An unchanged millisecond position over one frame counts as not playing.
        return after != before;
    }

    /// <summary>
    /// Width and height are appended after the caller's values, so they override any given ones;
    /// the control spans x to x + 40 and the whole room height.
    /// </summary>
    static Element Control(int x, params (string, object)[] values) =>
        Maps.Entity("LastCelesteMountain/MusicControl", x, 0, values.Concat(new (string, object)[] { ("width", 40), ("height", 184) }).ToArray());

    [Fact]
    public void MusicPlaysAndTheControlPausesItWhileThePlayerIsInside() => Host.Run(() => {
        // The control covers x 100 to 140, to the right of the spawn at x 40.
        Level level = Host.Start("a", Maps.Room("a", Control(100, ("restoreOnLeave", true))));
        MountainMusic music = MountainMusic.Current;
        Assert.Same(level, music.Scene);
        Channel().getPosition(out uint from, FMOD.TIMEUNIT.MS);
        Host.Step(30);
        Channel().getPosition(out uint to, FMOD.TIMEUNIT.MS);
        Assert.InRange(to - from, 495u, 505u); // half a second of music in 30 frames

        Input.MoveX.SetValue(1);
        // Walking right enters the control and sets the pause flag; walking on leaves it at x 140,
        // where restoreOnLeave clears the flag again.
        Assert.True(Host.Until(() => level.Session.GetFlag(MountainMusic.PauseFlag), 2f));
        Assert.False(Playing());
        Assert.True(Host.Until(() => !level.Session.GetFlag(MountainMusic.PauseFlag), 2f));
        Assert.True(Playing());
        // Pausing and resuming keep the same music instance rather than making a new one.
        Assert.Same(music, MountainMusic.Current);
    });

    [Fact]
    public void AnUnpausingControlClearsTheMidpointWeather() => Host.Run(() => {
        // This control, at x 60 to 100, sets paused to false.
        Level level = Host.Start("a", Maps.Room("a", Control(60, ("paused", false))));
        foreach (string flag in new[] { "lcm_midpoint_wind", "lcm_midpoint_darkness", "lcm_midpoint_large_light" })
            level.Session.SetFlag(flag);
        Host.Step();
        Assert.False(Playing()); // the midpoint's wind silences it
        Input.MoveX.SetValue(1);
        Assert.True(Host.Until(() => !level.Session.GetFlag("lcm_midpoint_wind"), 1f));
        Assert.False(level.Session.GetFlag(MountainMusic.PauseFlag));
        Assert.False(level.Session.GetFlag("lcm_midpoint_darkness"));
        Assert.False(level.Session.GetFlag("lcm_midpoint_large_light"));
        Assert.True(Playing());
        // Without restoreOnLeave, leaving keeps the music on.
        Assert.True(Host.Until(() => Host.Player.Left > 100f, 1f));
        Assert.True(Playing());
    });

    /// <summary>
    /// Only the named tracks at the lengths listed get the special marks; the same names at other
    /// lengths, and any other file, loop from 0 to length − 1, and length 0 gives 0 to 0.
    /// </summary>
    [Theory]
    [InlineData("moonsliders.mp3", 153024u, 1400u, 150850u)]
    [InlineData("music/Moonsliders.MP3", 152600u, 1400u, 150850u)]
    [InlineData("moonsliders.mp3", 152400u, 0u, 152399u)]
    [InlineData("should have been.mp3", 171240u, 0u, 169750u)]
    [InlineData("should have been.mp3", 171800u, 0u, 171799u)]
    [InlineData("fin.mp3", 171240u, 0u, 171239u)]
    [InlineData("fin.mp3", 0u, 0u, 0u)]
    public void LoopPointsAreSpecialOnlyForTheRealTracks(string file, uint length, uint start, uint end) =>
        Assert.Equal(new[] { start, end }, MusicLoop.Bounds(file, length));
}
