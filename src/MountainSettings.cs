/*
 * Holds the mod's user settings: a rebindable Shockwave button, by default right shoulder or the A
 * key.
 */
using Celeste.Mod;
using Microsoft.Xna.Framework.Input;

namespace Celeste.Mod.LastCelesteMountain
{
    public class MountainSettings : EverestModuleSettings
    {
        [DefaultButtonBinding(Buttons.RightShoulder, Keys.A)]
        public ButtonBinding Shockwave { get; set; }
    }
}
