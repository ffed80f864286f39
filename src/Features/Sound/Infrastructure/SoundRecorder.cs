/*
 * Counts how often each sound and owner pair starts, in a dictionary keyed by the text "sound |
 * owner" that stores a category and a count under each key. Record is the only writer. DistinctIn,
 * Has, Summary and List read the same dictionary, and Clear empties it. Nothing is written to
 * disk.
 */
using KydlCore.Common;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using System;
using System.Collections.Generic;
using System.Text;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
    // Every sound the game starts, paired with its owner and category, kept in
    // memory only and reported only when asked. Static, so it survives scenes;
    // repeats of a pair only raise its count.
    // Remembers which sounds were heard while recording is on, and how often. The file
    // itself writes nothing. The dictionary is capped so a long recording session cannot
    // use unbounded memory.
    //
    internal static class SoundRecorder
    {
        /// <summary>
        /// Cap on distinct pairs; at the cap a new pair is dropped, while pairs already held keep
        /// counting.
        /// </summary>
        // Row cap: big enough for every clip the game ships.
        internal const int MaxEntries = 20000;

        /// <summary>
        /// Uses the default string comparer, so keys are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Entry> Seen = new Dictionary<string, Entry>();

        internal static int Distinct { get { return Seen.Count; } }

        // Records one sound of a category. Returns true only when the sound and owner
        // pair is new and was recorded; a full record takes no new pairs but keeps
        // counting the ones it has.
        // True the first time a sound/owner pair is seen (the caller logs exactly once).
        internal static bool Record(string sound, string owner, SoundCategory category)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("Entry.Record(sound={0}, owner={1}, category={2})", sound, owner, category));
            }
            // Example: sound "Door" and owner "Gate" give key "Door | Gate". The category is not
            // part of the key, so the same pair under a later category raises the first entry's
            // count and keeps its first category.
            // The key joins clip and owner, so one clip on two objects gives two rows. The
            // category comes from the first sighting; later calls only raise the count.
            string key = sound + " | " + owner;
            Entry entry;
            if (Seen.TryGetValue(key, out entry))
            {
                entry.Count++;
                bool first = entry.Count == 1;
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(string.Format("Entry.Record: returns {0} (line 37)", first));
                }
                return first;
            }
            // A pair is stored only while the dictionary is below the cap.
            bool recorded = Seen.Count < MaxEntries;
            if (recorded)
            {
                Seen[key] = new Entry { Category = category, Count = 1 };
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("Entry.Record: returns {0} (line 41)", recorded));
            }
            return recorded;
        }

        // How many distinct sound and owner pairs have been recorded for one category.
        /// <summary>
        /// Walks every row on each call, so the cost grows with Distinct, up to MaxEntries.
        /// </summary>
        internal static int DistinctIn(SoundCategory category)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("Entry.DistinctIn(category={0})", category));
            }
            int count = 0;
            // A full pass over every pair on each call; Summary makes one such pass per category.
            foreach (Entry entry in Seen.Values)
            {
                if (entry.Category == category)
                {
                    count++;
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("Entry.DistinctIn: returns {0} (line 53)", count));
            }
            return count;
        }

        // Whether a sound of this category whose key contains this part was recorded.
        // Tests check a known sound landed under the right category.
        internal static bool Has(string soundPart, SoundCategory category)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("Entry.Has(soundPart={0}, category={1})", soundPart, category));
            }
            foreach (KeyValuePair<string, Entry> item in Seen)
            {
                // The substring test runs on the whole key, owner part included, so "Gate" also
                // finds "Door | Gate"; it is case-sensitive and returns on the first hit.
                if (item.Value.Category == category && item.Key.Contains(soundPart))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose(string.Format("Entry.Has: returns true (line 62) - inputs (soundPart={0}, category={1})", soundPart, category));
                    }
                    return true;
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("Entry.Has: returns false (line 64) - inputs (soundPart={0}, category={1})", soundPart, category));
            }
            return false;
        }

        // One line with the distinct count of every category.
        // "Weather 80, WolfPup 12, ... ".
        internal static string Summary()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundRecorder.Summary: {0} recorded sound/owner pair(s)", Seen.Count));
            }
            StringBuilder sb = new StringBuilder();
            // Every enum value appears, including those with a zero count, as its name and count
            // joined by commas, in the order Enum.GetValues returns.
            foreach (SoundCategory category in Enum.GetValues(typeof(SoundCategory)))
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(category).Append(' ').Append(DistinctIn(category));
            }
            string summary = sb.ToString();
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("SoundRecorder.Summary: returns " + summary + " (line 77)");
            }
            return summary;
        }

        // Every pair with its category and count.
        // "clip | owner = Weather x14; ...".
        internal static string List()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundRecorder.List: {0} recorded sound/owner pair(s)", Seen.Count));
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Entry> item in Seen)
            {
                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }
                // Each item reads "key = category xN"; a pair seen three times ends in " x3". The
                // order follows the dictionary's enumeration.
                sb.Append(item.Key).Append(" = ").Append(item.Value.Category).Append(" x").Append(item.Value.Count);
            }
            string list = sb.ToString();
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("SoundRecorder.List: returns " + list + " (line 90)");
            }
            return list;
        }

        // Forgets what was recorded.
        internal static bool Clear()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundRecorder.Clear: forgetting {0} recorded sound/owner pair(s)", Seen.Count));
            }
            Seen.Clear();
            bool cleared = Seen.Count == 0;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundRecorder.Clear: returns {0} (line 98)", cleared));
            }
            return cleared;
        }

        /// <summary>
        /// A class rather than a struct, so the object TryGetValue returns is the stored one, and
        /// raising its Count updates the dictionary entry.
        /// </summary>
        private sealed class Entry
        {
            internal SoundCategory Category;
            internal int Count;
        }
    }
}
