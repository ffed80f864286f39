/*
 * Test hooks, each a private static method tagged with TestHook and its name. CustomSoundTestHooks
 * passes arguments straight to CustomSounds and SoundList to add, remove, set and list per-sound
 * sliders and to query the sound list. MixTestHooks measures what is heard: Tone plays a generated
 * 440 Hz sine through a chosen mixer group and pauses the listener, Mark stores one RMS reading of
 * the listener output, RatioNear compares a later reading to it, and Stop undoes it all. The mix
 * hooks share the tone object, the sine's phase counter, the marked reference and two sample
 * buffers.
 */
using System.Collections.Generic;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using UnityEngine;
using UnityEngine.Audio;

namespace SuperSoundSliderThingPlus.Testing.TestHooks;

/// <summary>
/// The custom sound sliders and the sound list, driven from outside the game. The
/// slider name is passed as it is; the hooks do not scrub it.
/// </summary>
internal static class CustomSoundTestHooks
{
    /// <summary>Adds (or renames) the slider for a sound's name.</summary>
    [TestHook("SuperSoundSliderThingPlus.custom.add")]
    private static string Add(string name)
        => CustomSounds.Add(name) ? "slider for '" + name + "' bound" : "Failed: '" + name + "' cannot be a slider name";

    /// <summary>Removes a sound's slider.</summary>
    [TestHook("SuperSoundSliderThingPlus.custom.remove")]
    private static string Remove(string name)
        => CustomSounds.Remove(name) ? "slider for '" + name + "' removed" : "Failed: '" + name + "' had no slider";

    /// <summary>Sets a slider's mute level from outside, as the slider would.</summary>
    [TestHook("SuperSoundSliderThingPlus.custom.set")]
    private static string Set(string name, double value)
    {
        // EntryOf gives null when the name has no slider, which ends the hook here with a message.
        var entry = CustomSounds.EntryOf(name);
        if (entry == null) return "Failed: no slider for '" + name + "'";
        // The hook takes a double and the entry holds a float; the reply formats what the entry
        // reads back after the assignment.
        entry.Value = (float)value;
        return "level " + entry.Value.ToString("0.##");
    }

    /// <summary>The sliders, comma-separated, or "none".</summary>
    [TestHook("SuperSoundSliderThingPlus.custom.names")]
    private static string Names()
    {
        var names = CustomSounds.Names();
        return names.Count == 0 ? "none" : string.Join(",", names.ToArray());
    }

    /// <summary>Whether a sound has an entry to move.</summary>
    [TestHook("SuperSoundSliderThingPlus.custom.hasEntry")]
    private static bool HasEntry(string name) => CustomSounds.EntryOf(name) != null;

    /// <summary>The factor a sound is muted by, 0 = not muted.</summary>
    [TestHook("SuperSoundSliderThingPlus.custom.factor")]
    private static double Factor(string sound)
        => CustomSounds.FactorFor(CustomSoundRules.Normalise(sound));

    /// <summary>Restarts the sound list and turns its logging on or off.</summary>
    [TestHook("SuperSoundSliderThingPlus.list.enable")]
    private static string ListEnable(bool on)
    {
        // The list restarts before logging is switched, so both on and off begin from a fresh
        // list.
        SoundList.Restart();
        ModSettings.LogSounds.Value = on;
        return on ? "list on" : "list off";
    }

    /// <summary>How many sounds the list holds.</summary>
    [TestHook("SuperSoundSliderThingPlus.list.count")]
    private static double ListCount() => SoundList.Count;

    /// <summary>Whether the list's file holds a sound of this kind and name.</summary>
    [TestHook("SuperSoundSliderThingPlus.list.fileHas")]
    private static bool ListFileHas(string kind, string name) => SoundList.FileHas(kind, name);

    /// <summary>Whether the list holds a sound of this kind and name.</summary>
    [TestHook("SuperSoundSliderThingPlus.list.has")]
    private static bool ListHas(string kind, string name) => SoundList.Has(kind, name);
}

/// <summary>
/// A continuous tone whose effective loudness can be measured while the mod runs.
/// The tone is measured through the listener's output, which is every source mixed at
/// once - the listener is paused while the tone plays, so nothing else is in it.
/// </summary>
internal static class MixTestHooks
{
    /// <summary>
    /// Samples per channel read by Measure; both buffers are this length.
    /// </summary>
    private const int BlockSize = 1024;
    /// <summary>
    /// Serves as the clip's length in samples (one second), as its frequency and as the period the
    /// phase wraps at.
    /// </summary>
    private const int SampleRate = 44100;

    private static GameObject _tone;
    /// <summary>
    /// Counts samples across every tone and is never reset by Stop, so a new tone continues where
    /// the last left off. 440 Hz over 44100 samples is exactly 440 cycles, so the wrap at
    /// SampleRate joins without a jump.
    /// </summary>
    private static long _phase;
    // Reference level for the ratio check, taken by mix.mark. NaN until the tone has
    // been measured once, and again after every stop.
    private static double _marked = double.NaN;
    private static readonly float[] Left = new float[BlockSize];
    private static readonly float[] Right = new float[BlockSize];

    /// <summary>Starts a 440 Hz tone through the named mixer group (or none, which
    /// bypasses the mixer groups). One at a time: a new tone replaces whatever is
    /// playing.</summary>
    [TestHook("SuperSoundSliderThingPlus.mix.tone")]
    private static string Tone(string group)
    {
        // Stop unpauses the listener, destroys any earlier tone and clears the mark, so every new
        // tone needs its own mix.mark.
        Stop();
        AudioMixerGroup g = null;
        // The literal none leaves g null, so the source feeds the listener with no mixer group.
        if (group != "none")
        {
            if (AudioMan.instance == null || AudioMan.instance.m_masterMixer == null)
            {
                return "Failed: no AudioMan";
            }

            // FindMatchingGroups can return more than one group; only an exact name match is kept,
            // the last one if several share the name.
            foreach (AudioMixerGroup candidate in AudioMan.instance.m_masterMixer.FindMatchingGroups(group))
            {
                if (candidate.name == group)
                {
                    g = candidate;
                }
            }

            if (g == null)
            {
                return "Failed: no mixer group '" + group + "'";
            }
        }

        // A streamed one-channel clip of one second whose callback fills each buffer as playback
        // asks for it, rather than a prepared sample array.
        AudioClip clip = AudioClip.Create("ssst_tone", SampleRate, 1, SampleRate, true, delegate (float[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                // An amplitude 0.6 sine: at sample 25 the angle is 2*pi*440*25/44100, about 1.57
                // rad, so the value is close to the 0.6 peak.
                buffer[i] = 0.6f * Mathf.Sin((float)(2.0 * System.Math.PI * 440 * (_phase % SampleRate) / SampleRate));
                _phase++;
            }
        });
        _tone = new GameObject("SSST_Tone");
        AudioSource source = _tone.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        // Fully 2D, so the listener's distance does not change the measured level.
        source.spatialBlend = 0f;
        source.volume = 1f;
        source.outputAudioMixerGroup = g;

        // The listener's own output is the measurement: every other source is silenced
        // by pausing the listener until the tone is stopped, and ignoreListenerPause
        // keeps the tone itself audible.
        source.ignoreListenerPause = true;
        AudioListener.pause = true;
        source.Play();
        return "tone through " + (g != null ? g.name : "no group");
    }

    /// <summary>Effective loudness right now: the energy of the listener's output over
    /// one block. Read back only - nothing is written.</summary>
    [TestHook("SuperSoundSliderThingPlus.mix.level")]
    private static double Level()
    {
        // Rounded to five decimals for the reply; the stored mark and the ratio check use
        // unrounded readings.
        return System.Math.Round(Measure(), 5);
    }

    /// <summary>Remembers the tone's current reading as the reference the ratio check
    /// compares later readings against.</summary>
    [TestHook("SuperSoundSliderThingPlus.mix.mark")]
    private static double Mark()
    {
        _marked = Measure();
        ModLog.Info("SoundTestHooks: MIX mark " + _marked.ToString("F5"));
        return System.Math.Round(_marked, 5);
    }

    /// <summary>Whether the tone's reading is within a tolerance of the expected ratio to
    /// the reference - a ratio, never an absolute. Refuses when nothing was marked, or
    /// when the reference is too quiet to judge.</summary>
    [TestHook("SuperSoundSliderThingPlus.mix.ratioNear")]
    private static bool RatioNear(double expected, double tolerance)
    {
        double now = Measure();
        // A NaN mark means mix.mark has not run since the last tone or stop, and readings under
        // 0.005 are refused as a reference. The order that works is tone, mark, change the level,
        // then ratioNear.
        if (double.IsNaN(_marked) || _marked < 0.005)
        {
            ModLog.Info("SoundTestHooks: MIX reference too quiet to judge (" + _marked.ToString("F5") + ")");
            return false;
        }

        // RMS scales with amplitude, so a gain of one half gives a ratio of 0.5. With 0.4 marked,
        // 0.2 now, expected 0.5 and tolerance 0.05, the result is true.
        double ratio = now / _marked;
        bool near = System.Math.Abs(ratio - expected) <= tolerance;
        ModLog.Info("SoundTestHooks: MIX marked " + _marked.ToString("F5") + " now " + now.ToString("F5") + " ratio " + ratio.ToString("F3") + " expected " + expected.ToString("F3") + " -> " + (near ? "ok" : "WRONG") + " | " + Describe());
        return near;
    }

    /// <summary>Destroys the tone and unpauses the listener.</summary>
    [TestHook("SuperSoundSliderThingPlus.mix.stop")]
    private static bool Stop()
    {
        // Unpaused even when no tone exists, so every stop gives the game its other sources back.
        AudioListener.pause = false;
        if (_tone != null)
        {
            // Destroy removes the object later in the frame; the field is cleared at once
            // regardless.
            // The clip was made at run time, so it is destroyed with the tone.
            Object.Destroy(_tone.GetComponent<AudioSource>().clip);
            Object.Destroy(_tone);
        }

        _tone = null;
        _marked = double.NaN;
        // _tone has just been set to null, so this returns true on every call.
        return _tone == null;
    }

    /// <summary>What is needed to tell a broken measurement from a broken mod: the
    /// tone's group, the mixer's SFX and GUI volumes, the game's own SFX volume, the
    /// frame time, and every other playing source counted by its group.</summary>
    private static string Describe()
    {
        // Without AudioMan or its mixer, both volumes stay NaN and print as such.
        AudioMixer m = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
        float sfx = float.NaN;
        float gui = float.NaN;
        if (m != null)
        {
            m.GetFloat("SfxVol", out sfx);
            m.GetFloat("GuiVol", out gui);
        }

        Dictionary<string, int> groups = new Dictionary<string, int>();
        // Every AudioSource in the scene, unsorted; null, stopped and tone sources are skipped so
        // only other playing sources are counted.
        AudioSource[] all = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            AudioSource s = all[i];
            if (s == null || !s.isPlaying || s.gameObject == _tone)
            {
                continue;
            }

            string group = s.outputAudioMixerGroup != null ? s.outputAudioMixerGroup.name : "none";
            groups[group] = groups.ContainsKey(group) ? groups[group] + 1 : 1;
        }

        List<string> parts = new List<string>();
        foreach (KeyValuePair<string, int> p in groups)
        {
            parts.Add(p.Key + "=" + p.Value);
        }

        string toneGroup = _tone != null && _tone.GetComponent<AudioSource>().outputAudioMixerGroup != null ? _tone.GetComponent<AudioSource>().outputAudioMixerGroup.name : "none";
        return "tone group " + toneGroup + ", mixer SfxVol " + sfx.ToString("F2") + " dB, GuiVol " + gui.ToString("F2") + " dB, game sfx volume " + AudioMan.GetSFXVolume().ToString("F3") + ", dt " + Time.deltaTime.ToString("F3") + ", other playing: " + (parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray()));
    }

    /// <summary>The root mean square of the listener's output over one block of both
    /// channels.</summary>
    private static double Measure()
    {
        // Channels 0 and 1 of the listener's current output, each filling a whole buffer of
        // BlockSize samples.
        AudioListener.GetOutputData(Left, 0);
        AudioListener.GetOutputData(Right, 1);

        double energy = 0;
        for (int i = 0; i < BlockSize; i++)
        {
            energy += (Left[i] * Left[i]) + (Right[i] * Right[i]);
        }

        // Divides by all 2048 samples of both channels: a steady 0.3 on both gives
        // sqrt(2048*0.09/2048) = 0.3.
        return System.Math.Sqrt(energy / (BlockSize * 2));
    }
}
