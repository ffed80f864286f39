/*
 * Builds two looping music volumes 5 m and 20 m to the player's right, each with one of the first
 * two usable MusicMan tracks, and stores the chosen overlap mode in ModSettings. Enter triggers a
 * volume's PlayMusic by reflection and reports whether PoiMusic allowed or blocked it. Other hooks
 * read which track MusicMan holds as location music or is playing, and can set or clear a boss
 * event tune. Tracks and Volumes are shared state: Setup fills them, and Teardown, called by setup
 * and reset, empties them and silences MusicMan.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Features.Music.Domain;
using SuperSoundSliderThingPlus.Features.Music.Infrastructure;

namespace SuperSoundSliderThingPlus.Testing.TestHooks;

/// <summary>
/// In-game support for testing POI music overlap: builds two music volumes, plays each on request
/// and reads back which track is playing.
/// </summary>
internal static class PoiTestHooks
{
    /// <summary>
    /// Handles to private MusicMan and MusicVolume members, resolved once when the class is first
    /// used.
    /// </summary>
    static readonly MethodInfo Play = AccessTools.Method(typeof(MusicVolume), "PlayMusic");
    static readonly MethodInfo Stop = AccessTools.Method(typeof(MusicMan), "StopMusic");
    static readonly AccessTools.FieldRef<MusicMan, string> Location = AccessTools.FieldRefAccess<MusicMan, string>("m_locationMusic");
    static readonly AccessTools.FieldRef<MusicMan, string> EventMusic = AccessTools.FieldRefAccess<MusicMan, string>("m_randomEventMusic");
    static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> Current = AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_currentMusic");
    static readonly AccessTools.FieldRef<MusicMan, AudioSource> Source = AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");
    static readonly AccessTools.FieldRef<MusicMan, List<MusicMan.NamedMusic>> Music = AccessTools.FieldRefAccess<MusicMan, List<MusicMan.NamedMusic>>("m_music");

    static readonly List<GameObject> Volumes = new List<GameObject>();
    /// <summary>
    /// Holds the track names for A (index 0) and B (index 1); Located and Playing compare against
    /// them.
    /// </summary>
    static readonly string[] Tracks = new string[2];

    [TestHook("SuperSoundSliderThingPlus.poi.setup")]
    static string Setup(string mode)
    {
        // Teardown runs first and also clears Tracks, so the duplicate check below starts from
        // nothing and an earlier failed setup leaves no volume behind.
        Teardown();
        // The mode name is matched ignoring case.
        if (!Enum.TryParse(mode, true, out MusicOverlapMode poiMode))
        {
            return "Failed: unknown mode '" + mode + "'";
        }
        Player player = Player.m_localPlayer;
        MusicMan music = MusicMan.instance;
        if (player == null || music == null)
        {
            return "Failed: no player or MusicMan";
        }
        ModSettings.PoiOverlap.Value = poiMode;

        // Two real, enabled tracks; boss tracks and the ones in NotForPoi are passed over.
        int found = 0;
        // Takes the first two tracks in MusicMan's list order that are enabled, have clips, pass
        // IsUsable and differ in name from the one already picked.
        foreach (MusicMan.NamedMusic track in Music(music))
        {
            if (found < 2 && track != null && track.m_enabled && track.m_clips != null && track.m_clips.Length > 0 &&
                IsUsable(track.m_name) && Array.IndexOf(Tracks, track.m_name) < 0)
            {
                Tracks[found++] = track.m_name;
            }
        }
        if (found < 2)
        {
            return "Failed: MusicMan has fewer than two usable tracks";
        }

        // Both volumes have a 40 m radius, so both reach the player's spot, which is 5 m from A
        // and 20 m from B.
        Volumes.Add(Build("ssst_poiA", Tracks[0], player.transform.position + Vector3.right * 5f));
        Volumes.Add(Build("ssst_poiB", Tracks[1], player.transform.position + Vector3.right * 20f));
        ModLog.Info("PoiTestHooks: set up A=" + Tracks[0] + " (5 m) and B=" + Tracks[1] + " (20 m), mode " + poiMode);
        return "A=" + Tracks[0] + " B=" + Tracks[1] + " mode " + poiMode;
    }

    [TestHook("SuperSoundSliderThingPlus.poi.enter")]
    static string Enter(string which)
    {
        // Only "A" and "B" are accepted, case-sensitive, and either one fails until setup has
        // built the volumes.
        int index = which == "A" ? 0 : which == "B" ? 1 : -1;
        if (index < 0 || index >= Volumes.Count || MusicMan.instance == null)
        {
            return "Failed: no volume '" + which + "'";
        }
        // If the decision counter is unchanged after PlayMusic, the call never reached a PoiMusic
        // decision; otherwise LastAllowed gives its outcome.
        int before = PoiMusic.Decisions;
        // Driven directly rather than by walking into the collider.
        Play.Invoke(Volumes[index].GetComponent<MusicVolume>(), null);
        if (PoiMusic.Decisions == before)
        {
            return "no decision";
        }
        return PoiMusic.LastAllowed ? "allowed" : "blocked";
    }

    [TestHook("SuperSoundSliderThingPlus.poi.location")]
    static string Located()
    {
        // Maps MusicMan's location music to A or B; null or empty gives "none".
        string location = MusicMan.instance != null ? Location(MusicMan.instance) : null;
        if (string.IsNullOrEmpty(location))
        {
            return "none";
        }
        if (location == Tracks[0])
        {
            return "A";
        }
        if (location == Tracks[1])
        {
            return "B";
        }
        return "other: " + location;
    }

    [TestHook("SuperSoundSliderThingPlus.poi.playing")]
    static bool Playing(string which)
    {
        MusicMan music = MusicMan.instance;
        MusicMan.NamedMusic current = music != null ? Current(music) : null;
        AudioSource source = music != null ? Source(music) : null;
        // Any value other than "A" checks track B.
        string expected = which == "A" ? Tracks[0] : Tracks[1];
        bool playing = PoiMusic.IsActive(music, expected);
        // The current track, the source's state and the location are logged, so a failure shows
        // which of those is off.
        ModLog.Every("PoiTestHooks.playing", 1d,
            "PoiTestHooks.playing(" + which + "): wanted '" + expected + "', current '" + (current != null ? current.m_name : "<none>") + "', source playing " + (source != null && source.isPlaying) +
            ", source volume " + (source != null ? source.volume.ToString("0.###") : "<none>") +
            ", location '" + (music != null ? Location(music) : "<none>") + "' -> " + playing);
        return playing;
    }

    [TestHook("SuperSoundSliderThingPlus.poi.boss")]
    static string Boss(bool on)
    {
        if (MusicMan.instance == null)
        {
            return "Failed: no MusicMan";
        }
        // Sets the event music field directly; null turns it off, as Teardown also does.
        EventMusic(MusicMan.instance) = on ? "boss_ssst_test" : null;
        return on ? "boss music on" : "boss music off";
    }

    [TestHook("SuperSoundSliderThingPlus.poi.reset")]
    static string Reset()
    {
        Teardown();
        return "clean";
    }

    // Tracks with these words are left out of the test.
    static readonly string[] NotForPoi = { "intro", "menu", "respawn", "combat", "wakeup", "boss", "sail", "ocean" };

    /// <summary>
    /// A name is rejected when it is empty, when MusicOverlapRules counts it as a boss track, or
    /// when it contains a NotForPoi word in any case, as "Combat_Loop" does.
    /// </summary>
    static bool IsUsable(string name)
    {
        if (string.IsNullOrEmpty(name) || MusicOverlapRules.IsBossTrack(name))
        {
            return false;
        }
        foreach (string word in NotForPoi)
        {
            if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
        }
        return true;
    }

    // A volume that may play its looping track again and again, so it can be entered repeatedly.
    static GameObject Build(string name, string track, Vector3 at)
    {
        GameObject go = new GameObject(name) { transform = { position = at } };
        MusicVolume volume = go.AddComponent<MusicVolume>();
        volume.m_musicName = track;
        volume.m_radius = 40f;
        volume.m_musicChance = 1f;
        volume.m_musicCanRepeat = true;
        volume.m_maxPlaysPerActivation = 0;
        volume.m_loopMusic = true;
        AccessTools.FieldRefAccess<MusicVolume, bool>("m_lastWasInside")(volume) = true;
        return go;
    }

    /// <summary>
    /// Clears event and location music and stops MusicMan before destroying the volumes, so no test
    /// track carries into the next setup. It then resets the picked tracks and PoiMusic's caller
    /// and remembered track.
    /// </summary>
    static void Teardown()
    {
        MusicMan music = MusicMan.instance;
        if (music != null)
        {
            EventMusic(music) = null;
            Location(music) = null;
            Stop.Invoke(music, null);
        }
        foreach (GameObject volume in Volumes)
        {
            if (volume != null)
            {
                UnityEngine.Object.Destroy(volume);
            }
        }
        Volumes.Clear();
        Array.Clear(Tracks, 0, Tracks.Length);
        PoiMusic.Caller = null;
        PoiMusic.ForgetTrack();
    }
}
