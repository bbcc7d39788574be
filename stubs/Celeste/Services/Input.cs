// Stand-in for Celeste's input bindings: keyboard buttons that code can also press (see Monocle.VirtualButton).
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste;

public static class Input {
    public static VirtualIntegerAxis MoveX = new(Keys.Left, Keys.Right);
    public static VirtualButton Jump = new(Keys.C);
    public static VirtualButton Grab = new(Keys.X);
    public static VirtualButton Dash = new(Keys.Z);
    public static VirtualJoystick Aim = new(Keys.Up, Keys.Down, Keys.Left, Keys.Right);
    public static VirtualButton MenuConfirm = new(Keys.C, Keys.Enter);
}
