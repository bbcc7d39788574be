using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.LastCelesteMountain;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace LastCelesteMountain.Tests;

public class GoldenCardTests {
    // Renders the panel and returns the textures it drew with the title colours they were drawn in.
    static List<(string texture, Color title, Color accent)> Render(OuiChapterPanel panel) {
        List<(string, Color, Color)> drawn = new();
        // Added last, the spy wraps every other hook, so orig gives the name as finally changed;
        // it records the title colours at that moment.
        On.Celeste.OuiChapterPanel.hook__ModAreaselectTexture spy = (orig, self, name) => {
            string texture = orig(self, name);
            drawn.Add((texture, self.Data.TitleBaseColor, self.Data.TitleAccentColor));
            return texture;
        };
        On.Celeste.OuiChapterPanel._ModAreaselectTexture += spy;
        try {
            Draw.SpriteBatch.Begin();
            panel.Render();
            Draw.SpriteBatch.End();
        } finally { On.Celeste.OuiChapterPanel._ModAreaselectTexture -= spy; }
        return drawn;
    }

    // The chapter played to its exit gives way to its chapter panel: with the golden berry taken on the way,
    // the golden card with a white title while drawn; with the berry out of reach, the card as it is.
    [Theory]
    [InlineData(160f, true)]
    [InlineData(60f, false)]
    public void GoldenBerryGildsTheChapterCard(float berryY, bool golden) => Host.Run(() => {
        Level level = Host.Start("a", Maps.Room("a", Maps.Entity("goldenBerry", 100, berryY),
            Maps.Entity("LastCelesteMountain/SummitExit", 200, 140, ("width", 32), ("height", 28), ("requiredFlag", ""))));
        AreaData area = AreaData.Areas[level.Session.Area.ID];
        // Colours other than white, so the golden card's white title shows in what was drawn.
        area.TitleBaseColor = Color.Red;
        area.TitleAccentColor = Color.Blue;
        // Holding right walks the player to the exit, through the berry only in the first case.
        Input.MoveX.SetValue(1);
        Assert.True(Host.Until(() => Engine.Scene is Overworld, 6));
        Host.Step();
        OuiChapterPanel panel = Host.All<OuiChapterPanel>().Single();
        Assert.Equal(level.Session.Area, panel.Area);

        (string, Color, Color)[] drawn = Render(panel).ToArray();
        if (golden) Assert.Equal(new[] {
            ("areaselect/LastCelesteMountain/cardtop_golden", Color.White, Color.White),
            ("areaselect/LastCelesteMountain/card_golden", Color.White, Color.White),
            ("areaselect/LastCelesteMountain/title_golden", Color.White, Color.White),
            ("areaselect/LastCelesteMountain/accent_golden", Color.White, Color.White) }, drawn);
        else Assert.Equal(Plain(""), drawn);
        // The white title lasts only while drawing; the area's colours are left as they were.
        Assert.Equal(Color.Red, area.TitleBaseColor);
        Assert.Equal(Color.Blue, area.TitleAccentColor);
    });

    /// <summary>
    /// The four names the panel asks for, unchanged, in the area's own colours.
    /// </summary>
    static (string, Color, Color)[] Plain(string card) => new[] {
        ("areaselect/cardtop" + card, Color.Red, Color.Blue), ("areaselect/card" + card, Color.Red, Color.Blue),
        ("areaselect/title", Color.Red, Color.Blue), ("areaselect/accent", Color.Red, Color.Blue) };

    // Unfinished, in a mode the area lacks or in another mod's area the card stays as it is (the game's own
    // golden card in the last).
    [Fact]
    public void OnlyAFinishedChapterOfThisModIsGilded() => Host.Run(() => {
        BinaryPacker.Element berry = Maps.Entity("goldenBerry", 100, 160);
        Level level = Host.Start("a", Maps.Room("a", berry));
        AreaData area = AreaData.Areas[level.Session.Area.ID];
        area.TitleBaseColor = Color.Red;
        area.TitleAccentColor = Color.Blue;
        AreaStats stats = new();
        stats.Modes[0].Strawberries.Add(new EntityID("a", (int)berry.Attributes["id"]));
        // Berry collected but the chapter not completed.
        Assert.Equal(Plain(""), Render(new() { Data = area, Area = level.Session.Area, RealStats = stats }));
        stats.Modes[0].Completed = true;
        // Completed, but in a mode the area lacks.
        Assert.Equal(Plain(""), Render(new() { Data = area, Area = new AreaKey(area.ID, AreaMode.BSide), RealStats = stats }));
        // Another mod's area keeps the panel's own golden names and its colours.
        Assert.Equal(Plain("_golden"), Render(new() {
            Data = new AreaData { SID = "OtherMod/a", Mode = area.Mode, TitleBaseColor = Color.Red, TitleAccentColor = Color.Blue },
            Area = level.Session.Area, RealStats = stats }));
    });

    // Only the golden card pieces, the title and its accent have golden art.
    [Theory]
    [InlineData("areaselect/cardtop_golden", "areaselect/LastCelesteMountain/cardtop_golden")]
    [InlineData("areaselect/card_golden", "areaselect/LastCelesteMountain/card_golden")]
    [InlineData("areaselect/title", "areaselect/LastCelesteMountain/title_golden")]
    [InlineData("areaselect/accent", "areaselect/LastCelesteMountain/accent_golden")]
    [InlineData("areaselect/cardtop", null)]
    [InlineData("areaselect/card", null)]
    public void GoldenTextureNames(string original, string golden) => Host.Run(() =>
        Assert.Equal(golden, GoldenChapterCard.GoldenTexture(original)));
}
