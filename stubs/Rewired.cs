// Stand-in for Rewired, the game's input library: just enough to find the XInput slot of a
// player's pad (Player.controllers.Joysticks, Joystick.GetExtension, XInputControllerExtension).
using System.Collections.Generic;

namespace Rewired
{
    public class Player
    {
        public readonly ControllerHelper controllers = new ControllerHelper();

        public class ControllerHelper
        {
            public readonly List<Joystick> Joysticks = new List<Joystick>();
        }
    }

    public class ControllerExtension
    {
    }

    public class Joystick
    {
        // The platform-specific data of the device, e.g. its XInput slot.
        public ControllerExtension extension;

        public T GetExtension<T>() where T : ControllerExtension { return extension as T; }
    }
}

namespace Rewired.Platforms.Windows.XInput
{
    public class XInputControllerExtension : ControllerExtension
    {
        public int userIndex;
    }
}
