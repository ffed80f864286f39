using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // Turning the mute sliders into volume. A mute of 0 is full volume, a mute of 100 is
    // silence, so the factor is the product of what is left of each.
    //
    internal static class SoundMixRules
    {
        internal const float MinMute = 0.0f;
        internal const float MaxMute = 100.0f;
        internal const float DefaultMute = 0.0f;

        internal const string NotANumber = "not a number";
        internal const string Clamped = "clamped into range";
        internal const string InRange = "in range";

        internal static OperationResponse<float> Factor(float masterMute, float categoryMute)
        {
            // Any NaN or infinity rejects the whole factor. Finite values out of range are clamped
            // and succeed, flagged Clamped.
            if (!IsNumber(masterMute) || !IsNumber(categoryMute))
            {
                return OperationResponse<float>.Rejected(NotANumber);
            }

            float master = Clamp(masterMute);
            float category = Clamp(categoryMute);
            bool clamped = !FloatCompare.Same(master, masterMute) || !FloatCompare.Same(category, categoryMute);

            // Example: master 20 and category 50 give 0.8 * 0.5 = 0.4. Either one at 100 gives 0,
            // whatever the other is.
            float factor = (1 - master / MaxMute) * (1 - category / MaxMute);

            return OperationResponse<float>.Success(factor, clamped ? Clamped : InRange);
        }

        /// <summary>
        /// Clamps one requested mute into 0..100. NaN or infinity is rejected.
        /// </summary>
        internal static OperationResponse<float> Level(float requested)
        {
            if (!IsNumber(requested)) return OperationResponse<float>.Rejected(NotANumber);

            float kept = Clamp(requested);

            return OperationResponse<float>.Success(kept,
                FloatCompare.Same(kept, requested) ? InRange : Clamped);
        }

        private static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static float Clamp(float mute)
        {
            if (mute < MinMute) return MinMute;

            return mute > MaxMute ? MaxMute : mute;
        }
    }
}
