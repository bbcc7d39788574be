// Stand-in for Monocle (Celeste's engine): a 2D camera as a translation.
using System;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Camera {
    public Vector2 Position { get; set; }
    public float X { get => Position.X; set => Position = new Vector2(value, Position.Y); }
    public float Y { get => Position.Y; set => Position = new Vector2(Position.X, value); }
    public Matrix Matrix => Matrix.CreateTranslation(-(float)Math.Floor(X), -(float)Math.Floor(Y), 0);
}
