/*
 * Holds a version marker for this build and RuleLog, a debug trace gate used throughout the code.
 * RuleLog writes only when both a sink and a debug switch are attached and the switch returns
 * true. Every adds a per-key throttle, so a message run each frame is written at most once per
 * chosen interval.
 */
using System;
using KydlCore.Core;
using KydlCore.Common;

namespace SuperSoundSliderThingPlus.Core
{
    /// <summary>Marks this build as the KYDL first-version shape.</summary>
    internal static class Architecture
    {
        /// <summary>
        /// Version number of the spec this build follows.
        /// </summary>
        internal const int Version = 1;

        // The contractual identifier carried by a build of this spec.
        internal static readonly string Tag = "SuperSoundSliderThingPlus-KYDL-SPEC-V1";
    }

    /// <summary>A rule-level trace the host copies to its console/log. A no-op until a sink is attached.</summary>
    public static class RuleLog
    {
        /// <summary>Where a trace line goes. Kept null in the unit tests, so the pure rules run on .NET Framework without the game assembly.</summary>
        public static Action<string> Sink { get; set; }

        /// <summary>Is the verbose log on at all (the master Debug mode switch)? Detail records write NOTHING while this is off. Kept null in the unit tests like <see cref="Sink"/>.</summary>
        public static Func<bool> DebugOn { get; set; }

        /// <summary>True when a detail record may be written: a sink is attached AND the master Debug mode switch is on.</summary>
        public static bool On => Sink != null && DebugOn != null && DebugOn();

        /// <summary>Is the debug log on?</summary>
        public static bool IsOn() => On;

        /// <summary>Writes <paramref name="message"/> when the verbose log is on, and costs one read when it is not.</summary>
        public static void Verbose(string message)
        {
            // On is checked again here, so a direct call is quiet while the log is off.
            if (On)
            {
                Sink(message);
            }
        }

        /// <summary>The time of the last write for each key (<see cref="Every"/>).</summary>
        private static readonly System.Collections.Generic.Dictionary<string, long> LastWritten = new System.Collections.Generic.Dictionary<string, long>();
        /// <summary>
        /// A monotonic clock started at class load; Every stores its elapsed milliseconds per key.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// A trace that repeats every frame, once per <paramref name="seconds"/> per
        /// <paramref name="key"/>. Keyed by the asker for hot paths, so many soundmarks do not
        /// share one slot. <returns>True when this call wrote.</returns>
        /// </summary>
        public static bool Every(string key, double seconds, string message)
        {
            // Nothing is recorded while the log is off, so the first call after it turns on always
            // writes.
            if (!On)
            {
                return false;
            }
            long now = Clock.ElapsedMilliseconds;
            // The dictionary is locked because a shared Dictionary is not safe for concurrent
            // writes.
            lock (LastWritten)
            {
                // Example with seconds 2: last write at 1000 ms, now 2500 ms, gap 1500 < 2000, so
                // skipped; at 3100 ms it writes.
                if (LastWritten.TryGetValue(key, out long last) && now - last < seconds * 1000)
                {
                    return false;
                }
                // The time is stored before writing, and keys are never removed, so each distinct
                // key stays in the dictionary.
                LastWritten[key] = now;
            }
            // The sink runs outside the lock, so a slow sink does not hold up other callers.
            Sink(message);
            return true;
        }
    }
}
