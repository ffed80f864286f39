using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Core;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>
    /// Learns the RMS of each AudioClip from the output of a source that is playing it.
    ///
    /// AudioClip.GetData needs a Read/Write flagged clip, so the numbers come from
    /// AudioSource.GetOutputData instead, divided by the volume the clip was played at.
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

        private static readonly Dictionary<int, LoudnessEstimate> Estimates
            = new Dictionary<int, LoudnessEstimate>();
        /// <summary>
        /// One buffer shared by every call, so calls must not overlap.
        /// </summary>
        private static readonly float[] Block = new float[BlockSize];

        internal static int Count => Estimates.Count;

        /// <summary>
        /// Feed the source's current output into its clip's estimate: true when the
        /// estimate is ready after this block.
        /// Folds one block of a source's own audio into its clip's estimate.
        /// playedVolume is the level the source is playing at, 0..1: silence there
        /// is no signal, and dividing by it would be worse than skipping the block.
        /// returns whether a block was taken.
        /// </summary>
        internal static bool Observe(AudioSource source, float playedVolume)
        {
            if (source == null || source.clip == null
                || !source.isPlaying || playedVolume < 0.01f)
            {
                TraceFalse("28", source, playedVolume);
                return false;
            }

            LoudnessEstimate estimate = EstimateFor(source.clip, create: true);
            if (estimate == null || !estimate.WantsMore)
            {
                TraceFalse("30", source, playedVolume);
                return false;
            }

            source.GetOutputData(Block, 0);
            OperationResponse<float> response = LoudnessRules.Rms(Block, Block.Length);
            if (!response.IsSuccess)
            {
                TraceFalse("33", source, playedVolume);
                return false;
            }

            bool ready = estimate.Add(response.Value / playedVolume);
            if (ready && estimate.Blocks == LoudnessEstimate.MaxBlocks)
            {
                ModLog.Verbose("ClipMeter: '" + source.clip.name + "' learned, rms "
                    + estimate.Rms.ToString("F4") + " from " + estimate.Blocks + " blocks");
            }

            return ready;
        }

        /// <summary>The learned RMS of a clip, or Unknown while it is not settled.</summary>
        /// <remarks>The clip's measured RMS, or Unknown while it has not been sampled.</remarks>
        internal static float RmsOf(AudioClip clip)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipMeter.RmsOf", 2d, $"ClipMeter.RmsOf(clip={clip})");
            }

            LoudnessEstimate estimate = clip == null ? null : EstimateFor(clip, create: false);
            float rms = estimate != null && estimate.IsReady ? estimate.Rms : Unknown;
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipMeter.RmsOf:45", 2d, $"ClipMeter.RmsOf: returns {rms} (line 45)");
            }

            return rms;
        }

        /// <summary>Forget every clip estimate. True once empty.</summary>
        internal static bool Clear()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ClipMeter.Clear: forgetting " + Estimates.Count + " clip estimate(s)");
            }

            Estimates.Clear();
            bool empty = Estimates.Count == 0;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ClipMeter.Clear: returns {empty} (line 53)");
            }

            return empty;
        }

        /// <summary>
        /// A clip's estimate, created on first hearing of it when asked to. Keyed by
        /// instance id; at most MaxClips are kept.
        /// </summary>
        private static LoudnessEstimate EstimateFor(AudioClip clip, bool create)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipMeter.EstimateFor", 2d, $"ClipMeter.EstimateFor(clip={clip}, create={create})");
            }

            // Keyed by clip instance, so every source of the same clip shares one estimate.
            int id = clip.GetInstanceID();
            if (Estimates.TryGetValue(id, out LoudnessEstimate existing))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClipMeter.EstimateFor:61", 2d, $"ClipMeter.EstimateFor: returns {existing} (line 61)");
                }

                return existing;
            }

            if (!create || Estimates.Count >= MaxClips)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClipMeter.EstimateFor:62", 2d, $"ClipMeter.EstimateFor: returns null (line 62) - inputs (clip={clip}, create={create})");
                }

                return null;
            }

            LoudnessEstimate estimate = new LoudnessEstimate();
            Estimates[id] = estimate;
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipMeter.EstimateFor:65", 2d, $"ClipMeter.EstimateFor: returns {estimate} (line 65)");
            }

            return estimate;
        }

        private static void TraceFalse(string line, AudioSource source, float playedVolume)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClipMeter.Observe:" + line, 2d,
                    $"ClipMeter.Observe: returns false (line {line}) - inputs (source={source}, playedVolume={playedVolume})");
            }
        }
    }
}
