using System;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // Root mean square of a clip, built up from blocks of it. A single block's RMS is how
    // loud one part of the sound is, not whether the clip is loud as a whole, so the mod
    // takes the square root of the mean of the block powers.
    //
    internal sealed class LoudnessEstimate
    {
        internal const int MaxBlocks = 40;
        internal const int MinBlocks = 3;

        private double _sumPower;
        private int _blocks;

        internal int Blocks { get { return _blocks; } }

        // Too few blocks and the estimate covers only a part of the clip: keep asking.
        internal bool IsReady { get { return _blocks >= MinBlocks; } }

        internal bool WantsMore { get { return _blocks < MaxBlocks; } }

        internal float Rms
        {
            get
            {
                // Below MinBlocks this reports 0, which Gain treats as silence and answers with
                // gain 1.0.
                if (!IsReady) return 0f;
                // Example: blocks 0.1, 0.2 and 0.2 give sqrt((0.01 + 0.04 + 0.04) / 3) =
                // sqrt(0.03), about 0.173.
                return (float)Math.Sqrt(_sumPower / _blocks);
            }
        }

        // Adds one block's RMS. Nothing to use (silent, NaN) is ignored - an empty clip
        // must never poison the estimate. True when the block was used.
        internal bool Add(float blockRms)
        {
            // After MaxBlocks accepted blocks, later blocks are dropped. Rejected blocks count
            // toward neither limit.
            if (!WantsMore) return false;
            if (float.IsNaN(blockRms) || float.IsInfinity(blockRms)) return false;
            if (blockRms < LoudnessRules.SilenceBelow) return false;

            _sumPower += (double)blockRms * (double)blockRms;
            _blocks++;
            return true;
        }
    }
}
