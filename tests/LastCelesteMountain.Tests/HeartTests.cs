using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using Element = Celeste.BinaryPacker.Element;

namespace LastCelesteMountain.Tests;

/// <summary>
/// Each test here runs on the game's thread through Host.Run, which resets input and time rate
/// afterwards.
/// </summary>
public class HeartTests {
    // The black heart takes the player to the sanctum; after the talk the final heart, 24 px above the
    // sanctum's floor and hit in a dash, registers the heart gem, rolls the credits and completes the area.
    [Fact]
    public void BlackHeartLeadsThroughTheSanctumToTheEnding() => Host.Run(() => {
        // The black heart stands at x 100, right of the spawn at x 40, so walking right reaches
        // it. The heart room lies at x 400 and is 320 by 96.
        Level level = Host.Start("gate",
            Maps.Room("gate", Maps.Entity("LastCelesteMountain/BlackCrystalHeart", 100, 160)),
            Maps.Room("heart", 400, 0, 320, 96));
        Engine.TimeRate = 4f; // the same routines, fewer frames
        Input.MoveX.SetValue(1);
        // Walking into the black heart starts the ending cutscene; 3 s at time rate 4 is enough
        // for that.
        Assert.True(Host.Until(() => HeartEndingCutscene.Current != null, 3));
        // Released so the player stands still once the cutscene has moved them to the sanctum.
        Input.MoveX.SetValue(null);
        Assert.True(Host.Until(() => level.Session.Level == "heart", 3));
        Assert.True(Host.Until(() => Host.All<Textbox>().Any(), 5));

        BlackCrystalHeart final = Host.All<BlackCrystalHeart>().Single();
        Assert.True(final.FinalHeart);
        // This is (160, 56) from the room's origin at (400, 0). The staging test expects the same
        // (160, 56) in a room at the origin.
        Assert.Equal(new Vector2(560, 56), final.Position);
        // Held down, confirm runs the talk through to its end.
        Input.MenuConfirm.SetDown(true);
        Assert.True(Host.Until(() => HeartEndingCutscene.Current == null, 5));
        Input.MenuConfirm.SetDown(false);
        Assert.True(level.Session.GetFlag("lcm_ending_conversation_seen"));
        Player player = Host.Player;
        // This is the sanctum's spawn: (40, 96 − 16) from the room's origin.
        Assert.Equal(new Vector2(440, 80), player.Position);

        Input.MoveX.SetValue(1);
        // Stops 8 px short of the heart's x, beneath it.
        Assert.True(Host.Until(() => player.X >= 552, 2));
        Input.MoveX.SetValue(0);
        Input.Jump.SetDown(true);
        Host.Seconds(1);
        Assert.False(final.Taken); // jumped into, it only bounces the player: only a dash breaks it
        Assert.Null(HeartEndingCutscene.Current);

        // Dashes straight up into the heart from beneath it.
        Input.Aim.SetValue(-Vector2.UnitY);
        Input.Dash.SetDown(true);
        Assert.True(Host.Until(() => final.Taken, 1));
        Assert.True(HeartEndingCutscene.Current?.IsCredits);
        Assert.True(level.Session.HeartGem);
        Assert.Contains(level.Session.Area, SaveData.Instance.HeartGems);
        // The credits come first; the area completes only once they have run.
        Assert.False(level.Completed);
        // Raised so the credits run out within the 3 s wait.
        Engine.TimeRate = 30f;
        Assert.True(Host.Until(() => level.Completed, 3));
    });

    // A black heart whose room is missing from the map stays whole and leaves the player playing.
    [Fact]
    public void GatewayToAMissingRoomIsRefused() => Host.Run(() => {
        Level level = Host.Start("gate", Maps.Room("gate",
            Maps.Entity("LastCelesteMountain/BlackCrystalHeart", 60, 160, ("targetRoom", "nowhere"))));
        Input.MoveX.SetValue(1);
        Host.Step(30);
        // Past x 75 the player has walked through the heart's spot at x 60, so the heart was
        // touched and refused.
        Assert.True(Host.Player.X > 75);
        Assert.False(Host.All<BlackCrystalHeart>().Single().Taken);
        Assert.Null(HeartEndingCutscene.Current);
        Assert.False(level.InCutscene);
        Assert.Equal("gate", level.Session.Level);
    });

    // Rooms are staged by the name the map gives them ("lvl_" and ":..." are dropped by the room hook):
    // fin_1 opens with its cutscene, fin_N gets the core backdrop, to_fin the mist, heart the sanctum's
    // entrance; anything else stays outdoors with the rain.
    [Theory]
    [InlineData("fin_1", "HeartFinalCutscene")]
    [InlineData("lvl_fin_3", "HeartCoreBackdrop")]
    [InlineData("to_fin:b", "HeartSeamMist")]
    [InlineData("lvl_heart", "HeartEndingCutscene")]
    [InlineData("fin", "RainLens")]
    public void RoomsAreStagedByTheirMapName(string room, string staged) => Host.Run(() => {
        // This is the default room: 320 by 184 at the origin.
        Host.Start(room, Maps.Room(room));
        // One frame lets the room hook add its staging.
        Host.Step();
        Assert.Contains(Host.All<Entity>(), e => e.GetType().Name == staged);
        // Rain belongs only to rooms with no other staging.
        Assert.Equal(staged == "RainLens", Host.All<RainLens>().Any());
        if (staged == "HeartEndingCutscene") {
            Assert.False(HeartEndingCutscene.Current.IsCredits);
            Assert.Contains(Host.All<BlackCrystalHeart>(), h => h.FinalHeart && h.Position == new Vector2(160, 56));
        }
    });

    // The core's double beat: full at 12% of the period, a softer second beat at 27%, quiet between;
    // the period shortens with tension, negative time wraps, and a beat counts once when crossed.
    [Fact]
    public void CoreBeatsTwicePerPeriod() => Host.Run(() => {
        // The expected values fall on 0.52 + 0.048 per room number (fin_8: 0.52 + 0.384 = 0.904),
        // capped at 1. A fin_ room with no number gets 0.65, as does a room outside fin_.
        Assert.Equal(0.568f, HeartCoreBackdrop.TensionForRoom("fin_1"), 3);
        Assert.Equal(0.904f, HeartCoreBackdrop.TensionForRoom("fin_8"), 3);
        Assert.Equal(1f, HeartCoreBackdrop.TensionForRoom("fin_20"));
        Assert.Equal(0.65f, HeartCoreBackdrop.TensionForRoom("fin_x"));
        Assert.Equal(0.65f, HeartCoreBackdrop.TensionForRoom("boss"));
        foreach (float tension in new[] { 0.5f, 0.65f, 1f }) {
            float period = HeartCoreBackdrop.HeartPeriod(tension);
            // Three whole periods later, the full beat repeats.
            Assert.Equal(1f, HeartCoreBackdrop.HeartPulse(3 * period + 0.12f * period, tension), 2);
            Assert.Equal(0.6f, HeartCoreBackdrop.HeartPulse(0.27f * period, tension), 2);
            Assert.True(HeartCoreBackdrop.HeartPulse(0.6f * period, tension) < 0.01f);
            // −0.88 of a period wraps to 0.12.
            Assert.Equal(HeartCoreBackdrop.HeartPulse(0.12f * period, tension), HeartCoreBackdrop.HeartPulse(-0.88f * period, tension), 3);
            // Going from 1.10 to 1.13 periods passes the full beat at 1.12.
            Assert.True(HeartCoreBackdrop.CrossedBeat(1.1f * period, 1.13f * period, tension));
            // This span passes the softer beat at 1.27 but stops before 2.12, and still counts as
            // no crossing: only the full beat counts.
            Assert.False(HeartCoreBackdrop.CrossedBeat(1.13f * period, 2.1f * period, tension));
        }
        // The period shortens by 0.275 s between tension 0.2 and tension 1.
        Assert.Equal(1.775f, HeartCoreBackdrop.HeartPeriod(0.2f), 3);
        Assert.Equal(1.5f, HeartCoreBackdrop.HeartPeriod(1f), 3);
    });

    // Lava is told by its un-premultiplied colour and turns a shimmering grey of the same alpha;
    // rock darkens to at most 210, transparency stays.
    [Fact]
    public void LavaVeinsAreFoundAndGreyed() => Host.Run(() => {
        Assert.True(HeartCoreBackdrop.IsLava(new Color(220, 120, 40)));
        // This colour is premultiplied at alpha 128. Un-premultiplied it is about (219, 119, 40),
        // the lava colour above.
        Assert.True(HeartCoreBackdrop.IsLava(new Color(110, 60, 20, 128)));
        Assert.False(HeartCoreBackdrop.IsLava(new Color(220, 200, 40)));
        Assert.False(HeartCoreBackdrop.IsLava(new Color(220, 120, 170)));
        // This has lava's hue but is too dark.
        Assert.False(HeartCoreBackdrop.IsLava(new Color(120, 60, 20)));
        // With alpha 0 there is no colour to un-premultiply.
        Assert.False(HeartCoreBackdrop.IsLava(Color.Transparent));
        foreach (float time in new[] { 0f, 0.5f, 1f }) {
            Color tone = HeartCoreBackdrop.LavaTone(new Color(110, 60, 20, 128), 10f, time);
            Assert.Equal(128, tone.A);
            // The grey scales with alpha: 181..255 at full alpha becomes 90..128 at alpha 128 (181
            // × 128 / 255 = 90 in integer maths).
            Assert.True(tone.R == tone.G && tone.G == tone.B && tone.R >= 181 * 128 / 255 && tone.R <= 128);
        }
        // With its second and third arguments at 0, the lava tone equals the core tone at tension
        // 1.
        Assert.Equal(HeartCoreBackdrop.LavaTone(new Color(220, 120, 40), 0, 0), HeartCoreBackdrop.CoreTone(new Color(220, 120, 40), 1));
        // White rock darkens only as far as 210, the cap.
        Assert.Equal(new Color(210, 210, 210), HeartCoreBackdrop.CoreTone(Color.White, 2));
        Assert.Equal(Color.Transparent, HeartCoreBackdrop.CoreTone(new Color(0, 0, 0, 0), 0));
    });

    // The final track loops on its own marks; any other length loops just short of its end with a
    // crossfade of at most 2.1 s that fits inside the loop.
    [Theory]
    [InlineData(157936u, 7923u, 150860u, 1045u, 900u)]
    [InlineData(157500u, 7923u, 150860u, 1045u, 900u)]
    [InlineData(157436u, 0u, 157186u, 2100u, 0u)]
    [InlineData(4000u, 0u, 3750u, 937u, 0u)]
    [InlineData(400u, 0u, 200u, 50u, 0u)]
    [InlineData(0u, 0u, 1u, 1u, 0u)]
    public void FinalMusicLoopBounds(uint duration, uint start, uint end, uint overlap, uint first) => Host.Run(() =>
        Assert.Equal(new[] { start, end, overlap, first }, HeartMusicPlayback.Bounds(duration)));

    // Each credits card shows for its own span and none outside them; every heading has its colour.
    [Fact]
    public void CreditsPages() => Host.Run(() => {
        (float age, int page)[] cases = { (-0.1f, -1), (0f, 0), (6.99f, 0), (7f, 1), (29.9f, 3), (30f, 4), (52.9f, 6), (53f, -1) };
        foreach ((float age, int page) in cases) Assert.Equal(page, HeartEndingCutscene.CreditPage(age));
        foreach (string[] card in HeartEndingCutscene.CreditCards)
            Assert.NotEqual(Color.White, HeartEndingCutscene.CreditColor(card[1]));
        Assert.Equal(0.65f, HeartEndingCutscene.CreditHeadingScale("TO BE CONTINUED..."));
        Assert.Equal(0.45f, HeartEndingCutscene.CreditHeadingScale("MUSIC BY"));
    });
}
