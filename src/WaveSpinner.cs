/*
 * Defines a circular hazard that kills a touching player while it is collidable. It is drawn as an
 * animated sprite with a pulsing red glow, orbiting weed pixels and bubbles. Shatter turns it off,
 * plays a stone-break sound and replaces it with a SpinnerFragments burst cut from the current
 * frame. WaveTechParticles is a separate short-lived ring of sparks that follows a player until it
 * expires or the player dies or leaves the scene.
 */
using System;
using Celeste;
using Celeste.Mod.Entities;
using Monocle;
using MonoMod.Cil;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.LastCelesteMountain;

[CustomEntity("LastCelesteMountain/WaveSpinner")]
public class WaveSpinner : Entity
{
	/// <summary>
	/// A random start phase keeps neighbouring spinners from animating in step.
	/// </summary>
	private float wetTime = Calc.NextFloat(Calc.Random, 10f);
	private readonly Sprite sprite;
	private readonly PufferRedGlow warningGlow = new PufferRedGlow();
	public WaveSpinner(EntityData d, Vector2 offset) : base(d.Position + offset)
	{
		Collider = new Circle(9f);
		Depth = -8500;
		sprite = new Sprite(GFX.Game, "objects/LastCelesteMountain/waveSpinner/");
		sprite.AddLoop("idle", "idle", .15f);
		sprite.Play("idle");
		sprite.CenterOrigin();
		Add(sprite);
		// The Collidable check matters because Shatter clears it before removal. A kill pushes the
		// player away from the center, with UnitY used when the two centers coincide.
		Add(new PlayerCollider(p => { if (Collidable) p.Die(Calc.SafeNormalize(p.Center - Center, Vector2.UnitY)); }));
	}
	public override void Update() { base.Update(); wetTime += Engine.DeltaTime; }
	public override void Render()
	{
		// Glow strength swings between 0.76 and 0.96, with one cycle about every 1.57 s.
		warningGlow.Draw(sprite, .86f + .1f * (float)Math.Sin(wetTime * 4f));
		base.Render();
		Color bubble = new Color(175, 190, 185), weed = new Color(156, 181, 105);
		for (int i = 0; i < 3; ++i)
		{
			float weedAngle = wetTime * .85f + i * MathF.Tau / 3f;
			for (int step = 0; step < 4; ++step)
			{
				Vector2 p = Position + Calc.AngleToVector(weedAngle - step * .09f, 7f);
				Draw.Rect(MathF.Round(p.X), MathF.Round(p.Y), 1f, 1f, weed * (.55f - step * .11f));
			}
		}
		for (int i = 0; i < 3; ++i)
		{
			// Each bubble moves from 6 above to 6 below the center over about 2.4 s and is
			// brightest midway; the three bubbles are a third of a cycle apart.
			float phase = (wetTime * .42f + i * .333f) % 1f;
			float side = -4 + i * 4, y = -6 + phase * 12, alpha = (float)Math.Sin(phase * Math.PI) * .65f;
			Draw.Rect(Position.X + side, Position.Y + y, 1f, 2f, bubble * alpha);
			Draw.Rect(Position.X + side - 1f, Position.Y + y, 1f, 1f, bubble * (alpha * .4f));
		}
	}
	public void Shatter()
	{
		// This guard makes repeat calls do nothing.
		if (!Collidable) return;
		Collidable = false;
		Visible = false;
		Audio.Play("event:/game/general/wall_break_stone", Position);
		Scene.Add(new SpinnerFragments(Position, sprite.Texture));
		RemoveSelf();
	}
	public override void Removed(Scene scene) { warningGlow.Dispose(); base.Removed(scene); }
	public override void SceneEnd(Scene scene) { warningGlow.Dispose(); base.SceneEnd(scene); }
}

internal class SpinnerFragments : Entity
{
	private readonly Vector2[] points = new Vector2[36], speeds = new Vector2[36];
	private readonly MTexture[] shards = new MTexture[36];
	private float timer;
	public SpinnerFragments(Vector2 center, MTexture texture) : base(center)
	{
		Depth = -10001;
		for (int i = 0; i < points.Length; ++i)
		{
			// Cuts 36 shards of 4 by 4 in a 6 by 6 grid from the texture's top-left 24 by 24 area.
			// Each is placed at its offset from the center (−10 to 10) and thrown outward with an
			// upward kick.
			int tx = (i % 6) * 4, ty = (i / 6) * 4;
			shards[i] = texture.GetSubtexture(tx, ty, 4, 4);
			Vector2 offset = new Vector2(tx - 10, ty - 10);
			points[i] = center + offset;
			speeds[i] = Calc.SafeNormalize(offset, Vector2.UnitY) * (30f + Calc.NextFloat(Calc.Random, 45f)) + new Vector2(0f, -18f);
		}
	}
	public override void Update()
	{
		base.Update();
		timer += Engine.DeltaTime;
		for (int i = 0; i < points.Length; ++i) { speeds[i].Y += 185f * Engine.DeltaTime; points[i] += speeds[i] * Engine.DeltaTime; }
		if (timer >= .55f) RemoveSelf();
	}
	public override void Render()
	{
		// Shards fade linearly over 0.55 s, with alternating spin directions.
		for (int i = 0; i < points.Length; ++i) shards[i].DrawCentered(points[i], Color.White * (1f - timer / .55f), 1f, timer * (i % 2 == 0 ? 2f : -2f));
	}
}

internal sealed class WaveTechParticles : Entity
{
	private struct Spark
	{
		internal float Angle, Reach, Delay, Life;
		internal int Shape; // 0 petal, 1 arrow, 2 mote
	}
	private readonly Player owner;
	private readonly float radius;
	private readonly Spark[] sparks = new Spark[28];
	private float age;
	/// <summary>
	/// Sparks are spread evenly around the circle with slight jitter. Each reaches 0.65 to 1.2 of
	/// the radius, waits up to 0.04 s and lives 0.3 to 0.48 s, so the last ends by 0.52 s, when
	/// Update removes the entity.
	/// </summary>
	internal WaveTechParticles(Player owner, float radius) : base(owner.Center)
	{
		this.owner = owner; this.radius = radius; Depth = -10001;
		for (int i = 0; i < sparks.Length; ++i)
			sparks[i] = new Spark { Angle = i * MathF.Tau / sparks.Length + Calc.NextFloat(Calc.Random, 0.1f),
				Reach = 0.65f + Calc.NextFloat(Calc.Random, 0.55f), Delay = Calc.NextFloat(Calc.Random, 0.04f),
				Life = 0.3f + Calc.NextFloat(Calc.Random, 0.18f), Shape = i % 3 };
	}
	public override void Update()
	{
		base.Update();
		age += Engine.DeltaTime;
		if (owner.Dead || owner.Scene != Scene || age >= 0.52f) { RemoveSelf(); return; }
		Position = owner.Center;
	}
	public override void Render()
	{
		if (owner.Dead || owner.Scene != Scene) return;
		// Recentering here keeps the sparks on the player if the player moved after this entity
		// updated.
		Position = owner.Center;
		foreach (Spark spark in sparks)
		{
			float t = (age - spark.Delay) / spark.Life;
			if (t < 0f || t >= 1f) continue;
			// Distance eases out from 3 to 3 plus radius times reach, and alpha falls
			// quadratically, for example to a quarter at t = 0.5.
			float distance = 3 + radius * spark.Reach * Ease.CubeOut(t), alpha = (1f - t) * (1f - t);
			float angle = spark.Angle + age * (spark.Shape == 0 ? 4.8f : 3.6f);
			Vector2 normal = Calc.AngleToVector(angle, 1f), point = Position + normal * distance;
			point = new Vector2(MathF.Round(point.X), MathF.Round(point.Y));
			Color color = Color.Lerp(new Color(100, 168, 255), new Color(190, 113, 255), .5f + .5f * (float)Math.Sin(spark.Angle + age * 6f)) * alpha;
			if (spark.Shape == 0)
			{
				for (int i = 0; i < 4; ++i)
				{
					float petal = i * MathF.PI / 2f + age * 8f;
					Draw.Line(point + Calc.AngleToVector(petal, 1.6f), point + Calc.AngleToVector(petal + MathF.PI / 2f, 1.6f), color * .8f);
				}
				Draw.Rect(point.X, point.Y, 1f, 1f, new Color(215, 200, 255) * alpha);
			}
			else
			{
				// Arrows and motes draw a streak from a tail that lags 0.12 rad behind and sits 6
				// pixels short at the start, closing to 2; arrows add a 2-pixel barb.
				Vector2 tail = Position + Calc.AngleToVector(angle - 0.12f, Math.Max(0f, distance - (2 + 4 * (1f - t))));
				Draw.Line(tail, point, color * .65f);
				if (spark.Shape == 1) Draw.Line(tail, tail + new Vector2(-normal.Y, normal.X) * 2f, color * .4f);
				Draw.Rect(point.X, point.Y, 1f, 1f, color);
			}
		}
	}
}
