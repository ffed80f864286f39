using System;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Audio;

namespace SuperSoundSliderThingPlus.Testing.TestHooks
{
    /// <summary>
    /// Mixer test hooks: a steady tone is played into one mixer group and the loudness of the
    /// final mix at the listener is compared with a marked reference read, so the same source
    /// and position are used for both reads.
    /// </summary>
    internal static class MixTestHooks
    {
        private const int BlockSize = 1024;
        private const int SampleRate = 44100;

        /// <summary>A steady tone into one mixer group, or none at all for the reference read. One at a time.</summary>
        [TestHook("SuperSoundSliderThingPlus.mix.tone")]
        private static string Tone(string group)
        {
            // Stopping first keeps one tone at a time. It also clears the mark, so Mark has to be
            // called after Tone.
            Stop();
            AudioMixerGroup target = null;
            // "none" leaves the group null. The source then plays without any mixer group, which
            // gives the reference read.
            if (group != "none")
            {
                if (AudioMan.instance == null || AudioMan.instance.m_masterMixer == null)
                    return "Failed: no AudioMan";
                // FindMatchingGroups can return several groups. Only an exact name match is kept,
                // and the last one wins.
                foreach (AudioMixerGroup g in AudioMan.instance.m_masterMixer.FindMatchingGroups(group))
                    if (g.name == group) target = g;
                if (target == null) return "Failed: no mixer group '" + group + "'";
            }

            // This is a streamed one-second clip. 440 Hz over 44100 samples is exactly 440 cycles,
            // so wrapping the shared phase at SampleRate causes no jump and keeps the sine
            // argument small.
            AudioClip clip = AudioClip.Create("ssst_tone", SampleRate, 1, SampleRate, true, buffer =>
            {
                for (int i = 0; i < buffer.Length; i++, _phase++)
                    buffer[i] = 0.6f * Mathf.Sin(2 * Mathf.PI * 440f * (_phase % SampleRate) / SampleRate);
            });
            _tone = new GameObject("SSST_Tone");
            AudioSource source = _tone.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            // A fully 2D source: the tone's position and its distance to the listener do not
            // change the level.
            source.spatialBlend = 0f;
            source.volume = 1f;
            source.outputAudioMixerGroup = target;
            source.Play();
            return "tone through " + (target != null ? target.name : "no group");
        }

        /// <summary>Loudness of what currently reaches the output, RMS of both channels.</summary>
        [TestHook("SuperSoundSliderThingPlus.mix.level")]
        private static double Level() => Math.Round(Measure(), 5);

        /// <summary>Remembers the current level as the comparison point.</summary>
        [TestHook("SuperSoundSliderThingPlus.mix.mark")]
        private static double Mark()
        {
            _marked = Measure();
            ModLog.Info("SoundTestHooks: MIX mark " + _marked.ToString("F5"));
            return Math.Round(_marked, 5);
        }

        /// <summary>True when the level now is within tolerance of expected times the marked level.</summary>
        [TestHook("SuperSoundSliderThingPlus.mix.ratioNear")]
        private static bool RatioNear(double expected, double tolerance)
        {
            double now = Measure();
            // A reference that was never marked, was cleared by Stop, or is below 0.005 returns
            // false instead of dividing by near silence.
            if (double.IsNaN(_marked) || _marked < 0.005)
            {
                ModLog.Info("SoundTestHooks: MIX reference too quiet to judge (" + _marked.ToString("F5") + ")");
                return false;
            }
            // Example: marked 0.40 and now 0.20 give a ratio of 0.5, which passes for expected 0.5
            // with tolerance 0.05.
            double ratio = now / _marked;
            bool ok = Math.Abs(ratio - expected) <= tolerance;
            ModLog.Info("SoundTestHooks: MIX marked " + _marked.ToString("F5") + " now " + now.ToString("F5")
                + " ratio " + ratio.ToString("F3") + " expected " + expected.ToString("F3") + " -> " + (ok ? "ok" : "WRONG"));
            return ok;
        }

        [TestHook("SuperSoundSliderThingPlus.mix.stop")]
        private static bool Stop()
        {
            if (_tone != null) UnityEngine.Object.Destroy(_tone);
            _tone = null;
            _marked = double.NaN;
            return _tone == null;
        }

        private static double _marked = double.NaN;
        private static GameObject _tone;
        private static long _phase;

        /// <summary>
        /// Shared buffers, overwritten on every Measure.
        /// </summary>
        private static readonly float[] Left = new float[BlockSize];
        private static readonly float[] Right = new float[BlockSize];

        /// <summary>RMS over both channels of the block the output is producing right now.</summary>
        private static double Measure()
        {
            AudioListener.GetOutputData(Left, 0);
            AudioListener.GetOutputData(Right, 1);
            double sum = 0;
            for (int i = 0; i < BlockSize; i++)
                sum += Left[i] * Left[i] + Right[i] * Right[i];
            // The squares of both channels are summed, hence the 2 * BlockSize samples in the
            // mean.
            return Math.Sqrt(sum / (2.0 * BlockSize));
        }
    }
}
