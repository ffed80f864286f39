namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    // Maps a sound to a sound category. A static class with no UnityEngine, so the tests
    // use it directly. The caller passes two strings: the clip and the name of the game
    // object it is playing on.
    //
    internal static class SoundClassifier
    {
        private const string AmbientClipPrefix = "amb_";
        private const string ShieldGeneratorWord = "shieldgenerator";
        private const string PortalWord = "portal";
        private const string WolfPupOwner = "wolf_cub";
        private const string LoveWord = "love";
        private const string HenToken = "hen";
        private const string ChickPrefix = "chick";

        // Weather thunder prefabs: these are matched by their whole name.
        private static readonly string[] WeatherPrefabs =
        {
            "sfx_thunder",
            "sfx_mistlands_thunder",
            "sfx_distant thunder",
            "sfx_cinder_rain_hit"
        };

        // Ambient clips that only ever sound in weather: rain, thunder, blizzard wind, and
        // the windbreeze/oneshots_wind family of gust clips.
        private static readonly string[] WeatherClipWords =
        {
            "rain",
            "thunder",
            "blizzard",
            "mainwind",
            "windbreeze",
            "oneshots_wind"
        };

        // Separates owner names into their parts: an instance is "wolf_cub(Clone)".
        // A chicken is "hen_Clone" or "chicken_Clone".
        private static readonly char[] OwnerSeparators = { '_', '(', ')', ' ', '-', '.' };

        internal static SoundCategory Classify(string soundName, string ownerName)
        {
            string sound = Normalise(soundName);
            string owner = Normalise(ownerName);

            // The first match wins. Shield generator and portal are checked on both clip and owner
            // before the owner-only wolf pup rule, so they win over it.
            if (sound.Contains(ShieldGeneratorWord) || owner.Contains(ShieldGeneratorWord))
            {
                return SoundCategory.ShieldGenerator;
            }

            if (sound.Contains(PortalWord) || owner.Contains(PortalWord))
            {
                return SoundCategory.Portal;
            }

            // Checks the owner only. A pup clip playing on another object falls through.
            if (owner.Contains(WolfPupOwner)) return SoundCategory.WolfPup;

            if (IsChickenLove(sound, owner)) return SoundCategory.ChickenLove;

            // Weather is judged on the clip alone, after every owner-based rule.
            if (IsWeather(sound)) return SoundCategory.Weather;

            // Null, empty and unknown names all land here.
            return SoundCategory.Effects;
        }

        // Chicken love is too short a string to search for inside a whole name: it would
        // also match any other sound that mentions love. Match whole tokens of a chicken's
        // name instead.
        private static bool IsChickenLove(string sound, string owner)
        {
            return sound.Contains(LoveWord) && IsChickenOwner(owner);
        }

        private static bool IsChickenOwner(string owner)
        {
            // Example: "chicken_clone" splits into "chicken" and "clone", and "chicken" starts
            // with chick. "hen" must be a whole token, so "henge" does not match.
            string[] tokens = owner.Split(OwnerSeparators, System.StringSplitOptions.RemoveEmptyEntries);

            return System.Array.Exists(tokens,
                delegate(string token) { return token == HenToken || token.StartsWith(ChickPrefix, System.StringComparison.Ordinal); });
        }

        private static bool IsWeather(string sound)
        {
            // These prefab names must match in full after normalising, not as a prefix.
            if (System.Array.IndexOf(WeatherPrefabs, sound) >= 0) return true;

            // Other clips need the amb_ prefix: "amb_rain_loop" is weather, while a clip without
            // the prefix that mentions rain is not.
            return sound.StartsWith(AmbientClipPrefix, System.StringComparison.Ordinal) && ContainsAny(sound, WeatherClipWords);
        }

        private static bool ContainsAny(string text, string[] words)
        {
            return System.Array.Exists(words, delegate(string word) { return text.Contains(word); });
        }

        private static string Normalise(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            // Both casings of "(Clone)" go before lowercasing, so "Wolf_Cub(Clone)" becomes
            // "wolf_cub". Null or empty becomes "", which contains none of the words.
            return name.Replace("(Clone)", string.Empty)
                       .Replace("(clone)", string.Empty)
                       .Trim()
                       .ToLowerInvariant();
        }
    }
}
