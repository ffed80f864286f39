using System;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // One tolerance for every classifier that compares config floats.
    //
    internal static class FloatCompare
    {
        internal const float Tolerance = 0.000001f;

        internal static bool Same(float a, float b)
        {
            // Strict less-than: a gap of exactly Tolerance counts as different. A NaN on either
            // side is never Same.
            return Math.Abs(a - b) < Tolerance;
        }
    }
}
