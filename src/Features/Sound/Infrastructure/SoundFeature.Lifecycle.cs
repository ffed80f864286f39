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
	internal sealed partial class SoundFeature
	{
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
	}
}
