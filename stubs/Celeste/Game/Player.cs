// Stand-in for Celeste's player: plain keyboard movement and dash, the states the mod names, its sprite, hair,
// light, a plain death burst and the components entities use to meet the player.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public enum Facings { Left = -1, Right = 1 }

/// <summary>
/// Always empty here. In Celeste it carries the direction, the distance moved, the target position
/// and the solid that was hit, for move callbacks to read.
/// </summary>
public struct CollisionData { }

// Moves by whole pixels, keeping the fraction, and stops at Solids.
public class Actor : Entity {
    Vector2 remainder;

    public Actor(Vector2 position) : base(position) { }

    public void ZeroRemainderX() => remainder.X = 0f;
    public void ZeroRemainderY() => remainder.Y = 0f;

    public bool MoveH(float moveH, Action<CollisionData> onCollide = null) => Move(ref remainder.X, moveH, Vector2.UnitX, onCollide);
    public bool MoveV(float moveV, Action<CollisionData> onCollide = null) => Move(ref remainder.Y, moveV, Vector2.UnitY, onCollide);

    /// <summary>
    /// Only Solids stop a move here. In Celeste a downward move also lands on JumpThru platforms,
    /// which this stub never checks.
    /// </summary>
    bool Move(ref float rest, float amount, Vector2 axis, Action<CollisionData> onCollide) {
        rest += amount;
        int move = (int)Math.Round(rest);
        rest -= move;
        Vector2 step = axis * Math.Sign(move);
        for (; move != 0; move -= Math.Sign(move)) {
            Solid hit = CollideFirst<Solid>(Position + step);
            if (hit != null) {
                rest = 0f;
                onCollide?.Invoke(new CollisionData());
                return true;
            }
            Position += step;
        }
        return false;
    }
}

[Tracked]
public class Player : Actor {
    public const int StNormal = 0, StClimb = 1, StDash = 2, StSwim = 3, StSummitLaunch = 10, StDummy = 11;
    /// <summary>
    /// JumpSpeed here is -200, applied once. Celeste's player jumps at -105 and keeps that speed
    /// while jump is held, for a short variable-jump time.
    /// </summary>
    const float MaxRun = 90f, RunAccel = 1000f, Gravity = 900f, MaxFall = 160f, JumpSpeed = -200f;
    const float DashSpeed = 240f, DashTime = 0.15f, EndDashSpeed = 160f;

    public enum IntroTypes { None, Transition }

    public IntroTypes IntroType;
    public Vector2 Speed;
    public Facings Facing = Facings.Right;
    public bool DummyGravity = true, DummyAutoAnimate = true;
    public object Holding;
    public readonly StateMachine StateMachine;
    public readonly PlayerSprite Sprite;
    public readonly PlayerHair Hair;
    public readonly VertexLight Light;
    readonly HashSet<Trigger> triggers = new();
    bool canDash = true;
    float dashTimer, diedAt;
    Vector2 dashDirection;

    public Player(Vector2 position) : base(position) {
        Tag = Tags.TransitionUpdate;
        Collider = new Hitbox(8f, 11f, -4f, -11f);
        Sprite = new PlayerSprite();
        Add(Hair = new PlayerHair());
        Add(Sprite);
        Add(Light = new VertexLight(new Vector2(0f, -8f), Color.White, 1f, 32, 64));
        Add(StateMachine = new StateMachine(StDummy + 1));
        // Only the normal and dash states get callbacks; the other states are just constants.
        // Celeste's player registers handlers for every state.
        StateMachine.SetCallbacks(StNormal, NormalUpdate);
        StateMachine.SetCallbacks(StDash, DashUpdate);
    }

    public bool Dead { get; private set; }
    public bool DashAttacking => StateMachine.State == StDash;
    public Vector2 CameraTarget => (Scene as Level)?.CameraFor(Center) ?? Center - new Vector2(160f, 90f);
    bool OnGround => CollideCheck<Solid>(Position + Vector2.UnitY);

    // The level makes the room again a moment later (Level.Update).
    public void Die(Vector2 direction) {
        // Celeste's Die removes the player and returns a new PlayerDeadBody. Here the entity stays
        // in the scene, only flagged Dead.
        if (Dead) return;
        Dead = true;
        Speed = Vector2.Zero;
        diedAt = Scene?.TimeActive ?? 0f;
    }

    public void PointBounce(Vector2 from) => Speed = Calc.SafeNormalize(Center - from, -Vector2.UnitY) * 200f;

    // One dash, given back on the ground or here; no stamina in the stand-in.
    public void RefillDash() => canDash = true;
    public void RefillStamina() { }

    public override void Update() => On.Celeste.Player.CallUpdate(this, self => self.UpdateBody());

    // In a room transition the level carries the player.
    void UpdateBody() {
        if (Dead || (Scene as Level)?.Transitioning == true) return;
        base.Update();
        int state = StateMachine.State;
        if (state == StNormal || state == StDummy && DummyGravity)
            Speed.Y = Calc.Approach(Speed.Y, MaxFall, Gravity * Engine.DeltaTime);
        MoveH(Speed.X * Engine.DeltaTime, _ => Speed.X = 0f);
        MoveV(Speed.Y * Engine.DeltaTime, _ => Speed.Y = 0f);
        (Scene as Level)?.EnforceBounds(this);
        if (state == StNormal || state == StDummy && DummyAutoAnimate)
            Sprite.Play(OnGround && Speed.X != 0f ? "walk" : "idle");
        Sprite.Scale.X = Math.Abs(Sprite.Scale.X) * (int)Facing;
        Hair.Facing = Facing;
        if (Scene == null) return;
        if (Collidable)
            foreach (Component c in Scene.Tracker.GetComponents<PlayerCollider>().ToArray())
                if (!Dead) ((PlayerCollider)c).Check(this);
        // Only enter and leave are sent. Celeste also calls OnStay each frame on every trigger the
        // player is inside.
        foreach (Entity e in Scene.Tracker.GetEntities<Trigger>().ToArray()) {
            var trigger = (Trigger)e;
            if (!Dead && CollideCheck(trigger)) {
                if (triggers.Add(trigger)) trigger.OnEnter(this);
            } else if (triggers.Remove(trigger)) trigger.OnLeave(this);
        }
        triggers.RemoveWhere(t => t.Scene != Scene);
    }

    int NormalUpdate() {
        int move = Input.MoveX.Value;
        if (move != 0) Facing = (Facings)move;
        if (OnGround) canDash = true;
        if (Input.Dash.Pressed && canDash) {
            Input.Dash.ConsumePress();
            canDash = false;
            dashDirection = Input.Aim.Value == Vector2.Zero ? new Vector2((int)Facing, 0f) : Vector2.Normalize(Input.Aim.Value);
            Speed = dashDirection * DashSpeed;
            dashTimer = DashTime;
            return StDash;
        }
        Speed.X = Calc.Approach(Speed.X, MaxRun * move, RunAccel * Engine.DeltaTime);
        if (Input.Jump.Pressed && OnGround) {
            Input.Jump.ConsumePress();
            Speed.Y = JumpSpeed;
        }
        return StNormal;
    }

    // Straight along the aim (or the facing) without gravity, then on in normal movement.
    int DashUpdate() {
        if ((dashTimer -= Engine.DeltaTime) > 0f) return StDash;
        Speed = dashDirection * EndDashSpeed;
        return StNormal;
    }

    public override void Render() => On.Celeste.Player.CallRender(this, self => self.RenderBody());

    // Dead, the player is eight dots flying apart.
    void RenderBody() {
        if (!Dead) {
            base.Render();
            return;
        }
        float age = (Scene?.TimeActive ?? diedAt) - diedAt;
        for (int i = 0; i < 8; i++) {
            Vector2 at = Center + Calc.AngleToVector(i * MathHelper.PiOver4, 4f + 48f * age);
            Draw.Rect(at.X - 2f, at.Y - 2f, 4f, 4f, Hair.Color * (1f - age));
        }
    }
}

// The player's (or Badeline's) animations: characters/player/<anim> or characters/badeline/<anim>, feet at the position.
public class PlayerSprite : Sprite {
    public PlayerSprite(bool badeline = false) : base(GFX.Game, badeline ? "characters/badeline/" : "characters/player/") {
        foreach (string id in new[] { "idle", "walk", "shaking", "bigFall", "asleep", "wakeUp" }) AddLoop(id, id, 0.1f);
        Play("idle");
        Origin = new Vector2(Width / 2f, Height);
    }
}

// Plain hair: one square behind the head, no strands to move.
public class PlayerHair : Component {
    public Facings Facing = Facings.Right;
    public Color Color = new(172, 50, 50), Border = Color.Black;

    public PlayerHair() : base(true, true) { }

    public void MoveHairBy(Vector2 amount) { }
    public void AfterUpdate() { }

    public override void Render() {
        Vector2 at = Entity.Position + new Vector2(-2f - 2f * (int)Facing, -11f);
        Draw.Rect(at.X - 1f, at.Y - 1f, 6f, 6f, Border);
        Draw.Rect(at.X, at.Y, 4f, 4f, Color);
    }
}

// Calls back when the player touches the entity (through its own collider when one is given).
[Tracked]
public class PlayerCollider : Component {
    public Action<Player> OnCollide;
    public Collider Collider;

    public PlayerCollider(Action<Player> onCollide, Collider collider = null) : base(false, false) {
        OnCollide = onCollide;
        Collider = collider;
    }

    public bool Check(Player player) {
        Collider own = Entity.Collider;
        if (Collider != null) Entity.Collider = Collider;
        bool hit = player.CollideCheck(Entity);
        Entity.Collider = own;
        if (hit) OnCollide?.Invoke(player);
        return hit;
    }
}

// Lights and bloom: data only, there are no shaders.
public class VertexLight : Component {
    public Vector2 Position;
    public Color Color;
    public float Alpha, StartRadius, EndRadius;

    public VertexLight(Color color, float alpha, int startFade, int endFade) : this(Vector2.Zero, color, alpha, startFade, endFade) { }

    public VertexLight(Vector2 position, Color color, float alpha, int startFade, int endFade) : base(false, false) {
        Position = position;
        Color = color;
        Alpha = alpha;
        StartRadius = startFade;
        EndRadius = endFade;
    }
}

public class BloomPoint : Component {
    public Vector2 Position;
    public float Alpha, Radius;

    public BloomPoint(float alpha, float radius) : this(Vector2.Zero, alpha, radius) { }

    public BloomPoint(Vector2 position, float alpha, float radius) : base(false, false) {
        Position = position;
        Alpha = alpha;
        Radius = radius;
    }
}

public class CustomBloom : Component {
    /// <summary>
    /// The action is dropped. Celeste keeps it as OnRenderBloom and calls it while drawing bloom,
    /// so nothing passed here runs.
    /// </summary>
    public CustomBloom(Action onRenderBloom) : base(false, false) { }
}
