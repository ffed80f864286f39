using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
	// The one gate between the meter, the rules, and the audio source. Off by default: while the setting is off, clips are not metered and every gain is 1.0.
	internal static class LoudnessEqualizer
	{
		// The setting AND a feature that is running.
		internal static bool Active()
		{
			var feature = SoundFeature.Instance;
			// A missing EqualizeLoudness entry reads as off, the same as the setting being false.
			return feature != null && feature.Running && ModSettings.EqualizeLoudness != null && ModSettings.EqualizeLoudness.Value;
		}

		// The linear gain now for this clip - 1.0 when off, unmeasured, or rejected; otherwise the clamped correction toward the target.
		internal static float GainFor(AudioClip clip)
		{
			if (!Active()) return 1f;
			float rms = ClipMeter.RmsOf(clip);
			// An RMS of -1 or less means the meter has no figure for the clip yet, so its gain
			// stays 1.
			if (rms <= -1f) return 1f;
			OperationResponse<float> gain = LoudnessRules.Gain(rms, ModSettings.TargetRms.Value, ModSettings.MinGain.Value, ModSettings.MaxGain.Value);
			if (!gain.IsSuccess)
			{
				ModLog.Warn("LoudnessEqualizer: gain rejected - " + gain.Reason + " (the clip is left alone)");
				return 1f;
			}
			return gain.Value;
		}

		// Hands what was played to the meter, only while the equalizer is active.
		internal static bool Observe(AudioSource source, float playedVolume)
		{
			// The && short-circuits, so the meter never sees a source while the equalizer is
			// inactive.
			return Active() && ClipMeter.Observe(source, playedVolume);
		}
	}
}
