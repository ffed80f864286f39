/*
 * Keeps a process-wide set of formatted sound lines, backed by a text file in the plugin's cache
 * folder. Add builds the line through LineOf and loads the file into the set on its first call. It
 * then appends only a line the set did not already hold, so the set and the file grow together.
 * Has answers from memory, while FileHas rereads the disk. Reset clears the set and both flags,
 * which makes the next Add reload the file and try writing again. Restart deletes the file before
 * resetting.
 */
using KydlCore.Common;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using System;
using System.Collections.Generic;
using System.IO;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
    // The names of the sounds the game starts, written once each to a text file, so
    // the exact names are at hand for the mute list. A sound already in the record
    // writes nothing again, and an empty name is never recorded.
    //
    // The record is static, so it lives as long as the process. A failed read or
    // write gives up on the file until the record is reset; the console still gets
    // every new line.
    internal static class SoundList
    {
        internal const string FileName = "sounds-heard.txt";
        internal const string KindSound = "sound";
        internal const string KindMusic = "music";
        internal const string KindAmbient = "ambient";
        /// <summary>
        /// Cap on lines held in memory, counting lines loaded from the file too; once reached, Add
        /// refuses every new line.
        /// </summary>
        internal const int MaxEntries = 5000;

        /// <summary>
        /// Holds whole lines with their kind prefix, compared ordinally, so "sound: Door" and
        /// "music: Door" are separate entries, and so are names differing only in case.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set by Load before it reads, so a failed read is not retried until Reset clears it.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Checked by Append; set by a failed read or write and cleared only by Reset.
        /// </summary>
        private static bool _fileFailed;
        /// <summary>
        /// Filled by Path on first use; Reset leaves it in place.
        /// </summary>
        private static string _path;

        internal static int Count { get { return Seen.Count; } }

        // The exact line for a kind and a name, as it is written to the file. The
        // name is cleaned, and its English reading, when there is one that differs
        // from the name, is written after it with a dash. One definition, so the
        // writer and any check against the file cannot drift apart.
        internal static string LineOf(string kind, string name)
        {
            // Example: kind "sound" and name " Door(Clone)" give clean "Door", and SoundEnglish
            // gets the lowercased "door"; when its reading is empty or equals "Door" in any case
            // the line is "sound: Door", otherwise the reading follows after " - ".
            string clean = CleanName(name);
            string english = SoundEnglish.Of(CustomSoundRules.Normalise(clean));
            string line = kind + ": " + clean + (english.Length > 0 && !english.Equals(clean, StringComparison.OrdinalIgnoreCase)
                ? " - " + english : string.Empty);
            if (RuleLog.IsOn())
            {
                ModLog.Every("SoundList.LineOf:32", 2.0, "SoundList.LineOf: returns " + line + " (line 32) - inputs (kind=" + kind + ", name=" + name + ")");
            }
            return line;
        }

        // Whether heard sounds are collected - follows the log sounds setting.
        internal static bool On { get { return ModSettings.LogSoundsOn; } }

        // Records a sound and, first time only, writes it to the console and the file.
        // A name already in the record, an empty name, a full record or collecting
        // switched off returns false without a disk write.
        internal static bool Add(string kind, string name)
        {
            // Checked before LineOf, so a switched-off setting costs no string work and no file
            // read.
            if (!On || CleanName(name).Length == 0)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("SoundList.Add:36", 2.0, "SoundList.Add: returns false (line 36) - inputs (kind=" + kind + ", name=" + name + ")");
                }
                return false;
            }
            string line = LineOf(kind, name);
            // Loading on the first Add after start or Reset makes lines already in the file count
            // as seen, so they are not appended a second time.
            if (!_loaded)
            {
                Load();
            }
            // The cap is tested first so a full set never grows; HashSet.Add returns false for a
            // line already present, which is what keeps each line to one write.
            if (Seen.Count >= MaxEntries || !Seen.Add(line))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("SoundList.Add:39", 2.0, "SoundList.Add: returns false (line 39) - inputs (kind=" + kind + ", name=" + name + ")");
                }
                return false;
            }
            // Logged before Append, so the console still gets the line when the file has failed.
            ModLog.Info("Sound list: " + line);
            Append(line);
            if (RuleLog.IsOn())
            {
                ModLog.Every("SoundList.Add:42", 2.0, "SoundList.Add: returns true (line 42) - inputs (kind=" + kind + ", name=" + name + ")");
            }
            return true;
        }

        // Whether this sound is in the record in memory.
        internal static bool Has(string kind, string name)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundList.Has(kind={0}, name={1}): {2} sound(s) known", kind, name, Seen.Count));
            }
            return Seen.Contains(LineOf(kind, name));
        }

        // Whether this sound's line is in the file on disk, read as the file stands now.
        internal static bool FileHas(string kind, string name)
        {
            string path = Path();
            // Reads the whole file on each call and needs an exact whole-line match, regardless of
            // the in-memory set or the failure flag.
            bool has = File.Exists(path) && Array.IndexOf(File.ReadAllLines(path), LineOf(kind, name)) >= 0;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundList.FileHas(kind={0}, name={1}): {2}", kind, name, has));
            }
            return has;
        }

        // Starts collecting again from nothing: the file is deleted and the record
        // forgotten, and the next sound that starts is written once more. The result
        // is true only when the file is gone afterwards and the record is empty.
        internal static bool Restart()
        {
            string path = Path();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // Reset runs after the delete, so the next Add finds no file and starts from an empty
            // set.
            bool clean = Reset() && !File.Exists(path);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundList.Restart(): file {0} deleted, clean={1}", path, clean));
            }
            return clean;
        }

        // Forgets everything this process recorded, so the file is read again on the
        // next sound and a failed file is tried again.
        internal static bool Reset()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundList.Reset(): forgetting {0} sound(s)", Seen.Count));
            }
            Seen.Clear();
            // With this cleared, the next Add calls Load again.
            _loaded = false;
            _fileFailed = false;
            bool ok = Seen.Count == 0;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("SoundList.Reset: returns {0} (line 52)", ok));
            }
            return ok;
        }

        // The name as the game reported it, with any clone suffix taken off and the
        // surrounding spaces trimmed.
        private static string CleanName(string name)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("SoundList.CleanName(name=" + name + ")");
            }
            // Both capitalisations are removed but the rest keeps its case, unlike Normalise, so
            // the file shows names as reported; null becomes an empty string.
            string clean = (name ?? string.Empty).Replace("(Clone)", string.Empty).Replace("(clone)", string.Empty).Trim();
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("SoundList.CleanName: returns " + clean + " (line 58)");
            }
            return clean;
        }

        // The file's place in the library's cache folder for this plugin, resolved
        // once and cached.
        private static string Path()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("SoundList.Path", 2.0, string.Format("SoundList.Path(): cached={0}", _path != null));
            }
            // The cache folder is looked up once per process; later calls reuse it, even after
            // Reset or Restart.
            if (_path == null)
            {
                _path = ModCache.File(ModInfo.Name, FileName);
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("SoundList.Path:65", 2.0, "SoundList.Path: returns " + _path + " (line 65)");
            }
            return _path;
        }

        // Reads the file into the record once, tolerating a missing or unreadable one.
        // A read that fails stops any further writes until the record is reset.
        private static void Load()
        {
            // Set before the try, so a read that throws still counts as loaded and later Adds do
            // not retry it.
            _loaded = true;
            try
            {
                if (File.Exists(Path()))
                {
                    foreach (string line in File.ReadAllLines(Path()))
                    {
                        // Blank lines are skipped and the rest trimmed, so a line with stray
                        // surrounding spaces on disk still equals what LineOf produces.
                        if (line.Length > 0)
                        {
                            Seen.Add(line.Trim());
                        }
                    }
                }
                ModLog.Verbose("SoundList: " + Seen.Count + " sound(s) read from " + FileName);
            }
            catch (IOException e)
            {
                // Only these two exception types are caught; from here on Append skips the disk.
                _fileFailed = true;
                ModLog.Warn("SoundList: reading " + FileName + " failed - " + e.GetType().FullName + ": " + e.Message
                    + " (the list goes on in the console only)");
            }
            catch (UnauthorizedAccessException e)
            {
                _fileFailed = true;
                ModLog.Warn("SoundList: reading " + FileName + " failed - " + e.GetType().FullName + ": " + e.Message
                    + " (the list goes on in the console only)");
            }
        }

        // Adds one line at the end of the file, giving up on the file until the next
        // reset at the first failure.
        private static void Append(string line)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("SoundList.Append", 2.0, "SoundList.Append(line=" + line + ")");
            }
            // After any read or write failure, lines reach only the console until Reset.
            if (_fileFailed)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("SoundList.Append:92", 2.0, "SoundList.Append: returns (line 92) - inputs (line=" + line + ")");
                }
                return;
            }
            try
            {
                // AppendAllText creates a missing file, so the first line after Restart recreates
                // it.
                File.AppendAllText(Path(), line + Environment.NewLine);
            }
            catch (IOException e)
            {
                _fileFailed = true;
                ModLog.Warn("SoundList: writing " + FileName + " failed - " + e.GetType().FullName + ": " + e.Message
                    + " (the list goes on in the console only)");
            }
            catch (UnauthorizedAccessException e)
            {
                _fileFailed = true;
                ModLog.Warn("SoundList: writing " + FileName + " failed - " + e.GetType().FullName + ": " + e.Message
                    + " (the list goes on in the console only)");
            }
        }
    }
}
