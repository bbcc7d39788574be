// Stand-in for Monocle (Celeste's engine): the MonoGame game running one scene with a fixed 1/60 s step.
using System;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Engine : Game {
    public static float TimeRate = 1;
    public static float FreezeTimer;
    private static Scene scene, nextScene;
    protected bool updated;

    public Engine(int width, int height, int windowWidth, int windowHeight, string windowTitle) {
        Instance = this;
        Width = width;
        Graphics = new GraphicsDeviceManager(this) {
            PreferredBackBufferWidth = windowWidth,
            PreferredBackBufferHeight = windowHeight
        };
        Window.Title = windowTitle;
        IsFixedTimeStep = true;
        TargetElapsedTime = TimeSpan.FromSeconds(1 / 60.0);
    }

    public static Engine Instance { get; private set; }
    public static GraphicsDeviceManager Graphics { get; private set; }
    public static int Width { get; private set; }
    public static float DeltaTime { get; private set; }
    public static float RawDeltaTime { get; private set; }

    // Setting stores the next scene; the switch happens at the end of Update.
    public static Scene Scene {
        get => scene;
        set => nextScene = value;
    }

    protected override void Initialize() {
        base.Initialize();
        Monocle.Draw.Initialize(GraphicsDevice);
    }

    // One update per drawn frame: no catch-up steps, so RunOneFrame() is exactly one frame.
    protected override void Update(GameTime gameTime) {
        if (updated) return;
        updated = true;
        RawDeltaTime = 1 / 60f;
        DeltaTime = RawDeltaTime * TimeRate;
        MInput.Update();
        if (FreezeTimer > 0) FreezeTimer = Math.Max(FreezeTimer - RawDeltaTime, 0);
        else if (scene != null) {
            scene.Update();
            scene.AfterUpdate();
        }
        if (nextScene != scene) {
            scene?.End();
            scene = nextScene;
        }
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime) {
        updated = false;
        GraphicsDevice.Clear(Color.Black);
        scene?.Render();
        base.Draw(gameTime);
    }
}
