/*
 * Turns a Badeline-style boost into a trigger for the midpoint cutscene's launch stage, passing
 * along its bridge and fall room names. The built-in touch handler is replaced, and NativeBoost
 * lets other code run the base class's private boost coroutine on this instance through
 * reflection.
 */
using System.Collections;
using System.Reflection;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

[CustomEntity("LastCelesteMountain/MidpointBooster")]
public sealed class MidpointBooster : BadelineBoost
{
    static readonly MethodInfo boostRoutine = typeof(BadelineBoost).GetMethod("BoostRoutine", BindingFlags.Instance | BindingFlags.NonPublic);
    readonly string bridgeRoom, fallRoom;
    internal IEnumerator NativeBoost(Player player) => (IEnumerator)boostRoutine.Invoke(this, new object[] { player });

    public MidpointBooster(EntityData data, Vector2 offset) : base(new[] { data.Position + offset }, false, false, false, false, false)
    {
        bridgeRoom = data.Attr("bridgeRoom", MidpointRooms.BridgeRoom);
        fallRoom = data.Attr("fallRoom", MidpointRooms.FallRoom);
        // The base collider is swapped out so that touching the booster calls BeginMidpoint
        // instead of the stock boost.
        Remove(Get<PlayerCollider>());
        Add(new PlayerCollider(BeginMidpoint));
    }

    void BeginMidpoint(Player player)
    {
        if (Scene is not Level level || level.InCutscene || MidpointCutscene.Current != null || player.Dead || player.Holding != null) return;
        // Collision is turned off only when the cutscene really starts, so a refused start leaves
        // the booster touchable.
        if (MidpointCutscene.TryStart(level, player, MidpointCutscene.Stage.Launch, this, bridgeRoom, fallRoom))
            Collidable = false;
    }
}
