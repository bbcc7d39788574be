/*
 * Draws moving circuit-like lines and pulsing dots over the 8 px cells of the current room whose
 * background tile character is I. Ensure removes existing instances and adds one for the current
 * room unless one for it is already queued. An instance removes itself once the session moves to
 * another room. Render culls cells to the camera and lights lines with a travelling pulse computed
 * by Current.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.LastCelesteMountain;

public sealed class HeartBackgroundEffects : Entity
{
    public const char TileID = 'I';
    private readonly LevelData room;
    private Level level;
    private float clock;
    private readonly List<Vector2> cells = new();

    public static void Ensure(Level level)
    {
        // Removing existing instances first keeps repeated calls from stacking overlays.
        foreach (var effect in level.Entities.OfType<HeartBackgroundEffects>().ToArray())
            level.Remove(effect);

        if (level.Entities.ToAdd.OfType<HeartBackgroundEffects>()
            .Any(effect => effect.room == level.Session.LevelData))
            return;

        string background = level.Session.LevelData.Bg;
        if (string.IsNullOrEmpty(background) || background.IndexOf(TileID) < 0) return;
        level.Add(new HeartBackgroundEffects(level.Session.LevelData));
    }

    public HeartBackgroundEffects(LevelData room) : base(room.Position)
    {
        this.room = room;
        string[] rows = (room.Bg ?? "").Replace("\r", "").Split('\n');
        for (int row = 0; row < rows.Length; row++)
        for (int column = 0; column < rows[row].Length; column++)
            if (rows[row][column] == TileID)
                cells.Add(room.Position + new Vector2(column * 8, row * 8));
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        level=(Level)scene;
        // Depth one below BgTiles draws over the background tiles; 8999 is the fallback when there
        // are none.
        Depth=level.BgTiles != null ? level.BgTiles.Depth-1 : 8999;
    }

    public override void Update()
    {
        if (level != null && level.Session.LevelData != room)
        {
            RemoveSelf();
            return;
        }
        base.Update();
        clock += Engine.DeltaTime;
    }

    /// <summary>
    /// A pulse repeats every 72 px and moves at 9 px/s, fading from 1 to 0 over 14 px behind its
    /// front. For example, distance 20 at time 1 gives 11, which yields about 0.21; the added span
    /// handles negative remainders.
    /// </summary>
    internal static float Current(float distance,float time)
    {
        float span=72f;
        float position=(distance-time*9f)%span;
        if(position<0) position+=span;
        return position<14f ? 1f-position/14f : 0f;
    }

    public override void Render()
    {
        if (level == null) return;
        foreach (var cell in cells)
        {
            if (cell.X+8<level.Camera.X || cell.X>level.Camera.X+320||
                cell.Y+8<level.Camera.Y || cell.Y>level.Camera.Y+180) continue;
            int cellX=(int)Math.Round((cell.X-room.Position.X)/8f);
            int cellY=(int)Math.Round((cell.Y-room.Position.Y)/8f);
            // Lines run through rows where cellY%4==1 and columns where cellX%6==2; crossing cells
            // draw both.
            bool horizontal=cellY%4==1;
            bool vertical=cellX%6==2;
            for(int i=0;i<8;i++)
            {
                if(horizontal) Trace(cell.X+i,cell.Y+4,Current(cell.X+i+cell.Y*.2f,clock));
                // Negating y makes vertical pulses travel upward, while horizontal pulses travel
                // rightward; the 0.2 skew offsets neighbouring lines.
                if(vertical) Trace(cell.X+4,cell.Y+i,Current(-cell.Y-i+cell.X*.2f,clock));
            }
            // Sparse dots appear where (7x+11y)%13==0, each glowing on its own sine phase.
            if((cellX*7+cellY*11)%13==0)
            {
                float wave=.5f+.5f*(float)Math.Sin(clock*1.25f+cellX*.7f+cellY*.4f);
                Draw.Rect(cell.X+4,cell.Y+4,1,1,new Color(44,53,66)*(.45f+wave*.45f));
            }
        }
    }

    private static void Trace(float x,float y,float strength)
    {
        if(strength<=0) return;
        Draw.Rect(x,y,1,1,new Color(76,90,107)*(strength*.75f));
    }
}
