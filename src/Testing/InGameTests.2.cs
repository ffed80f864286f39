using System;
using BepInEx.Bootstrap;
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Bootstrap;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Testing
{
    /// <summary>
    /// In-game checks; each reports one line starting with PASS, SKIP or FAIL.
    /// </summary>
    internal static class InGameTests
    {
        /// <summary>
        /// Checks that the config was bound and reports whether the mod is enabled.
        /// </summary>
        private static string Startup_ConfigBound()
        {
            // This is checked before On, so an unbound config reports FAIL rather than SKIP.
            if (ModSettings.EnableAll == null) return "FAIL: ModSettings.Bind did not run (EnableAll is null)";
            if (!ModSettings.On) return "SKIP: EnableAll is off in the config";

            return "PASS: EnableAll on";
        }

        /// <summary>
        /// Counts the features ModInstaller registered and how many of them are running.
        /// </summary>
        private static string Startup_FeaturesInstalled()
        {
            ModInstaller installer = ModInstaller.Current;
            if (installer == null) return "FAIL: ModInstaller.Install did not run";

            int running = 0;
            foreach (IFeature feature in installer.Features.All)
                if (installer.Features.IsRunning(feature.Id)) running++;

            ModLog.Verbose("InGameTests: Startup_FeaturesInstalled " + installer.Features.Count + " feature(s), " + running + " running");

            // No registered feature fails, but registered features that are not running still
            // pass.
            if (installer.Features.Count <= 0) return "FAIL: no feature registered";

            return "PASS: " + installer.Features.Count + " feature(s), " + running + " running";
        }

        private static string Startup_CoreLoaded()
        {
            // The key is the plugin's GUID string and must match it exactly.
            bool loaded = Chainloader.PluginInfos.ContainsKey("com.kydldev.KydlCore");
            ModLog.Verbose("InGameTests: Startup_CoreLoaded " + loaded);
            return loaded ? "PASS: com.kydldev.KydlCore is loaded" : "FAIL: com.kydldev.KydlCore is not loaded (this mod requires it)";
        }

        /// <summary>
        /// Checks that every sound category's volume factor matches its configured mute level.
        /// </summary>
        private static string Startup_SoundFactorsMatchTheConfig()
        {
            // if the config is not bound, every category shows as unmuted
            // and a report would claim everything is right
            if (ModSettings.MasterMute == null) return "FAIL: the slider config is not bound";

            SoundFeature feature = SoundFeature.Instance;
            if (feature == null || !feature.Running) return "SKIP: the sound feature is not running (mod off)";

            // Compare every category's factor to its own mute level, not just the categories that happened to play.
            string wrong = string.Empty;
            // Enum.GetValues covers every category, including those that never played.
            foreach (SoundCategory category in Enum.GetValues(typeof(SoundCategory)))
            {
                // Example: mute level 25 expects 0.75, and mute level 100 expects 0. The allowed
                // difference is 0.001.
                float expected = 1f - SoundLevels.MuteOf(category) / 100f;
                float actual = SoundLevels.Factor(category);
                ModLog.Verbose("InGameTests: Startup_SoundFactorsMatchTheConfig " + category + " factor " + actual.ToString("F3") + ", expected " + expected.ToString("F3"));
                if (Math.Abs(actual - expected) > 0.001f)
                    wrong = category + " factor " + actual.ToString("F3") + ", expected " + expected.ToString("F3");
            }
            return wrong.Length == 0 ? "PASS: every category factor matches its own mute level" : "FAIL: " + wrong;
        }

        /// <summary>
        /// Reports how many distinct sounds have been classified so far; many sounds only play
        /// later in the world, so none having played yet still passes.
        /// </summary>
        private static string World_SoundsAreClassified()
        {
            int distinct = SoundRecorder.Distinct;
            ModLog.Verbose("InGameTests: World_SoundsAreClassified " + distinct + " distinct sound(s): " + SoundRecorder.Summary());
            // No sounds yet is a PASS rather than a SKIP, because many sounds only play later in
            // the world.
            return distinct > 0
                ? "PASS: " + distinct + " distinct sound(s) classified (" + SoundRecorder.Summary() + ")"
                : "PASS: no sound has played yet, nothing to classify (the classified-sounds suite test plays one)";
        }

        private static string World_PlayerPresent()
        {
            Player player = Player.m_localPlayer;
            ModLog.Verbose("InGameTests: World_PlayerPresent player " + (player != null ? player.GetPlayerName() : "null"));
            return player != null ? "PASS: " + player.GetPlayerName() + " at " + player.transform.position.ToString("F1") : "FAIL: no local player 5 s after the world loaded";
        }
    }
}
