/*
 * Gates loudness equalization on a running SoundFeature and the EqualizeLoudness option. GainFor
 * turns ClipMeter's RMS reading for a clip into a gain through LoudnessRules, using the target,
 * minimum and maximum settings. Observe passes the volume the patch estimates is played on to the
 * meter. When inactive, GainFor returns 1 and Observe returns false without feeding the meter.
 */
using System.Runtime.CompilerServices;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using KydlCore.Common;
using KydlCore.Core;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

/// <summary>
/// The bridge between the ClipMeter (measures) and the patch (applies): turns a clip's
/// loudness into the gain the volume chain multiplies in, behind the single Equalize Loudness gate.
/// </summary>
// The one gate between the meter, the rules, and the audio source. While the setting is off, clips are not metered and every gain is 1.0.
internal static class LoudnessEqualizer
{
    /// <summary>The feature runs and its .cfg option is on this pass.</summary>
    // The setting AND a feature that is running.
    internal static bool Active()
    {
        if (RuleLog.IsOn()) ModLog.Every("LoudnessEqualizer.Active", 2.0, $"LoudnessEqualizer.Active: feature={SoundFeature.Instance != null}, running={SoundFeature.Instance != null && SoundFeature.Instance.Running}, setting={ModSettings.EqualizeLoudness != null && ModSettings.EqualizeLoudness.Value}");
        SoundFeature feature = SoundFeature.Instance;
        // EqualizeLoudness is null-checked, so while it is unbound the equalizer counts as off.
        bool result = feature != null && feature.Running && ModSettings.EqualizeLoudness != null && ModSettings.EqualizeLoudness.Value; if (RuleLog.IsOn()) ModLog.Every("LoudnessEqualizer.Active:23", 2.0, $"LoudnessEqualizer.Active: returns {result} (line 23)"); return result;
    }

    /// <summary>
    /// The equalization gain for the clip its AudioSource is playing: 1 when the equalizer is off,
    /// the source is not measurable, or the gain is rejected.
    /// </summary>
    // The linear gain now for this clip - 1.0 when off, unmeasured, or rejected; otherwise the clamped correction toward the target.
    internal static float GainFor(AudioClip clip)
    {
        if (!Active()) { if (RuleLog.IsOn()) ModLog.Every("LoudnessEqualizer.GainFor:29", 2.0, $"LoudnessEqualizer.GainFor: returns 1f (line 29) - inputs (clip={clip})"); return 1f; }

        float rms = ClipMeter.RmsOf(clip);
        // A reading at or below -1 is taken as no measurement, and the clip keeps its volume.
        if (rms <= ClipMeter.Unknown) { if (RuleLog.IsOn()) ModLog.Every("LoudnessEqualizer.GainFor:31", 2.0, $"LoudnessEqualizer.GainFor: returns 1f (line 31) - inputs (clip={clip})"); return 1f; }

        OperationResponse<float> gain = LoudnessRules.Gain(rms, ModSettings.TargetRms.Value,
            ModSettings.MinGain.Value, ModSettings.MaxGain.Value);
        // A rejected gain is logged and turned into 1, so the volume pass still completes with the
        // other factors.
        if (!gain.IsSuccess)
        {
            ModLog.Warn($"LoudnessEqualizer: gain rejected - {gain.Reason} (the clip is left alone)");
            return 1f;
        }
        float result = gain.Value; if (RuleLog.IsOn()) ModLog.Every("LoudnessEqualizer.GainFor:38", 2.0, $"LoudnessEqualizer.GainFor: returns {result} (line 38)"); return result;
    }

    /// <summary>Forwards the patch's postfix volume reading to the measurer.</summary>
    // Hands what was played to the meter, only while the equalizer is active.
    internal static bool Observe(AudioSource source, float playedVolume)
    {
        // The && short-circuits, so the meter gets no readings while the equalizer is off.
        // The && short-circuits, so the meter never sees a source while the equalizer is
        // inactive.
        return Active() && ClipMeter.Observe(source, playedVolume);
    }
}
