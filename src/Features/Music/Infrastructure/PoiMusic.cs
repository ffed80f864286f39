/*
 * Decides, each time a soundmark (a MusicVolume) tries to take over the game's MusicMan, whether
 * it may, and keeps the list of soundmarks that registered themselves on wake. Allow reads
 * MusicMan's private fields through Harmony field refs: current, queued and location tracks, the
 * random-event track and the audio source. From these it works out whether boss or event music is
 * on and whether the last POI track it allowed is still active. It measures the player's distance
 * to the calling soundmark and to the nearest other one the player stands in, then hands the
 * verdict to MusicOverlapRules.Allow. Caller must be set before Allow runs, or no distance
 * comparison is made. Allow writes the remembered track and time, OtherPoiTrackActive reads and
 * may clear them, and ForgetTrack and Reset wipe them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Music.Domain;
using UnityEngine;
using static KydlCore.Common.ModLog;

namespace SuperSoundSliderThingPlus.Features.Music.Infrastructure
{
    /// <summary>
    /// Which soundmark's music is allowed to play, and when a second may start
    /// alongside it. Every <c>MusicVolume</c> in the world registers itself here on wake;
    /// Valheim's own <c>MusicMan.UpdateMusic</c> carries the verdict out through
    /// <see cref="MusicFeature"/>.
    /// </summary>
    internal static class PoiMusic
    {
        /// <summary>Every soundmark currently awake.</summary>
        private static readonly List<MusicVolume> Volumes = new List<MusicVolume>();

        /// <summary>Valheim's own read of whether the player is inside that soundmark's collider.</summary>
        private static readonly AccessTools.FieldRef<MusicVolume, bool> Inside =
            AccessTools.FieldRefAccess<MusicVolume, bool>("m_lastWasInside");
        /// <summary>
        /// The location track's name is only tested for "boss" by IsBossTrack.
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicMan, string> LocationName =
            AccessTools.FieldRefAccess<MusicMan, string>("m_locationMusic");
        /// <summary>
        /// Any non-empty random-event track name counts as blocking music, whatever it is called.
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicMan, string> EventName =
            AccessTools.FieldRefAccess<MusicMan, string>("m_randomEventMusic");
        /// <summary>
        /// Its m_name is compared with the remembered POI track and tested for "boss".
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> CurrentTrack =
            AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_currentMusic");
        /// <summary>
        /// Only isPlaying is read from this source, to tell a named current track from one that has
        /// stopped.
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicMan, AudioSource> Source =
            AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");
        /// <summary>
        /// A queued track counts as active before it starts playing, so a POI track waiting to
        /// start still blocks another.
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> QueuedTrack =
            AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_queuedMusic");

        /// <summary>
        /// Seconds to believe a soundmark's own music is still playing after it was allowed:
        /// a real track takes a moment to reach <see cref="AudioSource.isPlaying"/>
        /// after the gate allows it.
        /// </summary>
        private const float GraceSeconds = 2f;

        /// <summary>
        /// The last verdict text, such as "allowed X" or "blocked X"; starting empty means the
        /// first verdict is always logged at Info level.
        /// </summary>
        private static string _lastOutcome = string.Empty;

        /// <summary>The POI track we last let seize the player's MusicMan, and when.</summary>
        private static string _poiTrack = string.Empty;
        /// <summary>
        /// Starting at -100 keeps the grace window shut from the start: at unscaledTime 0 the gap
        /// is 100 seconds, well over the 2 seconds GraceSeconds allows.
        /// </summary>
        private static float _poiTrackAt = -100f;

        /// <summary>
        /// The soundmark whose <c>UpdateMusic</c> is running, for the Prefix to read.
        /// </summary>
        internal static MusicVolume Caller { get; set; }

        /// <summary>
        /// The number of soundmarks currently in the list.
        /// </summary>
        internal static int Registered => Volumes.Count;

        /// <summary>How many gate checks ran.</summary>
        internal static int Decisions { get; private set; }

        /// <summary>What the last gate check said.</summary>
        internal static bool LastAllowed { get; private set; }

        /// <summary>A new soundmark woke up. <returns>Added.</returns></summary>
        internal static bool Register(MusicVolume volume)
        {
            // Null and duplicate volumes are refused, so each soundmark is held once and
            // NearestOther measures it once.
            if (volume == null || Volumes.Contains(volume)) { if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(Register)}: returns false (line 35) - inputs (volume={volume})"); return false; }
            Volumes.Add(volume);
            if (RuleLog.IsOn()) Verbose($"PoiMusic.Register: '{volume.name}' music '{volume.m_musicName}' ({Volumes.Count} known)");
            return true;
        }

        /// <summary>A soundmark went away. <returns>Removed.</returns></summary>
        internal static bool Unregister(MusicVolume volume)
        {
            // Remove returns false for a volume that was never registered or was already removed.
            bool removed = Volumes.Remove(volume);
            // Allow would otherwise measure distance from a soundmark that is no longer in the
            // list.
            if (Caller == volume) Caller = null; // do not keep it alive past its life
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(Unregister)}: removed={removed} ({Volumes.Count} known)");
            return removed;
        }

        /// <summary>
        /// May <paramref name="name"/>'s soundmark seize the player's MusicMan right now?
        /// <paramref name="music"/> is the MusicMan it is trying to take over.
        /// Always true while the feature is off.
        /// </summary>
        internal static bool Allow(MusicMan music, string name)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(Allow)}(music={music}, name={name})");
            // Caller is read once so the whole decision uses the same soundmark, even if the
            // property changes meanwhile.
            MusicVolume caller = Caller;
            // A missing MusicMan or an empty track name also returns true, and none of the state
            // below (counters, remembered track) changes.
            if (!MusicFeature.Running || !ModSettings.PoiMusicOn || music == null || string.IsNullOrEmpty(name))
            {
                if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(Allow)}: returns true (line 57) - inputs (music={music}, name={name})");
                return true; // feature off: Valheim's behaviour
            }

            // With no local player the position falls back to the origin, but then own is 0 and
            // nearestOther is infinite, so that position is never used.
            Player player = Player.m_localPlayer;
            Vector3 here = player != null ? player.transform.position : Vector3.zero;
            // NamedMusic's own playlist name.
            MusicMan.NamedMusic current = CurrentTrack(music);
            // A null name is safe here because IsBossTrack returns false for null or empty.
            string currentName = current != null ? current.m_name : null;
            string location = LocationName(music);
            AudioSource source = Source(music);
            // Boss music, or any world event's music, blocks every soundmark.
            bool bossMusicActive = MusicOverlapRules.IsBossTrack(currentName) || MusicOverlapRules.IsBossTrack(location)
                                   || !string.IsNullOrEmpty(EventName(music));
            // This runs before the remembered track is updated below, so it sees the previous
            // allowed track, and it may clear that record.
            bool otherPlaying = OtherPoiTrackActive(music, name, currentName, source);

            // Own distance is 0 when there is no caller or no player, which the closest-wins rule
            // can never beat.
            float own = caller != null && player != null ? Vector3.Distance(caller.transform.position, here) : 0f;
            float nearestOther = player != null ? NearestOther(caller, name, here) : float.PositiveInfinity;
            // With a null caller, NearestOther would skip no soundmark by reference; infinity
            // instead lets the closest rule allow: own 0, nearest infinity, 0 is not beaten.
            if (caller == null) nearestOther = float.PositiveInfinity; // the comparison needs a caller yet
            // A missing config entry gives the enum value 0.
            MusicOverlapMode mode = ModSettings.PoiOverlap != null ? ModSettings.PoiOverlap.Value : default;

            bool allow = MusicOverlapRules.Allow(mode, bossMusicActive, otherPlaying, own, nearestOther);
            // Only an allowed track is remembered, with unscaled time so game pause or time scale
            // does not stretch the grace window; a block leaves the earlier record as it was.
            if (allow) { _poiTrack = name; _poiTrackAt = Time.unscaledTime; }
            Decisions++;
            LastAllowed = allow;
            // Report gets the same inputs the rule saw, so the log shows why the verdict came out
            // as it did.
            Report(name, allow, mode, bossMusicActive, otherPlaying, own, nearestOther, currentName);
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(Allow)}: returns {allow} (line 72)");
            return allow;
        }

        /// <summary>
        /// Is another soundmark's track still playing, queued, or allowed within the grace period?
        /// </summary>
        internal static bool OtherPoiTrackActive(MusicMan music, string name, string current, AudioSource source)
        {
            // A soundmark asking with the remembered name is never blocked by itself, and neither
            // is another soundmark sharing that music name.
            if (string.IsNullOrEmpty(_poiTrack) || _poiTrack == name)
            {
                if (RuleLog.IsOn()) Every("PoiMusic.Active", 2d, $"{nameof(PoiMusic)}.{nameof(OtherPoiTrackActive)}: returns false - last POI track '{_poiTrack}', asking for '{name}'");
                return false; // nothing to compare against
            }
            MusicMan.NamedMusic queued = QueuedTrack(music);
            // Playing requires both the name match and a live source, so a current track that has
            // ended does not count.
            bool playing = current == _poiTrack && source != null && source.isPlaying;
            bool heard = queued != null && queued.m_name == _poiTrack;
            // Worked case: allowed at 10.0 s, asked at 11.5 s gives 1.5 < 2, so active; asked at
            // 12.5 s gives 2.5, so not recent.
            bool recent = Time.unscaledTime - _poiTrackAt < GraceSeconds;
            bool active = playing || heard || recent;
            // Once inactive, the record is dropped, so later calls return false at the first check
            // without reading MusicMan.
            if (!active) _poiTrack = string.Empty; // forget it, this world has moved on
            if (RuleLog.IsOn()) Every("PoiMusic.Active", 2d, $"{nameof(PoiMusic)}.{nameof(OtherPoiTrackActive)}: returns {active} - last POI track playing={playing}, queued={heard}, allowed {Time.unscaledTime - _poiTrackAt:0.0}s ago");
            return active;
        }

        /// <summary>
        /// Is <paramref name="track"/> queued on, or playing from, <paramref name="music"/>'s MusicMan
        /// right now?
        /// </summary>
        internal static bool IsActive(MusicMan music, string track)
        {
            // A null MusicMan leaves all three values null, so the result is false.
            MusicMan.NamedMusic queued = music != null ? QueuedTrack(music) : null;
            MusicMan.NamedMusic current = music != null ? CurrentTrack(music) : null;
            AudioSource source = music != null ? Source(music) : null;
            // A queued match counts without a source; a current match needs the source playing.
            bool active = (queued != null && queued.m_name == track)
                          || (current != null && current.m_name == track && source != null && source.isPlaying);
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(IsActive)}: returns {active} for '{track}'");
            return active;
        }

        /// <summary>Distance from <paramref name="at"/> to the nearest OTHER soundmark whose collider the player is inside.</summary>
        private static float NearestOther(MusicVolume caller, string name, Vector3 at)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(NearestOther)}(caller={caller}, name={name}, at={at})");
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < Volumes.Count; i++)
            {
                MusicVolume other = Volumes[i];
                // Skips destroyed or null entries, the caller itself, soundmarks with no music
                // name, and those playing the same track as the asker.
                if (other == null || other == caller || string.IsNullOrEmpty(other.m_musicName) || other.m_musicName == name) continue;
                // The game's own inside flag is read through the field ref, so only soundmarks
                // whose collider the player is in are measured.
                if (!Inside(other)) continue; // only a soundmark you are standing in counts

                float d = Vector3.Distance(other.transform.position, at);
                // The result stays infinity when no soundmark qualifies, which MusicOverlapRules
                // reads as no other POI nearby.
                if (d < nearest) nearest = d;
            }
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(NearestOther)}: returns {nearest} (line 86)");
            return nearest;
        }

        /// <summary>Logs a changed verdict once; a repeated one only to the debug log, at most every five seconds.</summary>
        private static void Report(string name, bool allow, MusicOverlapMode mode, bool boss, bool otherPlaying, float own, float nearest, string current)
        {
            // The track name is part of the verdict text, so a different track or a flipped
            // verdict both count as a change.
            string verdict = (allow ? "allowed " : "blocked ") + name;
            string detail = "mode=" + mode + ", boss=" + boss + ", otherPoiPlaying=" + otherPlaying
                            + ", own=" + own.ToString("0.#") + "m"
                            + ", nearestOther=" + (float.IsInfinity(nearest) ? "<none>" : nearest.ToString("0.#") + "m")
                            + ", playing=" + (string.IsNullOrEmpty(current) ? "<none>" : current);
            // Only a change in verdict text reaches the Info log; a steady verdict stays quiet
            // there.
            if (verdict != _lastOutcome)
            {
                _lastOutcome = verdict;
                ModLog.Info("PoiMusic: " + verdict + " - " + detail);
            }
            else if (RuleLog.IsOn()) Every($"PoiMusic.{nameof(Allow)}.{name}", 5d, "PoiMusic: " + verdict + " (again) - " + detail);
        }

        /// <summary>
        /// Clears the remembered POI track so no earlier allowance blocks the next soundmark; the
        /// result is always true because the name was just emptied.
        /// </summary>
        internal static bool ForgetTrack()
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(ForgetTrack)}(): forgetting '{_poiTrack}'");
            _poiTrack = string.Empty;
            _poiTrackAt = -100f;
            bool result = _poiTrack.Length == 0;
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(ForgetTrack)}: returns {result}");
            return result;
        }

        /// <summary>Everything, for a world change. <returns>True when the volumes are forgotten.</returns></summary>
        internal static bool Reset()
        {
            // Wipes the registry and all remembered state; Decisions and LastAllowed keep their
            // values, and the result is always true after Clear.
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(Reset)}(): forgetting {Volumes.Count} volume(s)");
            Volumes.Clear();
            Caller = null;
            _lastOutcome = string.Empty;
            _poiTrack = string.Empty;
            _poiTrackAt = -100f;
            bool result = Volumes.Count == 0;
            if (RuleLog.IsOn()) Verbose($"{nameof(PoiMusic)}.{nameof(Reset)}: returns {result} (line 109)");
            return result;
        }
    }
}
