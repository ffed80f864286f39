/*
 * Scales the volume of EffectFade sources under a portal by the Portal slider factor, after each
 * EffectFade.Update. For each fade instance, the postfix looks up whether a TeleportWorld sits on
 * it or on one of its parents. FindOwner computes that on first sight and a ConditionalWeakTable
 * caches the answer, so the parent search runs once per fade rather than every frame.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using UnityEngine;

#pragma warning disable CS1591

namespace SuperSoundSliderThingPlus.Integrations.Harmony
{
    /// <summary>
    /// Scale the sound of an EffectFade that belongs to a portal by the Portal sound slider.
    ///
    /// One Postfix on EffectFade.Update scales the volume it just wrote. Whether a fade sits
    /// under a TeleportWorld is looked up once per fade and cached.
    /// </summary>
    [HarmonyPatch(typeof(EffectFade), "Update")]
    internal static class EffectFadePatch
    {
        /// <summary>
        /// The table holds its keys weakly, so a cached entry does not keep a fade reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<EffectFade, Owner> Owners
            = new ConditionalWeakTable<EffectFade, Owner>();

        /// <summary>
        /// A single delegate, created once, is passed to every GetValue call.
        /// </summary>
        private static readonly ConditionalWeakTable<EffectFade, Owner>.CreateValueCallback Find = FindOwner;

        private sealed class Owner
        {
            /// <summary>
            /// Set when the entry is created and never checked again, even if the fade later moves
            /// under another parent.
            /// </summary>
            internal bool IsPortal;
        }

        [HarmonyPostfix]
        private static void Postfix(EffectFade __instance, AudioSource ___m_audioSource)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("Owner.Postfix", 2d,
                    $"Owner.Postfix(__instance={__instance}, ___m_audioSource={___m_audioSource})");
            }

            if (___m_audioSource == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Owner.Postfix:31", 2d,
                        $"Owner.Postfix: returns (line 31) - inputs (__instance={__instance}, ___m_audioSource={___m_audioSource})");
                }

                return;
            }

            // GetValue calls FindOwner only for a fade not yet in the table; later frames reuse
            // the stored answer.
            if (!Owners.GetValue(__instance, Find).IsPortal)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Owner.Postfix:32", 2d,
                        $"Owner.Postfix: returns (line 32) - inputs (__instance={__instance}, ___m_audioSource={___m_audioSource})");
                }

                return;
            }

            float factor = SoundLevels.Factor(SoundCategory.Portal);
            // Scales the volume that Update just wrote; for example, factor 0.25 turns 0.8 into
            // 0.2. A factor of 1 or more leaves the volume as it is.
            if (factor < 1f)
            {
                ___m_audioSource.volume *= factor;
            }

        }

        private static Owner FindOwner(EffectFade fade)
        {
            // GetComponentInParent also checks the fade's own object, so a fade placed on the
            // portal object itself counts as a portal fade.
            bool portal = fade.GetComponentInParent<TeleportWorld>() != null;
            if (portal)
            {
                // Logged once per fade, because this runs only when the fade is first added to the
                // table.
                ModLog.Verbose("EffectFadePatch: '" + fade.gameObject.name
                    + "' belongs to a portal -> " + SoundCategory.Portal);
            }

            return new Owner { IsPortal = portal };
        }
    }
}
