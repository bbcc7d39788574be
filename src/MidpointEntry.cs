/*
 * Covers the screen in black on entry to a midpoint room and, once the player is alive, in the
 * normal state and free of cutscenes and transitions, starts the cutscene at its bridge or fall
 * stage. It removes itself after one attempt, or at once if a cutscene is running or the midpoint
 * was already seen.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal sealed class MidpointEntry : Entity
{
    readonly bool fall;
    internal MidpointEntry(bool fall) { this.fall = fall; Tag = Tags.HUD; Depth = 10000; }
    public override void Render() => Draw.Rect(0, 0, 1920, 1080, Color.Black);
    public override void Update()
    {
        var level = (Level)Scene;
        var player = level.Tracker.GetEntity<Player>();
        if (MidpointCutscene.Current != null || level.Session.GetFlag(MidpointRooms.SeenFlag)) { RemoveSelf(); return; }
        // Until these conditions hold, the black screen stays up and the start is retried every
        // frame.
        if (player == null || player.Dead || player.StateMachine.State != Player.StNormal || level.InCutscene || level.Transitioning) return;
        MidpointCutscene.TryStart(level, player, fall ? MidpointCutscene.Stage.Fall : MidpointCutscene.Stage.Bridge,
            null, MidpointRooms.BridgeRoom, MidpointRooms.FallRoom);
        RemoveSelf();
    }
}
