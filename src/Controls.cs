/*
 * Reads one XInput controller slot per poll into button edges, a right trigger with hysteresis, a
 * left-trigger flag and deadzoned stick axes. Poll passes raw fields to Feed, which shifts current
 * values into previous ones, so call it exactly once per frame for DownNow and PreviousTrigger to
 * compare frames.
 */
using System;
using System.Runtime.InteropServices;

namespace HeroWobbly
{
    internal sealed class Controls
    {
        /// <summary>
        /// These bit values match the XInput wButtons flags, so Held and DownNow can mask the raw
        /// field directly.
        /// </summary>
        public const ushort Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008, LB = 0x0100, RB = 0x0200, A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;
        private struct Gamepad { public ushort buttons; public byte lt, rt; public short lx, ly, rx, ry; }
        private struct State { public uint packet; public Gamepad pad; }
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] private static extern uint GetState(uint index, out State state);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")] private static extern uint GetLegacyState(uint index, out State state);
        private ushort current, previous;
        public bool Connected { get; private set; }
        public bool Trigger { get; private set; }
        public bool PreviousTrigger { get; private set; }
        public bool LeftTrigger { get; private set; }
        public float Horizontal { get; private set; }
        public float Vertical { get; private set; }
        public void Poll(int index)
        {
            if (index < 0) { Feed(false, 0, 0, 0, 0, 0); return; }
            State s; uint result;
            // A nonzero result means no pad in that slot, and Feed then zeroes every output.
            try { result = GetState((uint)index, out s); } catch (DllNotFoundException) { result = GetLegacyState((uint)index, out s); }
            Feed(result == 0, s.pad.buttons, s.pad.rt, s.pad.lt, s.pad.lx, s.pad.ly);
        }
        internal void Feed(bool connected, ushort buttons, byte rt, byte lt, short lx, short ly)
        {
            bool hadPad = Connected; previous = current; PreviousTrigger = Trigger; Connected = connected; current = connected ? buttons : (ushort)0;
            // Once pressed, the trigger stays on until the value falls to 75 or below, so a pull
            // hovering near 110 cannot flicker.
            Trigger = connected && rt > (Trigger ? 75 : 110); LeftTrigger = connected && lt > 100; Horizontal = connected ? PowerMath.Axis(lx) : 0f; Vertical = connected ? PowerMath.Axis(ly) : 0f;
            // On reconnect, previous state is synced to current so held buttons do not report a
            // fresh press.
            if (connected && !hadPad) { previous = current; PreviousTrigger = Trigger; }
        }
        public bool Held(ushort button) { return (current & button) != 0; }
        public bool DownNow(ushort button) { return PowerMath.Pressed(current, previous, button); }
    }
}
