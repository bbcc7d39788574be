// Stand-in for another mod's entity, FrostHelper's spinner, which the mod finds by reflection.
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace FrostHelper;

[CustomEntity("FrostHelper/IceSpinner")]
public class CustomSpinner : Entity {
    public int ID;

    public CustomSpinner(EntityData data, Vector2 offset) : base(data.Position + offset) {
        ID = data.ID;
        Collider = new Circle(6f);
        Add(new PlayerCollider(OnPlayer));
    }

    void OnPlayer(Player player) => player.Die(Calc.SafeNormalize(player.Center - Center));

    public void Destroy(bool boss = false) => RemoveSelf();

    public override void Render() => Draw.Circle(Position, 6f, Color.LightBlue, 8);
}
