/*
 * Lowers the wind loop after AudioMan.UpdateWindAmbience by multiplying the volume the game has
 * just set by the Weather slider factor.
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
    /// Scale the wind loop by the Weather slider after the game's UpdateWindAmbience.
    /// </summary>
    [HarmonyPatch(typeof(AudioMan), "UpdateWindAmbience")]
    internal static class WindAmbiencePatch
    {
        /// <summary>
        /// Harmony passes AudioMan's private wind loop source through the triple-underscore
        /// parameter.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(AudioSource ___m_windLoopSource)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WindAmbiencePatch.Postfix", 2d,
                    $"WindAmbiencePatch.Postfix(___m_windLoopSource={___m_windLoopSource})");
            }

            // With no wind source there is nothing to scale.
            if (___m_windLoopSource == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WindAmbiencePatch.Postfix:21", 2d,
                        $"WindAmbiencePatch.Postfix: returns (line 21) - inputs (___m_windLoopSource={___m_windLoopSource})");
                }

                return;
            }

            float factor = SoundLevels.Factor(SoundCategory.Weather);
            // Only factors below 1 change the volume: factor 0.5 turns a game-set 0.6 into 0.3.
            // This scales the source's current volume, not the game's ambient volume.
            if (factor < 1f)
            {
                ___m_windLoopSource.volume *= factor;
            }

        }
    }
}
