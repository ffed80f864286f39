using KydlCore.Common;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>
    /// Reads and writes the game's own stored volume levels and puts the
    /// effects and music mixers where those levels say.
    /// </summary>
    internal static class GameVolume
    {
        internal const string MasterKey = "MasterVolume";
        internal const string SfxKey = "SfxVolume";
        internal const string MusicKey = "MusicVolume";

        internal static float Master()
        {
            return Get(MasterKey);
        }

        internal static float Get(string key)
        {
            // A missing key reads as 1 (full volume), and stored values are clamped to 0..1.
            return Mathf.Clamp01(PlatformPrefs.GetFloat(key, 1f));
        }

        /// <summary>
        /// Writes a game-owned level through the same store the game's own settings
        /// use, then puts the mixer where it belongs.
        /// </summary>
        internal static bool Write(string key, float volume)
        {
            float clamped = Mathf.Clamp01(volume);
            // Stored but not flushed to disk until Save.
            PlatformPrefs.SetFloat(key, clamped);
            // Always applies as mod-owned, so the effects mixer follows the master level alone.
            Apply(true);
            ModLog.Verbose("GameVolume: " + key + " set to " + clamped.ToString("F3") +
                           " (stored and applied)");
            return true;
        }

        /// <summary>
        /// Puts both mixer levels where they belong. With modOwnsSfx the effects
        /// mixer follows the master level alone; otherwise it also takes the
        /// game's effects level.
        /// </summary>
        internal static void Apply(bool modOwnsSfx)
        {
            float master = Master();
            // Example: master 0.8 and effects 0.5 give 0.8 when the mod owns effects and 0.4
            // otherwise. Music is always master times music.
            AudioMan.SetSFXVolume(modOwnsSfx ? master : master * Get(SfxKey));
            MusicMan.m_masterMusicVolume = master * Get(MusicKey);
        }

        /// <summary>
        /// Puts the mixer back when the effects level has drifted from the master
        /// level; returns whether it had to.
        /// </summary>
        internal static bool Reassert()
        {
            // Compared against the master level alone, the mod-owned state Apply(true) sets; drift
            // under 0.001 is left alone.
            if (Mathf.Abs(AudioMan.GetSFXVolume() - Master()) < 0.001f)
            {
                return false;
            }

            Apply(true);
            return true;
        }

        internal static bool Save()
        {
            PlatformPrefs.Save();
            return true;
        }

        /// <summary>What the effects mixer is actually at.</summary>
        internal static float Sfx()
        {
            return AudioMan.GetSFXVolume();
        }
    }
}
