/*
 * Self-checks that read the mod's live state once a world is loaded. Each returns a string that
 * starts PASS, FAIL or SKIP with its reason, and writes its detail through ModLog.Verbose. They
 * look at the config binding, the installer's feature registry, the BepInEx plugin table, the
 * per-category sound factors against their mute levels, the sound recorder's tally and the local
 * player.
 */
using System;
using BepInEx.Bootstrap;
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Bootstrap;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Testing;


/// <summary>Checks that need a world: run when one is loaded and the player is in it.
/// Each answers PASS, FAIL or SKIP with the reason.</summary>
internal static class InGameTests
{
    // These run at (or near) world load: the sound feature's state must be live and the slider
    // config must be applied.

    private static string Startup_ConfigBound()
        => ModSettings.EnableAll == null ? "FAIL: ModSettings.Bind did not run (EnableAll is null)" : ModSettings.On ? "PASS: EnableAll on" : "SKIP: EnableAll is off in the config";

    private static string Startup_FeaturesInstalled()
    {
        ModInstaller inst = ModInstaller.Current;
        if (inst == null) return "FAIL: ModInstaller.Install did not run";
        int running = 0;
        // Only a registered feature is required: three registered with none running still passes,
        // because the running count is only reported.
        foreach (IFeature f in inst.Features.All) if (inst.Features.IsRunning(f.Id)) running++;
        ModLog.Verbose("InGameTests: Startup_FeaturesInstalled " + inst.Features.Count + " feature(s), " + running + " running");
        return inst.Features.Count > 0 ? "PASS: " + inst.Features.Count + " feature(s), " + running + " running" : "FAIL: no feature registered";
    }

    private static string Startup_CoreLoaded()
    {
        // Looks the plugin up by its GUID key in BepInEx's table of loaded plugins.
        bool loaded = Chainloader.PluginInfos.ContainsKey("com.kydldev.KydlCore");
        ModLog.Verbose("InGameTests: Startup_CoreLoaded " + loaded);
        return loaded ? "PASS: com.kydldev.KydlCore is loaded" : "FAIL: com.kydldev.KydlCore is not loaded (this mod requires it)";
    }

    private static string Startup_SoundFactorsMatchTheConfig()
    {
        // For every category: the factor must be what its mute level says it should be.
        if (ModSettings.MasterMute == null) return "FAIL: the slider config is not bound";
        SoundFeature f = SoundFeature.Instance;
        // Checked after the config, so a bound config with the mod off answers SKIP rather than
        // FAIL.
        if (f == null || !f.Running) return "SKIP: the sound feature is not running (mod off)";
        string bad = string.Empty;
        foreach (SoundCategory c in Enum.GetValues(typeof(SoundCategory)))
        {
            // A mute level of 25 expects a factor of 0.75 and 100 expects 0; got must match within
            // 0.001.
            float expect = 1f - (SoundLevels.MuteOf(c) / 100f);
            float got = SoundLevels.Factor(c);
            ModLog.Verbose("InGameTests: Startup_SoundFactorsMatchTheConfig " + c + " factor " + got.ToString("F3") + ", expected " + expect.ToString("F3"));
            // bad is overwritten, so only the last mismatch in enum order reaches the result;
            // every category's pair is in the verbose log.
            if (Math.Abs(got - expect) > 0.001f) bad = c + " factor " + got.ToString("F3") + ", expected " + expect.ToString("F3");
        }

        return bad.Length > 0 ? "FAIL: " + bad : "PASS: every category factor matches its own mute level";
    }

    private static string World_SoundsAreClassified()
    {
        // The recorder reports how many distinct sounds it has classified so far; none
        // having played yet is not a failure.
        int distinct = SoundRecorder.Distinct;
        ModLog.Verbose("InGameTests: World_SoundsAreClassified " + distinct + " distinct sound(s): " + SoundRecorder.Summary());
        // Both branches pass, so this check reports but never fails.
        return distinct > 0 ? "PASS: " + distinct + " distinct sound(s) classified (" + SoundRecorder.Summary() + ")" : "PASS: no sound has played yet, nothing to classify (the classified-sounds suite test plays one)";
    }

    private static string World_PlayerPresent()
    {
        // The world is loaded by the time this runs, so a player must exist and have a
        // position.
        Player p = Player.m_localPlayer;
        ModLog.Verbose("InGameTests: World_PlayerPresent player " + (p != null ? p.GetPlayerName() : "null"));
        return p != null ? "PASS: " + p.GetPlayerName() + " at " + p.transform.position.ToString("F1") : "FAIL: no local player 5 s after the world loaded";
    }
}
