/*
 * Shared numeric helpers for clamping, rope pull, stick deadzones and button press edges.
 */
using System;

namespace HeroWobbly
{
    internal static class PowerMath
    {
        public static float Clamp(float value, float min, float max)
        {
            // NaN and infinity both map to min, so bad input can never reach callers.
            if (float.IsNaN(value) || float.IsInfinity(value)) return min;
            return Math.Max(min, Math.Min(max, value));
        }
        public static float RopeAcceleration(float distance, float length, float outwardSpeed)
        {
            // Pull applies only past the rope's length. For example, a distance of 5.5, a length
            // of 5 and an outward speed of 2 give 16 + 14 = 30.
            return distance <= length ? 0f : Clamp((distance - length) * 32f + outwardSpeed * 7f, 0f, 140f);
        }
        public static float Axis(short value)
        {
            float normalized = Clamp(value / 32767f, -1f, 1f);
            const float deadzone = 0.18f;
            // Output is rescaled to start from 0 at the deadzone edge. For example, 16384 gives
            // about 0.5, then (0.5 - 0.18) / 0.82, about 0.39.
            return Math.Abs(normalized) < deadzone ? 0f : Math.Sign(normalized) * (Math.Abs(normalized) - deadzone) / (1f - deadzone);
        }
        public static bool Pressed(ushort now, ushort before, ushort button) { return (now & button) != 0 && (before & button) == 0; }
    }
}
