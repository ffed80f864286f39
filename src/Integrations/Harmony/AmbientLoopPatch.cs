/*
 * Caps the ambient loop's volume after AudioMan.UpdateAmbientLoop, using the Weather slider factor
 * from SoundLevels. Harmony gives the postfix AudioMan's private loop source and ambient volume.
 * The postfix first records the playing clip in SoundList, then lowers the source's volume if it
 * is above the cap.
 */
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

#pragma warning disable CS1591

namespace SuperSoundSliderThingPlus.Integrations.Harmony
{
    /// <summary>
    /// Cap the ambient loop at the game's ambient volume times the Weather slider, after the
    /// game has placed and set it.
    /// </summary>
    [HarmonyPatch(typeof(AudioMan), "UpdateAmbientLoop")]
    internal static class AmbientLoopPatch
    {
        /// <summary>
        /// Runs after UpdateAmbientLoop returns, so it sees the volume the game has just set.
        /// Harmony fills the triple-underscore parameters from AudioMan's private fields of those
        /// names.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(AudioSource ___m_ambientLoopSource, float ___m_ambientVol)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("AmbientLoopPatch.Postfix", 2d,
                    $"AmbientLoopPatch.Postfix(___m_ambientLoopSource={___m_ambientLoopSource}, ___m_ambientVol={___m_ambientVol})");
            }

            // With no loop source there is nothing to record or cap.
            if (___m_ambientLoopSource == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("AmbientLoopPatch.Postfix:21", 2d,
                        $"AmbientLoopPatch.Postfix: returns (line 21) - inputs (___m_ambientLoopSource={___m_ambientLoopSource}, ___m_ambientVol={___m_ambientVol})");
                }

                return;
            }

            // Record the playing ambient clip in the sound list.
            if (SoundList.On && ___m_ambientLoopSource.isPlaying && ___m_ambientLoopSource.clip != null)
            {
                SoundList.Add(SoundList.KindAmbient, ___m_ambientLoopSource.clip.name);
            }

            float factor = SoundLevels.Factor(SoundCategory.Weather);
            // A factor of 1 or more leaves the game's volume untouched, so this patch can only
            // lower the loop, never raise it.
            if (factor >= 1f)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("AmbientLoopPatch.Postfix:23", 2d,
                        $"AmbientLoopPatch.Postfix: returns (line 23) - inputs (___m_ambientLoopSource={___m_ambientLoopSource}, ___m_ambientVol={___m_ambientVol})");
                }

                return;
            }

            // The cap comes from the game's ambient volume, not the source's current one. With
            // ambient volume 0.8 and factor 0.5 the target is 0.4: a source at 0.6 drops to 0.4,
            // while one fading in at 0.3 stays at 0.3.
            float target = ___m_ambientVol * factor;
            if (___m_ambientLoopSource.volume > target)
            {
                ___m_ambientLoopSource.volume = target;
            }
        }
    }
}
