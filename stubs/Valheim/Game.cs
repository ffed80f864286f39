// Stand-in for the game's own classes (Valheim's assembly_valheim): only the members the mod calls,
// in the global namespace as the game has them. The methods the mod patches are kept from inlining,
// so Harmony can patch them on this runtime.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>The game's stored preferences: a plain key = value file the host points at.</summary>
public static class PlatformPrefs
{
    private static readonly Dictionary<string, float> Floats = new Dictionary<string, float>();

    public static string FilePath { get; set; }

    public static float GetFloat(string key, float defaultValue) => Floats.TryGetValue(key, out float v) ? v : defaultValue;

    public static void SetFloat(string key, float value) => Floats[key] = value;

    public static void Load()
    {
        Floats.Clear();
        if (FilePath == null || !File.Exists(FilePath)) return;
        foreach (string line in File.ReadAllLines(FilePath))
        {
            string[] kv = line.Split('=');
            if (kv.Length == 2) Floats[kv[0].Trim()] = float.Parse(kv[1], CultureInfo.InvariantCulture);
        }
    }

    public static void Save()
    {
        if (FilePath == null) return;
        File.WriteAllLines(FilePath, Floats.Select(p => p.Key + " = " + p.Value.ToString(CultureInfo.InvariantCulture)));
    }
}

/// <summary>Owns the mixer and the ambient, wind and shield-hum loops.</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    private AudioSource m_ambientLoopSource;
    private AudioSource m_windLoopSource;
    private AudioSource m_shieldHumSource;
    private float m_ambientVol = 0.3f;
    private static float s_sfxVolume = 1f;

    /// <summary>The game's effects volume; the mixer's SfxVol follows it in dB.</summary>
    public static float GetSFXVolume() => s_sfxVolume;

    public static void SetSFXVolume(float volume)
    {
        s_sfxVolume = volume;
        if (instance != null) instance.m_masterMixer.SetFloat("SfxVol", volume > 0f ? 20f * Mathf.Log10(volume) : -80f);
    }

    /// <summary>Sets up the mixer groups and one looping source each for ambience, wind and the shield hum.</summary>
    private void Awake()
    {
        instance = this;
        m_masterMixer = new AudioMixer { name = "Master" };
        AudioMixerGroup sfx = m_masterMixer.AddGroup("SFX", "SfxVol");
        m_masterMixer.AddGroup("GUI", "GuiVol");
        m_masterMixer.AddGroup("Music", "MusicVol");
        m_masterMixer.SetFloat("GuiVol", 0f);
        m_ambientLoopSource = Loop("ambient", sfx);
        m_windLoopSource = Loop("wind", sfx);
        m_shieldHumSource = Loop("shield_hum", sfx);
        m_shieldHumSource.volume = 0.6f;
        SetSFXVolume(PlatformPrefs.GetFloat("SfxVolume", 1f));
    }

    /// <summary>
    /// Each loop here is a generated one-second tone (44,100 samples at 44.1 kHz, amplitude 0.3),
    /// not the game's recorded audio.
    /// </summary>
    private AudioSource Loop(string name, AudioMixerGroup group)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.loop = true;
        source.outputAudioMixerGroup = group;
        source.volume = 0f;
        source.clip = AudioClip.Create(name, 44100, 1, 44100, false);
        source.clip.SetData(Enumerable.Range(0, 44100).Select(i => 0.3f * Mathf.Sin(i * 0.05f)).ToArray(), 0);
        return source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_ambientLoopSource.Play();
        m_windLoopSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateAmbientLoop(dt);
        UpdateWindAmbience(dt);
        UpdateShieldHum();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAmbientLoop(float dt) => m_ambientLoopSource.volume = m_ambientVol;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindAmbience(float dt) => m_windLoopSource.volume = 0.5f;

    /// <summary>The hum plays while the player stands near a shield generator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShieldHum()
    {
        Player p = Player.m_localPlayer;
        bool near = p != null && ZNetScene.instance != null && ZNetScene.instance.Live.Any(g => g != null && g.name.StartsWith("piece_shieldgenerator") && Vector3.Distance(g.transform.position, p.transform.position) < 20f);
        if (near && !m_shieldHumSource.isPlaying) m_shieldHumSource.Play();
        if (!near) m_shieldHumSource.Stop();
    }
}

/// <summary>A sound effect: each frame it sets its source's volume back to its own level.</summary>
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public float m_vol = 1f;
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake && m_audioSource != null) m_audioSource.Play();
    }

    private void Update() => CustomUpdate(Time.deltaTime);

    public void Play()
    {
        AudioSource source = m_audioSource != null ? m_audioSource : GetComponent<AudioSource>();
        if (source != null) source.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float dt)
    {
        if (m_audioSource != null) m_audioSource.volume = m_vol;
    }
}

/// <summary>Fades a source in over its first second.</summary>
public class EffectFade : MonoBehaviour
{
    public float m_fadeDuration = 1f;
    public float m_vol = 1f;
    private AudioSource m_audioSource;
    private float m_time;

    private void Awake() => m_audioSource = GetComponentInChildren<AudioSource>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_audioSource != null) m_audioSource.volume = m_vol * Mathf.Clamp01(m_time / m_fadeDuration);
    }
}

/// <summary>Plays the music of the place the player is in, or none.</summary>
public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public bool m_loop = true;
        public bool m_enabled = true;

        public override string ToString() => m_name;
    }

    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    private AudioSource m_musicSource;
    private NamedMusic m_currentMusic;
    private NamedMusic m_queuedMusic;
    private string m_locationMusic;
    private string m_randomEventMusic;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.outputAudioMixerGroup = AudioMan.instance?.m_masterMixer.FindMatchingGroups("Music").FirstOrDefault();
    }

    /// <summary>A place asks for its music; the last ask of a frame wins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocationMusic(string name) => m_locationMusic = name;

    private void Update() => UpdateMusic(Time.deltaTime);

    /// <summary>Starts the wanted track when it changes, then clears the location ask for the next frame.</summary>
    private void UpdateMusic(float dt)
    {
        string wanted = m_randomEventMusic ?? m_locationMusic;
        m_queuedMusic = wanted != null ? m_music.FirstOrDefault(m => m.m_name == wanted) : null;
        if (m_queuedMusic != null && m_queuedMusic != m_currentMusic) StartMusic(m_queuedMusic);
        if (m_queuedMusic == null && m_currentMusic != null) StopMusic();
        if (m_currentMusic != null) m_musicSource.volume = m_currentMusic.m_volume * m_masterMusicVolume;
        m_locationMusic = null;
    }

    private void StopMusic()
    {
        m_musicSource.Stop();
        m_currentMusic = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartMusic(NamedMusic music)
    {
        m_currentMusic = music;
        m_musicSource.clip = music.m_clips.FirstOrDefault();
        m_musicSource.loop = music.m_loop;
        m_musicSource.Play();
    }
}

/// <summary>A place with music: while the player is inside its radius it asks MusicMan for it.</summary>
public class MusicVolume : MonoBehaviour
{
    public string m_musicName = "";
    public float m_radius = 10f;
    public float m_musicChance = 1f;
    public bool m_musicCanRepeat = true;
    public int m_maxPlaysPerActivation;
    public bool m_loopMusic;
    private bool m_lastWasInside;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player p = Player.m_localPlayer;
        m_lastWasInside = p != null && Vector3.Distance(p.transform.position, transform.position) <= m_radius;
        if (m_lastWasInside) PlayMusic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayMusic()
    {
        if (MusicMan.instance != null) MusicMan.instance.LocationMusic(m_musicName);
    }
}

public class ZNetView : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";

    private void Awake() => s_characters.Add(this);

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_debugFly;
    public string m_playerName = "Viking";

    public string GetPlayerName() => m_playerName;

    public bool m_ghostMode;
    public bool m_godMode;

    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public bool IsFlying() => m_debugFly;
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
}

/// <summary>The world's prefabs by name, and the objects made from them.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    internal IEnumerable<GameObject> Live => Resources.FindObjectsOfTypeAll<ZNetView>().Select(v => v.gameObject).Where(g => !m_prefabs.Contains(g));

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private Vector3 m_referencePosition;

    private void Awake() => instance = this;

    /// <summary>
    /// Only stored here; in the game this position decides which zones around it stay loaded.
    /// </summary>
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;
}

/// <summary>Flat ground at height zero.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    /// <summary>
    /// Always 0 here, where the game's ZoneSystem gives the terrain height under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => 0f;
}

/// <summary>Markers the test hooks look for on world objects.</summary>
public class TeleportWorld : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
