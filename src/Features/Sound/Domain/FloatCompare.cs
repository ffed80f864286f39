/*
 * Gives the rules one shared absolute-tolerance test for float equality.
 */
using System;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // Comparison of two floats the rules arrive at by different arithmetic, where
    // bit equality cannot be expected.
    // One tolerance for every classifier that compares config floats.
    //
    internal static class FloatCompare
    {
        internal const float Tolerance = 1e-6f;

        // Whether two values arrived at the same place, whatever path each took to get
        // there. One definition, so every rule that asks cannot ask differently.
        internal static bool Same(float a, float b)
        {
            // The tolerance is absolute, not relative: 0.5f and 0.5000005f count as the same, and
            // NaN on either side never does.
            // Strict less-than: a gap of exactly Tolerance counts as different. A NaN on either
            // side is never Same.
            return Math.Abs(a - b) < Tolerance;
        }
    }
}
