/*
 * Two steps a caller chains: Rms measures a sample buffer, and Gain turns a measured level and a
 * target into a clamped multiplier. Both return an OperationResponse whose message tells how the
 * value came about. It is Exact or Limited for a computed value and NotMeasurable for the unity
 * fallback. A rejection carries NotMeasurable or BadLimits.
 */
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // Measuring a block of samples and turning the measurement into the gain that
    // brings a track to the wanted level. Pure arithmetic over values the caller
    // already holds.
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

        // Below this a level counts as silence.
        // Anything quieter than this counts as silence.
        internal const float SilenceBelow = 0.0001f;

        // The RMS of the first `count` samples, summed in double. A missing buffer, a
        // count outside it, or a result that is not a number is not measurable.
        // Root mean square of the first count samples. count 0, a negative count, a count
        // longer than the array and a NaN/infinity sum all come back rejected - "the game
        // gave nothing to measure" reads the same as "the game gave silence" to the caller.
        internal static OperationResponse<float> Rms(float[] samples, int count)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LoudnessRules.Rms", 2.0, string.Format("LoudnessRules.Rms(samples={0}, count={1})", samples, count));
            }
            // count may be smaller than the buffer; only that many leading samples are read.
            if (samples == null || count <= 0 || count > samples.Length)
            {
                OperationResponse<float> notMeasurable = OperationResponse<float>.Rejected(NotMeasurable);
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("LoudnessRules.Rms:21", 2.0, string.Format("LoudnessRules.Rms: returns {0} (line 21)", notMeasurable));
                }
                return notMeasurable;
            }
            double sum = 0.0;
            // Only the first count samples are read. The rest of the array is ignored.
            for (int i = 0; i < count; i++)
            {
                // Squares are taken and summed in double, so rounding does not build up over a
                // long buffer.
                double s = samples[i];
                sum += s * s;
            }
            double rms = System.Math.Sqrt(sum / count);
            // A non-finite sample makes the sum NaN or infinite, and that is refused here rather
            // than returned as a level.
            if (double.IsNaN(rms) || double.IsInfinity(rms))
            {
                OperationResponse<float> notMeasurable = OperationResponse<float>.Rejected(NotMeasurable);
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("LoudnessRules.Rms:29", 2.0, string.Format("LoudnessRules.Rms: returns {0} (line 29)", notMeasurable));
                }
                return notMeasurable;
            }
            // Example: samples 0.5 and -0.5 with count 2 give a sum of 0.5, a mean of 0.25, and an
            // RMS of 0.5.
            OperationResponse<float> success = OperationResponse<float>.Success((float)rms, Exact);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LoudnessRules.Rms:30", 2.0, string.Format("LoudnessRules.Rms: returns {0} (line 30)", success));
            }
            return success;
        }

        // The gain that brings the measured level to the target, kept within
        // minGain and maxGain. Invalid limits are rejected; a measurement that is not
        // a number or below silence gives unity gain.
        // Compensating gain: lift or cut a clip toward targetRms, capped at
        // [minGain, maxGain]. Silence measures 1.0, with the reason NotMeasurable.
        // A bad limit or target is rejected.
        internal static OperationResponse<float> Gain(float measuredRms, float targetRms, float minGain, float maxGain)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LoudnessRules.Gain", 2.0, string.Format("LoudnessRules.Gain(measuredRms={0}, targetRms={1}, minGain={2}, maxGain={3})", measuredRms, targetRms, minGain, maxGain));
            }
            // Limits are checked before the measurement, so bad limits are rejected even for
            // silence; minGain must be positive and no larger than maxGain, and equal limits fix
            // the gain.
            if (!IsNumber(targetRms) || targetRms <= 0f || !IsNumber(minGain) || !IsNumber(maxGain) || minGain <= 0f || minGain > maxGain)
            {
                OperationResponse<float> bad = OperationResponse<float>.Rejected(BadLimits);
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("LoudnessRules.Gain:41", 2.0, string.Format("LoudnessRules.Gain: returns {0} (line 41)", bad));
                }
                return bad;
            }
            // Silence or an unusable level keeps the volume as it is instead of dividing by a tiny
            // value, and the NotMeasurable message tells this apart from a computed gain.
            if (!IsNumber(measuredRms) || measuredRms < SilenceBelow)
            {
                OperationResponse<float> unity = OperationResponse<float>.Success(1f, NotMeasurable);
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("LoudnessRules.Gain:42", 2.0, string.Format("LoudnessRules.Gain: returns {0} (line 42)", unity));
                }
                return unity;
            }
            float raw = targetRms / measuredRms;
            // Example: a target of 0.2 over a measured 0.05 gives a raw gain of 4, which limits of
            // 0.25 and 2 cut to 2 with the message Limited; a measured 0.1 gives exactly 2, so the
            // message is Exact.
            float gain = raw < minGain ? minGain : raw > maxGain ? maxGain : raw;
            // The tolerance test tells whether clamping moved the value, so rounding alone never
            // reports Limited.
            OperationResponse<float> success = OperationResponse<float>.Success(gain, FloatCompare.Same(gain, raw) ? Exact : Limited);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LoudnessRules.Gain:46", 2.0, string.Format("LoudnessRules.Gain: returns {0} (line 46)", success));
            }
            return success;
        }

        // Neither NaN nor an infinity.
        private static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
