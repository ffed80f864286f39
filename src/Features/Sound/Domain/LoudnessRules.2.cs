using System;
using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // Judging how loud a clip is and what compensating gain to give it: measure the
    // actual level of every clip and scale each toward one common target, capped at a
    // gain range.
    //
    // No UnityEngine here: both functions take and return plain floats. Counts of 0 or
    // below, counts past the array, NaNs - tests throw all of it at them.
    //
    internal static class LoudnessRules
    {
        internal const string NotMeasurable = "no usable measurement";
        internal const string BadLimits = "gain limits are not valid";
        internal const string Limited = "limited to the gain range";
        internal const string Exact = "exact";

        // Anything quieter than this counts as silence.
        internal const float SilenceBelow = 0.0001f;

        // Root mean square of the first count samples. count 0, a negative count, a count
        // longer than the array and a NaN/infinity sum all come back rejected - "the game
        // gave nothing to measure" reads the same as "the game gave silence" to the caller.
        internal static OperationResponse<float> Rms(float[] samples, int count)
        {
            if (samples == null || count <= 0 || count > samples.Length)
            {
                return OperationResponse<float>.Rejected(NotMeasurable);
            }

            double sum = 0;

            // Only the first count samples are read. The rest of the array is ignored.
            for (int i = 0; i < count; i++)
            {
                double v = samples[i];
                sum += v * v;
            }

            // Example: 0.5, -0.5, 0.5, -0.5 give sqrt(1.0 / 4) = 0.5. All-zero samples succeed
            // with 0, and Gain then treats that as silence.
            double rms = Math.Sqrt(sum / count);

            if (double.IsNaN(rms) || double.IsInfinity(rms))
            {
                return OperationResponse<float>.Rejected(NotMeasurable);
            }

            return OperationResponse<float>.Success((float)rms, Exact);
        }

        // Compensating gain: lift or cut a clip toward targetRms, capped at
        // [minGain, maxGain]. Silence measures 1.0, with the reason NotMeasurable.
        // A bad limit or target is rejected.
        internal static OperationResponse<float> Gain(float measuredRms, float targetRms,
            float minGain, float maxGain)
        {
            // Limits are checked before the measurement, so bad limits are rejected even for a
            // silent clip. minGain equal to maxGain is allowed and fixes the gain.
            if (!IsNumber(targetRms) || !IsNumber(minGain) || !IsNumber(maxGain) ||
                targetRms <= 0.0f || minGain <= 0.0f || minGain > maxGain)
            {
                return OperationResponse<float>.Rejected(BadLimits);
            }

            if (!IsNumber(measuredRms) || measuredRms < SilenceBelow)
            {
                return OperationResponse<float>.Success(1.0f, NotMeasurable);
            }

            // Example with limits 0.25..3 and target 0.1: measured 0.02 wants 5.0 and is kept at
            // 3.0, Limited. Measured 0.5 wants 0.2 and is raised to 0.25.
            float wanted = targetRms / measuredRms;
            float kept = wanted < minGain ? minGain : wanted > maxGain ? maxGain : wanted;

            return OperationResponse<float>.Success(kept,
                FloatCompare.Same(kept, wanted) ? Exact : Limited);
        }

        private static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
