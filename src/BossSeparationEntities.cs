/*
 * A solid wall that blocks the way until a session flag turns on, then removes itself on its next
 * update. It draws as a dark filled block with a pale outline and gray diagonal hatch lines every
 * 16 pixels.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

[CustomEntity("LastCelesteMountain/BossSeal")]
public sealed class BossSeal : Solid
{
    private readonly string flag;

    public BossSeal(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false)
    {
        // An unset attribute falls back to the boss-defeated flag.
        this.flag = data.Attr("flag", "last_mountain_boss_defeated");
        this.Depth = -9000;
    }

    public override void Update()
    {
        base.Update();
        if (((Level)this.Scene).Session.GetFlag(this.flag)) this.RemoveSelf();
    }

    public override void Render()
    {
        Draw.Rect(this.X, this.Y, this.Width, this.Height, new Color(20, 24, 25));
        Draw.HollowRect(this.X, this.Y, this.Width, this.Height, new Color(145, 153, 124));
        for (float y = this.Y + 6f; y < this.Bottom; y += 16f)
            Draw.Line(new Vector2(this.X + 2f, y), new Vector2(this.Right - 2f, y + 4f), Color.Gray * 0.65f);
    }
}
