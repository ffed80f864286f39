using KydlCore.Common;
using SuperSoundSliderThingPlus.Core;
using UnityEngine;

#pragma warning disable CS1591

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>
    /// The game's stored volume preferences: reads them, writes them, and applies the
    /// effective values to AudioMan and MusicMan.
    /// Reads and writes the game's own stored volume levels and puts the
    /// effects and music mixers where those levels say.
    /// </summary>
    internal static class GameVolume
    {
        // The game's own preference keys.
        internal const string MasterKey = "MasterVolume";
        internal const string SfxKey = "SfxVolume";
        internal const string MusicKey = "MusicVolume";

        internal static float Master() => Get(MasterKey);

        internal static float Get(string key) => Mathf.Clamp01(PlatformPrefs.GetFloat(key, 1f));

        /// <summary>
        /// Store a volume, clamped to 0..1, and apply the effective values to the game at once.
        /// Writes a game-owned level through the same store the game's own settings
        /// use, then puts the mixer where it belongs.
        /// </summary>
        internal static bool Write(string key, float volume)
        {
            float clamped = Mathf.Clamp01(volume);
            // Stored but not flushed to disk until Save.
            PlatformPrefs.SetFloat(key, clamped);
            Apply(modOwnsSfx: true);
            ModLog.Verbose("GameVolume: " + key + " set to " + clamped.ToString("F3")
                + " (stored and applied)");
            return true;
        }

        /// <summary>
        /// Apply the effective values: the master volume to SetSFXVolume when the mod owns the
        /// SFX level, else master × the SFX preference; master × the music preference to the music.
        /// Puts both mixer levels where they belong. With modOwnsSfx the effects
        /// mixer follows the master level alone; otherwise it also takes the
        /// game's effects level.
        /// </summary>
        internal static void Apply(bool modOwnsSfx)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("GameVolume.Apply", 2d, $"GameVolume.Apply(modOwnsSfx={modOwnsSfx})");
            }

            float master = Master();
            AudioMan.SetSFXVolume(modOwnsSfx ? master
                : master * Get(SfxKey));
            MusicMan.m_masterMusicVolume = master * Get(MusicKey);
        }

        /// <summary>
        /// Set the game's SFX volume back to the master volume when something else moved it.
        /// True when it had to set again.
        /// Puts the mixer back when the effects level has drifted from the master
        /// level; returns whether it had to.
        /// </summary>
        internal static bool Reassert()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("GameVolume.Reassert", 2d,
                    $"GameVolume.Reassert: game sfx volume={AudioMan.GetSFXVolume():0.###}, master={Master():0.###}");
            }

            // Compared against the master level alone, the mod-owned state Apply(true) sets; drift
            // under 0.001 is left alone.
            if (Mathf.Abs(AudioMan.GetSFXVolume() - Master()) < 0.001f)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("GameVolume.Reassert:49", 2d,
                        $"GameVolume.Reassert: returns false (line 49) - sfx volume {AudioMan.GetSFXVolume():0.###} already equals master {Master():0.###}");
                }

                return false;
            }

            Apply(modOwnsSfx: true);
            if (RuleLog.IsOn())
            {
                ModLog.Every("GameVolume.Reassert:51", 2d,
                    $"GameVolume.Reassert: returns true (line 51) - set again to master {Master():0.###}");
            }

            return true;
        }

        /// <summary>Write the preferences through to storage now. True once written.</summary>
        internal static bool Save()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("GameVolume.Save", 2d,
                    $"GameVolume.Save: writing the preferences, sfx volume={AudioMan.GetSFXVolume():0.###}");
            }

            PlatformPrefs.Save();
            if (RuleLog.IsOn())
            {
                ModLog.Every("GameVolume.Save:59", 2d,
                    $"GameVolume.Save: returns true (line 59) - preferences written, sfx volume {AudioMan.GetSFXVolume():0.###}");
            }

            return true;
        }

        /// <summary>The game's effective SFX volume.</summary>
        /// <remarks>What the effects mixer is actually at.</remarks>
        internal static float Sfx() => AudioMan.GetSFXVolume();
    }
}
