// Stand-in for the Celeste entities the mod derives from or places: solids, triggers, cutscenes,
// the textbox, Badeline, her booster, the puffer, absorb orbs and the map's golden berry.
using System;
using System.Collections;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

[Tracked(true)]
public class Solid : Entity {
    /// <summary>
    /// The safe argument is ignored here; in Celeste, it is stored in the solid's Safe field.
    /// </summary>
    public Solid(Vector2 position, float width, float height, bool safe) : base(position) => Collider = new Hitbox(width, height);

    // Nothing is attached to solids in the stand-in.
    public void DestroyStaticMovers() { }
}

[Tracked(true)]
public class Trigger : Entity {
    public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
        Visible = false;
    }

    public virtual void OnEnter(Player player) { }
    public virtual void OnLeave(Player player) { }
}

// Begins when added (the level is InCutscene until EndCutscene).
public abstract class CutsceneEntity : Entity {
    public Level Level;
    public bool RemoveOnSkipped = true;
    readonly bool restoreTime;

    public CutsceneEntity(bool restoreTime = true, bool quickEnd = false) => this.restoreTime = restoreTime;

    public bool Running { get; private set; }

    public override void Added(Scene scene) {
        base.Added(scene);
        Level = scene as Level;
        Running = true;
        Level.InCutscene = true;
        OnBegin(Level);
    }

    public abstract void OnBegin(Level level);
    public abstract void OnEnd(Level level);

    public void EndCutscene(Level level, bool removeSelf = true) {
        Running = false;
        level.InCutscene = false;
        OnEnd(level);
        if (restoreTime) Engine.TimeRate = 1f;
        if (removeSelf) RemoveSelf();
    }

    public override void Removed(Scene scene) {
        if (Running && Level != null) Level.InCutscene = false;
        Running = false;
        base.Removed(scene);
    }
}

// Open until menu confirm is pressed or Close(); the dialog's lines, without their portrait tags, are drawn plain on the HUD.
public class Textbox : Entity {
    readonly string text;

    public Textbox(string dialog) {
        text = Dialog.Clean(dialog);
        Tag = Tags.HUD;
        Depth = -1000000;
    }

    public bool Opened { get; private set; } = true;

    public override void Update() {
        base.Update();
        // A single press closes the whole box here, whereas Celeste's textbox uses presses to
        // finish the text being typed and to turn its pages.
        if (!Input.MenuConfirm.Pressed) return;
        Input.MenuConfirm.ConsumePress();
        Close();
    }

    public void Close() {
        Opened = false;
        RemoveSelf();
    }

    public override void Render() {
        Draw.Rect(160f, 760f, 1600f, 280f, Color.Black * 0.85f);
        ActiveFont.DrawOutline(text, new Vector2(200f, 795f), Vector2.Zero, Vector2.One * 0.5f, Color.White, 2f, Color.Black);
    }
}

public class BadelineDummy : Entity {
    public readonly PlayerSprite Sprite;
    public readonly PlayerHair Hair;

    public BadelineDummy(Vector2 position) : base(position) {
        Collider = new Hitbox(6f, 6f, -3f, -7f);
        Sprite = new PlayerSprite(badeline: true);
        Add(Hair = new PlayerHair { Color = new Color(155, 63, 181) });
        Add(Sprite);
    }

    public void Appear(Level level, bool silent = false) {
        if (!silent) Audio.Play("event:/char/badeline/appear", Position);
        level.Displacement.AddBurst(Center, 0.5f, 24f, 96f, 0.4f);
    }

    public void Vanish() {
        Audio.Play("event:/char/badeline/disappear", Position);
        RemoveSelf();
    }

    public IEnumerator FloatTo(Vector2 target, int? turnAtEndTo = null, bool faceDirection = true, bool fadeLight = false, bool quickEnd = false) {
        if (faceDirection && target.X != X) Sprite.Scale.X = Math.Sign(target.X - X);
        while (Position != target) {
            Position = Calc.Approach(Position, target, 90f * Engine.DeltaTime);
            yield return null;
        }
        if (turnAtEndTo.HasValue) Sprite.Scale.X = turnAtEndTo.Value;
    }
}

// Touched, Badeline appears and throws the player upward in StSummitLaunch.
public class BadelineBoost : Entity {
    /// <summary>
    /// In this stub, only nodes[0] is used and every other argument is ignored, so the booster
    /// throws once and then stays uncollidable; Celeste's booster moves on to its next node after
    /// each throw.
    /// </summary>
    public BadelineBoost(Vector2[] nodes, bool lockCamera, bool canSkip = false, bool finalBoost = false, bool goldenBoost = false, bool dialog = false)
        : base(nodes[0]) {
        Collider = new Circle(16f);
        Add(new PlayerCollider(OnPlayer));
    }

    void OnPlayer(Player player) {
        Collidable = false;
        Add(new Coroutine(BoostRoutine(player)));
    }

    IEnumerator BoostRoutine(Player player) {
        var level = (Level)Scene;
        player.StateMachine.State = Player.StDummy;
        player.Speed = Vector2.Zero;
        var badeline = new BadelineDummy(Center + new Vector2(0f, 8f));
        level.Add(badeline);
        badeline.Appear(level, true);
        Audio.Play("event:/char/badeline/booster_begin", Position);
        yield return 0.2f;
        Audio.Play("event:/char/badeline/booster_throw", Position);
        Celeste.Freeze(0.1f);
        player.StateMachine.State = Player.StSummitLaunch;
        player.Speed = new Vector2(0f, -330f);
    }

    public override void Render() => Draw.Circle(Position, 8f, Color.MediumPurple, 12);
}

// Explodes when touched (or near a dashing player), then is gone for a while.
public class Puffer : Actor {
    const int Idle = 0, Gone = 2;
    int state;
    Sprite sprite;
    Vector2 scale = Vector2.One, facing;
    float goneTimer;

    public Puffer(Vector2 position, bool faceRight) : base(position) {
        facing = new Vector2(faceRight ? 1f : -1f, 1f);
        Collider = new Hitbox(12f, 10f, -6f, -5f);
        Add(new PlayerCollider(OnPlayer, new Hitbox(14f, 12f, -7f, -7f)));
        Add(sprite = new Sprite(GFX.Game, "objects/puffer/"));
        sprite.AddLoop("idle", "idle", 0.08f);
        sprite.Add("explode", "explode", 0.06f, "hidden");
        sprite.AddLoop("hidden", "hidden", 0.1f);
        sprite.Add("recover", "recover", 0.06f, "idle");
        sprite.CenterOrigin();
        sprite.Play("idle");
    }

    public override void Update() {
        base.Update();
        if (state == Gone) {
            if ((goneTimer -= Engine.DeltaTime) > 0f) return;
            state = Idle;
            Collidable = true;
            sprite.Play("recover");
        } else if (ProximityExplodeCheck()) {
            Explode();
            GotoGone();
        }
    }

    void OnPlayer(Player player) => On.Celeste.Puffer.CallOnPlayer(this, player, (self, p) => self.Touch(p));

    void Touch(Player player) {
        if (state == Gone) return;
        Explode();
        GotoGone();
    }

    bool ProximityExplodeCheck() => On.Celeste.Puffer.CallProximityExplodeCheck(this, self => self.DasherNear());

    bool DasherNear() {
        Player player = Scene?.Tracker.GetEntity<Player>();
        return player != null && !player.Dead && player.DashAttacking && Vector2.Distance(player.Center, Center) < 32f;
    }

    void Explode() {
        sprite.Play("explode");
        Audio.Play("event:/new_content/game/10_farewell/puffer_splode", Position);
        (Scene as Level)?.Displacement.AddBurst(Center, 0.4f, 12f, 36f, 0.5f);
        Player player = Scene?.Tracker.GetEntity<Player>();
        if (player != null && !player.Dead && Vector2.Distance(player.Center, Center) < 40f)
            player.Speed = Calc.SafeNormalize(player.Center - Center, -Vector2.UnitY) * 280f;
    }

    void GotoGone() {
        state = Gone;
        goneTimer = 2.5f;
        Collidable = false;
    }

    protected virtual void OnSquish(CollisionData data) {
        Explode();
        GotoGone();
    }

    public override void Render() {
        sprite.Scale = scale * facing;
        base.Render();
    }
}

// A spark that bursts out, then flies into its target (the player when none is given) and goes.
public class AbsorbOrb : Entity {
    readonly Entity into;
    readonly Vector2? absorbTarget;
    Vector2 speed;
    float delay = 0.25f;

    public AbsorbOrb(Vector2 position, Entity into = null, Vector2? absorbTarget = null) : base(position) {
        this.into = into;
        this.absorbTarget = absorbTarget;
        speed = Calc.AngleToVector(Calc.NextFloat(Calc.Random, MathHelper.TwoPi), 60f + Calc.NextFloat(Calc.Random, 60f));
        Depth = -2000;
    }

    public override void Update() {
        base.Update();
        if ((delay -= Engine.DeltaTime) > 0f) {
            Position += speed * Engine.DeltaTime;
            return;
        }
        Vector2? target = absorbTarget ?? (into ?? Scene.Tracker.GetEntity<Player>())?.Center;
        if (target == null) {
            RemoveSelf();
            return;
        }
        Position = Calc.Approach(Position, target.Value, 240f * Engine.DeltaTime);
        if (Position == target.Value) RemoveSelf();
    }

    public override void Render() => Draw.Rect(X - 1f, Y - 1f, 3f, 3f, Color.White);
}

// A map's golden berry: taken when the player touches it, the session keeps its EntityID.
[CustomEntity("goldenBerry")]
public class Strawberry : Entity {
    readonly EntityID id;

    public Strawberry(EntityData data, Vector2 offset) : base(data.Position + offset) {
        id = new EntityID(data.Level.Name, data.ID);
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(new PlayerCollider(OnPlayer));
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        if (((Level)scene).Session.Strawberries.Contains(id)) RemoveSelf();
    }

    void OnPlayer(Player player) {
        ((Level)Scene).Session.Strawberries.Add(id);
        RemoveSelf();
    }

    public override void Render() => Draw.Rect(X - 4f, Y - 4f, 8f, 8f, Color.Gold);
}
