// Stand-in for Monocle (Celeste's engine): a 2D camera as a translation.
using System;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Camera {
    public Camera(int width = 320, int height = 180) {
        Width = width;
        Height = height;
    }

    public Vector2 Position { get; set; }
    public int Width { get; }
    public int Height { get; }
    public float X { get => Position.X; set => Position = new Vector2(value, Position.Y); }
    public float Y { get => Position.Y; set => Position = new Vector2(Position.X, value); }
    public float Left => X;
    public float Top => Y;
    public float Right => X + Width;
    public float Bottom => Y + Height;
    public Matrix Matrix => Matrix.CreateTranslation(-(float)Math.Floor(X), -(float)Math.Floor(Y), 0);
}
