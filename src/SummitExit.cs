/*
 * Completes the area once when the player enters the placed rectangle, if the required session
 * flag is set or empty. Render outlines the exit in white with a faint fill when it is open, and
 * in gray otherwise.
 */
using System;using Celeste.Mod.Entities;using Microsoft.Xna.Framework;using Monocle;
namespace Celeste.Mod.LastCelesteMountain;
[CustomEntityAttribute("LastCelesteMountain/SummitExit")]public class SummitExit:Entity{string required;bool done;public SummitExit(EntityData d,Vector2 offset):base(d.Position+offset){required=d.Attr("requiredFlag","last_mountain_boss_defeated");Collider=new Hitbox(d.Width,d.Height,0,0);Add(new PlayerCollider(Enter));Depth=50;}
 /// <summary>
 /// done stops CompleteArea from running again on later contacts.
 /// </summary>
 private void Enter(Player p){Level l=(Level)Scene;if(!done&&(required.Length==0||l.Session.GetFlag(required))){done=true;l.CompleteArea(false,true,false);}}
 public override void Render(){bool open=required.Length==0||((Level)Scene).Session.GetFlag(required);Draw.HollowRect(X,Y,Width,Height,open?Color.White:Color.DimGray);if(open)Draw.Rect(X,Y,Width,Height,Color.White*.1f);}}
