/*
 * Pure decision for whether a POI's music may play given a mode, a boss flag, whether another POI
 * track is active, and two distances, plus a name test for boss tracks. It reads no game objects,
 * so it can be tested alone. Boss music is checked before the mode, then the mode selects one of
 * three outcomes.
 */
using System;
using SuperSoundSliderThingPlus.Core;
using static SuperSoundSliderThingPlus.Core.RuleLog;

namespace SuperSoundSliderThingPlus.Features.Music.Domain
{
    /// <summary>
    /// When a POI's music may play ALONGSIDE another's. The pure decision only - nothing here
    /// touches MusicMan.
    /// </summary>
    internal static class MusicOverlapRules
    {
        /// <summary>No other POI track is anywhere close - "infinitely far away".</summary>
        internal const float NoOther = float.PositiveInfinity;

        /// <summary>
        /// Should the soundmark you are standing in play its music, given the other one?
        /// <list type="bullet">
        /// <item><paramref name="otherPoiPlaying"/> - is another soundmark's track actually playing RIGHT NOW?</item>
        /// <item><paramref name="ownDistance"/>/<paramref name="nearestOtherDistance"/> - distance to each soundmark from you. Closest wins; a tie lets this one play.</item>
        /// </list>
        /// </summary>
        internal static bool Allow(MusicOverlapMode mode, bool bossMusicActive,
                                   bool otherPoiPlaying, float ownDistance, float nearestOtherDistance)
        {
            if (RuleLog.IsOn()) Every($"{nameof(MusicOverlapRules)}.{nameof(Allow)}", 2d, $"MusicOverlapRules.Allow(mode={mode}, boss={bossMusicActive}, otherPlaying={otherPoiPlaying}, own={ownDistance}m, nearestOther={nearestOtherDistance}m)");
            // Checked before the mode, so even Both mode yields to boss or event music.
            if (bossMusicActive) return false; // nothing is allowed over boss music
            // KeepPlaying ignores distances: the new track may start only when no other POI track
            // is active.
            if (mode == MusicOverlapMode.KeepPlaying) { bool allowed = !otherPoiPlaying; if (RuleLog.IsOn()) Verbose($"{nameof(MusicOverlapRules)}.{nameof(Allow)}: returns {allowed} (line 26)"); return allowed; }
            // Both lets every soundmark play regardless of the other track or distances.
            if (mode == MusicOverlapMode.Both) { if (RuleLog.IsOn()) Verbose($"{nameof(MusicOverlapRules)}.{nameof(Allow)}: returns true (line 25) - inputs (mode={mode}, bossMusicActive={bossMusicActive}, otherPoiPlaying={otherPoiPlaying}, ownDistance={ownDistance}, nearestOtherDistance={nearestOtherDistance})"); return true; }

            // Any other mode compares distances. Example: own 12 m, other 8 m, so blocked; other
            // at infinity, so allowed. Writing it as not-less-than also allows when either
            // distance is NaN, since every comparison with NaN is false.
            bool result = !(nearestOtherDistance < ownDistance);
            if (RuleLog.IsOn()) Verbose($"{nameof(MusicOverlapRules)}.{nameof(Allow)}: returns {result} (line 27)");
            return result; // closest wins; a tie lets this one play
        }

        /// <summary>Does the track's name contain "boss"?</summary>
        internal static bool IsBossTrack(string trackName)
        {
            // Ordinal ignore-case search, so "BossFight" and "theBOSS" both match; null or empty
            // names never do.
            return !string.IsNullOrEmpty(trackName) && trackName.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
