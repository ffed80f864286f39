/*
 * Accumulates block RMS values as summed squared power and reports the root of their mean once
 * three blocks are in. It refuses unusable values and any block past forty, so a track's estimate
 * stops changing at the cap.
 */
namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // A running loudness estimate for one track: the root of the mean power of the
    // block RMS values folded in, up to MaxBlocks blocks. Constant work per block.
    // Root mean square of a clip, built up from blocks of it. A single block's RMS is how
    // loud one part of the sound is, not whether the clip is loud as a whole, so the mod
    // takes the square root of the mean of the block powers.
    //
    internal sealed class LoudnessEstimate
    {
        internal const int MaxBlocks = 40;
        internal const int MinBlocks = 3;

        /// <summary>
        /// Squared block levels summed in double; Rms takes the root of the mean of these, not the
        /// mean of the RMS values.
        /// </summary>
        private double _sumPower;
        private int _blocks;

        internal int Blocks { get { return _blocks; } }

        // Enough blocks for the estimate to be trusted.
        // Too few blocks and the estimate covers only a part of the clip: keep asking.
        internal bool IsReady { get { return _blocks >= MinBlocks; } }

        // Whether the cap is not reached yet.
        internal bool WantsMore { get { return _blocks < MaxBlocks; } }

        // The running estimate, or zero until IsReady.
        internal float Rms
        {
            // Example: blocks 0.1, 0.2 and 0.2 give a power sum of 0.09 over 3 blocks, a mean of
            // 0.03, and an Rms of about 0.173, slightly above the plain average of 0.167.
            get { return IsReady ? (float)System.Math.Sqrt(_sumPower / _blocks) : 0f; }
        }

        // Folds one block's RMS into the estimate. NaN, infinity, anything below
        // silence, and any block after the cap are ignored. Whether it was folded.
        // Adds one block's RMS. Nothing to use (silent, NaN) is ignored - an empty clip
        // must never poison the estimate. True when the block was used.
        internal bool Add(float blockRms)
        {
            if (SuperSoundSliderThingPlus.Core.RuleLog.IsOn())
            {
                SuperSoundSliderThingPlus.Core.RuleLog.Every("LoudnessEstimate.Add", 2.0, string.Format("LoudnessEstimate.Add(blockRms={0})", blockRms));
            }
            // The cap is tested first, so a full estimate refuses even valid blocks; values under
            // SilenceBelow, negatives included, never count as blocks.
            if (!WantsMore || float.IsNaN(blockRms) || float.IsInfinity(blockRms) || blockRms < Domain.LoudnessRules.SilenceBelow)
            {
                if (SuperSoundSliderThingPlus.Core.RuleLog.IsOn())
                {
                    SuperSoundSliderThingPlus.Core.RuleLog.Every("LoudnessEstimate.Add:32", 2.0, string.Format("LoudnessEstimate.Add: returns false (line 32) - inputs (blockRms={0})", blockRms));
                }
                return false;
            }
            _sumPower += (double)blockRms * blockRms;
            _blocks++;
            if (SuperSoundSliderThingPlus.Core.RuleLog.IsOn())
            {
                SuperSoundSliderThingPlus.Core.RuleLog.Every("LoudnessEstimate.Add:35", 2.0, string.Format("LoudnessEstimate.Add: returns true (line 35) - inputs (blockRms={0})", blockRms));
            }
            return true;
        }
    }
}
