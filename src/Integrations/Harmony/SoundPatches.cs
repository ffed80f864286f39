using System.Runtime.CompilerServices;
using HarmonyLib;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Harmony
{
	// ZSFX.CustomUpdate runs every frame for every ZSFX sound, so scaling its AudioSource here covers each of them by category.
	// The category is found once per ZSFX and kept in a weak table.
	[HarmonyPatch(typeof(ZSFX), "CustomUpdate")]
	internal static class ZsfxCustomUpdatePatch
	{
		private sealed class SoundEntry
		{
			internal SoundCategory Category;
			internal float Raw;
			internal float Scaled;
			// The last gain applied on top of the game's volume; 1.0 by default.
			internal float LastScale = 1f;
		}

		private static readonly ConditionalWeakTable<ZSFX, SoundEntry> Entries = new ConditionalWeakTable<ZSFX, SoundEntry>();

		[HarmonyPostfix]
		private static void Postfix(ZSFX __instance, AudioSource ___m_audioSource)
		{
			if (___m_audioSource == null) return;

			// Classify runs only the first time a ZSFX is seen. The weak table lets an entry go
			// with its ZSFX.
			SoundEntry entry = Entries.GetValue(__instance, Classify);
			// Raw is the volume as it stands before this frame's gain.
			entry.Raw = ___m_audioSource.volume;

			// The equalizer observes the volume with the last applied gain multiplied in.
			LoudnessEqualizer.Observe(___m_audioSource, ___m_audioSource.volume * entry.LastScale);

			// The category factor times the loudness equalizer's gain for the clip.
			float gain = SoundLevels.Factor(entry.Category) * LoudnessEqualizer.GainFor(___m_audioSource.clip);

			// A source with no mixer group also takes the square root of the game's master volume.
			if (___m_audioSource.outputAudioMixerGroup == null) gain *= SoundLevels.UngroupedMasterFactor();

			entry.LastScale = gain;
			// A gain of 1 leaves the volume untouched rather than writing it back.
			if (!FloatCompare.Same(gain, 1f)) ___m_audioSource.volume *= gain;
			// Scaled is read after the multiply, so Raw and Scaled show the gain applied this
			// frame.
			entry.Scaled = ___m_audioSource.volume;
		}

		// Read back the category and the volume pair of the last scaled sound.
		internal static bool TryGetLast(ZSFX sfx, out SoundCategory category, out float raw, out float scaled)
		{
			// A sound with no entry reports Effects and zero volumes, and returns false.
			category = SoundCategory.Effects;
			raw = scaled = 0f;
			if (sfx == null || !Entries.TryGetValue(sfx, out SoundEntry entry)) return false;
			category = entry.Category;
			raw = entry.Raw;
			scaled = entry.Scaled;
			return true;
		}

		// Runs once per ZSFX, on the first CustomUpdate: the sound's own name and its owner (SoundOwner) decide the category, and a new sound is recorded.
		private static readonly ConditionalWeakTable<ZSFX, SoundEntry>.CreateValueCallback Classify = ClassifyNew;

		private static SoundEntry ClassifyNew(ZSFX sfx)
		{
			string name = sfx.gameObject.name;
			string owner = SoundOwner.NameFor(sfx);
			SoundCategory category = SoundClassifier.Classify(name, owner);
			if (SoundRecorder.Record(name, owner, category)) ModLog.Verbose("ZsfxCustomUpdatePatch: new sound '" + name + "' owner '" + owner + "' -> " + category);
			return new SoundEntry { Category = category };
		}
	}

	// Sets the shield hum to the volume it had when its source was first seen, times the ShieldGenerator factor.
	[HarmonyPatch(typeof(AudioMan), "UpdateShieldHum")]
	internal static class ShieldHumPatch
	{
		private static AudioSource _tracked;
		private static float _baseVolume;
		/// <summary>
		/// -1 until the first shield hum update has applied a volume.
		/// </summary>
		private static float _applied = -1f;
		private static string _clip = "none";

		// Read back the shield hum base volume and the applied volume.
		internal static bool TryGetLast(out float baseVolume, out float applied, out string clip)
		{
			baseVolume = _baseVolume;
			applied = _applied;
			clip = _clip;
			// True once any source has been tracked; the values belong to the last tracked source.
			return _tracked != null;
		}

		[HarmonyPostfix]
		private static void Postfix(AudioSource ___m_shieldHumSource)
		{
			if (___m_shieldHumSource == null) return;

			// The base is read only when the source changes. Reading it every call would pick up
			// the volume set last time and apply the factor again each frame.
			if (___m_shieldHumSource != _tracked)
			{
				_tracked = ___m_shieldHumSource;
				_baseVolume = ___m_shieldHumSource.volume;
				_clip = ___m_shieldHumSource.clip != null ? ___m_shieldHumSource.clip.name : "no clip";
				ModLog.Verbose("ShieldHumPatch: tracking the shield hum source '" + ___m_shieldHumSource.gameObject.name + "' clip '" + _clip + "', base volume " + _baseVolume.ToString("F3"));
			}

			float factor = SoundLevels.Factor(SoundCategory.ShieldGenerator);
			_applied = _baseVolume * factor;
			___m_shieldHumSource.volume = _applied;
		}
	}

	// Scales the wind loop by the Weather factor after the game's update.
	[HarmonyPatch(typeof(AudioMan), "UpdateWindAmbience")]
	internal static class WindAmbiencePatch
	{
		[HarmonyPostfix]
		private static void Postfix(AudioSource ___m_windLoopSource)
		{
			if (___m_windLoopSource == null) return;

			float factor = SoundLevels.Factor(SoundCategory.Weather);
			// At a factor of 1 or more the game's wind volume stands, so this patch only lowers
			// it.
			if (factor >= 1f) return;

			___m_windLoopSource.volume *= factor;
		}
	}

	// Keeps the ambient loop at or below the game's ambient volume times the Weather factor.
	[HarmonyPatch(typeof(AudioMan), "UpdateAmbientLoop")]
	internal static class AmbientLoopPatch
	{
		[HarmonyPostfix]
		private static void Postfix(AudioSource ___m_ambientLoopSource, float ___m_ambientVol)
		{
			if (___m_ambientLoopSource == null) return;

			float factor = SoundLevels.Factor(SoundCategory.Weather);
			if (factor >= 1f) return;

			// With an ambient volume of 0.8 and a factor of 0.5, the cap is 0.4. The loop is only
			// lowered, never raised.
			float cap = ___m_ambientVol * factor;
			if (___m_ambientLoopSource.volume > cap) ___m_ambientLoopSource.volume = cap;
		}
	}

	// A portal's loop runs under EffectFade; its source is scaled by the Portal factor after EffectFade's update.
	[HarmonyPatch(typeof(EffectFade), "Update")]
	internal static class EffectFadePatch
	{
		private sealed class Owner
		{
			internal bool IsPortal;
		}

		// An EffectFade belongs to a portal when a TeleportWorld sits on it or one of its parents; that is found once per EffectFade.
		private static readonly ConditionalWeakTable<EffectFade, Owner> Owners = new ConditionalWeakTable<EffectFade, Owner>();
		private static readonly ConditionalWeakTable<EffectFade, Owner>.CreateValueCallback Find = FindOwner;

		private static Owner FindOwner(EffectFade fade)
		{
			// GetComponentInParent also checks the EffectFade's own object.
			bool portal = fade.GetComponentInParent<TeleportWorld>() != null;
			if (portal) ModLog.Verbose("EffectFadePatch: '" + fade.gameObject.name + "' belongs to a portal -> " + SoundCategory.Portal);
			return new Owner { IsPortal = portal };
		}

		[HarmonyPostfix]
		private static void Postfix(EffectFade __instance, AudioSource ___m_audioSource)
		{
			if (___m_audioSource == null) return;
			if (!Owners.GetValue(__instance, Find).IsPortal) return;

			float factor = SoundLevels.Factor(SoundCategory.Portal);
			// Only lowers; a factor of 1 or more leaves the portal loop as the game set it.
			if (factor < 1f) ___m_audioSource.volume *= factor;
		}
	}

	// Pulls the game's volumes when AudioMan starts, and ticks the sound feature on every AudioMan update.
	[HarmonyPatch]
	internal static class AudioManPatch
	{
		[HarmonyPatch(typeof(AudioMan), "Start")]
		[HarmonyPostfix]
		private static void Started()
		{
			SoundFeature feature = SoundFeature.Instance;
			// Instance is null until the feature is constructed, so early AudioMan calls do
			// nothing.
			if (feature != null) feature.Pull();
		}

		[HarmonyPatch(typeof(AudioMan), "Update")]
		[HarmonyPostfix]
		private static void Updated()
		{
			SoundFeature feature = SoundFeature.Instance;
			if (feature != null) feature.Tick();
		}
	}
}
