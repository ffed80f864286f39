// Stand-in for Unity's audio: clips hold or stream samples, sources play them at their volume,
// mixer groups scale them by a mixer parameter in dB, and the listener sums what is playing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        private float[] _data;
        private PCMReaderCallback _reader;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            // The stream flag is ignored, and the reader callback is called only as blocks are
            // read. In Unity, with stream false, the callback fills the whole clip once when it is
            // created.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _reader = pcmreadercallback, _data = new float[lengthSamples * channels] };
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null);
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>The next <paramref name="count"/> samples of channel 0 from <paramref name="position"/>.</summary>
        internal float[] Read(int position, int count)
        {
            float[] block = new float[count];
            if (_reader != null)
            {
                _reader(block);
                return block;
            }
            for (int i = 0; i < count && _data.Length > 0; i++)
            {
                block[i] = _data[((position + i) % samples) * channels];
            }
            return block;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private int _position;
        private float[] _last = new float[0];
        private float _playedVolume;

        public AudioClip clip { get; set; }
        private float _volume = 1f;
        /// <summary>Kept within 0..1, as in the engine.</summary>
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying { get; private set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float time
        {
            get => clip != null && clip.frequency > 0 ? (float)_position / clip.frequency : 0f;
            set => _position = clip != null ? (int)(value * clip.frequency) : 0;
        }

        public void Play() { isPlaying = clip != null; _position = 0; _last = new float[0]; }
        public void Stop() => isPlaying = false;
        /// <summary>
        /// This replaces the source's clip and restarts playback. Unity plays the clip alongside
        /// whatever the source is already playing and leaves clip unchanged.
        /// </summary>
        public void PlayOneShot(AudioClip c) { clip = c; Play(); }

        /// <summary>What this source last put out: its clip at the volume its last frame played at, silent when muted or stopped.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            // The channel argument is ignored, and channel 0 of the clip is always given, where
            // Unity gives the channel asked for.
            if (_last.Length < samples.Length) _last = Next(samples.Length);
            float gain = isPlaying && !mute ? _playedVolume : 0f;
            for (int i = 0; i < samples.Length; i++) samples[i] = _last[i] * gain;
        }

        private float[] Next(int count)
        {
            if (clip == null) return new float[count];
            float[] block = clip.Read(_position, count);
            return block;
        }

        /// <summary>Moves the play head on by one frame's worth of samples.</summary>
        internal void Advance(float dt)
        {
            _playedVolume = volume;
            if (!isPlaying || clip == null || clip.frequency == 0) return;
            _position += (int)(dt * clip.frequency * pitch);
            _last = new float[0];
            if (_position >= clip.samples)
            {
                if (loop) _position %= clip.samples;
                else isPlaying = false;
            }
        }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }

        /// <summary>The sum of every playing source after its mixer group and the listener's pause.</summary>
        public static void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            float[] one = new float[samples.Length];
            foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (!s.isActiveAndEnabled || (pause && !s.ignoreListenerPause)) continue;
                s.GetOutputData(one, channel);
                float gain = s.outputAudioMixerGroup != null ? s.outputAudioMixerGroup.Gain() : 1f;
                for (int i = 0; i < samples.Length; i++) samples[i] += one[i] * gain;
            }
        }

        internal static void Advance(float dt)
        {
            foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (!pause || s.ignoreListenerPause) s.Advance(dt);
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        /// <summary>
        /// This always answers true and accepts any name, where Unity answers false for a parameter
        /// the mixer does not expose.
        /// </summary>
        public bool SetFloat(string name, float value) { _floats[name] = value; return true; }

        public bool GetFloat(string name, out float value) => _floats.TryGetValue(name, out value);

        public AudioMixerGroup[] FindMatchingGroups(string subPath) => _groups.Where(g => g.name.Contains(subPath)).ToArray();

        /// <summary>Adds a group whose level is the mixer parameter <paramref name="volumeParameter"/> in dB.</summary>
        public AudioMixerGroup AddGroup(string name, string volumeParameter)
        {
            AudioMixerGroup g = new AudioMixerGroup { name = name, audioMixer = this, VolumeParameter = volumeParameter };
            _groups.Add(g);
            return g;
        }
    }

    public sealed class AudioMixerGroup : Object
    {
        internal string VolumeParameter;

        public AudioMixer audioMixer { get; internal set; }

        internal float Gain() => audioMixer.GetFloat(VolumeParameter, out float db) ? (float)Math.Pow(10, db / 20) : 1f;
    }
}
