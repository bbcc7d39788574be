/*
 * Entities for a wave mechanic: a marked teleport zone, a hidden controller holding radius and
 * cooldown, a shockwave ring, and a breakable wall. Shockwave follows its player and grows its
 * circle from 10 pixels to the given radius over 0.16 seconds. It lives 0.24 seconds and strikes
 * each entity at most once, calling the matching shatter, detonate or hit method by type.
 * FrostWaveBridge acts as a fallback for other spinners. A shattered WaveBlock leaves fragments
 * and removes itself.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;

namespace Celeste.Mod.LastCelesteMountain;

[CustomEntity("LastCelesteMountain/TeleportZone"), Tracked(false)]
public class TeleportZone : Entity
{
    public readonly float Distance;
    private readonly MTexture corner;
    private readonly MTexture edge;
    private readonly VertexLight zoneLight; private readonly BloomPoint[] cornerGlow; private float clock;
    public TeleportZone(EntityData d, Vector2 offset) : base(d.Position + offset)
    {
        this.Collider = new Hitbox(d.Width, d.Height);
        // A missing or smaller distance becomes at least 8.
        Distance = Math.Max(8f, d.Float("distance", 64f));
        Depth = 100;
        corner = GFX.Game["objects/LastCelesteMountain/teleportZone/corner"]; edge = GFX.Game["objects/LastCelesteMountain/teleportZone/edge"];
        // Light radius is half the diagonal plus 20, clamped to 28..112. A 64x48 zone gives 40 +
        // 20 = 60.
        Add(zoneLight = new VertexLight(new Vector2(Width / 2f, Height / 2f), new Color(175, 216, 142), 0.14f, 6, (int)MathHelper.Clamp(new Vector2(Width,Height).Length()/2f+20f,28f,112f)));
        cornerGlow = new[] { new BloomPoint(new Vector2(0f, 0f), 0.1f, 10f), new BloomPoint(new Vector2(Width, 0f), 0.1f, 10f), new BloomPoint(new Vector2(Width, Height), 0.1f, 10f), new BloomPoint(new Vector2(0f, Height), 0.1f, 10f) };
        foreach (BloomPoint light in cornerGlow) Add(light);
    }
    public override void Update()
    {
        base.Update();
        clock += Engine.DeltaTime;
        // The light and the corner bloom brighten and dim together on a sine with a period of
        // about 3.5 seconds.
        float pulse = (float)Math.Sin(clock * 1.8f); zoneLight.Alpha = 0.14f + pulse * 0.012f;
        foreach (BloomPoint light in cornerGlow) light.Alpha = 0.1f + pulse * 0.01f;
    }
    public override void Render()
    {
        Color indicator = Color.White * 0.94f;
        Color glow = new Color(175, 216, 142);
        Draw.HollowRect(X - 3f, Y - 3f, Width + 6f, Height + 6f, glow * 0.025f);
        Draw.HollowRect(X - 2f, Y - 2f, Width + 4f, Height + 4f, glow * 0.06f);
        Draw.HollowRect(X - 1f, Y - 1f, Width + 2f, Height + 2f, new Color(10, 13, 14) * 0.85f);
        Draw.HollowRect(X, Y, Width, Height, glow * 0.38f);
        // Corners are 12 pixels but shrink on zones under 24 pixels on a side. A 16x40 zone scales
        // them to 8/12.
        float cornerSize = Math.Min(12f, Math.Min(Width, Height) / 2f);
        Vector2 cornerScale = Vector2.One * (cornerSize / 12f);
        corner.Draw(new Vector2(X, Y), Vector2.Zero, indicator, cornerScale, 0f);
        corner.Draw(new Vector2(Right, Y), Vector2.Zero, indicator, cornerScale, (float)Math.PI / 2f);
        corner.Draw(new Vector2(Right, Bottom), Vector2.Zero, indicator, cornerScale, (float)Math.PI);
        corner.Draw(new Vector2(X, Bottom), Vector2.Zero, indicator, cornerScale, -(float)Math.PI / 2f);
        Border(new Vector2(X + cornerSize, Y), Width - cornerSize * 2f, 0f, indicator);
        Border(new Vector2(Right, Y + cornerSize), Height - cornerSize * 2f, (float)Math.PI / 2f, indicator);
        Border(new Vector2(Right - cornerSize, Bottom), Width - cornerSize * 2f, (float)Math.PI, indicator);
        Border(new Vector2(X, Bottom - cornerSize), Height - cornerSize * 2f, -(float)Math.PI / 2f, indicator);
        float perimeter = 2f * (Width + Height);
        // Three comet trails travel clockwise at 38 pixels a second, a third of the perimeter
        // apart. Each trail is 18 samples spaced 1.6 pixels apart, drawn tail first and fading
        // toward the tail. The three head samples also get a soft halo.
        for (int band = 0; band < 3; band++) for (int tail = 17; tail >= 0; tail--)
        {
            float travel = (clock * 38f) + band * perimeter / 3f - tail * 1.6f;
            Vector2 point = PerimeterPoint(travel);
            Color highlight = new Color(203, 236, 130) * (1f - tail / 18f) * 0.9f;
            Draw.Rect(point.X, point.Y, 1f, 1f, highlight);
            if (tail < 3) Draw.Rect(point.X - 1f, point.Y - 1f, 3f, 3f, highlight * 0.13f);
        }
    }
    private Vector2 PerimeterPoint(float at)
    {
        float perimeter = 2f * (Width + Height);
        // Double modulo maps negative or overlong distances into 0..perimeter. The point then
        // walks the top, right, bottom and left sides in turn. In a 40x20 zone, 70 lands on the
        // bottom side, 10 pixels left of the right corner.
        at = ((at % perimeter) + perimeter) % perimeter;
        if (at < Width) return new Vector2(X + at, Y);
        at -= Width;
        if (at < Height) return new Vector2(Right, Y + at);
        at -= Height;
        if (at < Width) return new Vector2(Right - at, Bottom);
        return new Vector2(X, Bottom - (at - Width));
    }
    private void Border(Vector2 start, float length, float rotation, Color color)
    {
        Vector2 direction = Calc.AngleToVector(rotation, 1f);
        // Tiles the edge in 8-pixel steps along the rotation and narrows the last piece. A
        // 20-pixel span draws 8, 8, then 4 at half scale.
        for (float at = 0f; at < length; at += 8f)
            edge.Draw(start + direction * at, Vector2.Zero, color, new Vector2(Math.Min(8f, length - at) / 8f, 1f), rotation);
    }
}

[CustomEntity("LastCelesteMountain/WaveController"), Tracked(false)]
public class WaveController : Entity
{
    public readonly float Radius, Cooldown;
    public WaveController(EntityData d, Vector2 offset) : base(d.Position + offset)
    {
        // Radius is at least 12 and cooldown at least 0.1 seconds. The entity is invisible and in
        // the shown code only holds these values.
        Radius = Math.Max(12f, d.Float("radius", 24f)); Cooldown = Math.Max(0.1f, d.Float("cooldown", 0.4f));
        Visible = false;
    }
}
public class Shockwave : Entity
{
    private readonly Player owner; private readonly float maximum; private float time; private readonly System.Collections.Generic.HashSet<Entity> hit = new();
    public Shockwave(Player owner, float radius) : base(owner.Center)
    { this.owner = owner; maximum = radius; Depth = -10000; Collider = new Circle(10f); }
    public override void Added(Scene scene)
    {
        base.Added(scene);
        scene.Add(new WaveTechParticles(owner, maximum));
    }
    private void FollowPlayer() => Position = owner.Center;
    /// <summary>
    /// Ends at once if the player died or left the scene. Otherwise the radius grows linearly until
    /// 0.16 seconds, and the wave ends at 0.24 seconds. With radius 24, at 0.08 seconds it is 10 +
    /// 14 × 0.5 = 17.
    /// </summary>
    public override void Update()
    { if (owner.Dead || owner.Scene != Scene) { RemoveSelf(); return; } base.Update(); time += Engine.DeltaTime; ((Circle)Collider).Radius = 10f + (maximum - 10f) * Math.Min(1f, time / .16f); ApplyHits(Scene); if (time >= .24f) RemoveSelf(); }
    public void ApplyHits(Scene scene)
    {
        FollowPlayer();
        // The hit set keeps any entity from being struck twice during the wave. Fireballs are
        // checked even when not collidable.
        foreach (Entity entity in scene.Entities.ToArray())
        if (!hit.Contains(entity) && (entity.Collidable || entity is SoulFireball) && entity.Collider is not null)
        {
            // The boss decides overlap itself through WaveOverlaps rather than by collider
            // contact, and circle checks skip it whether or not it was hit.
            if (entity is SoulBoss boss)
            {
                if (boss.WaveOverlaps(this)) { hit.Add(entity); boss.WaveHit(); }
                continue;
            }
            if (!Collider.Collide(entity.Collider)) continue;
            // Only the first matching type acts. An entity that FrostWaveBridge declines is not
            // added to the set, so later frames check it again.
            if (entity is WaveBlock block) { hit.Add(entity); block.Shatter(); }
            else if (entity is WaveSpinner spinner) { hit.Add(entity); spinner.Shatter(); }
            else if (entity is StormPuffer puffer) { hit.Add(entity); puffer.Detonate(); }
            else if (entity is StormBoss storm) { hit.Add(entity); storm.Hit(); }
            else if (entity is SoulEnemy enemy) { hit.Add(entity); enemy.WaveHit(); }
            else if (entity is SoulFireball fireball) { hit.Add(entity); fireball.WaveHit(); }
            else if (scene is Level level && FrostWaveBridge.TryShatter(entity, level)) { hit.Add(entity); }
        }
    }
    public override void Render()
    {
        if (owner.Dead || owner.Scene != Scene) return;
        FollowPlayer();
        float fade = Math.Max(0f, 1f - time / .24f), radius = ((Circle)Collider).Radius, phase = time * 5.5f;
        // The 48 outer segments shade from blue to violet by angle. Five of every eight also get
        // an inner dash 3 pixels in, turning with the negative phase.
        for (int i = 0; i < 48; i++)
        {
            float angle = i * MathHelper.TwoPi / 48f;
            Color color = Color.Lerp(new Color(95, 157, 255), new Color(178, 104, 255), .5f + .5f * (float)Math.Sin(angle - phase * 2f));
            Draw.Line(Position + Calc.AngleToVector(angle, radius), Position + Calc.AngleToVector(angle + MathHelper.TwoPi / 48f, radius), color * fade);
            if (i % 8 < 5) Draw.Line(Position + Calc.AngleToVector(angle - phase, Math.Max(0f, radius - 3f)), Position + Calc.AngleToVector(angle - phase + MathHelper.TwoPi / 48f, Math.Max(0f, radius - 3f)), new Color(160, 124, 255) * (fade * .6f));
        }
        // Twelve rays run from three quarters of the radius to the rim, each with a 2-pixel tick
        // at a right angle, alternating blue and violet.
        for (int i = 0; i < 12; i++)
        {
            float angle = i * MathHelper.TwoPi / 12f + phase; Vector2 ray = Calc.AngleToVector(angle, radius);
            Color color = i % 2 == 0 ? new Color(130, 187, 255) : new Color(209, 146, 255);
            Draw.Line(Position + ray * .75f, Position + ray, color * fade);
            Draw.Line(Position + ray, Position + ray + Calc.AngleToVector(angle + MathHelper.PiOver2, 2f), color * (fade * .7f));
        }
    }
}

[CustomEntity("LastCelesteMountain/WaveBlock")]
public class WaveBlock : Solid
{
    private readonly MTexture[] cells;
    public WaveBlock(EntityData d, Vector2 offset) : base(d.Position + offset, d.Width, d.Height, false) { Depth = -9000; cells = GFX.Game.GetAtlasSubtextures("objects/LastCelesteMountain/waveBlock/stone").ToArray(); }
    /// <summary>
    /// Picks a texture by column plus three per row, wrapping. With 4 textures, cell (16, 8) picks
    /// (2 + 3) % 4 = 1.
    /// </summary>
    internal MTexture CellTexture(int x, int y) => cells[(x / 8 + y / 8 * 3) % cells.Length];
    public void Shatter()
    {
        // Only the first call acts, because collision is turned off before anything else.
        // Fragments are added and attached static movers destroyed before the block removes
        // itself.
        if (!Collidable) return; Collidable = false; Audio.Play("event:/game/general/wall_break_stone", Center);
        Scene.Add(new WaveBlockFragments(this)); DestroyStaticMovers(); RemoveSelf();
    }
    public override void Render()
    {
        for (int y = 0; y < Height; y += 8) for (int x = 0; x < Width; x += 8)
        {
            MTexture texture = CellTexture(x, y);
            // Cells that pass the right or bottom edge are cropped, so sizes that aren't multiples
            // of 8 don't draw past the block.
            if (x + 8 > Width || y + 8 > Height) texture = texture.GetSubtexture(0, 0, (int)Math.Min(8, Width - x), (int)Math.Min(8, Height - y));
            texture.Draw(Position + new Vector2(x, y));
        }
        Draw.HollowRect(X, Y, Width, Height, new Color(83, 97, 109));
    }
}
