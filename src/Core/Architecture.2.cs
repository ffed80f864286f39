using System;

namespace SuperSoundSliderThingPlus.Core
{
    // Tunables in one place (PROJECT_RULES.md 10: future-me reference).
    //
    internal static class Architecture
    {
        // Bump when the spec changes.
        internal const int Version = 1;

        /// <summary>
        /// The tag carries the spec version in its text. Keep it matching Version when that
        /// changes.
        /// </summary>
        internal static readonly string Tag = "SuperSoundSliderThingPlus-KYDL-SPEC-V1";
    }
}
