// Stand-in for Monocle (Celeste's engine): textures, atlases, images, sprites, tiles and fonts (one built-in block font).
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class VirtualTexture {
    public VirtualTexture(Texture2D texture) => Texture = texture;

    public Texture2D Texture { get; private set; }
    public Texture2D Texture_Safe => Texture;
    public int Width => Texture.Width;
    public int Height => Texture.Height;

    public void Dispose() {
        Texture?.Dispose();
        Texture = null;
    }
}

public static class VirtualContent {
    public static VirtualTexture CreateTexture(string name, int width, int height, Color color) {
        var texture = new Texture2D(Engine.Instance.GraphicsDevice, width, height);
        var data = new Color[width * height];
        Array.Fill(data, color);
        texture.SetData(data);
        return new VirtualTexture(texture);
    }
}

public class MTexture {
    public MTexture(VirtualTexture texture) : this(texture, Vector2.Zero, texture.Width, texture.Height) { }

    public MTexture(Texture2D texture) : this(new VirtualTexture(texture)) { }

    public MTexture(VirtualTexture texture, Vector2 drawOffset, int width, int height) {
        Texture = texture;
        ClipRect = new Rectangle(0, 0, texture.Width, texture.Height);
        DrawOffset = drawOffset;
        Width = width;
        Height = height;
    }

    public VirtualTexture Texture { get; private set; }
    public Rectangle ClipRect { get; private set; }
    public Vector2 DrawOffset { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public Vector2 Center => new(Width / 2f, Height / 2f);

    // x, y, width, height are in frame space (DrawOffset included).
    public MTexture GetSubtexture(int x, int y, int width, int height, MTexture applyTo = null) {
        var frame = new Rectangle(ClipRect.X - (int)DrawOffset.X + x, ClipRect.Y - (int)DrawOffset.Y + y, width, height);
        Rectangle clip = Rectangle.Intersect(frame, ClipRect);
        MTexture sub = applyTo ?? new MTexture(Texture);
        sub.Texture = Texture;
        sub.ClipRect = clip;
        sub.DrawOffset = new Vector2(Math.Max(0, clip.X - frame.X), Math.Max(0, clip.Y - frame.Y));
        sub.Width = width;
        sub.Height = height;
        return sub;
    }

    public void Draw(Vector2 position) => Draw(position, Vector2.Zero, Color.White, Vector2.One, 0);
    public void Draw(Vector2 position, Vector2 origin, Color color) => Draw(position, origin, color, Vector2.One, 0);
    public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale) => Draw(position, origin, color, scale, 0);

    public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation, SpriteEffects flip = SpriteEffects.None) {
        if (Texture.Texture == null) return;
        Monocle.Draw.SpriteBatch.Draw(Texture.Texture, position, ClipRect, color, rotation, origin - DrawOffset, scale, flip, 0);
    }

    public void DrawCentered(Vector2 position, Color color, float scale) => Draw(position, Center, color, new Vector2(scale), 0);
    public void DrawCentered(Vector2 position, Color color, float scale, float rotation) => Draw(position, Center, color, new Vector2(scale), rotation);
    public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation) => Draw(position, Center, color, scale, rotation);
}

public class Atlas {
    private static MTexture missing;
    private readonly Dictionary<string, MTexture> textures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<MTexture>> lists = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> reported = new();
    private GraphicsDevice device;

    // Every *.png under each directory, keyed by its relative path without extension.
    public static Atlas FromDirectories(GraphicsDevice device, params string[] directories) {
        var atlas = new Atlas { device = device };
        foreach (string dir in directories) {
            if (!Directory.Exists(dir)) continue;
            foreach (string file in Directory.EnumerateFiles(dir, "*.png", SearchOption.AllDirectories)) {
                string key = Path.ChangeExtension(Path.GetRelativePath(dir, file), null).Replace('\\', '/');
                using FileStream stream = File.OpenRead(file);
                Texture2D texture = Texture2D.FromStream(device, stream, DefaultColorProcessors.PremultiplyAlpha);
                atlas.textures[key] = new MTexture(new VirtualTexture(texture));
            }
        }
        return atlas;
    }

    public MTexture this[string id] {
        get {
            if (textures.TryGetValue(id, out MTexture texture)) return texture;
            if (reported.Add(id)) Celeste.Mod.Logger.Log(Celeste.Mod.LogLevel.Error, "Atlas", "Missing texture: " + id);
            if (missing == null) {
                var blank = new Texture2D(device ?? Engine.Instance.GraphicsDevice, 1, 1);
                blank.SetData(new[] { Color.Transparent });
                missing = new MTexture(blank);
            }
            return missing;
        }
    }

    public bool Has(string id) => textures.ContainsKey(id);

    // prefix00, prefix01, ... (or prefix0, prefix1, ...); the texture named prefix alone when there are none.
    public List<MTexture> GetAtlasSubtextures(string prefix) {
        if (lists.TryGetValue(prefix, out List<MTexture> list)) return new List<MTexture>(list);
        list = new List<MTexture>();
        for (int i = 0; ; i++) {
            if (textures.TryGetValue(prefix + i.ToString("00"), out MTexture t) || textures.TryGetValue(prefix + i, out t)) list.Add(t);
            else break;
        }
        if (list.Count == 0 && textures.TryGetValue(prefix, out MTexture single)) list.Add(single);
        lists[prefix] = list;
        return new List<MTexture>(list);
    }
}

public class SpriteBank {
    private readonly Dictionary<string, Func<Sprite>> creators = new();

    public void Add(string id, Func<Sprite> create) => creators[id] = create;

    public Sprite Create(string id) =>
        creators.TryGetValue(id, out Func<Sprite> create) ? create() : throw new ArgumentException("No sprite named " + id);
}

public class Image : Component {
    public Vector2 Position;
    public Vector2 Origin;
    public Vector2 Scale = Vector2.One;
    public float Rotation;
    public Color Color = Color.White;
    public SpriteEffects Effects;
    public MTexture Texture;

    public Image(MTexture texture) : base(false, true) => Texture = texture;

    public float Width => Texture?.Width ?? 0;
    public float Height => Texture?.Height ?? 0;

    public Vector2 RenderPosition {
        get => (Entity?.Position ?? Vector2.Zero) + Position;
        set => Position = value - (Entity?.Position ?? Vector2.Zero);
    }

    public override void Render() => Texture?.Draw(RenderPosition, Origin, Color, Scale, Rotation, Effects);

    public void DrawOutline(Color color, int offset = 1) {
        if (Texture == null) return;
        for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
                if (x != 0 || y != 0)
                    Texture.Draw(RenderPosition + new Vector2(x * offset, y * offset), Origin, color, Scale, Rotation, Effects);
    }

    public Image CenterOrigin() {
        Origin = new Vector2(Width / 2, Height / 2);
        return this;
    }
}

public class Sprite : Image {
    private class Animation {
        public MTexture[] Frames;
        public float Delay;
        public string Goto;
    }

    private readonly Dictionary<string, Animation> animations = new();
    private Atlas atlas;
    private string path;
    private Animation current;
    private float timer;

    public Sprite(Atlas atlas, string path) : base(null) {
        Active = true;
        this.atlas = atlas;
        this.path = path ?? "";
    }

    public string CurrentAnimationID { get; private set; } = "";
    public int CurrentAnimationFrame { get; private set; }
    public bool Animating { get; private set; }

    public void Reset(Atlas atlas, string path) {
        this.atlas = atlas;
        this.path = path ?? "";
        animations.Clear();
        current = null;
        CurrentAnimationID = "";
        Animating = false;
        Texture = null;
    }

    public void AddLoop(string id, string path, float delay, params int[] frames) => Add(id, path, delay, id, frames);

    public void Add(string id, string path, float delay = 0, string into = null, params int[] frames) {
        // An empty animation path gives an animation with no frames, and a frame index past the
        // textures found becomes a null frame; Monocle's Sprite throws in both cases.
        List<MTexture> all = atlas?.GetAtlasSubtextures(this.path + path) ?? new List<MTexture>();
        MTexture[] picked;
        if (frames.Length == 0) picked = all.ToArray();
        else {
            picked = new MTexture[frames.Length];
            for (int i = 0; i < frames.Length; i++) picked[i] = frames[i] < all.Count ? all[frames[i]] : null;
        }
        animations[id] = new Animation { Frames = picked, Delay = delay, Goto = into };
        if (Texture == null && picked.Length > 0) Texture = picked[0];
    }

    public void Play(string id, bool restart = false, bool randomizeFrame = false) {
        if (CurrentAnimationID == id && !restart) return;
        if (!animations.TryGetValue(id, out Animation anim)) {
            // An undefined animation is only logged here; Monocle's Sprite.Play throws for an id
            // it has no animation for.
            Celeste.Mod.Logger.Log(Celeste.Mod.LogLevel.Error, "Sprite", "No animation " + id + " in " + path);
            return;
        }
        CurrentAnimationID = id;
        current = anim;
        timer = 0;
        Animating = anim.Delay > 0 && anim.Frames.Length > 0;
        SetFrame(randomizeFrame && anim.Frames.Length > 0 ? Calc.Random.Next(anim.Frames.Length) : 0);
    }

    private void SetFrame(int frame) {
        CurrentAnimationFrame = frame;
        if (frame < current.Frames.Length) Texture = current.Frames[frame];
    }

    public override void Update() {
        if (!Animating) return;
        timer += Engine.DeltaTime;
        while (Animating && timer >= current.Delay) {
            timer -= current.Delay;
            int next = CurrentAnimationFrame + 1;
            if (next < current.Frames.Length) SetFrame(next);
            else if (current.Goto == CurrentAnimationID) SetFrame(0);
            else if (current.Goto != null && animations.ContainsKey(current.Goto)) Play(current.Goto);
            else Animating = false;
        }
    }
}

public class VirtualMap<T> {
    private readonly T[,] cells;

    public VirtualMap(int columns, int rows) => cells = new T[columns, rows];

    public int Columns => cells.GetLength(0);
    public int Rows => cells.GetLength(1);

    public T this[int x, int y] {
        get => cells[x, y];
        set => cells[x, y] = value;
    }

    public T SafeCheck(int x, int y) => x >= 0 && y >= 0 && x < Columns && y < Rows ? cells[x, y] : default;
}

public class TileGrid : Component {
    public Vector2 Position;
    public Color Color = Color.White;
    public int TileWidth, TileHeight;
    public VirtualMap<MTexture> Tiles;

    public TileGrid(int tileWidth, int tileHeight, int columns, int rows) : base(false, true) {
        TileWidth = tileWidth;
        TileHeight = tileHeight;
        Tiles = new VirtualMap<MTexture>(columns, rows);
    }

    public override void Render() {
        Vector2 origin = (Entity?.Position ?? Vector2.Zero) + Position;
        for (int x = 0; x < Tiles.Columns; x++)
            for (int y = 0; y < Tiles.Rows; y++)
                Tiles[x, y]?.Draw(origin + new Vector2(x * TileWidth, y * TileHeight), Vector2.Zero, Color);
    }
}

// Every face is the stand-in's block font; a size of 64 draws like ActiveFont at scale 1.
public class PixelFont {
    public PixelFont(string face) { }
    public PixelFontSize Get(float size) => new(size);
}

public class PixelFontSize {
    private readonly float size;

    public PixelFontSize(float size) => this.size = size;

    public void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) =>
        BlockFont.Draw(text, position, justify, size / 64f * scale.X, color);
}

// Text as 3x5 blocks of 10x10 pixels at scale 1: letters (as capitals), digits and common punctuation;
// other characters leave a gap. Lines split at '\n' and are justified as a whole block.
internal static class BlockFont {
    private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,!?'\"-:;()/+%&";
    // Five rows a glyph, one octal digit a row: 4 the left column, 2 the middle, 1 the right.
    private const string Rows = "257556565634443655567464774644345535575572227111525565544447577556555525552656442556365655342167222255557555525577555255552227124775557262276124761216557117461634652712222525225316000020002422202612022200055000007000202002024122214222411244027205124525253";

    internal static void Draw(string text, Vector2 position, Vector2 justify, float scale, Color color, float stroke = 0f, Color strokeColor = default) {
        float block = 10f * scale, width = 0f;
        string[] lines = text.Replace("\r", "").Split('\n');
        foreach (string line in lines) width = Math.Max(width, Width(line, block));
        Vector2 origin = position - justify * new Vector2(width, (lines.Length * 7 - 2) * block);
        for (int pass = stroke > 0f ? 0 : 1; pass < 2; pass++)
            for (int l = 0; l < lines.Length; l++) {
                float x = origin.X + (width - Width(lines[l], block)) * justify.X, y = origin.Y + l * 7 * block;
                foreach (char c in lines[l]) {
                    int glyph = Chars.IndexOf(char.ToUpperInvariant(c));
                    for (int i = 0; glyph >= 0 && i < 15; i++) {
                        if (((Rows[glyph * 5 + i / 3] - '0') & (4 >> i % 3)) == 0) continue;
                        float bx = x + i % 3 * block, by = y + i / 3 * block;
                        if (pass == 0) Monocle.Draw.Rect(bx - stroke, by - stroke, block + 2f * stroke, block + 2f * stroke, strokeColor);
                        else Monocle.Draw.Rect(bx, by, block, block, color);
                    }
                    x += 4f * block;
                }
            }
    }

    private static float Width(string line, float block) => Math.Max(0, line.Length * 4 - 1) * block;
}
