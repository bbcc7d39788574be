// Stand-in for Monocle (Celeste's engine): shape drawing through one SpriteBatch and a 1x1 white pixel.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public static class Draw {
    public static SpriteBatch SpriteBatch { get; private set; }
    public static MTexture Pixel { get; private set; }

    public static void Initialize(GraphicsDevice device) {
        SpriteBatch = new SpriteBatch(device);
        var white = new Texture2D(device, 1, 1);
        white.SetData(new[] { Color.White });
        Pixel = new MTexture(white);
    }

    /// <summary>
    /// Monocle truncates position and size to whole pixels before drawing. This stub passes float
    /// position and scale unrounded.
    /// </summary>
    public static void Rect(float x, float y, float width, float height, Color color) =>
        SpriteBatch.Draw(Pixel.Texture.Texture, new Vector2(x, y), Pixel.ClipRect, color, 0, Vector2.Zero,
            new Vector2(width, height), SpriteEffects.None, 0);

    public static void HollowRect(float x, float y, float width, float height, Color color) {
        Rect(x, y, width, 1, color);
        Rect(x, y + height - 1, width, 1, color);
        Rect(x, y + 1, 1, height - 2, color);
        Rect(x + width - 1, y + 1, 1, height - 2, color);
    }

    public static void Line(Vector2 start, Vector2 end, Color color) => Line(start, end, color, 1);

    public static void Line(Vector2 start, Vector2 end, Color color, float thickness) {
        Vector2 d = end - start;
        SpriteBatch.Draw(Pixel.Texture.Texture, start, Pixel.ClipRect, color, (float)Math.Atan2(d.Y, d.X),
            new Vector2(0, 0.5f), new Vector2(d.Length(), thickness), SpriteEffects.None, 0);
    }

    public static void Circle(Vector2 center, float radius, Color color, int resolution) {
        Vector2 last = center + new Vector2(radius, 0);
        for (int i = 1; i <= resolution; i++) {
            float angle = i * MathHelper.TwoPi / resolution;
            Vector2 next = center + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * radius;
            Line(last, next, color);
            last = next;
        }
    }

    public static void Point(Vector2 at, Color color) => Rect(at.X, at.Y, 1, 1, color);
}
