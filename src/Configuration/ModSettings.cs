using BepInEx.Configuration;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Features.Music.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

namespace SuperSoundSliderThingPlus.Configuration
{
    // The player's settings, saved to the BepInEx config file. KydlCore.Common.Tunable<float>
    // bounds the range and keeps the value across restarts.
    //
    internal static class ModSettings
    {
        // Switches the whole mod on or off while the game runs.
        public static ConfigEntry<bool> EnableAll;

        // The master mute (0-100 percent): every sound is scaled by what is left of it.
        public static ConfigEntry<float> MasterMute;

        // The mute of the native sound effect group: sounds with no mod slider of their
        // own (the game's own sound effects slider follows it).
        public static ConfigEntry<float> EffectsMute;

        // One slider per sound category. They multiply with the master mute.
        public static ConfigEntry<float> WeatherMute;

        // Wolf pup sounds.
        public static ConfigEntry<float> WolfPupMute;

        // Shield-generator sounds.
        public static ConfigEntry<float> ShieldGeneratorMute;

        // The chicken love sound.
        public static ConfigEntry<float> ChickenLoveMute;
        /// <summary>
        /// Portal sounds. Like the other category sliders, this multiplies with the master mute.
        /// </summary>
        public static ConfigEntry<float> PortalMute;

        // Music (the game's own music slider).
        public static ConfigEntry<float> MusicMute;

        // Equalise the loudness of sounds: every clip is measured and given a
        // compensating gain so it meets the same loudness as the rest.
        public static ConfigEntry<bool> EqualizeLoudness;

        // The first world entry sets the category sliders to 50% and raises this flag,
        // so normal play never touches it. Set it back to false to fire the default once more.
        public static ConfigEntry<bool> DefaultsApplied;

        // Switches the detailed log lines on or off during play.
        public static ConfigEntry<bool> DebugLog;

        // The names of the sounds that get a slider of their own (CustomSounds), comma separated.
        public static ConfigEntry<string> CustomSoundNames;

        // Writes each newly heard sound name to the sound list file and the log (SoundList).
        public static ConfigEntry<bool> LogSounds;

        // What a point-of-interest's music does to music that is already playing.
        public static ConfigEntry<MusicOverlapMode> PoiOverlap;

        // The groups, the custom sliders and POI music follow the master switch.
        public static bool MenuSoundsOn { get { return On; } }
        public static bool SpecialOn { get { return On; } }
        public static bool CustomOn { get { return On; } }
        public static bool PoiMusicOn { get { return On; } }

        // The sound list collects only while the mod is on and LogSounds is set.
        public static bool LogSoundsOn { get { return FeatureOn(LogSounds); } }

        // The one master switch, for code that runs without a GameObject: true unless
        // EnableAll is set to false.
        public static bool On
        {
            // Before Bind runs, EnableAll is null and counts as on, so early code is not switched
            // off.
            get { return EnableAll == null || EnableAll.Value; }
        }

        // A mod's own switch means: EnableAll is on AND its own entry is on.
        public static bool FeatureOn(ConfigEntry<bool> ownEnable)
        {
            // A null ownEnable means no own switch, so only the master switch decides.
            return On && (ownEnable == null || ownEnable.Value);
        }

        // Binds the settings, then the custom sound sliders that the name list holds.
        public static bool Initialize(ConfigFile c)
        {
            bool bound = Bind(c);
            CustomSounds.Initialize(c);
            return bound;
        }

        public static bool Bind(ConfigFile c)
        {
            // Captured before the first Bind and handed to ApplyCommaFix after the last. Keep
            // every new Bind between the two calls.
            string[] captured = ConfigTools.Capture(c);

            // The section and key are the names stored in the file. Renaming one makes BepInEx
            // start a new entry at its default.
            EnableAll = c.Bind<bool>("General", "EnableAll", true, "Switches the whole mod on / off"
                + " while playing. Off: no effects from this mod; things already built stay in the world.");
            // Lives in its own section "DebugLog" under the key "Enable", not in General.
            DebugLog = c.Bind<bool>("DebugLog", "Enable", false, "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports)."
                + " Leave off while playing normally.");

            // Every mute defaults to 0, full loudness, and BepInEx limits it to 0..100 through the
            // acceptable range.
            MasterMute = BindMute(c, "MasterMute", "Master mute level in percent: 0 = every"
                + " sound at full loudness, 100 = everything muted. Scales all the sliders below.");

            // Stored under the key SoundEffectsMute, which differs from the field name.
            EffectsMute = BindMute(c, "SoundEffectsMute", "Mute level in percent for all sound"
                + " effects that have no slider of their own (the game's own sound effects slider"
                + " follows it): 0 = full loudness, 100 = muted.");

            WeatherMute = BindMute(c, "WeatherMute", "Mute level in percent for world weather"
                + " sounds (rain, wind, thunder): 0 = full loudness, 100 = muted.");
            WolfPupMute = BindMute(c, "WolfPupMute", "Mute level in percent for wolf pup sounds:"
                + " 0 = full loudness, 100 = muted.");
            ShieldGeneratorMute = BindMute(c, "ShieldGeneratorMute", "Mute level in percent for"
                + " shield generator sounds: 0 = full loudness, 100 = muted.");
            PortalMute = BindMute(c, "PortalMute", "Mute level in percent for portal sounds:"
                + " 0 = full loudness, 100 = muted.");

            EqualizeLoudness = c.Bind<bool>("General", "EqualizeLoudness", true, "Match the"
                + " loudness of sounds: every sound clip is measured once and scaled toward one"
                + " target loudness, so loud sounds come down and quiet ones come up. Off = the"
                + " game's own balance.");

            // Defaults to false, so a fresh config gets the first-entry starting values.
            DefaultsApplied = c.Bind<bool>("General", "DefaultsApplied", false, "Set to true once"
                + " the first world entry has set the category sliders to 50%. Set it to false to"
                + " apply those starting values once more.");

            MusicMute = BindMute(c, "MusicMute", "Mute level in percent for the music (the game's"
                + " own music slider): 0 = full loudness, 100 = muted.");

            ChickenLoveMute = BindMute(c, "ChickenLoveMute", "Mute level in percent for the"
                + " chicken love sound: 0 = full loudness, 100 = muted.");

            CustomSoundNames = c.Bind<string>("General", "CustomSounds", "", "Sounds that get a"
                + " mute slider of their own, comma separated (part of a sound's name is enough).");
            LogSounds = c.Bind<bool>("General", "LogSounds", false, "Writes the name of each new"
                + " sound heard to the sound list file and the log.");
            PoiOverlap = c.Bind<MusicOverlapMode>("Music", "PoiOverlap", MusicOverlapMode.KeepPlaying,
                "What a point of interest's music does to music already playing: KeepPlaying ="
                + " it waits, Both = both play, ClosestWins = the closest point of interest plays.");

            ConfigTools.ApplyCommaFix(c, captured);
            ConfigTools.DropRemoved(c);

            // Subscribed after every Bind, so EnableAll is set when this runs. It only logs.
            EnableAll.SettingChanged += delegate {
                ModLog.Info("Config: EnableAll = " + EnableAll.Value.ToString()
                    + (EnableAll.Value ? ", the mod is on" : ", the mod is inert (no effects)"));
            };

            ModLog.Verbose("Config: bound (EnableAll " + EnableAll.Value.ToString()
                + ", debug log " + DebugLog.Value.ToString() + ")");

            return EnableAll != null && DebugLog != null && MasterMute != null
                && ChickenLoveMute != null && DefaultsApplied != null;
        }

        private static ConfigEntry<float> BindMute(ConfigFile c, string key, string description)
        {
            return c.Bind<float>("General", key, 0f,
                new ConfigDescription(description, new AcceptableValueRange<float>(0f, 100f)));
        }

        // The example setting: 0-10 float, capped-clamped, with the
        // range showing on the slider.
        public static readonly Tunable<float> ExampleSpeed = new Tunable<float>(
            "Example", "ExampleSpeed", 1f, 0f, 10f,
            "Example dev-only value (0-10, with a range as PROJECT_RULES 11 asks): "
                + "replace or remove. Read it with ModSettings.ExampleSpeed.Value.");

        // How close (metres) a sound's own position must be to a creature for the sound to
        // belong to that creature.
        public static readonly Tunable<float> OwnerRadius = new Tunable<float>(
            "Sound", "OwnerRadius", 1.5f, 0.1f, 5f,
            "Dev-only (metres, 0.1-5): a sound belongs to the creature standing"
                + " within this distance of it (tells a wolf pup's sounds from an adult's).");

        // What every clip is scaled toward when the loudness equaliser is on.
        public static readonly Tunable<float> TargetRms = new Tunable<float>("Loudness",
            "TargetRms", 0.1f, 0.01f, 0.5f, "Dev-only (RMS "
            + "0.01-0.5): the loudness every clip is scaled toward while Equalize is on.");

        // The lowest and highest compensating gain the equaliser hands a clip.
        public static readonly Tunable<float> MinGain = new Tunable<float>("Loudness",
            "MinGain", 0.25f, 0.05f, 1f, "Dev-only (0.05-1):"
            + " equalizing never cuts a clip below this factor.");
        /// <summary>
        /// MinGain tops out at 1 and MaxGain starts at 1, so within their ranges MinGain never
        /// exceeds MaxGain. TargetRms stays at or above 0.01, so Gain never rejects these as
        /// BadLimits.
        /// </summary>
        public static readonly Tunable<float> MaxGain = new Tunable<float>("Loudness",
            "MaxGain", 3f, 1f, 8f, "Dev-only (1-8): equalizing"
            + " never boosts a clip above this factor (a very quiet clip stays quiet instead"
            + " of turning into noise).");

        // How much of each clip is measured: a window of this many seconds from the middle.
        public static readonly Tunable<float> MeasureSeconds = new Tunable<float>("Loudness",
            "MeasureSeconds", 1f, 0.1f, 5f, "Dev-only (seconds"
            + " 0.1-5): the length of the window from the middle of a clip that is measured.");
    }
}
