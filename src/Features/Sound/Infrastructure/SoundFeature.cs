/*
 * Keeps the game's master, music and effects volumes and this mod's matching sliders in step in
 * both directions, and sets the category sliders once on first run. Start subscribes to the three
 * sliders' change events and pulls the game's values. Tick runs at most every half second of
 * unscaled time: it pulls again, lets the game volume be reasserted, retries the first-run
 * defaults and runs any save that is due. A slider change goes through Push into the game volume
 * and schedules a delayed save. A game change goes through PullOne as the SetMute command
 * registered in the constructor, whose executor is given SetMute. The _pulling flag, shared by
 * both paths, stops a pulled value from being pushed straight back into the game.
 */
namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
    using System;
    using BepInEx.Configuration;
    using KydlCore.Common;
    using UnityEngine;
    using KydlCore.Core;
    using SuperSoundSliderThingPlus.Bootstrap;
    using SuperSoundSliderThingPlus.Configuration;
    using SuperSoundSliderThingPlus.Core;
    using SuperSoundSliderThingPlus.Features.Sound.Application;
    using SuperSoundSliderThingPlus.Features.Sound.Domain;
    using SuperSoundSliderThingPlus.Features.Sound.Execution;
    using SuperSoundSliderThingPlus.Integrations.Valheim;
    using SuperSoundSliderThingPlus.Presentation.Hub.Commands;

    /// <summary>
    /// The sound feature of this mod. It keeps the master, music and effects sliders in step
    /// with the game's own volumes and applies the first-run defaults of the category sliders.
    /// </summary>
    internal sealed partial class SoundFeature : IFeature
    {
        internal const string FeatureId = "sound";

        /// <summary>
        /// The first-run mute, in percent.
        /// </summary>
        // First run only (see the class comment).
        internal const float FirstRunMute = 50f;

        /// <summary>
        /// Minimum gap between two Tick passes, in Time.unscaledTime seconds, so the sync keeps
        /// running while the game's time scale is zero.
        /// </summary>
        // How often the game's volume is re-read for pushed changes.
        internal const float TickSeconds = 0.5f;
        /// <summary>
        /// How long after the latest Push the game's volumes are saved. Each Push moves the
        /// deadline, so a run of quick changes ends in one save.
        /// </summary>
        // The save waits this long after the last push, so a dragged slider costs the disk one write.
        internal const float SaveDelaySeconds = 1.5f;

        /// <summary>
        /// Sliders set to FirstRunMute by ApplyFirstRunDefaults. They have no change handlers here
        /// and are not synced with the game.
        /// </summary>
        private static readonly SoundSlider[] Categories =
        {
            SoundSlider.Weather,
            SoundSlider.WolfPup,
            SoundSlider.ShieldGenerator,
            SoundSlider.ChickenLove,
            SoundSlider.Portal,
        };

        /// <summary>
        /// Sliders mirrored to game volume keys through KeyOf. Only these three get SettingChanged
        /// handlers in Start.
        /// </summary>
        // The game-owned sliders, pulled into this mod. The category sliders are ours alone.
        private static readonly SoundSlider[] Synced =
        {
            SoundSlider.Master,
            SoundSlider.Music,
            SoundSlider.Effects,
        };

        /// <summary>
        /// Supplies the command bus used by PullOne and ApplyFirstRunDefaults, and the trace handed
        /// to the SetMute handler.
        /// </summary>
        private readonly DependencyRegistry _deps;

        /// <summary>
        /// Registers the SetMute command handler, whose executor is given LocalSoundOwnership and
        /// the static SetMute, then publishes this instance for SoundLevels.
        /// </summary>
        internal SoundFeature(DependencyRegistry deps)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"SoundFeature.SoundFeature(deps={deps})"); }
            this._deps = deps;
            MuteExecutor executor = new MuteExecutor(new LocalSoundOwnership(), SetMute);
            deps.Commands.Register<SetMuteCommand, float>(
                new SetMuteHandler(executor, deps.Trace));
            // SoundLevels treats a null Instance as "leave the sound alone", so until this line
            // runs every factor it returns is 1.
            // Set last. The patches reach the feature only through Instance.
            Instance = this;
        }

        internal static SoundFeature Instance { get; private set; }

        internal bool Running
        {
            get { return this._running; }
        }

        // Whether the feature is running - the patches scale only while this is true.
        private bool _running;
        /// <summary>
        /// True only while PullOne's command runs. Push returns at once while it is set.
        /// </summary>
        // Set while the feature PULLS from the game, so the settings change that pull
        // causes is not pushed straight back at it.
        private bool _pulling;
        /// <summary>
        /// Unscaled time before which Tick does nothing.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// -1 means no save is pending. Otherwise it holds the unscaled time at or after which Tick
        /// saves the game volumes.
        /// </summary>
        // -1 when no save is pending.
        private float _saveAt = -1f;

        public string Id
        {
            get { return FeatureId; }
        }

        public bool IsEnabled()
        {
            return ModSettings.FeatureOn(null);
        }

        /// <summary>
        /// Returns true only when every synced slider already matched or was updated. The compound
        /// &amp; does not short-circuit, so a failing slider does not stop the others. Example:
        /// Master is rejected while Music and Effects update; the result is false, but both updates
        /// still happen.
        /// </summary>
        // Reads the game's own master, music and effects volumes into the sliders, while the feature runs.
        internal bool Pull()
        {
            if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.Pull", 2.0, $"SoundFeature.Pull: running={this._running}, game sfx volume={GameVolume.Sfx():0.###}"); }
            if (!this._running || !ModSettings.MenuSoundsOn) { if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.Pull:82", 2.0, $"SoundFeature.Pull: returns false (line 82) - when !_running || !ModSettings.MenuSoundsOn: _running={this._running}, ModSettings.MenuSoundsOn={ModSettings.MenuSoundsOn}"); } return false; }
            bool changed = true;
            foreach (SoundSlider slider in Synced)
            {
                changed &= this.PullOne(slider);
            }
            { var result = changed; if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.Pull:85", 2.0, $"SoundFeature.Pull: returns {result} (line 85)"); } return result; }
        }

        /// <summary>
        /// Turns the game's volume under KeyOf(slider) into a mute with MuteFromVolume. It returns
        /// false if that is rejected, and true with no write when SameMute says the slider already
        /// matches. Otherwise it sends a SetMute command and returns whether the reply succeeded.
        /// </summary>
        private bool PullOne(SoundSlider slider)
        {
            OperationResponse<float> asking = MasterVolumeRules.MuteFromVolume(GameVolume.Get(KeyOf(slider)));
            if (!asking.IsSuccess) { if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.PullOne:91", 2.0, $"SoundFeature.PullOne: returns false (line 91) - inputs (slider={slider})"); } return false; }
            if (MasterVolumeRules.SameMute(SoundLevels.MuteOf(slider), asking.Value))
            {
                if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.PullOne:92", 2.0, $"SoundFeature.PullOne: returns true (line 92) - inputs (slider={slider})"); }
                return true;
            }
            // Raised around the command so the SettingChanged this write causes makes Push return,
            // instead of writing the value back into the game and scheduling a save.
            this._pulling = true;
            try
            {
                OperationResponse<float> reply = SoundCommands.SetMute(
                    this._deps.Commands, slider, asking.Value);
                ModLog.State(
                    slider.ToString() + " mute",
                    "slider",
                    "game volume",
                    "pulled " + asking.Value.ToString("0.#") + " from the game: "
                    + reply.ToString());
                return reply.IsSuccess;
            }
            finally
            {
                // Cleared in finally so a throwing command cannot leave Push ignoring every later
                // slider change.
                this._pulling = false;
            }
        }

        /// <summary>
        /// Each pass pulls first, then lets GameVolume.Reassert set back a game volume the game
        /// re-applied (true means it did), then retries the first-run defaults and runs a due save.
        /// </summary>
        // Every TickSeconds: pull the game's volumes, set back a re-applied effects volume, apply the first-run
        // defaults if still pending, and save once a pending save is due.
        internal void Tick()
        {
            if (!this._running || Time.unscaledTime < this._nextTick) { if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.Tick:106", 2.0, $"SoundFeature.Tick: returns (line 106) - when !_running || Time.unscaledTime < _nextTick: _running={this._running}, Time.unscaledTime={Time.unscaledTime}, _nextTick={this._nextTick}"); } return; }
            // The next pass is timed from now, not from the old deadline, so a long frame causes
            // no catch-up passes.
            this._nextTick = Time.unscaledTime + TickSeconds;
            this.Pull();
            if (GameVolume.Reassert())
            {
                ModLog.Verbose(
                    $"SoundFeature: the game re-applied its sound effects volume, set back to master only (the slider does that per sound) - master mute {ModSettings.MasterMute.Value}");
            }
            this.ApplyFirstRunDefaults();
            // Example: a Push at 10.0 s sets _saveAt to 11.5, and a Push at 11.0 moves it to 12.5.
            // The first pass at or after 12.5 saves once and resets it to -1.
            if (this._saveAt >= 0f && Time.unscaledTime >= this._saveAt)
            {
                this._saveAt = -1f;
                GameVolume.Save();
            }
            ModLog.Every("sound.tick", 30.0,
                "SoundFeature: master mute " + SoundLevels.MuteOf(SoundSlider.Master).ToString("0.#")
                + ", game volume " + GameVolume.Master().ToString("F2")
                + ", first-run defaults " + (ModSettings.DefaultsApplied.Value ? "done" : "pending"));
        }

        /// <summary>
        /// The three handlers only pick the slider; Push decides whether anything is written.
        /// </summary>
        private void OnMasterChanged(object sender, EventArgs e)
        {
            this.Push(SoundSlider.Master);
        }

        private void OnMusicChanged(object sender, EventArgs e)
        {
            this.Push(SoundSlider.Music);
        }

        private void OnEffectsChanged(object sender, EventArgs e)
        {
            this.Push(SoundSlider.Effects);
        }

        /// <summary>
        /// Writes a slider's mute into the game volume under KeyOf(slider). It is skipped while
        /// stopped, while PullOne is writing, when menu sounds are off, or when VolumeFromMute
        /// rejects the mute. It is also skipped when the game's current volume already maps to the
        /// same mute under SameMute, so an unchanged value causes no write and no save.
        /// </summary>
        // Writes a slider's value into the game's volume when they differ, and schedules a save.
        private void Push(SoundSlider slider)
        {
            if (!this._running || this._pulling || !ModSettings.MenuSoundsOn) { if (RuleLog.IsOn()) { ModLog.Verbose($"SoundFeature.Push: returns (line 127) - inputs (slider={slider})"); } return; }
            OperationResponse<float> volume = MasterVolumeRules.VolumeFromMute(SoundLevels.MuteOf(slider));
            if (!volume.IsSuccess) { if (RuleLog.IsOn()) { ModLog.Verbose($"SoundFeature.Push: returns (line 129) - inputs (slider={slider})"); } return; }
            string key = KeyOf(slider);
            if (MasterVolumeRules.SameMute(
                    MasterVolumeRules.MuteFromVolume(GameVolume.Get(key)).Value,
                    SoundLevels.MuteOf(slider)))
            {
                if (RuleLog.IsOn()) { ModLog.Verbose($"SoundFeature.Push: returns (line 131) - inputs (slider={slider})"); } return;
            }
            GameVolume.Write(key, volume.Value);
            // Restarts the save delay. Tick performs the save itself.
            this._saveAt = Time.unscaledTime + SaveDelaySeconds;
            ModLog.State(
                "game " + key,
                "game",
                "slider",
                "pushed " + volume.Value.ToString("F2") + " into the game's " + key);
        }

        /// <summary>
        /// Maps a slider to its game volume key. Any slider other than Effects and Music falls to
        /// MasterVolume, so a category slider would also read and write MasterVolume.
        /// </summary>
        // The game's own volume keys.
        private static string KeyOf(SoundSlider slider)
        {
            if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.KeyOf", 2.0, $"SoundFeature.KeyOf(slider={slider})"); }
            if (slider == SoundSlider.Effects) { string result = GameVolume.SfxKey; if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.KeyOf:143", 2.0, $"SoundFeature.KeyOf: returns {result} (line 143)"); } return result; }
            if (slider == SoundSlider.Music) { string result = GameVolume.MusicKey; if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.KeyOf:142", 2.0, $"SoundFeature.KeyOf: returns {result} (line 142)"); } return result; }
            { string result = GameVolume.MasterKey; if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.KeyOf:144", 2.0, $"SoundFeature.KeyOf: returns {result} (line 144)"); } return result; }
        }

        /// <summary>
        /// Sets each category slider to FirstRunMute through the command path, then sets
        /// DefaultsApplied without looking at the replies. After that, calls from Start and Tick
        /// return at once. The categories are not in Synced, so these writes never reach Push.
        /// </summary>
        // 50 for the five category sliders, once.
        private void ApplyFirstRunDefaults()
        {
            if (ModSettings.DefaultsApplied.Value) { if (RuleLog.IsOn()) { ModLog.Every("SoundFeature.ApplyFirstRunDefaults:151", 2.0, $"SoundFeature.ApplyFirstRunDefaults: returns (line 151) - when ModSettings.DefaultsApplied.Value: ModSettings.DefaultsApplied.Value={ModSettings.DefaultsApplied.Value}"); } return; }
            foreach (SoundSlider category in Categories)
            {
                SoundCommands.SetMute(this._deps.Commands, category, FirstRunMute);
            }
            ModSettings.DefaultsApplied.Value = true;
            ModLog.State(
                "first-run defaults",
                "pending",
                "applied",
                "category sliders set to " + FirstRunMute.ToString("0") + "%");
        }

        /// <summary>
        /// Write step given to MuteExecutor in the constructor. It logs the old and new level and
        /// sets the entry. For Master, Music and Effects, a changed Value raises SettingChanged,
        /// which leads to Push.
        /// Writing Value raises the entry's SettingChanged. For Master, Music and Effects that
        /// leads to a push into the game's volume.
        /// </summary>
        private static void SetMute(SoundSlider slider, float level)
        {
            ConfigEntry<float> entry = SoundLevels.EntryOf(slider);
            ModLog.State("mute " + slider.ToString(), entry.Value.ToString("0.##"), level.ToString("0.##"), "SetMute command, owner checked");
            entry.Value = level;
        }
    }
}
