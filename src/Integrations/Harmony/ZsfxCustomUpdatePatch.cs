/*
 * Harmony postfix on ZSFX.CustomUpdate that rescales each sound's AudioSource volume after Valheim
 * has set it for the frame. Each ZSFX instance gets one SoundEntry, created by ClassifyNew the
 * first time the instance is seen and cached in a ConditionalWeakTable. Each pass does the
 * following in order: it records the raw volume, renames entries whose name follows a swapped
 * clip, feeds the loudness meter, lists newly playing sounds, and multiplies the category,
 * custom-slider and equalizer factors into the volume. The custom factor is cached per entry and
 * looked up again only when CustomSounds.Version or the entry's name changes. TryGetLast exposes
 * the last raw and scaled volumes.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using KydlCore.Common;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Harmony;

/// <summary>Scales every ZSFX the moment Valheim applies its own volume logic to it.</summary>
// ZSFX.CustomUpdate runs every frame for every ZSFX sound, so scaling its AudioSource here covers each of them by category.
// The category is found once per ZSFX and kept in a weak table.
[HarmonyPatch(typeof(ZSFX), "CustomUpdate")]
internal static class ZsfxCustomUpdatePatch
{
    /// <summary>A postfix receives the instance's AudioSource by parameter name: the source holds Valheim's
    /// volume, the instance exposes none.</summary>
    [HarmonyPostfix]
    private static void Postfix(ZSFX __instance, AudioSource ___m_audioSource)
    {
        if (RuleLog.IsOn()) ModLog.Every("SoundEntry.Postfix", 2.0, $"SoundEntry.Postfix(__instance={__instance}, ___m_audioSource={___m_audioSource})");
        // Without a source there is nothing to scale, and no entry is created for this instance
        // yet.
        if (___m_audioSource == null)
        {
            if (RuleLog.IsOn()) ModLog.Every("SoundEntry.Postfix:39", 2.0, $"SoundEntry.Postfix: returns (line 39) - inputs (__instance={__instance}, ___m_audioSource={___m_audioSource})");
            return;
        }

        // GetValue calls Classify only on the first sight of an instance; afterwards the same
        // entry comes back, and it lives only as long as the ZSFX key does.
        // Classify runs only the first time a ZSFX is seen. The weak table lets an entry go
        // with its ZSFX.
        SoundEntry entry = Entries.GetValue(__instance, Classify);
        //  The volume Valheim set this frame: the base for our factor.
        // Raw is the volume as it stands before this frame's gain.
        entry.Raw = ___m_audioSource.volume;
        // Rename must run before CustomFactorOf, so that a renamed entry's reset CustomVersion
        // makes the slider lookup use the new name.
        Rename(entry, ___m_audioSource);

        // LastScale is the previous pass's combined factor, so this estimates what is actually
        // heard: raw 0.8 with a last factor of 0.5 reports 0.4. On an entry's first pass LastScale
        // is 1, so the raw volume is reported.
        // The equalizer observes the volume with the last applied gain multiplied in.
        LoudnessEqualizer.Observe(___m_audioSource, ___m_audioSource.volume * entry.LastScale);

        // Only sounds that are playing get listed, once per name; Rename clears Listed, so a new
        // clip name is listed again.
        if (!entry.Listed && SoundList.On && ___m_audioSource.isPlaying)
        {
            entry.Listed = true;   //  set first
            SoundList.Add(SoundList.KindSound, entry.Generic ? entry.Name : __instance.gameObject.name);
        }

        // Example: category 0.5, custom slider 0.8 and equalizer gain 1.25 give a factor of 0.5.
        float factor = SoundLevels.Factor(entry.Category) * CustomFactorOf(entry) * LoudnessEqualizer.GainFor(___m_audioSource.clip);
        //  A clip routed past the mixers is untouched by the mixer sliders inside SoundLevels: the master
        //  slider's fallback keeps it inside "Master volume" as well.
        if (___m_audioSource.outputAudioMixerGroup == null) factor *= SoundLevels.UngroupedMasterFactor();
        entry.LastScale = factor;
        // A factor effectively equal to 1 leaves Valheim's volume untouched instead of writing it
        // back.
        if (!FloatCompare.Same(factor, 1f))
            ___m_audioSource.volume *= factor;
        // When the factor was 1, Scaled equals Raw.
        // Scaled is read after the multiply, so Raw and Scaled show the gain applied this
        // frame.
        entry.Scaled = ___m_audioSource.volume;
    }

    /// <summary>
    /// Renames a sound whose name follows its clip when another clip is loaded. One ZSFX can reach several
    /// AudioSources, so a prefab that alternates its clips hands the postfix the same instance with another
    /// clip loaded: its custom sound must be looked up afresh, and with it the factor owning its slider.
    /// </summary>
    private static void Rename(SoundEntry entry, AudioSource source)
    {
        AudioClip clip = source.clip;
        if (RuleLog.IsOn()) ModLog.Every("SoundEntry.Rename", 2.0, $"SoundEntry.Rename(object={entry.ObjectName}, clip={(clip != null ? "set" : "none")}, known clip={entry.ClipName})");
        // A new entry starts with Clip null, so a generic entry whose source has a clip loaded is
        // renamed on its first pass. Entries that are not generic keep their name for good.
        if (clip == entry.Clip || !entry.Generic)
        {
            if (RuleLog.IsOn()) ModLog.Every("SoundEntry.Rename:64", 2.0, $"SoundEntry.Rename: returns (line 64) - unchanged, name={entry.Name}");
            return;
        }

        entry.Clip = clip;
        // A missing clip contributes an empty clip name.
        string clipName = clip != null ? clip.name : string.Empty;
        entry.ClipName = clipName;
        entry.Name = SoundIdentity.Make(entry.ObjectName, entry.RootName, clipName);
        // -1 is the starting value and is never reached by the version counting up from zero, so
        // the next CustomFactorOf call resolves again.
        entry.CustomVersion = -1;     //  the name changed: re-resolve the slider
        entry.Listed = false;
    }

    /// <summary>The slider each sound name is bound to, resolved once per settings change.</summary>
    private static float CustomFactorOf(SoundEntry entry)
    {
        SoundFeature feature = SoundFeature.Instance;
        // When custom sliders are off, 1 is returned without touching the cache, so the cached
        // factor stays as it was.
        if (feature == null || !feature.Running || !ModSettings.CustomOn) { if (RuleLog.IsOn()) ModLog.Every("SoundEntry.CustomFactorOf:62", 2.0, $"SoundEntry.CustomFactorOf: returns 1f (line 62) - inputs (entry={entry})"); return 1f; }

        // Reading Version can itself run a pending sync. Every sync bumps the version, including
        // one caused only by a moved slider, so cached factors pick up new slider values.
        int version = CustomSounds.Version;
        if (entry.CustomVersion != version)
        {
            entry.CustomVersion = version;
            entry.CustomFactor = CustomSounds.FactorFor(entry.Name);
            if (!FloatCompare.Same(entry.CustomFactor, 1f))
                ModLog.Verbose($"ZsfxCustomUpdatePatch: '{entry.Name}' has its own slider, factor {entry.CustomFactor:0.##}");
        }
        float result = entry.CustomFactor; if (RuleLog.IsOn()) ModLog.Every("SoundEntry.CustomFactorOf:71", 2.0, $"SoundEntry.CustomFactorOf: returns {result} (line 71)"); return result;
    }

    /// <summary>
    /// Uses TryGetValue rather than GetValue, so it never creates an entry. An instance not seen
    /// yet yields false with Effects and zero volumes.
    /// </summary>
    // Read back the category and the volume pair of the last scaled sound.
    internal static bool TryGetLast(ZSFX sfx, out SoundCategory category, out float raw, out float scaled)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"SoundEntry.TryGetLast(sfx={sfx})");
        // A sound with no entry reports Effects and zero volumes, and returns false.
        category = SoundCategory.Effects;
        raw = scaled = 0f;
        if (sfx == null || !Entries.TryGetValue(sfx, out SoundEntry entry)) { if (RuleLog.IsOn()) ModLog.Verbose($"SoundEntry.TryGetLast: returns false (line 81) - inputs (sfx={sfx})"); return false; }
        category = entry.Category; raw = entry.Raw; scaled = entry.Scaled;
        if (RuleLog.IsOn()) ModLog.Verbose($"SoundEntry.TryGetLast: returns true (line 85) - inputs (sfx={sfx})");
        return true;
    }

    /// <summary>
    /// Runs once per instance, from the table. The category comes from the object name and its
    /// owner name, and Generic is decided here once from the normalised object name.
    /// </summary>
    private static SoundEntry ClassifyNew(ZSFX sfx)
    {
        string objectName = sfx.gameObject.name;
        string owner = SoundOwner.NameFor(sfx);
        SoundCategory category = SoundClassifier.Classify(objectName, owner);

        if (SoundRecorder.Record(objectName, owner, category))
            ModLog.Verbose($"ZsfxCustomUpdatePatch: new sound '{objectName}' owner '{owner}' -> {category}");

        string rootName = sfx.transform.root != null ? sfx.transform.root.gameObject.name : string.Empty;
        // The name is built with an empty clip name and Clip is left null; Rename adds the clip
        // once one is seen.
        SoundEntry entry = new SoundEntry
        {
            Category = category,
            Name = SoundIdentity.Make(objectName, rootName, string.Empty),
            ObjectName = objectName,
            RootName = rootName,
            Generic = SoundIdentity.IsGeneric(CustomSoundRules.Normalise(objectName))
        };
        if (RuleLog.IsOn()) ModLog.Every("SoundEntry.ClassifyNew:109", 2.0, $"SoundEntry.ClassifyNew: returns entry (line 109) - name={entry.Name}, category={category}");
        return entry;
    }

    /// <remarks>
    /// Keyed on the instance.
    /// </remarks>
    private static readonly ConditionalWeakTable<ZSFX, SoundEntry> Entries = new ConditionalWeakTable<ZSFX, SoundEntry>();
    /// <summary>
    /// Stored once, so each GetValue call reuses the same delegate instead of converting the method
    /// group anew.
    /// </summary>
    // Runs once per ZSFX, on the first CustomUpdate: the sound's own name and its owner (SoundOwner) decide the category, and a new sound is recorded.
    private static readonly ConditionalWeakTable<ZSFX, SoundEntry>.CreateValueCallback Classify = ClassifyNew;

    /// <summary>
    /// Per-instance state carried between passes, written only by the postfix and by ClassifyNew.
    /// </summary>
    private sealed class SoundEntry
    {
        internal SoundCategory Category;
        internal string Name = string.Empty;
        /// <summary>
        /// Raw is Valheim's volume before scaling, and Scaled is the volume after this mod's
        /// factor, both from the latest pass.
        /// </summary>
        internal float Raw;
        internal float Scaled;
        internal bool Listed;
        /// <summary>
        /// -1 means no slider lookup has been done for the current name.
        /// </summary>
        internal int CustomVersion = -1;
        internal float CustomFactor = 1f;
        internal bool Generic;                //  the clip produced the name, so it follows the clip
        internal AudioClip Clip;              //  the clip Name was built from
        internal string ObjectName = string.Empty;    //  the prefab that raised the sound
        internal string RootName = string.Empty;
        internal string ClipName = string.Empty;    //  the clip's own name
        // The last gain applied on top of the game's volume; 1.0 by default.
        internal float LastScale = 1f;        //  the combined factor of the last pass
    }
}
