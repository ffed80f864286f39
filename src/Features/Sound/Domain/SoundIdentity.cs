/*
 * Builds the key that a per-sound note is stored under from an object name, a root name and a clip
 * name. If the normalised object name is specific, it is the whole key. If it is generic or empty,
 * the root (when specific) and the clip (when non-empty and not equal to the object name) are
 * appended with slashes.
 */
using System;
using SuperSoundSliderThingPlus.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Domain
{
    /// <summary>
    /// Turns a game name into a note's key. Pure.
    ///
    /// A note is found again by this key, so the same sound has to give the same key every
    /// time it is asked for.
    /// </summary>
    internal static class SoundIdentity
    {
        /// <summary>
        /// Names that say where the sound came from, not which sound it is. When the object
        /// says nothing more than this, its parent and clip are asked for too.
        /// </summary>
        private static readonly string[] GenericNames =
        {
            "sfx", "randomambientbase",
            "audio", "sound", "audiosource", "gameobject",
        };

        /// <summary>
        /// Null, empty and exact matches count as generic. A name such as "sfx_thunder" that only
        /// contains a generic word does not.
        /// </summary>
        internal static bool IsGeneric(string normalisedName)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("SoundIdentity.IsGeneric(normalisedName=" + normalisedName + ")");
            }

            var result = string.IsNullOrEmpty(normalisedName) || Array.IndexOf(GenericNames, normalisedName) >= 0;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SoundIdentity.IsGeneric:26", 2, $"SoundIdentity.IsGeneric: returns {result} (line 26) - inputs (normalisedName={normalisedName})");
            }
            return result;
        }

        /// <summary>
        /// The note's key, from the three names the game offered: the object the sound plays on,
        /// its parent, and its clip.
        /// </summary>
        internal static string Make(string objectName, string rootName, string clipName)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("SoundIdentity.Make(objectName=" + objectName + ", rootName=" + rootName + ", clipName=" + clipName + ")");
            }

            // An object name that says what it is, is the key by itself.
            var main = CustomSoundRules.Normalise(objectName);

            if (!IsGeneric(main))
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("SoundIdentity.Make:36", 2, "SoundIdentity.Make: returns " + main + " (line 36) - inputs (objectName=" + objectName + ")");
                }
                return main;
            }

            var root = CustomSoundRules.Normalise(rootName);
            // Commas and semicolons in root and clip become underscores. Generic object names
            // contain neither, so a joined key has no ',' or ';' in any part.
            var clip = CustomSoundRules.Normalise(clipName).Replace(',', '_').Replace(';', '_');

            var result = main;

            // Example with already normalised names: object "sfx", root "gameobject", clip
            // "sfx_chicken_idle_vocal". The root is generic and skipped, giving
            // "sfx/sfx_chicken_idle_vocal".
            if (!IsGeneric(root))
            {
                result += "/" + root.Replace(',', '_').Replace(';', '_');
            }

            // The clip joins unless it repeats the object's name.
            if (clip.Length > 0 && clip != main)
            {
                result += "/" + clip;
            }
            if (RuleLog.IsOn())
            {
                RuleLog.Every("SoundIdentity.Make:43", 2, "SoundIdentity.Make: returns " + result + " (line 43) - inputs (objectName=" + objectName + ", rootName=" + rootName + ", clipName=" + clipName + ")");
            }
            return result;
        }
    }
}
