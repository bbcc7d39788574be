using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Xunit;

namespace LastCelesteMountain.Tests;

// The player stands at (40, 168) inside a zone over the left of the room, 48 px teleports.
public class TeleportTests {
    /// <summary>
    /// The zone spans x 0 to 120 and y 100 to 168, covering the player at (40, 168).
    /// </summary>
    static Level Start(params BinaryPacker.Element[] entities) => Host.Start("a", Maps.Room("a",
        new[] { Maps.Entity("LastCelesteMountain/TeleportZone", 0, 100, ("width", 120), ("height", 68), ("distance", 48f)) }
            .Concat(entities).ToArray()));

    // Holds Grab aiming for a few frames, then releases it.
    static void Teleport(Vector2 aim) {
        Input.Grab.SetDown(true);
        Input.Aim.SetValue(aim);
        // Several frames of aim fill the direction buffer before the release.
        Host.Step(4);
        Input.Grab.SetDown(false);
        // The teleport happens on the frame after Grab is released.
        Host.Step();
    }

    [Fact]
    public void HoldAimReleaseLandsDistanceAway() => Host.Run(() => {
        Start();
        Input.Grab.SetDown(true);
        Input.Aim.SetValue(new Vector2(1f, -1f));
        Host.Step(4);
        Assert.Single(Host.All<TeleportAimEffect>());
        // Aiming alone does not move the player.
        Assert.Equal(new Vector2(40f, 168f), Host.Player.Position);
        Input.Grab.SetDown(false);
        Host.Step();
        // 48 px at 45 degrees is 33.94 px on each axis, rounded to whole pixels.
        Assert.Equal(new Vector2(74f, 134f), Host.Player.Position);
        Assert.True(Host.Until(() => !Host.All<TeleportAimEffect>().Any(), 1f));
    });

    [Theory]
    [InlineData(-1f, 0f)] // 48 px left of x 40 is outside the room
    [InlineData(1f, 0f)]  // lands inside the block
    public void RefusedOutOfBoundsOrInsideASolid(float x, float y) => Host.Run(() => {
        // The block spans x 80 to 96. Going 48 px right from x 40 lands at 88, inside it.
        Start(Maps.Entity("LastCelesteMountain/WaveBlock", 80, 136, ("width", 16), ("height", 32)));
        Teleport(new Vector2(x, y));
        Assert.Equal(new Vector2(40f, 168f), Host.Player.Position);
    });

    [Fact]
    public void CommitTakesTheMajorityOfTheLastThreeAimsTiesToTheNewest() {
        Vector2 right = Vector2.UnitX, up = -Vector2.UnitY, down = Vector2.UnitY;
        TeleportDirectionBuffer buffer = new();
        // With the buffer empty, the aim passed to Commit is used.
        Assert.Equal(down, buffer.Commit(down));
        foreach (Vector2 v in new[] { right, up, right }) buffer.Push(v);
        Assert.Equal(right, buffer.Commit(down));
        buffer.Push(up);
        Assert.Equal(up, buffer.Commit(down)); // up, right, up
        buffer.Push(down);
        Assert.Equal(down, buffer.Commit(right)); // right, up, down: a tie, the newest
        // After Reset only two aims are held. One each is a tie, so the newest, up, wins.
        buffer.Reset();
        buffer.Push(right);
        buffer.Push(up);
        Assert.Equal(up, buffer.Commit(down));
    }

    [Fact]
    public void LandingTargetRoundsToWholePixels() =>
        // (85.25, 122.75) rounds to the nearest pixel on each axis.
        Assert.Equal(new Vector2(85f, 123f), TeleportLanding.Target(new Vector2(40f, 168f), Vector2.Normalize(new Vector2(1f, -1f)), 64f));
}
