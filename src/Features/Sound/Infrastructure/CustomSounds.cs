/*
 * Keeps one float ConfigEntry per name pattern in the "Custom sounds" section, driven by the list
 * string in ModSettings.CustomSoundNames. Any change in the config file marks the state stale. The
 * next Ensure call (from Version, Names, FactorFor or EntryOf) or the next Pump tick then runs
 * Sync, which binds new names, unbinds vanished ones and bumps the version. When the set of names
 * changed, Sync also saves the file and flags a config manager refresh. Add and Remove rewrite the
 * list string and sync at once. Initialize must run first: until it does, _config is null, so
 * Ensure and Pump do nothing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using KydlCore.Common;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

/// <summary>
/// The sliders for user-named sounds, kept in a plain text list in the .cfg. Whether the sliders are
/// used at all is decided by ModSettings.CustomOn. One slider per pattern, so several sounds sharing a
/// pattern share the slider. The name list is normalised into containment patterns, and entries are
/// bound and unbound as the list changes.
/// Kept apart from ModSettings so that ModSettings stays a plain options list.
/// </summary>
internal static class CustomSounds
{
    /// <summary>
    /// Consumers cache values against this number and recompute when it differs. Reading it may run
    /// Sync first.
    /// </summary>
    internal static int Version { get { Ensure(); return _version; } }

    /// <summary>Called once from ModSettings.Initialize. Returns the number of bound entries.</summary>
    internal static int Initialize(ConfigFile config)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.Initialize(config={config})");
        _config = config;
        // The handler fires for every setting in the file, including the custom sliders' own
        // values and the name list itself. That is how moving a slider ends in a version bump.
        _config.SettingChanged += (_, args) =>
        {
            _stale = true;
        };
        // Returns how many names are bound after the first sync.
        int result = Sync(); if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Initialize:34", 2.0, $"CustomSounds.Initialize: returns {result} (line 34)"); return result;
    }

    /// <summary>The current pattern list.</summary>
    internal static List<string> Names()
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.Names(): {_names.Count} name(s), stale={_stale}");
        Ensure();
        // A copy is returned, so callers cannot change the list Sync owns.
        List<string> result = new List<string>(_names); if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.Names: returns {result} (line 42)"); return result;
    }

    /// <summary>The slider of the best pattern the sound's normalised name contains, 1 if none.</summary>
    internal static float FactorFor(string normalisedSound)
    {
        if (RuleLog.IsOn()) ModLog.Every("CustomSounds.FactorFor", 2.0, $"CustomSounds.FactorFor(normalisedSound={normalisedSound})");
        if (!ModSettings.CustomOn) { if (RuleLog.IsOn()) ModLog.Every("CustomSounds.FactorFor:52", 2.0, $"CustomSounds.FactorFor: returns 1f (line 52) - inputs (normalisedSound={normalisedSound})"); return 1f; }
        Ensure();
        // BestMatch gives an index into _names, or a negative value when no pattern fits.
        int index = CustomSoundRules.BestMatch(_names, normalisedSound);
        if (index < 0 || !Bound.TryGetValue(_names[index], out ConfigEntry<float> entry)) { if (RuleLog.IsOn()) ModLog.Every("CustomSounds.FactorFor:56", 2.0, $"CustomSounds.FactorFor: returns 1f (line 56) - inputs (normalisedSound={normalisedSound})"); return 1f; }
        // The stored value is a mute percentage (0 = full loudness, 100 = muted), which
        // CustomSoundRules.Factor turns into the multiplier.
        float result = CustomSoundRules.Factor(entry.Value); if (RuleLog.IsOn()) ModLog.Every("CustomSounds.FactorFor:57", 2.0, $"CustomSounds.FactorFor: returns {result} (line 57)"); return result;
    }

    /// <summary>The slider of an exact bound name.</summary>
    internal static ConfigEntry<float> EntryOf(string name)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.EntryOf(name={name})");
        Ensure();
        // The name is normalised before lookup, so callers may pass it unnormalised; an unbound
        // name yields null.
        bool found = Bound.TryGetValue(CustomSoundRules.Normalise(name), out ConfigEntry<float> entry);
        if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.EntryOf: returns {(found ? "the slider" : "null")} for '{name}'");
        return found ? entry : null;
    }

    /// <summary>Adds a name to the list and binds its slider.</summary>
    internal static bool Add(string name)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.Add(name={name})");
        string normalised = CustomSoundRules.Normalise(name);
        // An invalid name is rejected before the settings are touched.
        if (!CustomSoundRules.IsValid(normalised)) { if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Add:65", 2.0, $"CustomSounds.Add: returns false (line 65) - inputs (name={name})"); return false; }
        //  The list is the single source of truth: the entry is bound by Sync.
        ModSettings.CustomSoundNames.Value = CustomSoundRules.AddName(ModSettings.CustomSoundNames.Value, normalised);
        Sync();
        // Only the binding is checked, so a name that was already listed also gives true.
        bool result = Bound.ContainsKey(normalised); if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Add:68", 2.0, $"CustomSounds.Add: returns {result} (line 68)"); return result;
    }

    /// <summary>Removes a name from the list and unbinds its slider.</summary>
    internal static bool Remove(string name)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.Remove(name={name})");
        string normalised = CustomSoundRules.Normalise(name);
        // Captured before the sync. The result is true only for a name that was bound before and
        // is gone after, so removing a name that was never listed gives false.
        bool wasBound = Bound.ContainsKey(normalised);
        ModSettings.CustomSoundNames.Value = CustomSoundRules.RemoveName(ModSettings.CustomSoundNames.Value, normalised);
        Sync();
        bool result = wasBound && !Bound.ContainsKey(normalised); if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Remove:79", 2.0, $"CustomSounds.Remove: returns {result} (line 79)"); return result;
    }

    /// <summary>
    /// Runs on the plugin's Update timer: rebuilds when a setting changed since the last tick, then has
    /// the config manager rebuild its panel so a new slider shows at once.
    /// Returns true when the list was rebuilt this tick.
    /// </summary>
    internal static bool Pump()
    {
        // Does nothing before Initialize has set _config.
        bool rebuild = _config != null && _stale;
        if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Pump", 2.0, $"CustomSounds.Pump: rebuild={rebuild}, names={_names.Count}");
        if (rebuild) Sync();
        // Sync sets this flag whichever path ran it (Pump, Ensure, Add or Remove), so the panel is
        // rebuilt on the next tick either way. The flag is cleared before the rebuild.
        if (_refreshManager)
        {
            _refreshManager = false;
            ConfigManagerRefresh.Rebuild();
        }
        if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Pump:rebuilt", 2.0, $"CustomSounds.Pump: returns {rebuild} - names={_names.Count}, version={_version}");
        // True only for a sync run by this tick; a sync already done through Ensure does not
        // count.
        return rebuild;
    }

    /// <summary>Rereads the name list when a setting changed since the last sync.</summary>
    private static void Ensure()
    {
        if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Ensure", 2.0, $"CustomSounds.Ensure(): config bound={_config != null}, stale={_stale}");
        if (_config == null || !_stale) { if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Ensure:85", 2.0, $"CustomSounds.Ensure: returns (line 85) - config bound={_config != null}, stale={_stale}"); return; }

        Sync();
    }

    /// <summary>
    /// Brings the bindings in line with the name list: binds new entries, drops vanished ones, bumps
    /// the version so sounds re-resolve, and saves the .cfg and asks for a config manager refresh when
    /// the definitions changed.
    /// </summary>
    private static int Sync()
    {
        // Cleared before the work, so a change arriving during the sync sets the flag again
        // instead of being lost.
        _stale = false;
        List<string> wanted = CustomSoundRules.ParseList(ModSettings.CustomSoundNames.Value);
        List<string> added = new List<string>();
        foreach (string name in wanted)
            if (!Bound.ContainsKey(name))
            {
                Bound[name] = Bind(name);
                added.Add(name);
            }
        List<string> removed = new List<string>();
        // Removals are collected first and unbound after the loop, because changing Bound while
        // its keys are enumerated would throw.
        foreach (string name in Bound.Keys)
            if (!wanted.Contains(name)) removed.Add(name);
        if (removed.Count > 0) Unbind(removed);

        _names = wanted;
        // Bumped even when no name was added or removed, because a slider's value may have changed
        // and every cached factor must be read again.
        _version++;

        // The file is saved, and a panel refresh asked for, only when the set of names changed.
        if (added.Count > 0 || removed.Count > 0)
        {
            _config.Save();
            _refreshManager = true;
            ModLog.Info($"CustomSounds: sliders now {(wanted.Count == 0 ? "<none>" : String.Join(", ", wanted.ToArray()))} - added {added.Count}, removed {removed.Count}");
        }
        if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.Sync: {wanted.Count} name(s), version {_version}, added {added.Count}, removed {removed.Count}");
        return Bound.Count;
    }

    /// <summary>A slider for every sound whose name contains the pattern.</summary>
    private static ConfigEntry<float> Bind(string name)
    {
        if (RuleLog.IsOn()) ModLog.Every("CustomSounds.Bind", 2.0, $"CustomSounds.Bind(name={name})");
        // The default of 0 leaves a new sound at full loudness, and values are kept within 0 to
        // 100.
        return _config.Bind("Custom sounds", name, 0f,
            new ConfigDescription(
                $"Mute level in percent for every sound whose name contains '{name}': 0 = full loudness, 100 = muted. Multiplied with the other sliders.",
                new AcceptableValueRange<float>(0f, 100f)));
    }

    /// <summary>The English word for a sound's name.</summary>
    private static string EnglishNote(string name)
    {
        string english = SoundEnglish.Of(name);
        // The note is appended only when the English word is non-empty and differs from the name
        // ignoring case. For example, a name whose English word is the same gives an empty note.
        string result = english.Length > 0 && !english.Equals(name, StringComparison.OrdinalIgnoreCase) ? $" ({english})" : string.Empty; if (RuleLog.IsOn()) ModLog.Every("CustomSounds.EnglishNote:154", 2.0, $"CustomSounds.EnglishNote: returns {result} (line 154) - inputs (name={name})"); return result;
    }

    /// <summary>Removes a name's entry. Its value stays on disk in case the name comes back.</summary>
    private static void Unbind(List<string> names)
    {
        // ConfigFile is used through its IDictionary interface, so Remove drops the entry from the
        // file's live entries.
        IDictionary<ConfigDefinition, ConfigEntryBase> orphans = _config;
        foreach (string name in names)
        {
            // Every name passed in comes from Bound's keys, so this indexer finds it.
            ConfigEntry<float> entry = Bound[name];
            bool removed = orphans.Remove(entry.Definition);
            Bound.Remove(name);
            if (RuleLog.IsOn()) ModLog.Verbose($"CustomSounds.Unbind: '{name}' slider removed={removed}");
        }
    }

    private static ConfigFile _config;
    /// <summary>
    /// Keys are normalised names, so matching is exact and ordinal.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<float>> Bound = new Dictionary<string, ConfigEntry<float>>(StringComparer.Ordinal);
    private static List<string> _names = new List<string>();
    private static volatile bool _refreshManager;
    private static volatile bool _stale = true;    //  set by the SettingChanged handler
    private static int _version;
}
