// Stand-in for a physical Xbox pad: the host's side of the native XInput stand-in (xinput.c).
// It imports the same "xinput1_4.dll" as Controls.cs, so the plugin reads what the host sets here.
using System.Runtime.InteropServices;

public static class XInputPads
{
    [DllImport("xinput1_4.dll")] private static extern void XInputStubPlug(int slot);
    [DllImport("xinput1_4.dll")] private static extern void XInputStubUnplug(int slot);
    [DllImport("xinput1_4.dll")] private static extern void XInputStubSet(int slot, ushort buttons, byte lt, byte rt, short lx, short ly);

    public static void Plug(int slot) { XInputStubPlug(slot); }

    // Unplugging also resets the slot, so a pad plugged in again starts at rest.
    public static void Unplug(int slot) { XInputStubUnplug(slot); }

    // Buttons use XInput's bits (LB 0x100, RB 0x200, A 0x1000, ...); the right stick stays centred.
    public static void Set(int slot, ushort buttons, byte leftTrigger, byte rightTrigger, short leftX, short leftY)
    {
        XInputStubSet(slot, buttons, leftTrigger, rightTrigger, leftX, leftY);
    }
}
