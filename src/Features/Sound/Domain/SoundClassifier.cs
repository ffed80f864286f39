/*
 * Sorts a sound into a category from its sound name and owner name. Both names are first
 * normalised: "(Clone)" is removed, the result trimmed and lowercased, and null becomes empty. The
 * checks then run in a fixed order of shield generator, portal, wolf pup, chicken love and
 * weather, and the first match wins, with Effects as the fallback. So a sound whose owner contains
 * "portal" is Portal even if its name is a weather prefab.
 */
using System;
using SuperSoundSliderThingPlus.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    /// <summary>
    /// Decides which category a game sound belongs to, and nothing else. The one place the
    /// game's own sound names are read, so renaming a clip in a game update touches this file
    /// and no other. Pure.
    /// </summary>
    // Maps a sound to a sound category. A static class with no UnityEngine, so the tests
    // use it directly. The caller passes two strings: the clip and the name of the game
    // object it is playing on.
    //
    internal static class SoundClassifier
    {
        /// <summary>
        /// Word lists, String[] rather than List&lt;T&gt;: these are read on every sound request.
        /// </summary>
        // Weather thunder prefabs: these are matched by their whole name.
        private static readonly string[] WeatherPrefabs =
        {
            "sfx_thunder",
            "sfx_mistlands_thunder",
            "sfx_distant thunder",
            "sfx_cinder_rain_hit",
        };

        /// <summary>
        /// These are matched as substrings rather than whole words, and only for names that begin
        /// "amb_".
        /// </summary>
        // Ambient clips that only ever sound in weather: rain, thunder, blizzard wind, and
        // the windbreeze/oneshots_wind family of gust clips.
        private static readonly string[] WeatherClipWords =
        {
            "rain",
            "thunder",
            "blizzard",
            "mainwind", "windbreeze", "oneshots_wind",
        };

        private const string AmbientClipPrefix = "amb_";

        private const string ShieldGeneratorWord = "shieldgenerator";
        private const string PortalWord = "portal";
        /// <summary>
        /// Matched as a substring of the owner only, never the sound name.
        /// </summary>
        private const string WolfPupOwner = "wolf_cub";
        private const string LoveWord = "love";

        // Game vocabulary. The owner names here are pulled apart on the underscore between
        // words, so "hen" alone is one token while "hen_love" is two: "hen" and "love".
        private const string HenToken = "hen";
        private const string ChickPrefix = "chick";

        /// <summary>
        /// Example: "chicken_adult" splits into "chicken" and "adult", and "hen-love" splits into
        /// "hen" and "love".
        /// </summary>
        // Separates owner names into their parts: an instance is "wolf_cub(Clone)".
        // A chicken is "hen_Clone" or "chicken_Clone".
        private static readonly char[] OwnerSeparators = { '_', '(', ')', ' ', '-', '.' };

        /// <summary>
        /// With null or empty names every Contains test is false, so the result is Effects.
        /// </summary>
        internal static SoundCategory Classify(string soundName, string ownerName)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("SoundClassifier.Classify(soundName=" + soundName + ", ownerName=" + ownerName + ")");
            }

            var sound = Normalise(soundName);
            var owner = Normalise(ownerName);

            // The first match wins. Shield generator and portal are checked on both clip and owner
            // before the owner-only wolf pup rule, so they win over it.
            if (sound.Contains(ShieldGeneratorWord) || owner.Contains(ShieldGeneratorWord))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose($"SoundClassifier.Classify: returns {SoundCategory.ShieldGenerator} (line 25)");
                }
                return SoundCategory.ShieldGenerator;
            }

            if (sound.Contains(PortalWord) || owner.Contains(PortalWord))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose($"SoundClassifier.Classify: returns {SoundCategory.Portal} (line 26)");
                }
                return SoundCategory.Portal;
            }

            // The wolf pup check runs before chicken love and weather, so any sound on a wolf_cub
            // owner, including a love sound, lands in WolfPup.
            if (owner.Contains(WolfPupOwner))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose($"SoundClassifier.Classify: returns {SoundCategory.WolfPup} (line 27)");
                }
                return SoundCategory.WolfPup;
            }

            // Example: sound "fx_hen_love" on owner "Hen(Clone)" normalises to owner "hen". The
            // sound contains "love" and the owner has the token "hen", so the result is
            // ChickenLove.
            if (IsChickenLove(sound, owner))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose($"SoundClassifier.Classify: returns {SoundCategory.ChickenLove} (line 28)");
                }
                return SoundCategory.ChickenLove;
            }

            if (IsWeather(sound))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose($"SoundClassifier.Classify: returns {SoundCategory.Weather} (line 29)");
                }
                return SoundCategory.Weather;
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"SoundClassifier.Classify: returns {SoundCategory.Effects} (line 30)");
            }
            // Null, empty and unknown names all land here.
            return SoundCategory.Effects;
        }

        /// <summary>
        /// A love sound played by a chicken. Matched on the owner, so every chicken sound is
        /// caught with one rule and the list of sounds never has to grow.
        /// </summary>
        // Chicken love is too short a string to search for inside a whole name: it would
        // also match any other sound that mentions love. Match whole tokens of a chicken's
        // name instead.
        private static bool IsChickenLove(string sound, string owner)
            => sound.Contains(LoveWord) && IsChickenOwner(owner);

        /// <summary>
        /// Owner contains the token "hen" or a token that starts "chick". Owners are compared
        /// token by token rather than with IndexOf, because "where" and "hence" both contain
        /// "hen".
        /// </summary>
        private static bool IsChickenOwner(string owner)
        {
            // Removing empty entries means "hen__x" gives "hen" and "x", and an empty owner gives
            // no tokens, so it is never a chicken.
            var tokens = owner.Split(OwnerSeparators, StringSplitOptions.RemoveEmptyEntries);

            // Example: "where_hence" splits into "where" and "hence"; neither equals "hen" nor
            // starts with "chick", so the result is false.
            return Array.Exists(tokens,
                token => token == HenToken || token.StartsWith(ChickPrefix, StringComparison.Ordinal));
        }

        private static bool IsWeather(string sound)
        {
            // An exact match against the whole normalised name, so "SFX_Thunder(Clone)" counts
            // because it normalises to "sfx_thunder".
            if (Array.IndexOf(WeatherPrefabs, sound) >= 0)
            {
                return true;
            }

            // Ambient clip names count only when they carry a weather word.
            return sound.StartsWith(AmbientClipPrefix, StringComparison.Ordinal)
                   && ContainsAny(sound, WeatherClipWords);
        }

        private static bool ContainsAny(string text, string[] words)
            => Array.Exists(words, word => text.Contains(word));

        /// <summary>
        /// Unity appends "(Clone)" to an instantiated prefab's name. The same prefab must land
        /// in the same bucket whether it was spawned or placed in the scene.
        /// </summary>
        private static string Normalise(string name)
        {
            // Only the two casings "(Clone)" and "(clone)" are removed, and this happens before
            // lowercasing. The Trim runs after the removal, so "Hen (Clone)" becomes "hen".
            return string.IsNullOrEmpty(name)
                ? string.Empty
                : name.Replace("(Clone)", string.Empty).Replace("(clone)", string.Empty).Trim().ToLowerInvariant();
        }
    }
}
