using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>
    /// Loudness equalisation is measured: a clip's own output is read while it is
    /// actually playing, and all later sources of that clip reuse the estimate.
    /// Each reading is divided by the level it was played at, and a block taken
    /// near silence is skipped, since it would corrupt the estimate for good.
    /// </summary>
    internal static class ClipMeter
    {
        /// <summary>
        /// Below any real RMS, so it cannot be taken for a measurement.
        /// </summary>
        internal const float Unknown = -1f;
        /// <summary>
        /// Once this many clips are tracked, new clips get no estimate and RmsOf reports Unknown
        /// for them.
        /// </summary>
        internal const int MaxClips = 4000;
        internal const int BlockSize = 1024;

        private static readonly Dictionary<int, LoudnessEstimate> Estimates =
            new Dictionary<int, LoudnessEstimate>();
        /// <summary>
        /// One buffer shared by every call, so calls must not overlap.
        /// </summary>
        private static readonly float[] Block = new float[BlockSize];

        internal static int Count
        {
            get { return Estimates.Count; }
        }

        /// <summary>
        /// Folds one block of a source's own audio into its clip's estimate.
        /// playedVolume is the level the source is playing at, 0..1: silence there
        /// is no signal, and dividing by it would be worse than skipping the block.
        /// returns whether a block was taken.
        /// </summary>
        internal static bool Observe(AudioSource source, float playedVolume)
        {
            // Levels under 0.01 are skipped, because dividing by them would inflate the estimate.
            if (source == null || source.clip == null || !source.isPlaying || playedVolume < 0.01f)
            {
                return false;
            }

            LoudnessEstimate estimate = EstimateFor(source.clip, true);
            if (estimate == null || !estimate.WantsMore)
            {
                return false;
            }

            source.GetOutputData(Block, 0);
            OperationResponse<float> rms = LoudnessRules.Rms(Block, Block.Length);
            if (!rms.IsSuccess)
            {
                return false;
            }

            // Normalised to full volume. Example: rms 0.02 read at volume 0.5 adds 0.04.
            bool changed = estimate.Add(rms.Value / playedVolume);
            // Logs once, when the 40th block has been folded in.
            if (changed && estimate.Blocks == 40)
            {
                ModLog.Verbose("ClipMeter: '" + source.clip.name + "' learned, rms " +
                               estimate.Rms.ToString("F4") + " from " + estimate.Blocks + " blocks");
            }

            return changed;
        }

        /// <summary>The clip's measured RMS, or Unknown while it has not been sampled.</summary>
        internal static float RmsOf(AudioClip clip)
        {
            // Lookup only: querying never adds an entry or counts against MaxClips.
            LoudnessEstimate estimate = clip == null ? null : EstimateFor(clip, false);
            return estimate != null && estimate.IsReady ? estimate.Rms : Unknown;
        }

        internal static bool Clear()
        {
            Estimates.Clear();
            return Estimates.Count == 0;
        }

        private static LoudnessEstimate EstimateFor(AudioClip clip, bool create)
        {
            // Keyed by clip instance, so every source of the same clip shares one estimate.
            int id = clip.GetInstanceID();
            LoudnessEstimate estimate;
            if (Estimates.TryGetValue(id, out estimate))
            {
                return estimate;
            }

            if (!create || Estimates.Count >= MaxClips)
            {
                return null;
            }

            estimate = new LoudnessEstimate();
            Estimates[id] = estimate;
            return estimate;
        }
    }
}
