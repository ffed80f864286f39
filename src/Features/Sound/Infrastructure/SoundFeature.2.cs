using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Bootstrap;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Features.Sound.Application;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Execution;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using SuperSoundSliderThingPlus.Presentation.Hub.Commands;
using SuperSoundSliderThingPlus.Presentation.Hub.Registration;
using SuperSoundSliderThingPlus.Presentation.Hub.ViewModels;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
	// Scales sounds by category through the patches on ZSFX and AudioMan, and keeps the master,
	// music and effects sliders in step with the game's own volume settings.
	//
	// On the first run the category sliders are set to 50 once; ModSettings records that it happened.
	internal sealed class SoundFeature : IFeature
	{
		internal const string FeatureId = "sound";

		// First run only (see the class comment).
		internal const float FirstRunMute = 50f;

		// How often the game's volume is re-read for pushed changes.
		internal const float TickSeconds = 0.5f;

		// The save waits this long after the last push, so a dragged slider costs the disk one write.
		internal const float SaveDelaySeconds = 1.5f;
		private readonly DependencyRegistry _deps;
		private bool _running;
		private float _nextTick;
		internal static SoundFeature Instance { get; private set; }

		// Whether the feature is running - the patches scale only while this is true.
		internal bool Running { get { return _running; } }

		// -1 when no save is pending.
		private float _saveAt = -1f;

		// Set while the feature PULLS from the game, so the settings change that pull
		// causes is not pushed straight back at it.
		private bool _pulling;

		internal SoundFeature(DependencyRegistry deps)
		{
			_deps = deps;

			var ownership = new LocalSoundOwnership();

			var executor = new MuteExecutor(ownership, SetMute);
			// Mute changes go through the command bus to MuteExecutor, which checks ownership
			// before calling SetMute.
			deps.Commands.Register<SetMuteCommand, float>(new SetMuteHandler(executor, deps.Trace));

			// Set last. The patches reach the feature only through Instance.
			Instance = this;
		}
		public string Id { get { return FeatureId; } }

		public bool IsEnabled() { return ModSettings.FeatureOn(); }

		// Start/Stop leave the patches in place - they check Running themselves, so
		// the volumes snap back or come in on the next call with no further intervention.
		public bool Start()
		{
			_running = true;
			// Every handler added here must be removed in Stop, or a restart would push each
			// change twice.
			ModSettings.MasterMute.SettingChanged += OnMasterChanged;
			ModSettings.MusicMute.SettingChanged += OnMusicChanged;
			ModSettings.EffectsMute.SettingChanged += OnEffectsChanged;
			var tab = HubTabs.AddSoundTab(() =>
			{
				Pull();
				return SoundPageModel.Build(_deps.Commands);
			});

			// Needs _running already true, or Pull returns false and the sliders keep stale
			// values.
			Pull();
			GameVolume.Apply(true);
			ApplyFirstRunDefaults();

			ModLog.State("sound feature", "stopped", "started", "patches act, master follows the game volume, hub tab added " + tab);
			// Start reports failure when the hub tab could not be added, even though the feature
			// is running.
			return _running && tab;
		}
		public bool Stop()
		{
			_running = false;
			ModSettings.MasterMute.SettingChanged -= OnMasterChanged;
			ModSettings.MusicMute.SettingChanged -= OnMusicChanged;
			ModSettings.EffectsMute.SettingChanged -= OnEffectsChanged;

			GameVolume.Apply(false);
			bool tab = HubTabs.RemoveSoundTab();

			ModLog.State("sound feature", "started", "stopped", "patches leave the sounds alone, hub tab removed " + tab);
			return !_running && tab;
		}

		// Reads the game's own master, music and effects volumes into the sliders, while the feature runs.
		internal bool Pull()
		{
			if (!_running) return false;
			bool pulled = true;
			// &= keeps pulling the other sliders after one fails, but the result reports the
			// failure.
			foreach (SoundSlider slider in Synced) pulled &= PullOne(slider);
			return pulled;
		}

		private bool PullOne(SoundSlider slider)
		{
			OperationResponse<float> mute = MasterVolumeRules.MuteFromVolume(GameVolume.Get(KeyOf(slider)));
			if (!mute.IsSuccess) return false;
			// Values the slider already matches send no command, so no SettingChanged or push
			// follows.
			if (MasterVolumeRules.SameMute(SoundLevels.MuteOf(slider), mute.Value)) return true;

			// SetMute changes the entry, which raises SettingChanged and then Push. _pulling makes
			// that Push return, and finally clears it even if the command throws.
			_pulling = true;
			try
			{
				OperationResponse<float> settled = SoundCommands.SetMute(_deps.Commands, slider, mute.Value);
				ModLog.State(slider + " mute", "slider", "game volume", "pulled " + mute.Value.ToString("0.#") + " from the game: " + settled);
				return settled.IsSuccess;
			}
			finally { _pulling = false; }
		}

		// Every TickSeconds: pull the game's volumes, set back a re-applied effects volume, apply the first-run
		// defaults if still pending, and save once a pending save is due.
		internal void Tick()
		{
			if (!_running || Time.unscaledTime < _nextTick) return;
			// Unscaled time keeps the ticks going while game time is paused or slowed.
			_nextTick = Time.unscaledTime + TickSeconds;
			Pull();
			if (GameVolume.Reassert()) ModLog.Verbose("SoundFeature: the game re-applied its sound effects volume, set back to master only (the slider does that per sound)");
			ApplyFirstRunDefaults();
			// _saveAt is cleared before saving, so each scheduled save writes once.
			if (_saveAt >= 0f && Time.unscaledTime >= _saveAt) { _saveAt = -1f; GameVolume.Save(); }
			ModLog.Every("sound.tick", 30, "SoundFeature: master mute " + SoundLevels.MuteOf(SoundSlider.Master).ToString("0.#") + ", game volume " + GameVolume.Master().ToString("F2") + ", first-run defaults " + (ModSettings.DefaultsApplied.Value ? "done" : "pending"));
		}
		private void OnMasterChanged(object sender, System.EventArgs e) { Push(SoundSlider.Master); }
		private void OnMusicChanged(object sender, System.EventArgs e) { Push(SoundSlider.Music); }
		private void OnEffectsChanged(object sender, System.EventArgs e) { Push(SoundSlider.Effects); }

		// Writes a slider's value into the game's volume when they differ, and schedules a save.
		private void Push(SoundSlider slider)
		{
			if (!_running || _pulling) return;
			OperationResponse<float> volume = MasterVolumeRules.VolumeFromMute(SoundLevels.MuteOf(slider));
			if (!volume.IsSuccess) return;
			string key = KeyOf(slider);
			// Both sides are compared as mute values, so a game volume that already matches is not
			// written again.
			if (MasterVolumeRules.SameMute(MasterVolumeRules.MuteFromVolume(GameVolume.Get(key)).Value, SoundLevels.MuteOf(slider))) return;
			GameVolume.Write(key, volume.Value);
			// Each push moves the deadline on. Pushes at 10.0 s and 11.0 s save once at 12.5 s or
			// on the first tick after it.
			_saveAt = Time.unscaledTime + SaveDelaySeconds;
			ModLog.State("game " + key, "game", "slider", "pushed " + volume.Value.ToString("F2") + " into the game's " + key);
		}

		// The game's own volume keys.
		private static string KeyOf(SoundSlider slider)
		{
			switch (slider)
			{
				case SoundSlider.Music: return "MusicVolume";
				case SoundSlider.Effects: return "SfxVolume";
				// Master, and any slider not listed, maps to the master key.
				default: return "MasterVolume";
			}
		}

		// 50 for the five category sliders, once.
		private void ApplyFirstRunDefaults()
		{
			// The flag is set only after the loop, so until then every Start and Tick runs this
			// again.
			if (ModSettings.DefaultsApplied.Value) return;
			foreach (SoundSlider slider in Categories) SoundCommands.SetMute(_deps.Commands, slider, FirstRunMute);
			ModSettings.DefaultsApplied.Value = true;
			ModLog.State("first-run defaults", "pending", "applied", "category sliders set to " + FirstRunMute.ToString("0") + "%");
		}

		private static readonly SoundSlider[] Categories =
		{
			SoundSlider.Weather, SoundSlider.WolfPup, SoundSlider.ShieldGenerator, SoundSlider.ChickenLove, SoundSlider.Portal,
		};

		// The game-owned sliders, pulled into this mod. The category sliders are ours alone.
		private static readonly SoundSlider[] Synced = { SoundSlider.Master, SoundSlider.Music, SoundSlider.Effects };

		/// <summary>
		/// Writing Value raises the entry's SettingChanged. For Master, Music and Effects that
		/// leads to a push into the game's volume.
		/// </summary>
		private static void SetMute(SoundSlider slider, float level)
		{
			var entry = SoundLevels.EntryOf(slider);
			ModLog.State("mute " + slider, entry.Value.ToString("0.##"), level.ToString("0.##"), "SetMute command, owner checked");
			entry.Value = level;
		}
	}
}
