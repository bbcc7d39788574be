/*
 * Breaks a wave block into 4 by 4 pieces cut from its 8 by 8 cell textures and throws each outward
 * from the block center with an upward kick. Each piece then falls under gravity, bounces off
 * solids and fades on its own schedule. The whole effect removes itself after 1.1 s.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

internal class WaveBlockFragments : Entity
{
	private sealed class Piece
	{
		public MTexture Texture;
		public Vector2 Position, Speed;
		public float Rotation, Spin, Life;
	}
	private readonly List<Piece> pieces = new();
	private float age;
	public WaveBlockFragments(WaveBlock block)
	{
		Depth = -9001;
		for (int y = 0; y < block.Height; y += 8)
			for (int x = 0; x < block.Width; x += 8)
			{
				MTexture cell = block.CellTexture(x, y);
				// Math.Min trims edge cells: for a width of 18, the cell at x 16 yields one piece
				// 2 wide.
				for (int py = 0; py < Math.Min(8, block.Height - y); py += 4)
					for (int px = 0; px < Math.Min(8, block.Width - x); px += 4)
					{
						int w = (int)Math.Min(4f, block.Width - x - px), h = (int)Math.Min(4f, block.Height - y - py);
						Vector2 position = block.Position + new Vector2(x + px + w / 2f, y + py + h / 2f);
						Vector2 normal = Calc.SafeNormalize(position - block.Center, Vector2.UnitY);
						pieces.Add(new Piece { Texture = cell.GetSubtexture(px, py, w, h), Position = position,
							Speed = normal * (28f + Calc.NextFloat(Calc.Random, 48f)) + new Vector2(Calc.NextFloat(Calc.Random, 24f) - 12f, -28f),
							Spin = Calc.NextFloat(Calc.Random, 8f) - 4f, Life = 0.7f + Calc.NextFloat(Calc.Random, 0.4f) });
					}
			}
	}
	public override void Update()
	{
		base.Update();
		age += Engine.DeltaTime;
		foreach (Piece piece in pieces)
		{
			piece.Speed.Y += 170f * Engine.DeltaTime;
			Vector2 target = piece.Position + piece.Speed * Engine.DeltaTime;
			// Only falling pieces bounce; a bounce keeps 70% of the horizontal speed and reverses
			// 28% of the vertical speed.
			if (piece.Speed.Y > 0f && Scene.CollideCheck<Solid>(target))
			{
				piece.Speed = new Vector2(piece.Speed.X * .7f, -piece.Speed.Y * .28f);
				piece.Spin *= .7f;
				target = piece.Position + piece.Speed * Engine.DeltaTime;
			}
			piece.Position = target;
			piece.Rotation += piece.Spin * Engine.DeltaTime;
		}
		if (age >= 1.1f) RemoveSelf();
	}
	public override void Render()
	{
		foreach (Piece piece in pieces)
		{
			// Each piece fades over its last 0.3 s. Lives run from 0.7 to 1.1 s, so every piece
			// ends by the removal at 1.1 s.
			float alpha = MathHelper.Clamp((piece.Life - age) / .3f, 0f, 1f);
			if (alpha > 0f) piece.Texture.DrawCentered(piece.Position, Color.White * alpha, 1f, piece.Rotation);
		}
	}
}
