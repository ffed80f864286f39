// The game's part for the example host and the tests: a small stand-in world with the game's
// managers, a player, some sound prefabs and two places with music, then BepInEx starting
// KydlCore and the mod.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using KydlCore.Common;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Example
{
    internal static class ExampleWorld
    {
        internal const float FrameSeconds = 1f / 30f;

        internal static GameObject Manager { get; private set; }

        /// <summary>Starts the plugins with their files under <paramref name="root"/>, then builds the world.</summary>
        internal static void Start(string root)
        {
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            PlatformPrefs.FilePath = Path.Combine(root, "prefs.txt");
            PlatformPrefs.Load();
            StartPlugins();

            GameObject game = new GameObject("_GameMain");
            game.AddComponent<AudioMan>();
            MusicMan music = game.AddComponent<MusicMan>();
            game.AddComponent<ZNet>();
            game.AddComponent<ZoneSystem>();
            ZNetScene scene = game.AddComponent<ZNetScene>();
            foreach (string name in new[] { "ssst_track_a", "ssst_track_b" })
            {
                music.m_music.Add(new MusicMan.NamedMusic { m_name = name, m_clips = new[] { Tone(name, 220f, 0.2f) } });
            }

            scene.m_prefabs.Add(Sound("sfx_thunder", Tone("thunder_01", 60f, 0.8f)));
            scene.m_prefabs.Add(Sound("sfx_wolf_cub_howl", Tone("wolf_cub_howl", 700f, 0.3f)));
            scene.m_prefabs.Add(Sound("sfx_hen_love", Tone("hen_love", 900f, 0.2f)));
            scene.m_prefabs.Add(Sound("sfx_chop", Tone("chop_01", 300f, 0.05f)));
            GameObject portal = Sound("vfx_portal_activate", Tone("portal_hum", 110f, 0.4f));
            portal.AddComponent<EffectFade>();
            portal.AddComponent<TeleportWorld>();
            scene.m_prefabs.Add(portal);
            scene.m_prefabs.Add(Sound("piece_shieldgenerator", Tone("shield_start", 150f, 0.4f)));
            scene.m_prefabs.Add(Creature("Wolf_cub", Tone("wolf_cub_voice", 650f, 0.2f)));
            scene.m_prefabs.Add(Creature("Hen", Tone("hen_voice", 850f, 0.15f)));
            scene.m_prefabs.Add(Creature("Wolf", Tone("wolf_voice", 400f, 0.3f)));

            GameObject player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            Player.m_localPlayer = player.AddComponent<Player>();

            Place("ssst_place_a", "ssst_track_a", new Vector3(30f, 0f, 0f));
            Place("ssst_place_b", "ssst_track_b", new Vector3(45f, 0f, 0f));
        }

        /// <summary>BepInEx's part: a manager object, then KydlCore and the mod on it.</summary>
        internal static void StartPlugins()
        {
            Manager = new GameObject("BepInEx_Manager");
            Chainloader.Start(Manager, typeof(KydlCorePlugin), typeof(Plugin));
        }

        /// <summary>Runs <paramref name="frames"/> engine frames.</summary>
        internal static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) Time.Frame(FrameSeconds);
        }

        /// <summary>Quits the game: the plugins are destroyed, as BepInEx's manager object is.</summary>
        internal static void Stop()
        {
            Object.Destroy(Manager);
            PlatformPrefs.Save();
        }

        /// <summary>A one-second looping sine clip of the given pitch and peak.</summary>
        internal static AudioClip Tone(string name, float hertz, float peak)
        {
            AudioClip clip = AudioClip.Create(name, 44100, 1, 44100, false);
            clip.SetData(Enumerable.Range(0, 44100).Select(i => peak * Mathf.Sin(2f * Mathf.PI * hertz * i / 44100f)).ToArray(), 0);
            return clip;
        }

        private static GameObject Sound(string name, AudioClip clip)
        {
            GameObject prefab = Prefab(name);
            AudioSource source = prefab.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.outputAudioMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").First();
            prefab.AddComponent<ZSFX>();
            return prefab;
        }

        /// <summary>A creature with a looping voice of its own.</summary>
        private static GameObject Creature(string name, AudioClip voice)
        {
            GameObject prefab = Sound(name, voice);
            prefab.AddComponent<Character>().m_name = name;
            return prefab;
        }

        /// <summary>Prefabs sit inactive, so nothing on them wakes until a copy is made.</summary>
        private static GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name) { IsAsset = true };
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        private static void Place(string name, string track, Vector3 at)
        {
            GameObject place = new GameObject(name);
            place.transform.position = at;
            MusicVolume volume = place.AddComponent<MusicVolume>();
            volume.m_musicName = track;
            volume.m_radius = 20f;
        }
    }
}
