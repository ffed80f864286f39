using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using UnityEngine;
using SuperSoundSliderThingPlus.Features.Sound.Domain;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
	// Reads the settings and answers with a scale factor - the one place the patches meet the mix.
	internal static class SoundLevels
	{
		// The factor handed to the patches. 1.0 means the game's mix is left untouched.
		// A feature that is not running, a missing setting, or a rejected factor is
		// neutral, not silence: a mod that fails must not mute the game.
		internal static float Factor(SoundCategory category)
		{
			var feature = SoundFeature.Instance;
			// A null MasterMute is taken as settings not yet bound, and the factor stays 1.
			if (feature == null || !feature.Running || ModSettings.MasterMute == null) return 1f;
			OperationResponse<float> factor = SoundMixRules.Factor(0f, MuteOf(category));
			// A rejected factor is logged on every call and the sound keeps its volume.
			if (!factor.IsSuccess)
			{
				ModLog.Warn("SoundLevels: " + category + " factor rejected - " + factor.Reason + " (the sound is left alone)");
				return 1f;
			}
			return factor.Value;
		}

		// The extra scale for a source with no mixer group: the square root of the game's master volume, or 1.0 while the feature is not running.
		internal static float UngroupedMasterFactor()
		{
			var feature = SoundFeature.Instance;
			if (feature == null || !feature.Running) return 1f;
			// With a game master volume of 0.64 the extra scale is 0.8, and 0.25 gives 0.5.
			return Mathf.Sqrt(GameVolume.Master());
		}

		// The setting value for a category, through its slider.
		internal static float MuteOf(SoundCategory category)
		{
			// A category with no slider of its own reads the Effects setting.
			return Read(EntryOf(ToSlider(category)));
		}

		// The mute ENTRY for a slider, for callers that need the setting surface rather than a factor.
		internal static ConfigEntry<float> EntryOf(SoundSlider slider)
		{
			switch (slider)
			{
				case SoundSlider.Master: return ModSettings.MasterMute;
				case SoundSlider.Weather: return ModSettings.WeatherMute;
				case SoundSlider.WolfPup: return ModSettings.WolfPupMute;
				case SoundSlider.ShieldGenerator: return ModSettings.ShieldGeneratorMute;
				case SoundSlider.ChickenLove: return ModSettings.ChickenLoveMute;
				case SoundSlider.Portal: return ModSettings.PortalMute;
				case SoundSlider.Music: return ModSettings.MusicMute;
				// Effects, and any slider not listed above, reads EffectsMute.
				default: return ModSettings.EffectsMute;
			}
		}

		// The setting value for a slider.
		internal static float MuteOf(SoundSlider slider)
		{
			return Read(EntryOf(slider));
		}

		// The slider that holds a category's setting; anything else falls to Effects.
		private static SoundSlider ToSlider(SoundCategory category)
		{
			switch (category)
			{
				case SoundCategory.Weather: return SoundSlider.Weather;
				case SoundCategory.WolfPup: return SoundSlider.WolfPup;
				case SoundCategory.ShieldGenerator: return SoundSlider.ShieldGenerator;
				case SoundCategory.ChickenLove: return SoundSlider.ChickenLove;
				case SoundCategory.Portal: return SoundSlider.Portal;
				default: return SoundSlider.Effects;
			}
		}

		// 0 for a missing entry.
		private static float Read(ConfigEntry<float> entry)
		{
			return entry != null ? entry.Value : 0f;
		}
	}
}
