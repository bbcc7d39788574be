using System;
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// Silver puffer with a red glow. It shows a burst when it enters the range of
/// the Wave around the player and can be detonated on demand.
/// </summary>
[CustomEntity("LastCelesteMountain/StormPuffer")]
public class StormPuffer : Puffer
{
    readonly DynamicData data;
    public bool CanTouch => Convert.ToInt32(data.Get("state")) != 2; // PUFFER_GONE
    readonly PufferRedGlow glow = new();
    readonly WaveRangeEntry rangeEntry = new();
    readonly Entity waveProbe = new()
    {
        Collider = new Circle(24f)
    };

    public StormPuffer(EntityData d, Vector2 offset) : base(d.Position + offset, d.Bool("right", true))
    {
        // Bound to the Puffer type so the base class's private fields and methods can be read and
        // invoked.
        data = new DynamicData(typeof(Puffer), this);
        var spr = data.Get<Sprite>("sprite");

        // Silver variant of the red puffer sheet.
        spr.Reset(GFX.Game, "objects/LastCelesteMountain/metalPuffer/");
        spr.AddLoop("idle", "idle", 0.12f);
        spr.Add("alert", "alert", 0.08f, "alerted");
        spr.AddLoop("alerted", "alerted", 0.08f);
        spr.Add("unalert", "alert", 0.08f, "idle", 1, 0);
        spr.Add("explode", "explode", 0.06f, "hidden");
        spr.AddLoop("hidden", "hidden", 0.08f);
        spr.Add("recover", "recover", 0.06f, "idle");
        spr.CenterOrigin();
        spr.Color = Color.White;
        spr.Play("idle");
    }

    /// <summary>Explodes the puffer and sends it to its gone state, if it can still be touched.</summary>
    public void Detonate()
    {
        if (!CanTouch) return;
        data.Invoke("Explode");
        // GotoGone right after Explode moves the puffer straight into its gone state.
        data.Invoke("GotoGone");
    }

    public override void Update()
    {
        base.Update();
        if (Scene is not Level level) return;
        var player = level.Tracker.GetEntity<Player>();
        var wave = level.Tracker.GetEntities<WaveController>().Cast<WaveController>().FirstOrDefault();
        bool hit = false;
        if (player != null && !player.Dead && wave != null && CanTouch && Collidable &&
            !level.InCutscene && !level.Transitioning)
        {
            // The probe is centred on the player and resized to the Wave radius every frame.
            waveProbe.Position = player.Center;
            ((Circle)waveProbe.Collider).Radius = wave.Radius;
            hit = Collider != null && Collider.Collide(waveProbe.Collider);
        }
        // Called every frame, even when hit is false. A burst is added only when the call returns
        // true.
        if (rangeEntry.Update(hit)) Scene.Add(new PufferRangeBurst(Center));
    }

    protected override void OnSquish(CollisionData collision)
    {
        // Being squished sends it gone without exploding.
        data.Invoke("GotoGone");
    }

    // Additive red glow behind the metal ball.
    public override void Render()
    {
        var sprite = data.Get<Sprite>("sprite");
        sprite.Scale = data.Get<Vector2>("scale") * data.Get<Vector2>("facing");
        if (CanTouch && sprite.CurrentAnimationID != "hidden")
            glow.Draw(sprite, 0.86f + 0.1f * (float)Math.Sin(Scene.TimeActive * 3.8f + X * 0.1f));
        sprite.Render();
    }

    /// <summary>
    /// The glow is disposed on both removal and scene end.
    /// </summary>
    public override void Removed(Scene scene) { glow.Dispose(); base.Removed(scene); }

    public override void SceneEnd(Scene scene) { glow.Dispose(); base.SceneEnd(scene); }
}
