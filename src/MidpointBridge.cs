/*
 * A thin bridge that the player can stand on and that crumbles when Collapse is called. Collapse
 * drops solidity at once, and Update then lets each 8-pixel cell fall on its own delay. Render
 * draws the intact rail and posts, or the falling cells, and the entity removes itself three
 * seconds after breaking.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.LastCelesteMountain;

[CustomEntity("LastCelesteMountain/MidpointBridge")]
public sealed class MidpointBridge : Solid
{
    bool broken;
    float age;
    readonly float[] delays, drop, speeds, rotation;

    /// <summary>
    /// Authored widths below 16 are raised to 16.
    /// </summary>
    public MidpointBridge(EntityData data, Vector2 offset) : this(data.Position + offset, System.Math.Max(16, data.Width)) { }

    internal MidpointBridge(Vector2 position, int width) : base(position, width, 8, false)
    {
        Depth = -100;
        // One cell per 8 pixels, rounded up, so a width of 20 gives 3 cells and a narrower last
        // cell.
        int cells = (width + 7) / 8;
        delays = new float[cells]; drop = new float[cells]; speeds = new float[cells]; rotation = new float[cells];
        for (int i = 0; i < cells; i++)
        {
            // Cells near the centre fall first; with 5 cells the middle one waits 0 s, the ends
            // 0.05 s, each plus up to 0.08 s of random delay.
            delays[i] = System.Math.Abs(i - (cells - 1) * 0.5f) * 0.025f + Calc.NextFloat(Calc.Random, 0.08f);
            rotation[i] = (Calc.NextFloat(Calc.Random) - 0.5f) * 1.6f;
        }
    }

    public void Collapse()
    {
        // Repeat calls do nothing, so the sound plays once.
        if (broken) return;
        broken = true;
        Collidable = false;
        if (Audio.AudioInitialized) Audio.Play("event:/game/00_prologue/bridge_support_break", Center);
    }

    public override void Update()
    {
        base.Update();
        if (!broken) return;
        age += Engine.DeltaTime;
        for (int i = 0; i < drop.Length; i++)
            if (age > delays[i]) { speeds[i] += 480f * Engine.DeltaTime; drop[i] += speeds[i] * Engine.DeltaTime; }
        if (age > 3f) RemoveSelf();
    }

    public override void Render()
    {
        if (!broken)
        {
            Draw.Line(Position + new Vector2(0, -13), Position + new Vector2(Width, -13), new Color(76, 80, 78));
            Draw.Line(Position + new Vector2(0, -12), Position + new Vector2(Width, -12), new Color(24, 27, 27));
        }
        for (int i = 0; i < drop.Length; i++)
        {
            var p = Position + new Vector2(i * 8, drop[i]);
            // The last cell is clipped to the remaining width.
            int width = (int)System.Math.Min(8, Width - i * 8);
            Draw.Rect(p.X, p.Y, width - 1, 6, new Color(43, 46, 43));
            // After breaking, the top edge tilts in proportion to how far the cell has fallen.
            Draw.Line(p, p + new Vector2(width - 2, broken ? rotation[i] * drop[i] * 0.03f : 0), new Color(111, 115, 108));
            Draw.Point(p + new Vector2(2, 3), new Color(20, 22, 23));
            // Support posts sit on every fourth cell and disappear once the bridge breaks.
            if (!broken && i % 4 == 0)
            {
                Draw.Rect(p.X + 2, p.Y - 16, 2, 20, new Color(36, 40, 38));
                Draw.Point(p + new Vector2(2, -15), new Color(104, 110, 104));
            }
        }
    }
}
