using System.Collections.Generic;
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

    // A finished LastCelesteMountain chapter whose golden berry was taken gets the golden card and a
    // white title while drawn; without the berry, unfinished, in a mode the area lacks or in another
    // mod's area the card stays as it is.
    [Fact]
    public void GoldenBerryGildsTheChapterCard() => Host.Run(() => {
        BinaryPacker.Element berry = Maps.Entity("goldenBerry", 100, 160);
        Level level = Host.Start("a", Maps.Room("a", berry));
        AreaData area = AreaData.Areas[level.Session.Area.ID];
        area.TitleBaseColor = Color.Red;
        area.TitleAccentColor = Color.Blue;
        AreaStats stats = new();
        stats.Modes[0].Completed = true;
        stats.Modes[0].Strawberries.Add(new EntityID("a", (int)berry.Attributes["id"]));
        OuiChapterPanel panel = new() { Data = area, Area = level.Session.Area, RealStats = stats };

        Assert.Equal("areaselect/LastCelesteMountain/cardtop_golden", panel._ModAreaselectTexture("areaselect/cardtop_golden"));
        Assert.Equal(new[] {
            ("areaselect/cardtop", Color.White, Color.White), ("areaselect/card", Color.White, Color.White),
            ("areaselect/LastCelesteMountain/title_golden", Color.White, Color.White),
            ("areaselect/LastCelesteMountain/accent_golden", Color.White, Color.White) }, Render(panel));
        Assert.Equal(Color.Red, area.TitleBaseColor);
        Assert.Equal(Color.Blue, area.TitleAccentColor);

        void Plain(OuiChapterPanel plain) {
            Assert.Equal("areaselect/cardtop_golden", plain._ModAreaselectTexture("areaselect/cardtop_golden"));
            Assert.Equal(new[] {
                ("areaselect/cardtop", Color.Red, Color.Blue), ("areaselect/card", Color.Red, Color.Blue),
                ("areaselect/title", Color.Red, Color.Blue), ("areaselect/accent", Color.Red, Color.Blue) }, Render(plain));
        }
        stats.Modes[0].Completed = false;
        Plain(panel);
        stats.Modes[0].Completed = true;
        Plain(new() { Data = area, Area = new AreaKey(area.ID, AreaMode.BSide), RealStats = stats });
        Plain(new() { Data = new AreaData { SID = "OtherMod/a", Mode = area.Mode, TitleBaseColor = Color.Red, TitleAccentColor = Color.Blue },
            Area = level.Session.Area, RealStats = stats });
        stats.Modes[0].Strawberries.Clear();
        Plain(panel);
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
