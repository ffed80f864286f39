/*
 * Exposes named test hooks that drive and inspect the sound feature from outside the mod. Mutes
 * are set through the same SoundCommands path the tab uses, and the hooks also read mute levels
 * and category factors and read or write the game's stored volume keys. A probe prefab, optionally
 * beside a wolf cub, can be spawned near the local player and measured through its AudioSource.
 * The probe fields and _baseline are shared: Play or PlayAtCub must run before the probe reads,
 * ProbeMark before ProbeRatioNear, and Clear tears down whatever either spawn made. Further hooks
 * read what the Harmony patches last recorded and drive the sweeper.
 */
using System;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Bootstrap;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using SuperSoundSliderThingPlus.Integrations.Harmony;
using SuperSoundSliderThingPlus.Integrations.Valheim;
using SuperSoundSliderThingPlus.Presentation.Hub.Commands;
using SuperSoundSliderThingPlus.Presentation.Hub.Registration;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Testing.TestHooks
{
    /// <summary>
    /// Test hooks for the sound work, so the tab's actions and the volume
    /// projection can be verified end to end through the real pipeline.
    /// </summary>
    internal static class SoundTestHooks
    {
        // What the game itself would call silence.
        private const float SilentBelow = 0.0001f;

        // Above zero but well under anything an ear would guess was playing.
        private const float AudibleAbove = 0.001f;

        /// <summary>
        /// These are the spawned probe and the first AudioSource found under it. Play and PlayAtCub
        /// set both, Clear nulls both, and Alive needs both to be non-null.
        /// </summary>
        private static GameObject _probe;
        private static AudioSource _probeSource;

        [TestHook("SuperSoundSliderThingPlus.sound.tab")]
        private static bool SoundTab()
        {
            return KydlCore.Features.Hub.Contracts.KyHub.HasTab(ModInfo.Guid, HubTabs.SoundId);
        }

        /// <summary>
        /// Uses the installed mod's dispatcher, so the test goes through the same path as the tab's
        /// rows. A missing install or an unknown slider name returns a Failed string before
        /// anything is dispatched.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.mute.set")]
        private static string MuteSet(string slider, double value)
        {
            if (ModInstaller.Current == null)
            {
                return "Failed: mod not installed";
            }

            SoundSlider parsed;
            if (!TryParse(slider, out parsed))
            {
                return "Failed: unknown slider '" + slider + "'";
            }

            return SoundCommands.SetMute(ModInstaller.Current.Deps.Commands,
                parsed, (float)value).ToString();
        }

        /// <summary>
        /// An unknown slider name gives NaN, so a caller can tell a bad name from a real level of
        /// zero.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.mute.value")]
        private static double MuteValue(string slider)
        {
            SoundSlider parsed;
            return TryParse(slider, out parsed)
                ? SoundLevels.MuteOf(parsed)
                : double.NaN;
        }

        /// <summary>
        /// Follows the same NaN convention as MuteValue, for a case-insensitive SoundCategory name.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.sound.factor")]
        private static double Factor(string category)
        {
            SoundCategory parsed;
            return Enum.TryParse(category, true, out parsed)
                ? SoundLevels.Factor(parsed)
                : double.NaN;
        }

        [TestHook("SuperSoundSliderThingPlus.sound.classified")]
        private static bool Classified(string sound, string category)
        {
            SoundCategory parsed;
            // The && short-circuits, so an unknown category returns false without querying the
            // recorder. The log line adds the recorder summary to show what was recorded instead.
            bool ok = Enum.TryParse(category, true, out parsed) &&
                      SoundRecorder.Has(sound, parsed);
            ModLog.Verbose("SoundTestHooks: classified '" + sound + "' as " + category + " -> " +
                           ok + " (recorded: " + SoundRecorder.Summary() + ")");
            return ok;
        }

        [TestHook("SuperSoundSliderThingPlus.sound.play")]
        private static string Play(string prefab)
        {
            // Clearing first means at most one probe and one cub are kept by these hooks at a
            // time.
            Clear();
            GameObject source = FindPrefab(prefab);
            if (source == null)
            {
                return "Failed: no loaded prefab named '" + prefab + "'";
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "Failed: no local player";
            }

            // Spawns the probe one unit above the player. If no AudioSource is found, the instance
            // still stays in the scene until the next Clear.
            _probe = UnityEngine.Object.Instantiate(source, player.transform.position + Vector3.up,
                Quaternion.identity);
            _probeSource = _probe.GetComponentInChildren<AudioSource>();
            StartIfIdle(_probe);
            ModLog.Verbose("SoundTestHooks: playing " + _probe.name + ", audio source " +
                           (_probeSource != null));
            return _probeSource == null
                ? "Failed: '" + prefab + "' has no AudioSource"
                : "playing " + _probe.name;
        }

        /// <summary>
        /// Holds the wolf cub spawned by PlayAtCub, which Clear destroys through ZNetScene when it
        /// carries a ZNetView.
        /// </summary>
        private static GameObject _cub;

        /// <summary>
        /// Looks the name up in ZNetScene's prefab table, returning null when there is no ZNetScene
        /// instance.
        /// </summary>
        private static GameObject FindNetPrefab(string name)
        {
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        [TestHook("SuperSoundSliderThingPlus.sound.playAtCub")]
        private static string PlayAtCub(string prefab)
        {
            Clear();
            // All three lookups run before the combined check, so the failure text shows which
            // were found, e.g. "Failed: cub True sound False player True".
            GameObject cub = FindNetPrefab("Wolf_cub");
            GameObject source = FindPrefab(prefab);
            Player player = Player.m_localPlayer;
            if (cub == null || source == null || player == null)
            {
                return "Failed: cub " + (cub != null) + " sound " + (source != null) +
                       " player " + (player != null);
            }

            // The cub is placed four units in front of the player, and the sound is placed half a
            // unit above the cub.
            _cub = UnityEngine.Object.Instantiate(cub,
                player.transform.position + player.transform.forward * 4f, Quaternion.identity);
            _probe = UnityEngine.Object.Instantiate(source,
                _cub.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            _probeSource = _probe.GetComponentInChildren<AudioSource>();
            StartIfIdle(_probe);
            return _probeSource == null
                ? "Failed: '" + prefab + "' has no AudioSource"
                : "playing " + _probe.name + " at a cub";
        }

        // What the probe reads with no volume change applied, for comparison after.
        private static float _baseline = float.NaN;

        [TestHook("SuperSoundSliderThingPlus.probe.mark")]
        private static double ProbeMark()
        {
            // With no live probe the baseline becomes NaN, which ProbeRatioNear treats as
            // unmarked. The returned value is rounded to four decimals.
            _baseline = Alive() ? _probeSource.volume : float.NaN;
            return Math.Round(_baseline, 4);
        }

        [TestHook("SuperSoundSliderThingPlus.probe.ratioNear")]
        private static bool ProbeRatioNear(double expected, double tolerance)
        {
            // Fails on a baseline at or below 0.0005, so a near-silent start cannot produce an
            // unbounded ratio.
            if (!Alive() || float.IsNaN(_baseline) || _baseline <= 0.0005f)
            {
                return false;
            }

            // For example, a baseline of 0.8 and a current volume of 0.4 give a ratio of 0.5. With
            // expected 0.5 and tolerance 0.05 that passes, while a ratio of 0.6 would fail.
            double ratio = _probeSource.volume / _baseline;
            bool ok = Math.Abs(ratio - expected) <= tolerance;
            ModLog.Info("SoundTestHooks: AUDIT " + _probeSource.gameObject.name + " baseline " +
                        _baseline.ToString("F4") + " now " + _probeSource.volume.ToString("F4") +
                        " ratio " + ratio.ToString("F3") + " expected " + expected + " -> " +
                        (ok ? "ok" : "WRONG"));
            return ok;
        }

        [TestHook("SuperSoundSliderThingPlus.sound.probePlaying")]
        private static bool ProbePlaying()
        {
            return Alive() && _probeSource.isPlaying;
        }

        [TestHook("SuperSoundSliderThingPlus.sound.probeAudible")]
        private static bool ProbeAudible()
        {
            // Audible needs a volume above 0.001 and silent needs one below 0.0001, so a playing
            // source at 0.0005 counts as neither.
            bool audible = Alive() && _probeSource.isPlaying &&
                           _probeSource.volume > AudibleAbove;
            ModLog.Verbose("SoundTestHooks: probeAudible " + audible + " (" + Describe() + ")");
            return audible;
        }

        [TestHook("SuperSoundSliderThingPlus.sound.probeSilent")]
        private static bool ProbeSilent()
        {
            // Silence is read from the level, not from isPlaying, which stays true
            // on a muted source.
            bool silent = Alive() && _probeSource.isPlaying &&
                          _probeSource.volume < SilentBelow;
            ModLog.Verbose("SoundTestHooks: probeSilent " + silent + " (" + Describe() + ")");
            return silent;
        }

        [TestHook("SuperSoundSliderThingPlus.loudness.gain")]
        private static string LoudnessGain()
        {
            if (!Alive())
            {
                return "Failed: no probe";
            }

            // Reports the gain LoudnessEqualizer picks for the probe's clip next to that clip's
            // RMS, at two and four decimals.
            float gain = LoudnessEqualizer.GainFor(_probeSource.clip);
            float rms = ClipMeter.RmsOf(_probeSource.clip);
            return "gain " + gain.ToString("F2") + " rms " + rms.ToString("F4");
        }

        [TestHook("SuperSoundSliderThingPlus.volume.game")]
        private static double VolumeGame()
        {
            return Math.Round(GameVolume.Master(), 3);
        }

        [TestHook("SuperSoundSliderThingPlus.volume.setGame")]
        private static string VolumeSetGame(double value)
        {
            // Only writes the stored preference and, unlike VolumeSetKey, pushes nothing to
            // AudioMan or MusicMan.
            PlatformPrefs.SetFloat(GameVolume.MasterKey, (float)value);
            return "stored " + value;
        }

        [TestHook("SuperSoundSliderThingPlus.volume.getKey")]
        private static double VolumeGetKey(string key)
        {
            return Math.Round(GameVolume.Get(key), 3);
        }

        [TestHook("SuperSoundSliderThingPlus.volume.setKey")]
        private static string VolumeSetKey(string key, double value)
        {
            PlatformPrefs.SetFloat(key, (float)value);
            Func<string, float> level = GameVolume.Get;
            // The effective levels are recomputed as master times channel and pushed into the
            // game's audio objects. For example, master 0.5 and SFX 0.8 give an SFX volume of 0.4.
            float sfx = level(GameVolume.MasterKey) * level(GameVolume.SfxKey);
            float music = level(GameVolume.MasterKey) * level(GameVolume.MusicKey);
            AudioMan.SetSFXVolume(sfx);
            MusicMan.m_masterMusicVolume = music;
            return "stored " + key + " " + value;
        }

        [TestHook("SuperSoundSliderThingPlus.volume.music")]
        private static double VolumeMusic()
        {
            return Math.Round(MusicMan.m_masterMusicVolume, 3);
        }

        [TestHook("SuperSoundSliderThingPlus.volume.mixer")]
        private static double VolumeMixer()
        {
            return Math.Round(GameVolume.Sfx(), 3);
        }

        /// <summary>
        /// NaN means VolumeSave has not run yet. The saved value is kept after a restore, so a
        /// restore can be repeated.
        /// </summary>
        private static float _savedGame = float.NaN;

        [TestHook("SuperSoundSliderThingPlus.volume.save")]
        private static double VolumeSave()
        {
            _savedGame = GameVolume.Master();
            return _savedGame;
        }

        [TestHook("SuperSoundSliderThingPlus.volume.restore")]
        private static string VolumeRestore()
        {
            if (float.IsNaN(_savedGame))
            {
                return "Failed: nothing saved";
            }

            // Writes through GameVolume.Write and then GameVolume.Save, while the set hooks write
            // PlatformPrefs directly.
            GameVolume.Write(GameVolume.MasterKey, _savedGame);
            GameVolume.Save();
            return "restored " + _savedGame.ToString("F3");
        }

        /// <summary>
        /// Both SFX checks compare strictly against 0.001, so a level of exactly 0.001 is reported
        /// as neither silent nor audible.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.volume.sfxSilent")]
        private static bool VolumeSfxSilent()
        {
            return GameVolume.Sfx() < AudibleAbove;
        }

        [TestHook("SuperSoundSliderThingPlus.volume.sfxAudible")]
        private static bool VolumeSfxAudible()
        {
            return GameVolume.Sfx() > AudibleAbove;
        }

        [TestHook("SuperSoundSliderThingPlus.loudness.output")]
        private static string LoudnessOutput()
        {
            if (!Alive())
            {
                return "Failed: no probe";
            }

            // Read what the source is actually emitting right now, at its reported
            // volume.
            float[] block = new float[1024];
            // Fills the 1024-sample block from channel 0 of the source's output.
            _probeSource.GetOutputData(block, 0);
            // Takes the root mean square of the block: a constant sample of 0.5 gives an rms of
            // 0.5, and silence gives 0.
            double sum = 0.0;
            for (int i = 0; i < block.Length; i++)
            {
                sum += block[i] * block[i];
            }

            string read = "vol " + _probeSource.volume.ToString("F4") + " rms " +
                          Math.Sqrt(sum / block.Length).ToString("F5") + " playing " +
                          _probeSource.isPlaying.ToString();
            ModLog.Info("SoundTestHooks: output probe " + read);
            return read;
        }

        [TestHook("SuperSoundSliderThingPlus.sound.clear")]
        private static bool Clear()
        {
            // A cub with a ZNetView goes through ZNetScene.Destroy while a ZNetScene exists.
            // Otherwise a plain Unity Destroy is used.
            if (_cub != null)
            {
                if (_cub.GetComponent<ZNetView>() != null && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(_cub);
                }
                else
                {
                    UnityEngine.Object.Destroy(_cub);
                }

                _cub = null;
            }

            if (_probe != null)
            {
                UnityEngine.Object.Destroy(_probe);
            }

            // The fields are reset whether or not a probe existed, so Alive is false as soon as
            // Clear returns.
            _probe = null;
            _probeSource = null;
            return _probe == null;
        }

        private static void StartIfIdle(GameObject root)
        {
            // Sounds set to play on awake have started already.
            foreach (ZSFX sound in root.GetComponentsInChildren<ZSFX>())
            {
                if (!sound.m_playOnAwake)
                {
                    sound.Play();
                }
            }
        }

        [TestHook("SuperSoundSliderThingPlus.probe.scaledRatio")]
        private static bool ProbeScaledRatio(double expected, double tolerance)
        {
            if (!Alive())
            {
                ModLog.Info("SoundTestHooks: AUDIT no probe");
                return false;
            }

            // Takes the first ZSFX under the probe and asks the ZSFX patch for the category and
            // the raw and scaled volumes it last recorded for that component.
            ZSFX sound = _probe.GetComponentInChildren<ZSFX>();
            SoundCategory heard;
            float raw;
            float scaled;
            if (sound == null ||
                !ZsfxCustomUpdatePatch.TryGetLast(sound, out heard, out raw, out scaled))
            {
                ModLog.Info("SoundTestHooks: AUDIT " + _probe.name + " not seen by the patch yet");
                return false;
            }

            // A tiny raw volume makes the ratio meaningless rather than wrong.
            if (raw <= 0.0005f)
            {
                ModLog.Info("SoundTestHooks: AUDIT " + _probe.name + " raw volume " +
                            raw.ToString("F4") + " too low to judge");
                return false;
            }

            // This ratio isolates the patch's scaling: raw 0.6 and scaled 0.3 give 0.5, which is
            // then held against expected within the tolerance.
            double ratio = scaled / raw;
            bool ok = Math.Abs(ratio - expected) <= tolerance;
            ModLog.Info("SoundTestHooks: AUDIT " + _probe.name + " category " + heard +
                        " raw " + raw.ToString("F4") + " scaled " + scaled.ToString("F4") +
                        " ratio " + ratio.ToString("F3") + " expected " + expected + " -> " +
                        (ok ? "ok" : "WRONG"));
            return ok;
        }

        [TestHook("SuperSoundSliderThingPlus.hum.info")]
        private static string HumInfo()
        {
            float baseVolume;
            float appliedVolume;
            string name;
            // Fails until ShieldHumPatch has recorded a hum source. After that it reports the clip
            // name with its base and applied volumes at three decimals.
            if (!ShieldHumPatch.TryGetLast(out baseVolume, out appliedVolume, out name))
            {
                return "Failed: the patch has not seen the hum source";
            }

            string read = "hum clip " + name + " base " + baseVolume.ToString("F3") + " applied " +
                          appliedVolume.ToString("F3");
            ModLog.Info("SoundTestHooks: HUM " + read);
            return read;
        }

        [TestHook("SuperSoundSliderThingPlus.hum.ratioNear")]
        private static bool HumRatioNear(double expected, double tolerance)
        {
            float baseVolume;
            float appliedVolume;
            string name;
            // A base volume at or below 0.0005 fails instead of giving an unbounded ratio.
            if (!ShieldHumPatch.TryGetLast(out baseVolume, out appliedVolume, out name) ||
                baseVolume <= 0.0005f)
            {
                return false;
            }

            // This is the same tolerance check as ProbeRatioNear, on applied over base: a base of
            // 0.4 and an applied volume of 0.2 give 0.5.
            double ratio = appliedVolume / baseVolume;
            bool ok = Math.Abs(ratio - expected) <= tolerance;
            ModLog.Info("SoundTestHooks: HUM " + name + " base " + baseVolume.ToString("F3") +
                        " applied " + appliedVolume.ToString("F3") + " ratio " + ratio.ToString("F3") +
                        " expected " + expected + " -> " + (ok ? "ok" : "WRONG"));
            return ok;
        }

        /// <summary>
        /// The sweep hooks only forward to SoundSweeper: one starts it, one polls whether it has
        /// finished, and one reads its state text.
        /// </summary>
        [TestHook("SuperSoundSliderThingPlus.sweep.start")]
        private static bool SweepStart()
        {
            return SoundSweeper.Begin();
        }

        [TestHook("SuperSoundSliderThingPlus.sweep.done")]
        private static bool SweepDone()
        {
            return SoundSweeper.IsDone();
        }

        [TestHook("SuperSoundSliderThingPlus.sweep.summary")]
        private static string SweepSummary()
        {
            return SoundSweeper.State();
        }

        private static bool Alive()
        {
            return _probe != null && _probeSource != null;
        }

        /// <summary>
        /// Supplies the probe's name, playing flag and volume to the audible and silent log lines
        /// at the moment of each check.
        /// </summary>
        private static string Describe()
        {
            if (!Alive())
            {
                return "no probe";
            }

            return _probe.name + " playing " + _probeSource.isPlaying + " volume " +
                   _probeSource.volume.ToString("F4");
        }

        private static bool TryParse(string name, out SoundSlider slider)
        {
            // Matching ignores case, so "master" and "Master" parse to the same slider.
            return Enum.TryParse(name, true, out slider);
        }

        // Prefabs are loaded objects that belong to no scene.
        private static GameObject FindPrefab(string name)
        {
            // Scans every loaded GameObject, not only scene objects, and returns the first exact
            // name match that has no valid scene. Spawned copies of a prefab are therefore never
            // returned.
            foreach (GameObject candidate in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (candidate.name == name && !candidate.scene.IsValid())
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
