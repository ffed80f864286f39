/*
 * Reads the per-slider mute levels from the configuration and turns them into volume factors for
 * the game's sounds. Factor and UngroupedMasterFactor both return 1 unless SoundFeature.Instance
 * exists and is running, so they leave sounds unscaled while the feature is off.
 * Category-to-slider mapping goes through ToSlider, and slider-to-entry mapping through EntryOf.
 * Read turns a missing entry into 0, so mute lookups never throw on an unbound setting.
 */
namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
    using BepInEx.Configuration;
    using KydlCore.Common;
    using KydlCore.Core;
    using UnityEngine;
    using SuperSoundSliderThingPlus.Configuration;
    using SuperSoundSliderThingPlus.Core;
    using SuperSoundSliderThingPlus.Features.Sound.Domain;
    using SuperSoundSliderThingPlus.Integrations.Valheim;

    /// <summary>
    /// The mute of each slider, in one place. Read straight out of the configuration.
    /// </summary>
    // Reads the settings and answers with a scale factor - the one place the patches meet the mix.
    internal static class SoundLevels
    {
        /// <summary>
        /// How much a category's sound is scaled down. One when the mixer is not running, so
        /// nothing here ever touches the game's own sound.
        /// </summary>
        // The factor handed to the patches. 1.0 means the game's mix is left untouched.
        // A feature that is not running, a missing setting, or a rejected factor is
        // neutral, not silence: a mod that fails must not mute the game.
        internal static float Factor(SoundCategory category)
        {
            // Each of three checks falls back to 1: no running feature, MasterMute not yet bound,
            // or GroupOn reporting the slider's group as off under the menu-sounds and special
            // switches.
            SoundFeature feature = SoundFeature.Instance;
            if (feature == null || !feature.Running || ModSettings.MasterMute == null) { if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.Factor:21", 2.0, $"SoundLevels.Factor: returns 1f (line 21) - inputs (category={category})"); } return 1f; }
            if (!SoundMixRules.GroupOn(
                    ToSlider(category),
                    ModSettings.MenuSoundsOn,
                    ModSettings.SpecialOn)) { if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.Factor:23", 2.0, $"SoundLevels.Factor: returns 1f (line 23) - inputs (category={category})"); } return 1f; }
            // The mute comes from the category's own slider via ToSlider. A rejected factor is
            // logged and replaced by 1, so a bad setting leaves the sound unscaled instead of
            // failing.
            OperationResponse<float> factor =
                SoundMixRules.Factor(0f, MuteOf(category));
            // A rejected factor is logged on every call and the sound keeps its volume.
            if (!factor.IsSuccess)
            {
                ModLog.Warn("SoundLevels: " + category.ToString()
                    + " factor rejected - " + factor.Reason
                    + " (the sound is left alone)");
            }
            if (!factor.IsSuccess) { return 1f; }
            return factor.Value;
        }

        /// <summary>
        /// The one master slider's part in a game sound: the square root of the game's master
        /// volume. 1 while the feature is missing or not running, so nothing here ever touches
        /// the game's own sound.
        /// </summary>
        // The extra scale for a source with no mixer group: the square root of the game's master volume, or 1.0 while the feature is not running.
        internal static float UngroupedMasterFactor()
        {
            if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.UngroupedMasterFactor", 2.0, $"SoundLevels.UngroupedMasterFactor: feature={SoundFeature.Instance != null}, running={SoundFeature.Instance != null && SoundFeature.Instance.Running}"); }
            SoundFeature feature = SoundFeature.Instance;
            // Unlike Factor, this checks neither MasterMute nor GroupOn. Example: a game master
            // volume of 0.25 gives 0.5, and 1 gives 1, so quiet settings are scaled down less than
            // linearly.
            if (feature == null || !feature.Running) { if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.UngroupedMasterFactor:35", 2.0, $"SoundLevels.UngroupedMasterFactor: returns 1f (line 35) - when feature == null || !feature.Running: feature={feature}"); } return 1f; }
            { float result = Mathf.Sqrt(GameVolume.Master()); if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.UngroupedMasterFactor:36", 2.0, $"SoundLevels.UngroupedMasterFactor: returns {result} (line 36)"); } return result; }
        }

        /// <summary>
        /// Category overload. It maps through ToSlider, so an unlisted category reads the Effects
        /// entry.
        /// </summary>
        // The setting value for a category, through its slider.
        internal static float MuteOf(SoundCategory category)
        {
            // A category with no slider of its own reads the Effects setting.
            return Read(EntryOf(ToSlider(category)));
        }

        /// <summary>
        /// Maps a slider to its configuration entry. Effects and any value not listed get
        /// EffectsMute. Callers reading a level go through Read, which accepts a null entry.
        /// </summary>
        // The mute ENTRY for a slider, for callers that need the setting surface rather than a factor.
        internal static ConfigEntry<float> EntryOf(SoundSlider slider)
        {
            if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf", 2.0, $"SoundLevels.EntryOf(slider={slider})"); }
            switch (slider)
            {
                case SoundSlider.Master: { var result = ModSettings.MasterMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:48", 2.0, $"SoundLevels.EntryOf: returns {result} (line 48)"); } return result; }
                case SoundSlider.Weather: { var result = ModSettings.WeatherMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:49", 2.0, $"SoundLevels.EntryOf: returns {result} (line 49)"); } return result; }
                case SoundSlider.WolfPup: { var result = ModSettings.WolfPupMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:50", 2.0, $"SoundLevels.EntryOf: returns {result} (line 50)"); } return result; }
                case SoundSlider.ShieldGenerator: { var result = ModSettings.ShieldGeneratorMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:51", 2.0, $"SoundLevels.EntryOf: returns {result} (line 51)"); } return result; }
                case SoundSlider.ChickenLove: { var result = ModSettings.ChickenLoveMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:52", 2.0, $"SoundLevels.EntryOf: returns {result} (line 52)"); } return result; }
                case SoundSlider.Portal: { var result = ModSettings.PortalMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:53", 2.0, $"SoundLevels.EntryOf: returns {result} (line 53)"); } return result; }
                case SoundSlider.Music: { var result = ModSettings.MusicMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:54", 2.0, $"SoundLevels.EntryOf: returns {result} (line 54)"); } return result; }
                default: { var result = ModSettings.EffectsMute; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.EntryOf:55", 2.0, $"SoundLevels.EntryOf: returns {result} (line 55)"); } return result; }
            }
        }

        /// <summary>
        /// Slider overload, used by SoundFeature to compare the synced sliders with the game and to
        /// push them.
        /// </summary>
        // The setting value for a slider.
        internal static float MuteOf(SoundSlider slider)
        {
            return Read(EntryOf(slider));
        }

        /// <summary>
        /// Each listed category maps to the slider of the same name. Any other category falls to
        /// Effects and is therefore scaled by the effects slider.
        /// </summary>
        // The slider that holds a category's setting; anything else falls to Effects.
        private static SoundSlider ToSlider(SoundCategory category)
        {
            if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.ToSlider", 2.0, $"SoundLevels.ToSlider(category={category})"); }
            switch (category)
            {
                case SoundCategory.Weather: { var result = SoundSlider.Weather; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.ToSlider:67", 2.0, $"SoundLevels.ToSlider: returns {result} (line 67)"); } return result; }
                case SoundCategory.WolfPup: { var result = SoundSlider.WolfPup; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.ToSlider:68", 2.0, $"SoundLevels.ToSlider: returns {result} (line 68)"); } return result; }
                case SoundCategory.ShieldGenerator: { var result = SoundSlider.ShieldGenerator; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.ToSlider:69", 2.0, $"SoundLevels.ToSlider: returns {result} (line 69)"); } return result; }
                case SoundCategory.ChickenLove: { var result = SoundSlider.ChickenLove; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.ToSlider:70", 2.0, $"SoundLevels.ToSlider: returns {result} (line 70)"); } return result; }
                case SoundCategory.Portal: { var result = SoundSlider.Portal; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.ToSlider:71", 2.0, $"SoundLevels.ToSlider: returns {result} (line 71)"); } return result; }
                default: { var result = SoundSlider.Effects; if (RuleLog.IsOn()) { ModLog.Every("SoundLevels.ToSlider:72", 2.0, $"SoundLevels.ToSlider: returns {result} (line 72)"); } return result; }
            }
        }

        /// <summary>
        /// A null entry reads as 0 rather than throwing.
        /// </summary>
        // 0 for a missing entry.
        private static float Read(ConfigEntry<float> entry)
        {
            return entry != null ? entry.Value : 0f;
        }
    }
}
