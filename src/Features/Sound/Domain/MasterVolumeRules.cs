/*
 * Converts between the engine's volume (0 to 1, louder is higher) and a mute percentage (0 to 100,
 * silenced is higher) in both directions. Each conversion first rejects NaN and infinity, then
 * clamps to range and reports whether the clamp moved the value. SameMute compares two mute
 * percentages within a small tolerance.
 */
using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    /// <summary>
    /// The Master Volume mute percentage, converted to and from the engine's volume. Pure.
    ///
    /// The percentage is how much it is silenced: 0 loud, 100 gone. The engine wants a volume,
    /// and louder is a higher number, so the two run opposite ways.
    ///
    /// Anything off the end is cut to the nearest end. That cut is written down:
    ///
    ///   - <see cref="Clamped"/>. A value arrived, and it was off the end. We used the end.
    ///   - <see cref="InRange"/>. A value arrived, and it was on it.
    ///   - "not a number". It was not a number at all, and nothing was done at all.
    /// </summary>
    // The game's own master volume and the mod's one mute level are two numbers for the
    // same knob; these convert between them.
    //
    internal static class MasterVolumeRules
    {
        /// <summary>
        /// The tolerance used by SameMute: 40.0 and 40.04 count as the same mute, while 40.0 and
        /// 40.05 do not.
        /// </summary>
        internal const float SameWithin = 0.05f;

        internal const string NotANumber = "not a number";
        internal const string Clamped = "clamped into range";
        internal const string InRange = "in range";

        /// <summary>
        /// Example: volume 0.25 gives (1 - 0.25) * 100 = 75.0 with "in range", and volume 1.4 is
        /// held at 1 and gives 0 with "clamped into range".
        /// </summary>
        // 0.0 (off to the player) .. 1.0 (full) <-> 0 .. 100 percent muted.
        internal static OperationResponse<float> MuteFromVolume(float volume)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("MasterVolumeRules.MuteFromVolume", 2,
                    $"MasterVolumeRules.MuteFromVolume(volume={volume})");
            }

            // This check has to come before the clamp, because NaN fails both comparisons and
            // would pass through unchanged.
            if (!IsNumber(volume))
            {
                var rejected = OperationResponse<float>.Rejected(NotANumber);
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("MasterVolumeRules.MuteFromVolume:20", 2,
                        $"MasterVolumeRules.MuteFromVolume: returns {rejected} (line 20)");
                }
                return rejected;
            }

            var held = volume < 0f ? 0f : volume > 1f ? 1f : volume;
            // Math.Round to one decimal place uses banker's rounding by default, so the mute
            // carries at most one decimal place.
            var result = OperationResponse<float>.Success(
                (float)Math.Round((1f - held) * 100f, 1),
                FloatCompare.Same(held, volume) ? InRange : Clamped);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("MasterVolumeRules.MuteFromVolume:24", 2,
                    $"MasterVolumeRules.MuteFromVolume: returns {result} (line 24)");
            }
            return result;
        }

        /// <summary>
        /// Example: mute 30 gives 0.7 and mute -5 is held at 0 and gives 1, "clamped into range".
        /// Unlike MuteFromVolume, the result is not rounded.
        /// </summary>
        internal static OperationResponse<float> VolumeFromMute(float mute)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"MasterVolumeRules.VolumeFromMute(mute={mute})");
            }

            if (!IsNumber(mute))
            {
                var rejected = OperationResponse<float>.Rejected(NotANumber);
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose($"MasterVolumeRules.VolumeFromMute: returns {rejected} (line 31)");
                }
                return rejected;
            }

            var held = mute < 0f ? 0f : mute > 100f ? 100f : mute;
            var result = OperationResponse<float>.Success(
                1f - held / 100f,
                FloatCompare.Same(held, mute) ? InRange : Clamped);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"MasterVolumeRules.VolumeFromMute: returns {result} (line 34)");
            }
            return result;
        }

        internal static bool SameMute(float a, float b)
            => Math.Abs(a - b) < SameWithin;

        /// <summary>
        /// Rejects NaN and both infinities. Infinity would clamp to an end, and NaN would reach the
        /// clamp untouched.
        /// </summary>
        private static bool IsNumber(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
