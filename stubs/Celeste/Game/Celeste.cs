// Stand-in for Celeste's game class, its entity tags and the 1920x1080 HUD renderer.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public class Celeste : Engine {
    public Celeste() : base(320, 180, 960, 540, "The Last Celeste Mountain") { }

    public static void Freeze(float time) => FreezeTimer = Math.Max(FreezeTimer, time);

    // MonoGame's catch-up calls between two drawn frames neither step the engine nor move the audio.
    protected override void Update(GameTime gameTime) {
        if (updated) return;
        base.Update(gameTime);
        Audio.Update();
    }
}

public static class Tags {
    public static readonly BitTag Global = new("global");
    public static readonly BitTag HUD = new("hud");
    public static readonly BitTag TransitionUpdate = new("transitionUpdate");
    public static readonly BitTag PauseUpdate = new("pauseUpdate");
}

public static class HiresRenderer {
    public static void BeginRender(BlendState blend = null, SamplerState sampler = null) {
        float scale = Engine.Instance.GraphicsDevice.PresentationParameters.BackBufferWidth / 1920f;
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, blend ?? BlendState.AlphaBlend, sampler ?? SamplerState.LinearClamp,
            DepthStencilState.None, RasterizerState.CullNone, null, Matrix.CreateScale(scale));
    }

    public static void EndRender() => Draw.SpriteBatch.End();
}
