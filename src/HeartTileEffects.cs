/*
 * Adds glitch flicker and edge light pulses over foreground tiles drawn with the H character in
 * the current room. The constructor scans the room's solid grid once and records each H cell and
 * its exposed sides. Added then takes a 6x3 strip from the tile texture actually placed under each
 * cell. Update starts short glitches at random on visible cells, at most six at a time. Render
 * draws those glitches plus pulses sweeping along exposed edges, and the bloom pass redraws the
 * pulses.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.LastCelesteMountain;

public sealed class HeartTileEffects : Entity
{
    public const char TileID = 'H';
    private static readonly Color Core = new(3, 4, 6);
    private static readonly Color Glow = new(218, 236, 248);
    private readonly LevelData room; private float clock; private Level level;

    /// <summary>
    /// Removes every added instance, then adds a new one for the current room, unless one for this
    /// room is already queued or the room's solids contain no H.
    /// </summary>
    public static void Ensure(Level level)
    {
        foreach (HeartTileEffects e in level.Entities.OfType<HeartTileEffects>().ToArray()) level.Remove(e);
        if (level.Entities.ToAdd.OfType<HeartTileEffects>().Any(effect => effect.room == level.Session.LevelData)) return;
        string solids = level.Session.LevelData.Solids;
        if (!string.IsNullOrEmpty(solids) && solids.IndexOf(TileID) >= 0) level.Add(new HeartTileEffects(level.Session.LevelData));
    }

    private readonly List<Cell> cells = new(); private readonly Random random = new();

    public HeartTileEffects(LevelData room) : base(room.Position)
    {
        this.room = room;
        // Carriage returns are stripped so row lengths count only tile characters. A null solids
        // string gives one empty row and no cells.
        string[] rows = (room.Solids ?? "").Replace("\r", "").Split('\n');
        for (int y = 0; y < rows.Length; y++) for (int x = 0; x < rows[y].Length; x++)
        {
            if (!H(x, y)) continue;
            // Bit flags mark a side whose neighbour is not H: 1 top, 2 right, 4 bottom, 8 left. A
            // cell with H above and below but not beside gets 2 | 8 = 10. Off-grid neighbours
            // count as exposed.
            int edges = (H(x, y - 1) ? 0 : 1) | (H(x + 1, y) ? 0 : 2) | (H(x, y + 1) ? 0 : 4) | (H(x - 1, y) ? 0 : 8);
            cells.Add(new Cell { Position = room.Position + new Vector2(x * 8, y * 8), Edges = edges, Wait = Next(1f, 9f), Phase = Next(0f, 32f) });
        }
        Add(new CustomBloom(delegate { RenderFlow(true); }));
        bool H(int x, int y) => y >= 0 && y < rows.Length && x >= 0 && x < rows[y].Length && rows[y][x] == TileID;
    }

    private float Next(float min, float max) => min + (float)random.NextDouble() * (max - min);

    public override void Added(Scene scene)
    {
        base.Added(scene);
        level = (Level)scene;
        // Without a solid tile grid, cells keep a null Strip, and Render's null-conditional draw
        // skips it.
        if (level.SolidTiles is null) return;
        Depth = level.SolidTiles.Depth - 1;
        Vector2 origin = level.SolidTiles.Position + level.SolidTiles.Tiles.Position;
        foreach (Cell cell in cells)
        {
            int tx = (int)Math.Floor((cell.Position.X - origin.X) / 8f);
            int ty = (int)Math.Floor((cell.Position.Y - origin.Y) / 8f);
            MTexture source = level.SolidTiles.Tiles.Tiles.SafeCheck(tx, ty);
            if (source is not null) cell.Strip = source.GetSubtexture(1, 2, 6, 3);
        }
    }

    /// <summary>
    /// Visible means the cell's 8-pixel square, padded by 2 pixels for the halo, overlaps the
    /// 320x180 view at the camera.
    /// </summary>
    private bool VisibleCell(Cell cell) => level is not null && cell.Position.X + 10f >= level.Camera.X && cell.Position.X - 2f <= level.Camera.X + 320f && cell.Position.Y + 10f >= level.Camera.Y && cell.Position.Y - 2f <= level.Camera.Y + 180f;

    public override void Update()
    {
        if (level is not null && level.Session.LevelData != room) { RemoveSelf(); return; }
        base.Update(); clock += Engine.DeltaTime;
        int active = 0;
        // Counts glitches already running on screen, so the check below keeps visible glitches at
        // six or fewer.
        foreach (Cell cell in cells) if (VisibleCell(cell) && cell.Glitch > 0f) active++;
        foreach (Cell cell in cells)
        {
            if (!VisibleCell(cell)) continue;
            if (cell.Glitch > 0f) { cell.Glitch = Math.Max(0f, cell.Glitch - Engine.DeltaTime); continue; }
            cell.Wait -= Engine.DeltaTime;
            if (cell.Wait > 0f) continue;
            // A cell whose wait ran out while six are active misses this glitch but still gets a
            // fresh 4 to 11 second wait.
            if (active < 6) { cell.Duration = cell.Glitch = Next(0.10f, 0.21f); active++; }
            cell.Wait = Next(4f, 11f);
        }
    }

    public override void Render()
    {
        base.Render();
        foreach (Cell cell in cells)
        {
            if (!(cell.Glitch > 0f)) continue;
            if (!VisibleCell(cell)) continue;
            // The frame advances 36 times a second. Frame 4 gives a jitter of +1 and a bar at y +
            // 3. Frame 5 gives -2 and y + 4.
            int frame = (int)(clock * 36f + cell.Phase);
            int offset = (frame % 2 == 0 ? 1 : -1) * (1 + frame % 2);
            float y = cell.Position.Y + 2f + frame % 3;
            Draw.Rect(cell.Position.X + 1f, y, 6f, 2f, Core);
            cell.Strip?.Draw(cell.Position + new Vector2(1 + offset, y - cell.Position.Y), Vector2.Zero, new Color(185, 198, 211) * 0.6f);
            Draw.Rect(cell.Position.X + 1f + frame % 3, y, 2f, 1f, Glow * 0.8f);
            Draw.Rect(cell.Position.X + 2f, cell.Position.Y + 6f, 3f, 1f, new Color(67, 84, 100) * 0.8f);
        }
        RenderFlow(false);
    }

    private void RenderFlow(bool bloom)
    {
        if (level is null) return;
        foreach (Cell cell in cells)
        {
            if (!VisibleCell(cell)) continue;
            if (cell.Edges == 0) continue;
            for (int i = 0; i < 8; i++)
            {
                float horizontal = Pulse(cell.Position.X + i + cell.Position.Y * .27f);
                float vertical = Pulse(cell.Position.Y + i + cell.Position.X * .27f);
                if ((cell.Edges & 1) != 0) Pixel(cell.Position.X + i, cell.Position.Y, horizontal, bloom);
                if ((cell.Edges & 4) != 0) Pixel(cell.Position.X + i, cell.Position.Y + 7f, horizontal, bloom);
                if ((cell.Edges & 8) != 0) Pixel(cell.Position.X, cell.Position.Y + i, vertical, bloom);
                if ((cell.Edges & 2) != 0) Pixel(cell.Position.X + 7f, cell.Position.Y + i, vertical, bloom);
            }
        }
    }
    /// <summary>
    /// Returns 1 at the start of each 40-pixel repeat and falls linearly to 0 over 7 pixels, with
    /// the pattern moving 20 pixels a second. At clock 0, distance 3 gives 1 - 3/7, about 0.57, and
    /// distance 10 gives 0.
    /// </summary>
    private float Pulse(float distance) { float sweep = (distance - clock * 20f) % 40f; if (sweep < 0f) sweep += 40f; return sweep < 7f ? 1f - sweep / 7f : 0f; }
    private static void Pixel(float x, float y, float strength, bool bloom)
    {
        // The bloom pass draws only the pixel at reduced strength. The normal pass draws it solid
        // and adds a faint 3x3 halo.
        if (strength <= 0f) return;
        if (bloom) Draw.Rect(x, y, 1f, 1f, Color.White * strength * 0.8f);
        else { Draw.Rect(x, y, 1f, 1f, Color.White); Draw.Rect(x - 1f, y - 1f, 3f, 3f, Glow * (strength * 0.13f)); }
    }
    private sealed class Cell { public Vector2 Position; public int Edges; public float Wait, Glitch, Duration, Phase; public MTexture Strip; }
}
