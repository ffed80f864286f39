using System;
using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // The game's own master volume and the mod's one mute level are two numbers for the
    // same knob; these convert between them.
    //
    internal static class MasterVolumeRules
    {
        internal const float SameWithin = 0.05f;

        internal const string NotANumber = "not a number";
        internal const string Clamped = "clamped into range";
        internal const string InRange = "in range";

        // 0.0 (off to the player) .. 1.0 (full) <-> 0 .. 100 percent muted.
        internal static OperationResponse<float> MuteFromVolume(float volume)
        {
            if (!IsNumber(volume)) return OperationResponse<float>.Rejected(NotANumber);

            // A volume outside 0..1 is clamped and still succeeds, flagged Clamped.
            float kept = volume < 0f ? 0f : volume > 1f ? 1f : volume;
            // Rounded to one decimal: volume 0.333 gives 66.7 percent muted.
            float mute = (float)Math.Round((1.0f - kept) * 100.0f, 1);

            return OperationResponse<float>.Success(mute,
                FloatCompare.Same(kept, volume) ? InRange : Clamped);
        }

        internal static OperationResponse<float> VolumeFromMute(float mute)
        {
            if (!IsNumber(mute)) return OperationResponse<float>.Rejected(NotANumber);

            float kept = mute < 0f ? 0f : mute > 100f ? 100f : mute;

            // This direction is not rounded, but MuteFromVolume rounds. A round trip can move the
            // value slightly, so compare with SameMute, not ==.
            return OperationResponse<float>.Success(1.0f - kept / 100.0f,
                FloatCompare.Same(kept, mute) ? InRange : Clamped);
        }

        internal static bool SameMute(float a, float b)
        {
            // Strict: mutes exactly 0.05 apart count as different.
            return Math.Abs(a - b) < SameWithin;
        }

        private static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
