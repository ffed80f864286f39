using HarmonyLib;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

#pragma warning disable CS1591

namespace SuperSoundSliderThingPlus.Integrations.Harmony
{
    /// <summary>
    /// Drive the sound feature from AudioMan's own cycle: pull its state when AudioMan
    /// starts and tick it after every AudioMan update.
    /// </summary>
    // Pulls the game's volumes when AudioMan starts, and ticks the sound feature on every AudioMan update.
    [HarmonyPatch]
    internal static class AudioManPatch
    {
        [HarmonyPatch(typeof(AudioMan), "Start")]
        [HarmonyPostfix]
        private static void Started()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AudioManPatch.Started: AudioMan.Start ran, feature="
                    + (SoundFeature.Instance != null));
            }

            SoundFeature feature = SoundFeature.Instance;
            if (feature != null)
            {
                feature.Pull();
            }
        }

        [HarmonyPatch(typeof(AudioMan), "Update")]
        [HarmonyPostfix]
        private static void Updated()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AudioManPatch.Updated: AudioMan.Update ran, feature="
                    + (SoundFeature.Instance != null));
            }

            SoundFeature feature = SoundFeature.Instance;
            if (feature != null)
            {
                feature.Tick();
            }
        }
    }
}
