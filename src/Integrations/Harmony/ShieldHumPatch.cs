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
    /// Scale the shield generator hum by the ShieldGenerator slider after the game's
    /// UpdateShieldHum. The base volume is read once per hum source, the first time it is seen.
    /// </summary>
    // Sets the shield hum to the volume it had when its source was first seen, times the ShieldGenerator factor.
    [HarmonyPatch(typeof(AudioMan), "UpdateShieldHum")]
    internal static class ShieldHumPatch
    {
        /// <summary>
        /// The tracked hum's base volume, the volume last applied and its clip name.
        /// True once a hum source is tracked.
        /// </summary>
        // Read back the shield hum base volume and the applied volume.
        internal static bool TryGetLast(out float baseVolume, out float applied, out string clip)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ShieldHumPatch.TryGetLast: tracked={_tracked != null}, base={_baseVolume:0.###}, applied={_applied:0.###}, clip={_clip}");
            }

            baseVolume = _baseVolume;
            applied = _applied;
            clip = _clip;
            bool result = _tracked != null;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ShieldHumPatch.TryGetLast: returns " + result + " (line 30)");
            }

            return result;
        }

        private static AudioSource _tracked;
        private static float _baseVolume;
        /// <summary>
        /// -1 until the first shield hum update has applied a volume.
        /// </summary>
        private static float _applied = -1f;
        private static string _clip = "none";

        [HarmonyPostfix]
        private static void Postfix(AudioSource ___m_shieldHumSource)
        {
            if (___m_shieldHumSource == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ShieldHumPatch.Postfix:36", 2d,
                        $"ShieldHumPatch.Postfix: returns (line 36) - inputs (___m_shieldHumSource={___m_shieldHumSource})");
                }

                return;
            }

            // The base is read only when the source changes. Reading it every call would pick up
            // the volume set last time and apply the factor again each frame.
            if (___m_shieldHumSource != _tracked)
            {
                _tracked = ___m_shieldHumSource;
                _baseVolume = ___m_shieldHumSource.volume;
                _clip = ___m_shieldHumSource.clip != null
                    ? ___m_shieldHumSource.clip.name : "no clip";
                ModLog.Verbose("ShieldHumPatch: tracking the shield hum source '"
                    + ___m_shieldHumSource.gameObject.name + "' clip '" + _clip
                    + "', base volume " + _baseVolume.ToString("F3"));
            }

            float factor = SoundLevels.Factor(SoundCategory.ShieldGenerator);
            _applied = _baseVolume * factor;
            ___m_shieldHumSource.volume = _applied;
        }
    }
}
