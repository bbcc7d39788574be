/*
 * Provides the parts of a teleport: a buffer that settles on an aim direction, a full-screen
 * aiming overlay that follows the player, particle bursts for departure and arrival, and helpers
 * that compute and apply a pixel-rounded landing spot. The buffer is fed with Push, cleared with
 * Reset and read with Commit. The overlay is created for a player, steered with SetTarget and
 * ended with Stop, after which it fades out and removes itself. TeleportLanding.Target gives the
 * spot and Place moves the player there.
 */
using System;
using Celeste;
using Celeste.Mod;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.LastCelesteMountain;

/// <summary>
/// Holds up to Window recent aim directions and drops the oldest once it is full.
/// </summary>
internal sealed class TeleportDirectionBuffer
{
	internal const int Window = 3;
	private readonly Vector2[] samples = new Vector2[Window];
	private int count;
	/// <summary>
	/// Reset only zeroes the count; stale entries are overwritten by later pushes and are never
	/// read.
	/// </summary>
	public void Reset() { count = 0; }
	public void Push(Vector2 direction)
	{
		if (count == Window) { Array.Copy(samples, 1, samples, 0, Window - 1); samples[Window - 1] = direction; }
		else samples[count++] = direction;
	}
	/// <summary>
	/// Returns the direction that the most buffered samples agree with, treating vectors as equal
	/// when their squared distance is under 0.0001; with nothing buffered it returns fallback.
	/// Example: A, B, B gives B with 2 matches, while A, B, C gives C.
	/// </summary>
	public Vector2 Commit(Vector2 fallback)
	{
		Vector2 best = fallback;
		int match = 0;
		for (int i = count - 1; i >= 0; --i) // Equal matches resolve to the newest sample.
		{
			int matches = 0;
			for (int j = 0; j < count; ++j) if ((samples[i] - samples[j]).LengthSquared() < 0.0001f) ++matches;
			if (matches > match) { match = matches; best = samples[i]; }
		}
		return best;
	}
}

internal class TeleportAimEffect : Entity
{
	private readonly Player owner;
	private bool active = true, valid, hasTarget;
	private float age, opacity;
	private Vector2 target;
	/// <summary>
	/// TransitionUpdate keeps the overlay updating during room transitions, so the Transitioning
	/// check below can fade it out.
	/// </summary>
	public TeleportAimEffect(Player owner) { this.owner = owner; target = owner.Center; Depth = -110000; Tag = Tags.TransitionUpdate; }
	public void SetTarget(Vector2 center, bool valid) { target = center; this.valid = valid; hasTarget = true; }
	public void Stop() { active = false; }
	public override void Update()
	{
		base.Update();
		age += Engine.DeltaTime;
		if (owner.Dead || owner.Scene != Scene || ((Level)Scene).Transitioning) active = false;
		// Opacity rises at 12 per second and falls at 9, so full opacity takes about 0.08 s and
		// removal comes about 0.11 s after deactivation.
		opacity = Calc.Approach(opacity, active ? 1f : 0f, Engine.DeltaTime * (active ? 12f : 9f));
		if (!active && opacity <= 0f) RemoveSelf();
	}
	public override void Render()
	{
		if (opacity <= 0f) return;
		Vector2 c = ((Level)Scene).Camera.Position;
		Color wet = new Color(132, 229, 243), safe = new Color(186, 158, 236);
		Draw.Rect(c.X, c.Y, 320, 180, new Color(34, 56, 73) * (0.22f * opacity));
		for (int i = 0; i < 8; ++i) Draw.HollowRect(c.X + i, c.Y + i, 320 - i * 2, 180 - i * 2, Color.Black * 0.045f * opacity);
		for (int y = 0; y < 180; y += 4) Draw.Line(c + new Vector2(0f, y), c + new Vector2(320f, y), wet * 0.035f * opacity);
		// The sweep line wraps every 180 / 28, about 6.4 s. The ring grows from radius 12 for 0.32
		// s and reaches about 210.
		float scan = (age * 28f) % 180f;
		Draw.Line(c + new Vector2(0f, scan), c + new Vector2(320f, scan), wet * 0.11f * opacity);
		float pulse = Math.Max(0f, 1f - age / 0.32f);
		if (pulse > 0f) Draw.Circle(owner.Center, 12f + age * 620f, wet * pulse * 0.38f * opacity, 64);
		Draw.Line(c + new Vector2(8f, 12f), c + new Vector2(28f, 12f), wet * 0.3f * opacity);
		Draw.Line(c + new Vector2(8f, 12f), c + new Vector2(8f, 30f), wet * 0.3f * opacity);
		Draw.Line(c + new Vector2(312f, 168f), c + new Vector2(292f, 168f), safe * 0.3f * opacity);
		Draw.Line(c + new Vector2(312f, 168f), c + new Vector2(312f, 150f), safe * 0.3f * opacity);
		if (owner.Dead || owner.Scene != Scene) return;
		Seal(owner.Center, 12f, age * 0.7f, wet * opacity * 0.8f);
		if (hasTarget) Seal(target, 10f, -age * 0.6f, (valid ? safe : Color.IndianRed) * opacity * 0.75f);
		for (int i = 0; i < 9; ++i)
		{
			Vector2 p = owner.Center + Calc.AngleToVector(i * MathF.Tau / 9f - age * 1.1f, 16 + (i % 3) * 3);
			Draw.Rect(p.X - 1f, p.Y - 1f, 2f, 2f, (i % 2 == 0 ? wet : safe) * opacity * 0.85f);
		}
	}
	/// <summary>
	/// Draws a rotated hexagon with a spoke from 0.82 to 1.2 of the radius at each corner, plus a
	/// 4-pixel crosswise tick there.
	/// </summary>
	internal static void Seal(Vector2 center, float radius, float rotation, Color color)
	{
		for (int i = 0; i < 6; ++i)
		{
			float a = rotation + i * MathF.Tau / 6f;
			Vector2 p = Calc.AngleToVector(a, radius), q = Calc.AngleToVector(a + MathF.PI / 3f, radius);
			Draw.Line(center + p, center + q, color * 0.5f);
			Draw.Line(center + p * 0.82f, center + p * 1.2f, color);
			Vector2 perpendicular = Calc.AngleToVector(a + MathF.PI / 2f, 2f);
			Draw.Line(center + p - perpendicular, center + p + perpendicular, color * 0.8f);
		}
	}
}

internal class TeleportBurst : Entity
{
	private readonly Vector2[] points = new Vector2[28], speeds = new Vector2[28];
	private float age;
	private readonly bool arrival;
	/// <summary>
	/// Arrival particles start on a ring 15 to 25 out and move inward along direction. Departure
	/// particles start within 5 and move outward, against direction.
	/// </summary>
	public TeleportBurst(Vector2 center, Vector2 direction, bool arrival) : base(center) { this.arrival = arrival; Depth = -110001; for (int i = 0; i < points.Length; ++i) { Vector2 normal = Calc.AngleToVector(Calc.NextFloat(Calc.Random, MathF.Tau), 1f); points[i] = center + normal * (arrival ? 15f + Calc.NextFloat(Calc.Random, 10f) : Calc.NextFloat(Calc.Random, 5f)); speeds[i] = normal * (arrival ? -42f - Calc.NextFloat(Calc.Random, 35f) : 38f + Calc.NextFloat(Calc.Random, 65f)) + direction * (arrival ? 22f : -18f); } }
	/// <summary>
	/// Multiplying speed by 0.18 to the power of the frame time leaves 18% after one second at any
	/// frame rate.
	/// </summary>
	public override void Update() { base.Update(); age += Engine.DeltaTime; for (int i = 0; i < points.Length; ++i) { points[i] += speeds[i] * Engine.DeltaTime; speeds[i] *= (float)Math.Pow(.18, Engine.DeltaTime); } if (age >= .48f) RemoveSelf(); }
	public override void Render()
	{
		float o = Math.Max(0f, 1f - age / .48f);
		Color wet = new Color(144, 235, 248), safe = new Color(190, 159, 242);
		// Over the 0.48 s life the seal shrinks from 23 to about 9.6 on arrival and grows from 7
		// to about 28.6 on departure.
		float r = arrival ? 23f - age * 28f : 7f + age * 45f;
		TeleportAimEffect.Seal(Position, r, (arrival ? -1 : 1) * age * 2f, (arrival ? safe : wet) * o);
		Draw.Circle(Position, Math.Max(1f, r - 3f), wet * o * .5f, 24);
		for (int i = 0; i < points.Length; ++i)
		{
			Color p = (i % 3 == 0 ? Color.White : (i % 2 == 0 ? wet : safe)) * o;
			Draw.Line(points[i] - speeds[i] * .028f, points[i], p * .55f);
			if (i % 4 == 0) Draw.HollowRect(points[i].X - 1f, points[i].Y - 1f, 3f, 3f, p);
			else Draw.Rect(points[i].X, points[i].Y, 1 + i % 2, 1 + i % 2, p);
		}
	}
}

internal static class TeleportLanding
{
	internal static Vector2 Target(Vector2 origin, Vector2 direction, float distance)
	{
		Vector2 target = origin + direction * distance;
		return new Vector2((float)Math.Round(target.X), (float)Math.Round(target.Y));
	}
	internal static void Place(Player player, Vector2 target)
	{
		Vector2 delta = target - player.Position;
		player.Position = target;
		player.ZeroRemainderX();
		player.ZeroRemainderY();
		// Hair is shifted by the same delta so it arrives with the player rather than trailing
		// from the old spot.
		player.Hair.MoveHairBy(delta);
	}
}
