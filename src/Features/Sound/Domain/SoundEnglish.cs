/*
 * Gives a readable English name for a normalised sound name. Empty input returns empty. An exact
 * match in the Curated table returns its sentence. Otherwise the part after the last slash goes to
 * Made, which strips at most one filing prefix, turns underscores and hyphens into spaces and
 * capitalises the first letter. Curated keys are lowercase and the dictionary uses the default
 * case-sensitive comparer, so uppercase input misses the table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SuperSoundSliderThingPlus.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    /// <summary>
    /// The plain English name of a sound, from its code name alone. For the notes. Pure.
    ///
    /// The curated table takes a handful sentences, and the rest is made from the words rather
    /// than looked up, because a catalogue that has to be kept up is a catalogue that goes
    /// wrong.
    /// </summary>
    internal static class SoundEnglish
    {
        /// <summary>
        /// Sentences the words would not have produced. Lowercase keys.
        /// </summary>
        private static readonly Dictionary<string, string> Curated
            = new Dictionary<string, string>
            {
                ["sfx"] = "Creature sound (for example a hen)",

                ["randomambientbase"] = "Random ambient sound (wind, birds, insects)",

                ["fx_hen_love"] = "Chicken in love (hen)",
                ["fx_chicken_pet"] = "Chicken petted",
                ["fx_chicken_lay_egg"] = "Chicken lays an egg",
                ["fx_chicken_birth"] = "Chicken hatches",
                ["sfx_chicken_idle_vocal"] = "Chicken clucking",
                ["sfx_chicken_idle_wingflap"] = "Chicken flapping its wings",

                ["sfx_wolf_haul"] = "Wolf howl",
                ["sfx_wolf_love"] = "Wolf in love (taming)",
                ["sfx_wolf_birth"] = "Wolf pup born",
                ["sfx_boar_love"] = "Boar in love",
                ["vfx_lox_love"] = "Lox in love",

                ["sfx_fire_loop"] = "Fire burning",

                ["sfx_shieldgenerator_powered_loop"] = "Shield generator humming",
                ["sfx_shieldgenerator_lowfuel_loop"] = "Shield generator low on fuel",
                ["sfx_shieldgenerator_wall_loop"] = "Shield generator wall humming",
            };

        /// <summary>
        /// Filing prefixes taken off the front of a code name before it is made into words.
        /// </summary>
        private static readonly string[] Prefixes = { "sfx_", "vfx_", "fx_", "amb_" };

        /// <summary>
        /// The Curated lookup uses the whole input, slashes included, so a slashed name only hits
        /// the table if the whole string is listed.
        /// </summary>
        internal static string Of(string normalisedSound)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("SoundEnglish.Of(normalisedSound=" + normalisedSound + ")");
            }

            if (string.IsNullOrEmpty(normalisedSound))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("SoundEnglish.Of:44", 2,
                        "SoundEnglish.Of: returns (empty) (line 44) - inputs (normalisedSound=" + normalisedSound + ")");
                }
                return string.Empty;
            }

            if (Curated.TryGetValue(normalisedSound, out var curated))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("SoundEnglish.Of:46", 2,
                        "SoundEnglish.Of: returns " + curated + " (line 46) - inputs (normalisedSound=" + normalisedSound + ")");
                }
                return curated;
            }

            // Only the part after the last slash is named.
            var slash = normalisedSound.LastIndexOf('/');
            // A name ending in a slash has nothing after it, so the whole string is used. Example:
            // "sfx/hen/sfx_chicken_idle" gives "sfx_chicken_idle" and then "Chicken idle".
            var made = Made(slash >= 0 && slash < normalisedSound.Length - 1
                ? normalisedSound.Substring(slash + 1)
                : normalisedSound);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SoundEnglish.Of:50", 2,
                    "SoundEnglish.Of: returns " + made + " (line 50) - inputs (normalisedSound=" + normalisedSound + ")");
            }
            return made;
        }

        /// <summary>
        /// A name that is not curated, made into a sentence: the prefix the name is filed under
        /// comes off the front, the words are joined with spaces, the first letter goes up.
        /// </summary>
        private static string Made(string name)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("SoundEnglish.Made(name=" + name + ")");
            }

            // Kept to fall back on when nothing readable is left.
            var whole = name;

            // Prefixes are tried in array order, and the break stops after the first one removed.
            // Example: "vfx_lox_idle" loses only "vfx_".
            foreach (var prefix in Prefixes)
            {
                // A name that is only the prefix keeps it.
                if (name.StartsWith(prefix) && name.Length > prefix.Length)
                {
                    name = name.Substring(prefix.Length);
                    break;
                }
            }

            var words = new StringBuilder(name.Length);

            foreach (var letter in name)
            {
                // Runs of separators are not collapsed, so "a__b" becomes "A  b" with two spaces.
                words.Append(letter == '_' || letter == '-' ? ' ' : letter);
            }

            var joined = words.ToString().Trim();

            // The code name itself when the name was all separators, so there is always
            // something to read.
            var result = joined.Length == 0
                ? whole
                : char.ToUpperInvariant(joined[0]) + joined.Substring(1);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SoundEnglish.Made:63", 2,
                    "SoundEnglish.Made: returns " + result + " (line 63) - inputs (name=" + name + ")");
            }
            return result;
        }
    }
}
