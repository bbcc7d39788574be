/*
 * A HUD entity that shows a titled hint banner while the living player overlaps its rectangle. The
 * banner is hidden during cutscenes and while paused.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.LastCelesteMountain;

[CustomEntity("LastCelesteMountain/MechanicTutorial")]
public sealed class MechanicTutorial : Monocle.Entity
{
    private readonly string title;
    private readonly string text;

    public MechanicTutorial(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        this.title = data.Attr("title", "TELEPORT");
        this.text = data.Attr("text", "Hold GRAB to aim. Release to teleport.");
        this.Collider = new Monocle.Hitbox(data.Width, data.Height);
        // The HUD tag makes Render draw in screen space. The banner coordinates below are centred
        // on x 960 of a 1920-wide HUD.
        this.Tag = global::Celeste.Tags.HUD;
        this.Depth = -10000;
    }

    public override void Render()
    {
        // Whether to draw is decided each frame here; the entity keeps no state between frames.
        if (Scene is not Level level || level.InCutscene || level.Paused) return;
        Player player = level.Tracker.GetEntity<Player>();
        if (player is null || player.Dead || !this.CollideCheck(player)) return;
        Monocle.Draw.Rect(150f, 34f, 1620f, 126f, Color.Black * 0.8f);
        Monocle.Draw.Line(new Vector2(150f, 35f), new Vector2(1770f, 35f), new Color(170, 183, 133) * 0.65f, 2f);
        global::Celeste.ActiveFont.DrawOutline(title, new Vector2(960f, 62f), new Vector2(0.5f, 0.0f), Vector2.One * 0.5f, Color.White, 1f, Color.Black);
        global::Celeste.ActiveFont.DrawOutline(text, new Vector2(960f, 106f), new Vector2(0.5f, 0.0f), Vector2.One * 0.42f, Color.LightGray, 1f, Color.Black);
    }
}
