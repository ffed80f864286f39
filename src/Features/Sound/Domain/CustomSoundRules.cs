/*
 * Turns the user's free-text list into normalised names and back, and picks which name a playing
 * sound falls under. ParseList is the common gate. AddName and RemoveName reparse the whole text,
 * change the list and join it again with ", ", so a change also drops invalid names and repeats
 * and rewrites the separators. BestMatch matches case-sensitively against names that Normalise has
 * lowercased. Factor hands the volume arithmetic to SoundMixRules.
 */
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;
using System;
using System.Collections.Generic;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // The user's own list of sounds, and how a name in it is read against an
    // in-game name.
    // A name matches a sound when the sound's name contains it, so short forms
    // work. The longest match decides, so "120bpm" wins over "120" for a 120bpm
    // track.
    internal static class CustomSoundRules
    {
        /// <summary>
        /// Names past the fortieth are dropped by ParseList and refused by AddName.
        /// </summary>
        internal const int MaxNames = 40;
        internal const int MinLength = 2;
        internal const int MaxLength = 64;

        // The list's own key, refused as a sound name.
        internal const string ListKey = "Sound names";

        /// <summary>
        /// Only commas and semicolons split, so a space stays inside a name and "door open" is one
        /// name.
        /// </summary>
        private static readonly char[] Separators = new[] { ',', ';' };
        /// <summary>
        /// A name holding any of these characters (equals sign, line breaks, tab, backslash, either
        /// quote or a square bracket) is invalid.
        /// </summary>
        private static readonly char[] Forbidden = new[] { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        // Lower case, no surrounding spaces, and Unity's "(Clone)" taken out.
        internal static string Normalise(string name)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CustomSoundRules.Normalise(name=" + name + ")");
            }
            // Example: " Door(Clone) " becomes "door"; only the spellings "(Clone)" and "(clone)"
            // are removed, and that happens before lowercasing.
            return string.IsNullOrEmpty(name)
                ? string.Empty
                : name.Replace("(Clone)", string.Empty).Replace("(clone)", string.Empty).Trim().ToLowerInvariant();
        }

        // Whether a normalised name can be saved: MinLength to MaxLength characters,
        // none of the forbidden characters, and not the list's own key.
        internal static bool IsValid(string name)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CustomSoundRules.IsValid(name=" + name + ")");
            }
            // Lengths are measured on the normalised name, so a single letter or a 65-character
            // name is refused.
            if (name == null || name.Length < MinLength || name.Length > MaxLength)
            {
                return false;
            }
            for (int i = 0; i < Forbidden.Length; i++)
            {
                if (name.IndexOf(Forbidden[i]) >= 0)
                {
                    if (RuleLog.IsOn())
                    {
                        RuleLog.Every("CustomSoundRules.IsValid:31", 2.0, "CustomSoundRules.IsValid: returns false (line 31) - inputs (name=" + name + ")");
                    }
                    return false;
                }
            }
            // Compared ignoring case, so "sound names" is refused as well.
            bool ok = !string.Equals(name, ListKey, StringComparison.OrdinalIgnoreCase);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.IsValid:32", 2.0, string.Format("CustomSoundRules.IsValid: returns {0} (line 32)", ok));
            }
            return ok;
        }

        // Commas and semicolons separate the names. Invalid names, repeats and
        // anything over MaxNames drop.
        internal static List<string> ParseList(string text)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CustomSoundRules.ParseList(text=" + text + ")");
            }
            List<string> names = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                List<string> empty = names;
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("CustomSoundRules.ParseList:40", 2.0, string.Format("CustomSoundRules.ParseList: returns {0} (line 40)", empty));
                }
                return empty;
            }
            // RemoveEmptyEntries skips empty parts such as those from ",,", but a part of only
            // spaces survives the split and is dropped later by IsValid after trimming.
            string[] parts = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string name = Normalise(parts[i]);
                // Order is kept and the first occurrence wins. Example: "Door, door ; x, Rain"
                // gives ["door", "rain"], because the repeat folds into the first and "x" is
                // shorter than MinLength.
                if (IsValid(name) && !names.Contains(name) && names.Count < MaxNames)
                {
                    names.Add(name);
                }
            }
            List<string> result = names;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.ParseList:46", 2.0, string.Format("CustomSoundRules.ParseList: returns {0} (line 46)", result));
            }
            return result;
        }

        // The text with a name added at the end, or unchanged for anything invalid, a
        // name already present, or a full list.
        internal static string AddName(string text, string name)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CustomSoundRules.AddName(text=" + text + ", name=" + name + ")");
            }
            string normalised = Normalise(name);
            List<string> names = ParseList(text);
            // A refusal returns the caller's text untouched, even when it holds invalid names;
            // only a real change rewrites the text from the parsed list.
            if (!IsValid(normalised) || names.Contains(normalised) || names.Count >= MaxNames)
            {
                string unchanged = text ?? string.Empty;
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("CustomSoundRules.AddName:55", 2.0, "CustomSoundRules.AddName: returns " + unchanged + " (line 55)");
                }
                return unchanged;
            }
            names.Add(normalised);
            // Rebuilt from the parsed list, so "Door;RAIN" plus "wind" gives "door, rain, wind".
            string added = string.Join(", ", names.ToArray());
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.AddName:57", 2.0, "CustomSoundRules.AddName: returns " + added + " (line 57)");
            }
            return added;
        }

        // The text with a name taken out, or unchanged when it is not there.
        internal static string RemoveName(string text, string name)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CustomSoundRules.RemoveName(text=" + text + ", name=" + name + ")");
            }
            string normalised = Normalise(name);
            List<string> names = ParseList(text);
            // List.Remove takes out the first match, and ParseList has already removed repeats, so
            // the name is then fully gone.
            if (!names.Remove(normalised))
            {
                string unchanged = text ?? string.Empty;
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("CustomSoundRules.RemoveName:66", 2.0, "CustomSoundRules.RemoveName: returns " + unchanged + " (line 66)");
                }
                return unchanged;
            }
            string removed = string.Join(", ", names.ToArray());
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.RemoveName:67", 2.0, "CustomSoundRules.RemoveName: returns " + removed + " (line 67)");
            }
            return removed;
        }

        // The slot whose name matches a sound, or -1. A space in a name also matches
        // an underscore in the sound. The longest match wins, so a 120bpm track picks
        // "120bpm" over "120".
        internal static int BestMatch(IList<string> names, string sound)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.BestMatch", 2.0, string.Format("CustomSoundRules.BestMatch({0} name(s), sound={1})", names == null ? 0 : names.Count, sound));
            }
            if (names == null || string.IsNullOrEmpty(sound))
            {
                return -1;
            }
            int best = -1;
            for (int i = 0; i < names.Count; i++)
            {
                string candidate = names[i];
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }
                // Example: names ["120", "120bpm", "boss fight"] against "boss_fight_120bpm" all
                // match, "boss fight" through its underscore form, and index 2 wins with 10
                // characters.
                if (sound.Contains(candidate) || sound.Contains(candidate.Replace(' ', '_')))
                {
                    // Only a strictly longer match replaces the current best, so among names of
                    // equal length the earliest index wins.
                    if (best < 0 || candidate.Length > names[best].Length)
                    {
                        best = i;
                    }
                }
            }
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.BestMatch:81", 2.0, string.Format("CustomSoundRules.BestMatch: returns {0} (line 81)", best));
            }
            return best;
        }

        // The volume factor for a mute setting, as SoundMixRules computes it, or 1
        // when it refuses.
        internal static float Factor(float mute)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.Factor", 2.0, string.Format("CustomSoundRules.Factor(mute={0})", mute));
            }
            OperationResponse<float> response = SoundMixRules.Factor(0f, mute);
            // A refused response falls back to 1, which leaves the volume unchanged.
            float factor = response.IsSuccess ? response.Value : 1f;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("CustomSoundRules.Factor:89", 2.0, string.Format("CustomSoundRules.Factor: returns {0} (line 89)", factor));
            }
            return factor;
        }
    }
}
