/*
 * Draws a hint from the map's "text" attribute as outlined light-gray text centered near the top
 * of the screen.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LastCelesteMountain;

[CustomEntity("LastCelesteMountain/Instruction")]
public class Instruction : Entity
{
	private readonly string text;

	public Instruction(EntityData d, Vector2 offset)
		: base(d.Position + offset)
	{
		text = d.Attr("text", "Hold GRAB, aim, then release to teleport.");
		// The HUD tag puts Render in screen space, so (960, 100) is a fixed screen point.
		Tag = Tags.HUD;
		Depth = -100000;
	}

	public override void Render()
	{
		if (Scene is Level level && level.Session.Area.GetSID().StartsWith("LastCelesteMountain/", System.StringComparison.Ordinal))
		{
			return;
		}
		ActiveFont.DrawOutline(text, new Vector2(960f, 100f), new Vector2(0.5f, 0.5f), Vector2.One * 0.55f, Color.LightGray, 2f, Color.Black);
	}
}
