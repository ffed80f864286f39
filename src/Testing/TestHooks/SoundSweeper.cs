using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using SuperSoundSliderThingPlus.Integrations.Harmony;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Audio;

namespace SuperSoundSliderThingPlus.Testing.TestHooks
{
    // Walks every ZSFX sound prefab: each is spawned in front of the player, played, and
    // checked for whether its AudioSource is playing, whether it sits in a mixer group, and
    // whether the applied volume matches its category factor. The per-prefab record goes
    // into the game log.
    sealed class SoundSweeper : MonoBehaviour
    {
        /// <summary>
        /// Frames to wait after Play before the first check.
        /// </summary>
        const int FramesPerSound = 3;
        // A prefab that has not started playing after the first frames, or has no sample of
        // the applied volume yet, gets up to this much more time before it is read.
        const float LateSeconds = 0.5f;

        /// <summary>
        /// Only one sweep exists at a time; a new Begin destroys the old one and stops its
        /// coroutine.
        /// </summary>
        static SoundSweeper _current;
        // The sound being read now, destroyed with the sweep if a new Begin cuts it short.
        GameObject _spawned;
        internal string Summary { get; private set; } = "not started";
        internal bool Done { get; private set; }

        internal static bool Begin()
        {
            if (Player.m_localPlayer == null) return false;
            if (_current != null && _current._spawned != null) Destroy(_current._spawned);
            if (_current != null) Destroy(_current.gameObject);
            _current = new GameObject("SSST_SoundSweep").AddComponent<SoundSweeper>();
            _current.StartCoroutine(_current.Run());
            return true;
        }

        internal static string State()
        {
            return _current == null ? "not started" : _current.Summary;
        }

        internal static bool IsDone()
        {
            return _current != null && _current.Done;
        }

        IEnumerator Run()
        {
            List<GameObject> prefabs = new List<GameObject>();
            // This search also returns inactive objects and assets, not only live scene objects.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Asset objects have no scene; scene objects are live game state and must not be
                // instantiated as if they were prefabs.
                if (go.scene.IsValid()) continue;
                if (go.GetComponent<ZSFX>() == null || go.GetComponent<AudioSource>() == null) continue;
                prefabs.Add(go);
            }
            // An ordinal sort keeps the order the same from run to run, whatever the culture.
            prefabs.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            SortedDictionary<string, int> groups = new SortedDictionary<string, int>();
            SortedDictionary<string, int> categories = new SortedDictionary<string, int>();
            int played = 0, notPlaying = 0, noGroup = 0, ratioWrong = 0, late = 0;
            // Worked out once, so every sound spawns at the same spot 6 m ahead of where the
            // player stood at the start.
            Vector3 position = Player.m_localPlayer.transform.position
                + Player.m_localPlayer.transform.forward * 6f;
            ModLog.Info("SWEEP start: " + prefabs.Count + " sound prefabs, game master volume "
                + GameVolume.Master().ToString("F2"));
            foreach (GameObject prefab in prefabs)
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                _spawned = go;
                ZSFX sfx = go.GetComponent<ZSFX>();
                AudioSource source = go.GetComponent<AudioSource>();
                // A clip that plays on awake is not started a second time.
                if (sfx != null && !sfx.m_playOnAwake) sfx.Play();
                for (int i = 0; i < FramesPerSound; i++) yield return null;

                // Give a prefab that has not begun playing (or has no volume sample yet) a
                // bounded extra wait before judging it.
                if (go == null) continue; // destroyed before it could be read
                float waited = 0f;
                // Waits while the source is silent or has no sample yet. Unscaled time keeps a
                // slowed or paused game from stretching the wait.
                while (waited < LateSeconds && go != null
                    && (!source.isPlaying
                        || !ZsfxCustomUpdatePatch.TryGetLast(sfx, out _, out _, out _)))
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                if (go == null) continue;
                // Counts every prefab that entered the wait, whether or not it started playing
                // afterwards.
                if (waited > 0f) late++;

                SoundCategory last;
                float rawLast, scaledLast;
                bool sampled = ZsfxCustomUpdatePatch.TryGetLast(sfx, out last, out rawLast, out scaledLast);
                string group = source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "(none)";
                bool isPlaying = source.isPlaying;
                // -1 marks "no sample", so it is never compared against a factor.
                float expected = sampled ? SoundLevels.Factor(last) : -1f;
                // -1 when the raw volume is too small to divide by. Example: raw 0.8 and scaled
                // 0.4 give a ratio of 0.5.
                float ratio = sampled && rawLast > 0.0005f ? scaledLast / rawLast : -1f;
                // Only a measured ratio that differs from the category factor counts as wrong.
                bool ok = !sampled || ratio < 0f || Math.Abs(ratio - expected) <= 0.02f;
                played++;
                if (!isPlaying) notPlaying++;
                if (group == "(none)") noGroup++;
                if (!ok) ratioWrong++;
                Increment(groups, group);
                Increment(categories, sampled ? last.ToString() : "unseen");
                ModLog.Info("SWEEP " + prefab.name
                    + " (root " + prefab.transform.root.name + ")"
                    + " | group " + group
                    + " | " + (isPlaying ? "playing" : "not playing")
                    + " | category " + (sampled ? last.ToString() : "unseen")
                    + " | raw " + rawLast.ToString("F3") + " scaled " + scaledLast.ToString("F3")
                    + " ratio " + ratio.ToString("F3") + " expected " + expected.ToString("F3")
                    + (ok ? string.Empty : " | WRONG")
                    + " | played volume " + (scaledLast * GameVolume.Sfx()).ToString("F3")
                    + " (scaled x mixer " + GameVolume.Sfx().ToString("F2") + ")");

                UnityEngine.Object.Destroy(go);
                // One frame between prefabs gives the Destroy time to take effect.
                yield return null;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(played).Append(" sounds, ").Append(notPlaying)
                .Append(" not playing even after waiting up to " + LateSeconds.ToString() + " s (")
                .Append(late).Append(" needed the longer wait), ").Append(noGroup)
                .Append(" without a mixer group (the master cannot reach them), ")
                .Append(ratioWrong).Append(" with a wrong category factor; groups ")
                .Append(Join(groups)).Append("; categories ").Append(Join(categories));
            Summary = sb.ToString();
            ModLog.Info("SWEEP done: " + Summary);
            Done = true;
        }

        /// <summary>
        /// A missing key reads as 0, so its first increment stores 1.
        /// </summary>
        static void Increment(SortedDictionary<string, int> map, string key)
        {
            int current;
            map.TryGetValue(key, out current);
            map[key] = current + 1;
        }

        /// <summary>
        /// Produces "key count" pairs in key order, separated by ", ". An empty map gives an empty
        /// string.
        /// </summary>
        static string Join(SortedDictionary<string, int> map)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> pair in map)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(pair.Key).Append(' ').Append(pair.Value);
            }
            return sb.ToString();
        }
    }
}
