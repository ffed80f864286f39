using System.Collections.Generic;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Configuration;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
	// Finds the character a sound belongs to, by position, against the live character set.
	// The name is the sound's root object name, followed by the nearest character's name when one is within OwnerRadius.
	internal static class SoundOwner
	{
		internal static string NameFor(ZSFX sfx)
		{
			// Unity gives a root-level object itself as its root, so the sound's own name stands
			// in only when there is no root.
			Transform root = sfx.transform.root;
			string symbol = root != null ? root.gameObject.name : sfx.gameObject.name;
			Character owner = Nearest(sfx.transform.position, out float distance);
			string name = owner != null ? symbol + " " + owner.gameObject.name : symbol;
			ModLog.Verbose("SoundOwner: " + sfx.gameObject.name + " root '" + symbol + "' nearest character '" + (owner != null ? owner.gameObject.name : "none") +
				"' at " + (owner != null ? distance.ToString("F2") : "-") + " m (radius " + ModSettings.OwnerRadius.Value.ToString("F2") + " m)");
			return name;
		}

		// The nearest character within OwnerRadius, or none; the distance is -1 when there is none.
		private static Character Nearest(Vector3 position, out float distance)
		{
			float limit = ModSettings.OwnerRadius.Value;
			// Distances are compared squared to save a square root per character; a radius of 2 m
			// gives 4.
			float limitSquared = limit * limit;
			Character nearest = null;

			List<Character> characters = Character.GetAllCharacters();
			for (int i = 0; i < characters.Count; i++)
			{
				Character candidate = characters[i];
				if (candidate == null) continue;
				float d = (candidate.transform.position - position).sqrMagnitude;
				// The limit is strict, so a character exactly at the radius is skipped, and on a
				// tie the earlier one in the list is kept.
				if (d >= limitSquared) continue;
				// The limit shrinks to each closer hit: a character at 1.5 m (2.25) now has to be
				// beaten.
				limitSquared = d;
				nearest = candidate;
			}

			distance = nearest != null ? Mathf.Sqrt(limitSquared) : -1f;
			return nearest;
		}
	}
}
