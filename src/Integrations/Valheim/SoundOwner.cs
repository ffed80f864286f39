using System.Collections.Generic;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>
    /// Work out which game object owns a sound: the name of the root object the ZSFX sits
    /// under, followed by the nearest character within the attribution radius, if any.
    /// </summary>
    // Finds the character a sound belongs to, by position, against the live character set.
    // The name is the sound's root object name, followed by the nearest character's name when one is within OwnerRadius.
    internal static class SoundOwner
    {
        /// <summary>
        /// The owner's display name for a sound source: the root object's name, with the
        /// nearest character's name appended when one is close enough.
        /// </summary>
        internal static string NameFor(ZSFX sfx)
        {
            // Unity gives a root-level object itself as its root, so the sound's own name stands
            // in only when there is no root.
            Transform root = sfx.transform.root;
            string holder = root != null ? root.gameObject.name : sfx.gameObject.name;

            Character who = Nearest(sfx.transform.position, out float distance);
            string name = who != null ? holder + " " + who.gameObject.name : holder;

            ModLog.Verbose("SoundOwner: " + sfx.gameObject.name + " root '" + holder
                + "' nearest character '" + (who != null ? who.gameObject.name : "none")
                + "' at " + (who != null ? distance.ToString("F2") : "-")
                + " m (radius " + ModSettings.OwnerRadius.Value.ToString("F2") + " m)");
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("SoundOwner.NameFor: returns " + name + " (line 28)");
            }

            return name;
        }

        /// <summary>
        /// The character closest to a point within the attribution radius, null when
        /// none is that close.
        /// </summary>
        // The nearest character within OwnerRadius, or none; the distance is -1 when there is none.
        private static Character Nearest(Vector3 position, out float distance)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"SoundOwner.Nearest(position={position})");
            }

            float radius = ModSettings.OwnerRadius.Value;
            float radiusSq = radius * radius;
            Character best = null;
            float bestSq = radiusSq;

            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character character = all[i];
                if (character == null)
                {
                    continue;
                }

                Vector3 offset = character.transform.position - position;
                float sq = offset.sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = character;
                }
            }

            distance = best != null ? Mathf.Sqrt(bestSq) : -1f;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"SoundOwner.Nearest: returns {best} (line 48)");
            }

            return best;
        }
    }
}
