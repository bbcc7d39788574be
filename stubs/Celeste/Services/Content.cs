// Stand-in for Celeste's content: atlases (stand-in placeholders, then the mod's PNGs), sprite bank, dialog and fonts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public static class GFX {
    static Atlas game, gui;
    static SpriteBank spriteBank;

    public static Atlas Game => game ??= Load("Gameplay");
    public static Atlas Gui => gui ??= Load("Gui");
    public static SpriteBank SpriteBank => spriteBank ??= CreateSpriteBank();

    static Atlas Load(string name) {
        List<string> directories = new();
        foreach (string root in new[] { Path.Combine(Path.GetDirectoryName(typeof(GFX).Assembly.Location), "StandInContent"), Everest.Content.RootPath }) {
            string directory = Path.Combine(root, "Graphics", "Atlases", name);
            if (Directory.Exists(directory)) directories.Add(directory);
        }
        return Atlas.FromDirectories(Engine.Instance.GraphicsDevice, directories.ToArray());
    }

    static SpriteBank CreateSpriteBank() {
        SpriteBank bank = new();
        bank.Add("heartGemWhite", () => {
            Sprite sprite = new(Game, "collectables/heartGem/white/");
            sprite.AddLoop("spin", "", 0.1f);
            sprite.Play("spin");
            sprite.CenterOrigin();
            return sprite;
        });
        return bank;
    }
}

public class Language {
    public string FontFace { get; init; }
    public float FontFaceSize { get; init; }
}

// Dialog/English.txt of the mod folder: a "KEY=" line, then the text lines up to the next key; '#' starts a comment.
public static class Dialog {
    static Dictionary<string, string> texts;

    /// <summary>
    /// Fixed to two entries here, while Celeste builds this table from the dialog files it loads.
    /// </summary>
    public static readonly Dictionary<string, Language> Languages = new() {
        ["english"] = new Language { FontFace = "Latin", FontFaceSize = 64f },
        ["schinese"] = new Language { FontFace = "CJK", FontFaceSize = 64f }
    };

    public static string Get(string key) {
        if (texts == null) Load();
        return texts.TryGetValue(key, out string text) ? text : "[" + key + "]";
    }

    // The text without {commands} and [portrait] tags.
    public static string Clean(string key, Language language = null) =>
        Regex.Replace(Get(key), @"\{[^}]*\}|\[[^\]]*\]\n?", "").Trim();

    static void Load() {
        texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only English.txt in the mod folder is read, while Celeste loads the dialog of every
        // language.
        string file = Path.Combine(Everest.Content.RootPath, "Dialog", "English.txt");
        if (!File.Exists(file)) return;
        string key = null;
        foreach (string line in File.ReadAllLines(file)) {
            if (line.TrimStart().StartsWith('#')) continue;
            Match match = Regex.Match(line, @"^\s*(\w+)\s*=(.*)$");
            if (match.Success) {
                key = match.Groups[1].Value;
                texts[key] = match.Groups[2].Value.Trim();
            } else if (key != null) {
                texts[key] = (texts[key] + "\n" + line.Trim()).Trim();
            }
        }
    }
}

public static class Fonts {
    static readonly Dictionary<string, PixelFont> loaded = new();

    public static PixelFont Load(string face) {
        if (!loaded.TryGetValue(face, out PixelFont font)) loaded[face] = font = new PixelFont(face);
        return font;
    }
}

// The stand-in's block font (Monocle.BlockFont), outlined.
public static class ActiveFont {
    /// <summary>
    /// Only scale.X is passed on and scale.Y is ignored here, unlike Celeste, which scales the text
    /// by both axes.
    /// </summary>
    public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
        BlockFont.Draw(text, position, justify, scale.X, color, stroke, strokeColor);
}
