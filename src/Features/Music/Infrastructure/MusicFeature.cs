/*
 * Switches point-of-interest music handling on and off. IsEnabled reads the PoiMusicOn setting,
 * and Start and Stop flip the static Running flag. Because the flag is static, every instance sees
 * the same state. Stop also clears PoiMusic.Caller.
 */
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Configuration;

namespace SuperSoundSliderThingPlus.Features.Music.Infrastructure
{
    /// <summary>
    /// Whether POI music is wanted while the mod is on.
    /// </summary>
    internal sealed class MusicFeature : IFeature
    {
        internal const string FeatureId = "music";

        internal static bool Running { get; private set; }

        public string Id => FeatureId;

        public bool IsEnabled()
        {
            return ModSettings.PoiMusicOn;
        }

        public bool Start()
        {
            Running = true;
            // When the overlap setting is null, the log shows "<unbound>" instead of a mode.
            ModLog.State("poi music feature", "stopped", "started", "mode " + (ModSettings.PoiOverlap != null ? ModSettings.PoiOverlap.Value.ToString() : "<unbound>"));
            return Running;
        }

        public bool Stop()
        {
            Running = false;

            // The caller is mod state, so switching the feature off forgets it rather than
            // leaving a stale value for the next track choice to trip over.
            PoiMusic.Caller = null;
            ModLog.State("poi music feature", "started", "stopped", "POI music follows the game's own behaviour");
            // Returns true once Running has been cleared, matching Start's true return on success.
            return !Running;
        }
    }
}
