/*
 * Places a crystal heart that, when the player touches it, either starts the ending cutscene or
 * bounces the player away. A final heart is white, lit and bloomed, only reacts after the intro
 * session flag is set, and needs a dash attack to be collected. The cutscene drives the heart
 * through Take, Shatter and ResetTaken. A normal heart breaks into falling shards and smoke, while
 * a final heart releases absorb orbs and dims its light. A separate static helper swaps
 * chapter-card textures and title colours to golden ones once a golden berry from a completed mode
 * is recorded.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.LastCelesteMountain;

[Tracked(false)]
[CustomEntity("LastCelesteMountain/BlackCrystalHeart")]
public sealed class BlackCrystalHeart : Entity
{
  /// <summary>
  /// Smoke is updated and rendered on every frame, even after the heart is taken, so the burst from
  /// Shatter can play out.
  /// </summary>
  private readonly SoulSmoke smoke = new SoulSmoke(dense: true);
  /// <summary>
  /// bounceDelay is a cooldown in seconds that limits bounces to one per 0.25 s while the player
  /// keeps touching the heart.
  /// </summary>
  private float age,nextSmoke,bounceDelay;
  /// <summary>
  /// Stops Shatter from running twice and hides the sprite in Render; ResetTaken clears it.
  /// </summary>
  private bool shattered;
  internal readonly bool FinalHeart;
  internal readonly string TargetRoom;
  internal Sprite Sprite { get; private set; }
  internal bool Taken { get; private set; }

  public BlackCrystalHeart(EntityData data, Vector2 offset) : base(data.Position + offset)
  {
    FinalHeart=data.Bool("finalHeart");
    TargetRoom=data.Attr("targetRoom",HeartEndingRooms.Room);
    Collider=new Circle(10f);
    Depth=-9000;
    Add(new PlayerCollider(OnPlayer));
  }
  public override void Added(Scene scene)
  {
    base.Added(scene);
    // The sprite is only created here, so Sprite is null before the entity is added, which is why
    // later code checks it.
    Add(Sprite=GFX.SpriteBank.Create("heartGemWhite"));
    Sprite.Color=FinalHeart ? Color.White : new Color(18,19,23);
    Sprite.Play("spin");
    if(FinalHeart)
    {
      Add(new BloomPoint(1.2f,26f));
      Add(new VertexLight(Color.White,1.2f,28,160));
    }
  }
  private void OnPlayer(Player player)
  {
    // Touches are ignored while the heart is taken, while the player is dead, outside a Level,
    // during a cutscene or a room transition, and, for a final heart, until the intro flag is set.
    if(Taken || player.Dead || SceneAs<Level>() is not { } level || level.InCutscene || level.Transitioning || (FinalHeart && !level.Session.GetFlag(HeartEndingRooms.IntroSeen))) return;
    // A normal heart is collected on any touch; a final heart touched without DashAttacking falls
    // through to the bounce branch.
    if(CanCollect(FinalHeart,player.DashAttacking))
    {
      HeartEndingCutscene.Start(level,player,this,FinalHeart ? HeartEndingCutscene.Kind.Credits : HeartEndingCutscene.Kind.Gateway);
    }
    else if(bounceDelay<=0f)
    {
      bounceDelay=.25f;
      player.PointBounce(Position);
      if(Audio.AudioInitialized) Audio.Play("event:/game/general/crystalheart_bounce",Position).setVolume(.4f);
    }
  }
  internal static bool CanCollect(bool final,bool dash)=>!final||dash;
  /// <summary>
  /// Turning off collision stops OnPlayer from firing again while the cutscene runs.
  /// </summary>
  internal void Take()
  {
    Taken=true;
    Collidable=false;
    Shatter();
  }
  /// <summary>
  /// The 1.2 alphas match the values set in Added; only a final heart has a light and bloom, so Get
  /// returns null for other hearts.
  /// </summary>
  internal void ResetTaken()
  {
    Taken=false;
    Collidable=true;
    shattered=false;
    Sprite?.Play("spin");
    var light=Get<VertexLight>();
    if(light!=null) light.Alpha=1.2f;
    var bloom=Get<BloomPoint>();
    if(bloom!=null) bloom.Alpha=1.2f;
  }
  internal void Shatter()
  {
    if(shattered) return;
    shattered=true;
    if(FinalHeart)
    {
      if(Scene!=null)
      {
        // A final heart spawns ten orbs and fades its light instead of breaking into shards;
        // Render stops drawing its sprite once shattered is set.
        for(int i=0;i<10;i++) Scene.Add(new AbsorbOrb(Position,null,null));
      }
      var light=Get<VertexLight>();
      if(light!=null) light.Alpha=0f;
      var bloom=Get<BloomPoint>();
      if(bloom!=null) bloom.Alpha=0f;
      return;
    }
    // The shards are cut from the sprite's current frame at its drawn position, so they line up
    // with the heart as it was last seen.
    if(Sprite!=null&&Scene!=null) Scene.Add(new BlackHeartShards(Sprite.RenderPosition,Sprite.Texture,Sprite.Origin));
    smoke.Emit(Position,40,burst:true);
  }
  public override void Update()
  {
    base.Update();
    age+=Engine.DeltaTime;
    smoke.Update(Engine.DeltaTime);
    bounceDelay=Math.Max(0f,bounceDelay-Engine.DeltaTime);
    if(!Taken)
    {
      // The heart bobs by ±2 px; because the sine uses age*2, one cycle takes π seconds.
      Sprite.Position.Y=(float)Math.Sin(age*2f)*2f;
      nextSmoke-=Engine.DeltaTime;
      if(!FinalHeart&&nextSmoke<=0f)
      {
        // While a normal heart is untaken, three smoke particles trail from its bobbing position
        // every 0.07 s.
        nextSmoke=.07f;
        smoke.Emit(Position+Sprite.Position,3,burst:false);
      }
    }
    if(FinalHeart&&Sprite!=null)
    {
      // Keeps the light and bloom on the bobbing sprite.
      var light=Get<VertexLight>();
      if(light!=null) light.Position=Sprite.Position;
      var bloom=Get<BloomPoint>();
      if(bloom!=null) bloom.Position=Sprite.Position;
    }
  }
  public override void Render()
  {
    smoke.Render();
    if(shattered||Sprite==null) return;
    Sprite.DrawOutline(FinalHeart ? Color.White*.7f : new Color(70,73,81));
    Sprite.Render();
  }
}
/// <summary>
/// Cuts a texture into 4×4 pieces that fly outward under gravity, fade out and remove the entity
/// after 1.6 s.
/// </summary>
internal sealed class BlackHeartShards : Entity
{
  private float age;
  private readonly List<Piece> pieces=new List<Piece>();
  private sealed class Piece { internal MTexture Image; internal Vector2 Position,Velocity; internal float Rotation,Spin; }
  internal BlackHeartShards(Vector2 at,MTexture texture,Vector2 origin) : base(at)
  {
    Depth=-10000;
    for(int y=0;y<texture.Height;y+=4)
      for(int x=0;x<texture.Width;x+=4)
      {
        // Each piece's direction runs from the sprite origin to the piece centre; a piece centred
        // exactly on the origin falls back to +Y.
        var center=new Vector2(x+2,y+2)-origin;
        var direction=Calc.SafeNormalize(center,Vector2.UnitY);
        // Math.Min clips edge pieces when a side is not a multiple of 4. Speed is 50–130 px/s
        // outward plus a 22 px/s upward kick, and spin ranges from -4 to 4 rad/s.
        pieces.Add(new Piece
        {
          Image=texture.GetSubtexture(x,y,Math.Min(4,texture.Width-x),Math.Min(4,texture.Height-y),null),
          Position=at+center,
          Velocity=direction*(50f+Calc.NextFloat(Calc.Random,80f))+new Vector2(0,-22),
          Spin=Calc.NextFloat(Calc.Random,8f)-4f
        });
      }
  }
  public override void Update()
  {
    base.Update();
    age+=Engine.DeltaTime;
    foreach(var piece in pieces)
    {
      piece.Position+=piece.Velocity*Engine.DeltaTime;
      piece.Velocity.Y+=85f*Engine.DeltaTime;
      piece.Rotation+=piece.Spin*Engine.DeltaTime;
    }
    if(age>=1.6f) RemoveSelf();
  }
  public override void Render()
  {
    // Alpha fades linearly, for example age 0.8 gives 0.5.
    float alpha=Math.Max(0f,1f-age/1.6f);
    foreach(var piece in pieces)
      piece.Image.DrawCentered(piece.Position,new Color(52,55,63)*alpha,Vector2.One,piece.Rotation);
  }
}
internal static class GoldenChapterCard
{
  private const string Prefix="areaselect/LastCelesteMountain/";
  internal static bool HasCollectedGolden(OuiChapterPanel panel)
  {
    // Only chapters whose SID starts with the mod's prefix are affected.
    if(panel.Data?.SID==null||!panel.Data.SID.StartsWith("LastCelesteMountain/",StringComparison.Ordinal)) return false;
    int mode=(int)panel.Area.Mode;
    if(panel.RealStats?.Modes==null||mode>=panel.RealStats.Modes.Length||panel.Data.Mode==null||mode>=panel.Data.Mode.Length) return false;
    var stats=panel.RealStats.Modes[mode];
    var berries=panel.Data.Mode[mode]?.MapData?.Goldenberries;
    if(stats==null||!stats.Completed||stats.Strawberries==null||berries==null) return false;
    // A mode counts as golden if it is completed and any of its golden berries' EntityIDs (room
    // name plus id) is among its saved strawberries.
    foreach(var entity in berries) if(entity.Level!=null&&stats.Strawberries.Contains(new EntityID(entity.Level.Name,entity.ID))) return true;
    return false;
  }
  internal static string GoldenTexture(string original)
  {
    switch(original)
    {
      case "areaselect/cardtop_golden": return Prefix+"cardtop_golden";
      case "areaselect/card_golden": return Prefix+"card_golden";
      case "areaselect/title": return Prefix+"title_golden";
      case "areaselect/accent": return Prefix+"accent_golden";
      default: return null;
    }
  }
  internal static void ResolveColors(bool golden,Color originalBase,Color originalAccent,out Color titleBase,out Color accent)
  {
    titleBase=golden ? Color.White : originalBase;
    accent=golden ? Color.White : originalAccent;
  }
  internal static string Resolve(On.Celeste.OuiChapterPanel.orig__ModAreaselectTexture orig,OuiChapterPanel panel,string texture)
  {
    if(HasCollectedGolden(panel))
    {
      var replacement=GoldenTexture(texture);
      // The golden texture is used only if the Gui atlas has it; otherwise, and for unmapped
      // names, the original lookup runs.
      if(replacement!=null&&(GFX.Gui?.Has(replacement)??false)) return replacement;
    }
    return orig(panel,texture);
  }
  internal static void Render(On.Celeste.OuiChapterPanel.orig_Render orig,OuiChapterPanel panel)
  {
    if(!HasCollectedGolden(panel))
    {
      orig(panel);
      return;
    }
    var titleBase=panel.Data.TitleBaseColor;
    var accent=panel.Data.TitleAccentColor;
    // The shared area colours are set to white only for this render, and finally restores them
    // even if orig throws.
    ResolveColors(true,titleBase,accent,out panel.Data.TitleBaseColor,out panel.Data.TitleAccentColor);
    try { orig(panel); }
    finally
    {
      panel.Data.TitleBaseColor=titleBase;
      panel.Data.TitleAccentColor=accent;
    }
  }
}
