using System;
using System.Collections.Generic;
using System.Text;
using SuperSoundSliderThingPlus.Features.Sound.Domain;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
    // Remembers which sounds were heard while recording is on, and how often. The file
    // itself writes nothing. The dictionary is capped so a long recording session cannot
    // use unbounded memory.
    //
    internal static class SoundRecorder
    {
        // Row cap: big enough for every clip the game ships.
        internal const int MaxEntries = 20000;

        internal static int Distinct { get { return Seen.Count; } }

        // True the first time a sound/owner pair is seen (the caller logs exactly once).
        internal static bool Record(string sound, string owner, SoundCategory category)
        {
            // The key joins clip and owner, so one clip on two objects gives two rows. The
            // category comes from the first sighting; later calls only raise the count.
            string key = sound + " | " + owner;
            Entry existing;

            if (Seen.TryGetValue(key, out existing))
            {
                existing.Count++;
                // An existing row was created at 1, so after the increment this is false and a
                // repeat is not logged again.
                return existing.Count == 1;
            }

            // Once MaxEntries rows exist, new pairs are neither stored nor counted and return
            // false. Rows already present keep counting.
            bool added = Seen.Count < MaxEntries;

            if (added) Seen[key] = new Entry { Category = category, Count = 1 };

            return added;
        }

        /// <summary>
        /// Walks every row on each call, so the cost grows with Distinct, up to MaxEntries.
        /// </summary>
        internal static int DistinctIn(SoundCategory category)
        {
            int total = 0;

            foreach (Entry entry in Seen.Values)
            {
                if (entry.Category == category) total++;
            }

            return total;
        }

        // Tests check a known sound landed under the right category.
        internal static bool Has(string soundPart, SoundCategory category)
        {
            foreach (KeyValuePair<string, Entry> kv in Seen)
            {
                if (kv.Value.Category == category && kv.Key.Contains(soundPart)) return true;
            }

            return false;
        }

        // "Weather 80, WolfPup 12, ... ".
        internal static string Summary()
        {
            StringBuilder sb = new StringBuilder();
            // Lists every category in enum order, including ones with 0 rows.
            Array all = Enum.GetValues(typeof(SoundCategory));

            foreach (SoundCategory category in all)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(category).Append(' ').Append(DistinctIn(category));
            }

            return sb.ToString();
        }

        // "clip | owner = Weather x14; ...".
        internal static string List()
        {
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<string, Entry> kv in Seen)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(kv.Key).Append(" = ").Append(kv.Value.Category).Append(" x").Append(kv.Value.Count);
            }

            return sb.ToString();
        }

        internal static bool Clear()
        {
            Seen.Clear();
            // Count is 0 after Clear, so this returns true.
            return Seen.Count == 0;
        }

        private static readonly Dictionary<string, Entry> Seen = new Dictionary<string, Entry>();

        private sealed class Entry
        {
            internal SoundCategory Category;
            internal int Count;
        }
    }
}
