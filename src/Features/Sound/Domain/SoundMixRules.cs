/*
 * Holds the mute-percentage rules for the sliders. Factor multiplies the master and category
 * openings into one gain, Level validates and clamps a single requested mute, and GroupOn picks
 * which switch governs a slider. Number checks come before clamping in Factor and Level, and each
 * reports "clamped into range" when the clamp changed an input.
 */
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    /// <summary>
    /// The rules of the sound sliders, as pure functions from numbers to numbers.
    ///
    /// Every value is a Mute percentage: 0 is full volume, 100 is silence. These functions
    /// only decide the numbers.
    /// </summary>
    // Turning the mute sliders into volume. A mute of 0 is full volume, a mute of 100 is
    // silence, so the factor is the product of what is left of each.
    //
    internal static class SoundMixRules
    {
        /// <summary>
        /// The lower end of the range Clamp holds every mute to; MaxMute is the upper end.
        /// </summary>
        internal const float MinMute = 0f;

        /// <summary>
        /// Silence.
        /// </summary>
        internal const float MaxMute = 100f;

        /// <summary>
        /// Open: full volume.
        /// </summary>
        internal const float DefaultMute = 0f;

        /// <summary>
        /// These statuses have the same text as MasterVolumeRules' constants but are declared
        /// separately here.
        /// </summary>
        internal const string NotANumber = "not a number";
        internal const string Clamped = "clamped into range";
        internal const string InRange = "in range";

        /// <summary>
        /// The gain a sound should meet at, from the two Mute percentages above it.
        /// Derived from the two percentages rather than stored, so it can never go stale.
        /// </summary>
        internal static OperationResponse<float> Factor(float masterMute, float categoryMute)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SoundMixRules.Factor", 2,
                    $"SoundMixRules.Factor(masterMute={masterMute}, categoryMute={categoryMute})");
            }

            // If either mute is not a number, the whole call is rejected and no partial gain is
            // computed.
            // Any NaN or infinity rejects the whole factor. Finite values out of range are clamped
            // and succeed, flagged Clamped.
            if (!IsNumber(masterMute) || !IsNumber(categoryMute))
            {
                var rejected = OperationResponse<float>.Rejected(NotANumber);
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("SoundMixRules.Factor:20", 2,
                        $"SoundMixRules.Factor: returns {rejected} (line 20)");
                }
                return rejected;
            }

            var master = Clamp(masterMute);
            var category = Clamp(categoryMute);
            // Example: master 20 and category 50 give (1 - 0.2) * (1 - 0.5) = 0.4. Master 150 is
            // held at 100, which gives a gain of 0 whatever the category.
            var result = OperationResponse<float>.Success(
                (1f - master / MaxMute) * (1f - category / MaxMute),
                !FloatCompare.Same(master, masterMute) || !FloatCompare.Same(category, categoryMute) ? Clamped : InRange);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SoundMixRules.Factor:25", 2,
                    $"SoundMixRules.Factor: returns {result} (line 25)");
            }
            return result;
        }

        /// <summary>
        /// A new Mute for a slider, before anything has been written. A value is validated here
        /// once, as a command moves through, rather than being checked again by every store it
        /// passes through.
        /// Clamps one requested mute into 0..100. NaN or infinity is rejected.
        /// </summary>
        internal static OperationResponse<float> Level(float requested)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"SoundMixRules.Level(requested={requested})");
            }

            if (!IsNumber(requested))
            {
                var rejected = OperationResponse<float>.Rejected(NotANumber);
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose($"SoundMixRules.Level: returns {rejected} (line 32)");
                }
                return rejected;
            }

            // Example: 120 becomes 100 with "clamped into range", and 45.5 stays 45.5 with "in
            // range".
            var clamped = Clamp(requested);
            var result = OperationResponse<float>.Success(
                clamped, FloatCompare.Same(clamped, requested) ? InRange : Clamped);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"SoundMixRules.Level: returns {result} (line 34)");
            }
            return result;
        }

        /// <summary>
        /// Exactly Master, Music and Effects count as menu sliders; every other slider falls to the
        /// special switch in GroupOn.
        /// </summary>
        internal static bool IsMenuSlider(SoundSlider slider)
            => slider == SoundSlider.Master || slider == SoundSlider.Music || slider == SoundSlider.Effects;

        /// <summary>
        /// Whether a group plays: the Volume menu groups follow the menu switch, every other
        /// group follows the special switch.
        /// </summary>
        internal static bool GroupOn(SoundSlider slider, bool menuOn, bool specialOn)
            => IsMenuSlider(slider) ? menuOn : specialOn;

        private static bool IsNumber(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// NaN fails both comparisons and would be returned unchanged, which is why callers run
        /// IsNumber first.
        /// </summary>
        private static float Clamp(float mute)
            => mute < MinMute ? MinMute : mute > MaxMute ? MaxMute : mute;
    }
}
