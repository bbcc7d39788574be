// Stand-in for Celeste's chapter panel (with its On.Celeste hooks) and the scene that shows it after a chapter,
// save data and glitch effect value.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public static class Glitch {
        public static float Value;
    }

    public class SaveData {
        public static SaveData Instance = new();
        public readonly HashSet<AreaKey> HeartGems = new();
        public readonly Dictionary<int, AreaStats> Areas = new();

        public bool RegisterHeartGem(AreaKey area) => HeartGems.Add(area);

        // The session's mode is completed and its collected berries join the mode's strawberries.
        public void RegisterCompletion(Session session) {
            if (!Areas.TryGetValue(session.Area.ID, out AreaStats stats)) Areas[session.Area.ID] = stats = new AreaStats();
            AreaModeStats mode = stats.Modes[(int)session.Area.Mode];
            mode.Completed = true;
            mode.Strawberries.UnionWith(session.Strawberries);
        }
    }

    // After a chapter: its area's chapter panel, with the stats from the save data, on the HUD.
    public class Overworld : Scene {
        public Overworld(AreaKey area) {
            Add(new OuiChapterPanel { Data = AreaData.Areas[area.ID], Area = area, RealStats = SaveData.Instance.Areas[area.ID], Position = new Vector2(715f, 240f) });
        }

        public override void Render() {
            HiresRenderer.BeginRender();
            Entities.RenderExcept(0);
            HiresRenderer.EndRender();
        }
    }

    // The chapter card: draws its area-select textures (named through _ModAreaselectTexture) in the title colours.
    public class OuiChapterPanel : Entity {
        public AreaData Data { get; set; }
        public AreaKey Area { get; set; }
        public AreaStats RealStats { get; set; }

        public string _ModAreaselectTexture(string textureName) =>
            On.Celeste.OuiChapterPanel.Call_ModAreaselectTexture(this, textureName, (self, name) => name);

        public override void Render() => On.Celeste.OuiChapterPanel.CallRender(this, self => self.RenderCard());

        // The card top and body are the golden ones once the mode was completed with one of its golden berries.
        void RenderCard() {
            Color title = Data?.TitleBaseColor ?? Color.White, accent = Data?.TitleAccentColor ?? Color.White;
            string golden = GoldenBerryTaken() ? "_golden" : "";
            GFX.Gui[_ModAreaselectTexture("areaselect/cardtop" + golden)].Draw(Position);
            GFX.Gui[_ModAreaselectTexture("areaselect/card" + golden)].Draw(Position + new Vector2(0f, 80f));
            GFX.Gui[_ModAreaselectTexture("areaselect/title")].Draw(Position + new Vector2(0f, 10f), Vector2.Zero, title);
            GFX.Gui[_ModAreaselectTexture("areaselect/accent")].Draw(Position + new Vector2(0f, 70f), Vector2.Zero, accent);
        }

        bool GoldenBerryTaken() {
            int mode = (int)Area.Mode;
            if (Data?.Mode == null || mode >= Data.Mode.Length || RealStats == null || !RealStats.Modes[mode].Completed) return false;
            foreach (EntityData berry in Data.Mode[mode].MapData.Goldenberries)
                if (RealStats.Modes[mode].Strawberries.Contains(new EntityID(berry.Level.Name, berry.ID))) return true;
            return false;
        }
    }
}

namespace On.Celeste {
    // Hooks run last-added outermost, ending in the panel's own body.
    public static class OuiChapterPanel {
        public delegate string orig__ModAreaselectTexture(global::Celeste.OuiChapterPanel self, string textureName);
        public delegate string hook__ModAreaselectTexture(orig__ModAreaselectTexture orig, global::Celeste.OuiChapterPanel self, string textureName);
        public delegate void orig_Render(global::Celeste.OuiChapterPanel self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.OuiChapterPanel self);

        public static event hook__ModAreaselectTexture _ModAreaselectTexture;
        public static event hook_Render Render;

        internal static string Call_ModAreaselectTexture(global::Celeste.OuiChapterPanel self, string textureName, orig__ModAreaselectTexture body) =>
            HookChain.Wrap(_ModAreaselectTexture, body, (h, o) => (s, t) => ((hook__ModAreaselectTexture)h)(o, s, t))(self, textureName);

        internal static void CallRender(global::Celeste.OuiChapterPanel self, orig_Render body) =>
            HookChain.Wrap(Render, body, (h, o) => s => ((hook_Render)h)(o, s))(self);
    }
}
