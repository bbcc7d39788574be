// Stand-in for Monocle (Celeste's engine): keyboard-driven virtual inputs that code can also set.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle;

public static class MInput {
    internal static readonly List<VirtualInput> Inputs = new();

    /// <summary>
    /// Only the keyboard is read; Monocle's MInput.Update also updates mouse and gamepad state.
    /// </summary>
    public static void Update() {
        KeyboardState keyboard = Keyboard.GetState();
        foreach (VirtualInput input in Inputs) input.Update(keyboard);
    }
}

public abstract class VirtualInput {
    protected VirtualInput() => MInput.Inputs.Add(this);

    internal abstract void Update(KeyboardState keyboard);
}

public class VirtualButton : VirtualInput {
    private bool fromCode, down, wasDown, consumed;
    public List<Keys> Keys;

    public VirtualButton(params Keys[] keys) => Keys = new List<Keys>(keys);

    public bool Check => down;
    public bool Pressed => down && !wasDown && !consumed;

    public void ConsumePress() => consumed = true;

    // Held from code until SetDown(false), together with the keyboard.
    public void SetDown(bool down) => fromCode = down;

    internal override void Update(KeyboardState keyboard) {
        wasDown = down;
        down = fromCode || Keys.Exists(keyboard.IsKeyDown);
        if (!down) consumed = false;
    }
}

public class VirtualJoystick : VirtualInput {
    private readonly Keys up, down, left, right;
    private Vector2? fromCode;

    public VirtualJoystick(Keys up, Keys down, Keys left, Keys right) {
        this.up = up;
        this.down = down;
        this.left = left;
        this.right = right;
    }

    public Vector2 Value { get; private set; }

    public void SetValue(Vector2? value) => Value = (fromCode = value) ?? Value;

    internal override void Update(KeyboardState keyboard) =>
        Value = fromCode ?? new Vector2(Axis(keyboard, left, right), Axis(keyboard, up, down));

    internal static int Axis(KeyboardState keyboard, Keys negative, Keys positive) =>
        (keyboard.IsKeyDown(positive) ? 1 : 0) - (keyboard.IsKeyDown(negative) ? 1 : 0);
}

public class VirtualIntegerAxis : VirtualInput {
    private readonly Keys negative, positive;
    private int? fromCode;

    public VirtualIntegerAxis(Keys negative, Keys positive) {
        this.negative = negative;
        this.positive = positive;
    }

    public int Value { get; private set; }

    public void SetValue(int? value) => Value = (fromCode = value) ?? Value;

    internal override void Update(KeyboardState keyboard) =>
        Value = fromCode ?? VirtualJoystick.Axis(keyboard, negative, positive);
}
