// Stand-in for Monocle (Celeste's engine): colliders with real overlap tests.
using System;
using Microsoft.Xna.Framework;

namespace Monocle;

public abstract class Collider {
    public Vector2 Position;

    public Entity Entity { get; internal set; }

    public abstract float Width { get; }
    public abstract float Height { get; }
    public abstract float Left { get; }
    public abstract float Top { get; }

    public Vector2 AbsolutePosition => (Entity?.Position ?? Vector2.Zero) + Position;
    public float AbsoluteLeft => (Entity?.X ?? 0) + Left;
    public float AbsoluteTop => (Entity?.Y ?? 0) + Top;
    public float AbsoluteRight => AbsoluteLeft + Width;
    public float AbsoluteBottom => AbsoluteTop + Height;

    public abstract bool Collide(Vector2 point);
    internal abstract bool CollideRect(float x, float y, float width, float height);
    internal abstract bool CollideCircle(Vector2 center, float radius);

    /// <summary>
    /// An unknown collider type, and ColliderList, give false here. Monocle handles ColliderList
    /// and throws for other types.
    /// </summary>
    public virtual bool Collide(Collider other) => other switch {
        Hitbox h => CollideRect(h.AbsoluteLeft, h.AbsoluteTop, h.Width, h.Height),
        Circle c => CollideCircle(c.AbsolutePosition, c.Radius),
        Grid g => g.Collide(this),
        _ => false
    };

    internal static bool RectCircle(float x, float y, float width, float height, Vector2 center, float radius) {
        float dx = center.X - Math.Clamp(center.X, x, x + width);
        float dy = center.Y - Math.Clamp(center.Y, y, y + height);
        return dx * dx + dy * dy < radius * radius;
    }
}

public class Hitbox : Collider {
    public Hitbox(float width, float height, float x = 0, float y = 0) {
        Width = width;
        Height = height;
        Position = new Vector2(x, y);
    }

    public override float Width { get; }
    public override float Height { get; }
    public override float Left => Position.X;
    public override float Top => Position.Y;

    public override bool Collide(Vector2 point) =>
        point.X >= AbsoluteLeft && point.X < AbsoluteRight && point.Y >= AbsoluteTop && point.Y < AbsoluteBottom;

    internal override bool CollideRect(float x, float y, float width, float height) =>
        AbsoluteLeft < x + width && AbsoluteRight > x && AbsoluteTop < y + height && AbsoluteBottom > y;

    internal override bool CollideCircle(Vector2 center, float radius) =>
        RectCircle(AbsoluteLeft, AbsoluteTop, Width, Height, center, radius);
}

public class Circle : Collider {
    public float Radius;

    public Circle(float radius, float x = 0, float y = 0) {
        Radius = radius;
        Position = new Vector2(x, y);
    }

    public override float Width => Radius * 2;
    public override float Height => Radius * 2;
    public override float Left => Position.X - Radius;
    public override float Top => Position.Y - Radius;

    public override bool Collide(Vector2 point) => Vector2.DistanceSquared(AbsolutePosition, point) < Radius * Radius;

    internal override bool CollideRect(float x, float y, float width, float height) =>
        RectCircle(x, y, width, height, AbsolutePosition, Radius);

    internal override bool CollideCircle(Vector2 center, float radius) =>
        Vector2.DistanceSquared(AbsolutePosition, center) < (Radius + radius) * (Radius + radius);
}

// Tile collision: a grid of solid cells.
public class Grid : Collider {
    private readonly bool[,] cells;

    public Grid(int cellsX, int cellsY, float cellWidth, float cellHeight) {
        cells = new bool[cellsX, cellsY];
        CellWidth = cellWidth;
        CellHeight = cellHeight;
    }

    public float CellWidth { get; }
    public float CellHeight { get; }
    public int CellsX => cells.GetLength(0);
    public int CellsY => cells.GetLength(1);
    public override float Width => CellsX * CellWidth;
    public override float Height => CellsY * CellHeight;
    public override float Left => Position.X;
    public override float Top => Position.Y;

    public bool this[int x, int y] {
        get => x >= 0 && y >= 0 && x < CellsX && y < CellsY && cells[x, y];
        set => cells[x, y] = value;
    }

    /// <summary>
    /// Grid against grid gives false here. Monocle's Grid throws NotImplementedException for that
    /// pair.
    /// </summary>
    public override bool Collide(Collider other) => other is not Grid && base.Collide(other);

    public override bool Collide(Vector2 point) =>
        this[(int)Math.Floor((point.X - AbsoluteLeft) / CellWidth), (int)Math.Floor((point.Y - AbsoluteTop) / CellHeight)];

    // Calls hit(cellX, cellY) for each solid cell under the rectangle.
    private bool AnyCell(float x, float y, float width, float height, Func<int, int, bool> hit) {
        int x0 = Math.Max(0, (int)Math.Floor((x - AbsoluteLeft) / CellWidth));
        int y0 = Math.Max(0, (int)Math.Floor((y - AbsoluteTop) / CellHeight));
        int x1 = Math.Min(CellsX, (int)Math.Ceiling((x + width - AbsoluteLeft) / CellWidth));
        int y1 = Math.Min(CellsY, (int)Math.Ceiling((y + height - AbsoluteTop) / CellHeight));
        for (int cx = x0; cx < x1; cx++)
            for (int cy = y0; cy < y1; cy++)
                if (cells[cx, cy] && hit(cx, cy)) return true;
        return false;
    }

    internal override bool CollideRect(float x, float y, float width, float height) =>
        AnyCell(x, y, width, height, (cx, cy) => true);

    internal override bool CollideCircle(Vector2 center, float radius) =>
        AnyCell(center.X - radius, center.Y - radius, radius * 2, radius * 2, (cx, cy) =>
            RectCircle(AbsoluteLeft + cx * CellWidth, AbsoluteTop + cy * CellHeight, CellWidth, CellHeight, center, radius));
}
