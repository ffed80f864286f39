// Small working replacement for the KydlCore framework's common helpers: the log, range-bound
// tunables, config clean-up, strings, test hooks and the test lab. Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace KydlCore.Common
{
    /// <summary>The shared log. Verbose and Every write only while DebugOn says so.</summary>
    public static class ModLog
    {
        private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static Func<bool> DebugOn { get; set; }

        private static bool Debugging => DebugOn != null && DebugOn();

        public static void Info(string message) => UnityEngine.Debug.Log("[Info   : KydlCore] " + message);
        public static void Warn(string message) => UnityEngine.Debug.LogWarning("[Warning: KydlCore] " + message);
        public static void Error(string message) => UnityEngine.Debug.LogError("[Error  : KydlCore] " + message);

        public static void Verbose(string message)
        {
            if (Debugging) UnityEngine.Debug.Log("[Debug  : KydlCore] " + message);
        }

        /// <summary>A verbose line written at most once per <paramref name="seconds"/> for each key.</summary>
        public static void Every(string key, double seconds, string message)
        {
            if (!Debugging) return;
            long now = Clock.ElapsedMilliseconds;
            if (LastWritten.TryGetValue(key, out long last) && now - last < seconds * 1000) return;
            LastWritten[key] = now;
            Verbose(message);
        }

        /// <summary>A change of state, from one to the other, with why.</summary>
        public static void State(string what, string from, string to, string detail)
        {
            Info(what + ": " + from + " -> " + to + " (" + detail + ")");
        }
    }

    /// <summary>A value with a default kept inside [min, max].</summary>
    public sealed class Tunable<T> where T : IComparable<T>
    {
        private T _value;

        public Tunable(string section, string key, T defaultValue, T min, T max, string description)
        {
            Section = section;
            Key = key;
            Min = min;
            Max = max;
            Description = description;
            Value = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public T Min { get; }
        public T Max { get; }
        public string Description { get; }

        public T Value
        {
            get => _value;
            set => _value = value.CompareTo(Min) < 0 ? Min : value.CompareTo(Max) > 0 ? Max : value;
        }
    }

    /// <summary>Config clean-up around a plugin's binds.</summary>
    public static class ConfigTools
    {
        /// <summary>
        /// Before the binds: the settings on disk whose number was written with a decimal comma
        /// ("Section\nKey\nvalue" each), which the invariant reader would drop.
        /// </summary>
        public static string[] Capture(ConfigFile config)
        {
            return config.OrphanedEntries
                .Where(o => o.Value.Contains(",") && double.TryParse(o.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .Select(o => o.Key.Section + "\n" + o.Key.Key + "\n" + o.Value)
                .ToArray();
        }

        /// <summary>After the binds: gives each captured setting its number back with a decimal point.</summary>
        public static int ApplyCommaFix(ConfigFile config, string[] captured)
        {
            int fixedCount = 0;
            foreach (string[] parts in captured.Select(c => c.Split('\n')))
            {
                if (config.TryGetValue(new ConfigDefinition(parts[0], parts[1]), out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(parts[2].Replace(',', '.'));
                    fixedCount++;
                }
            }
            if (fixedCount > 0) config.Save();
            return fixedCount;
        }

        /// <summary>
        /// After the binds: forgets the values on disk that no bind claimed in a section the plugin
        /// binds, so settings that were removed leave the file. Sections with no bound setting yet
        /// are left alone.
        /// </summary>
        public static int DropRemoved(ConfigFile config)
        {
            HashSet<string> bound = new HashSet<string>(config.Keys.Select(k => k.Section));
            List<ConfigDefinition> gone = config.OrphanedEntries.Keys.Where(k => bound.Contains(k.Section)).ToList();
            foreach (ConfigDefinition d in gone) config.OrphanedEntries.Remove(d);
            if (gone.Count > 0) config.Save();
            return gone.Count;
        }
    }

    /// <summary>Strings by key, from the strings.en.txt (key=text lines) beside the calling plugin.</summary>
    public static class Loc
    {
        private static readonly Dictionary<Assembly, Dictionary<string, string>> Tables = new Dictionary<Assembly, Dictionary<string, string>>();

        public static string T(string key)
        {
            Assembly caller = Assembly.GetCallingAssembly();
            if (!Tables.TryGetValue(caller, out Dictionary<string, string> table))
            {
                table = new Dictionary<string, string>();
                string file = Path.Combine(Path.GetDirectoryName(caller.Location) ?? ".", "strings.en.txt");
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) table[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                Tables[caller] = table;
            }
            return table.TryGetValue(key, out string text) ? text : key;
        }
    }

    /// <summary>The framework's cache folder, one subfolder a mod, under the BepInEx root.</summary>
    public static class ModCache
    {
        public static string File(string mod, string fileName)
        {
            string folder = Path.Combine(Paths.BepInExRootPath, "cache", "KydlCore", mod);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }

    /// <summary>Marks a static method that the test lab may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    /// <summary>Finds the [TestHook] methods of the loaded plugins and calls them by name.</summary>
    public static class TestHookHost
    {
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static SortedDictionary<string, MethodInfo> All()
        {
            SortedDictionary<string, MethodInfo> hooks = new SortedDictionary<string, MethodInfo>(StringComparer.Ordinal);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(TestHookHost).Assembly.GetName().Name)))
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (MethodInfo m in types.SelectMany(t => t.GetMethods(Any)))
                {
                    TestHookAttribute hook = m.GetCustomAttribute<TestHookAttribute>();
                    if (hook != null) hooks[hook.Name] = m;
                }
            }
            return hooks;
        }

        /// <summary>Calls a hook with its arguments read from text; answers its result as text.</summary>
        public static string Invoke(string name, params string[] args)
        {
            if (!All().TryGetValue(name, out MethodInfo m)) return "Failed: no test hook '" + name + "'";
            ParameterInfo[] ps = m.GetParameters();
            if (args.Length > ps.Length) return "Failed: " + name + " takes " + ps.Length + " argument(s)";
            object[] values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (i >= args.Length)
                {
                    if (!ps[i].HasDefaultValue) return "Failed: " + name + " needs " + ps[i].Name;
                    values[i] = ps[i].DefaultValue;
                    continue;
                }
                try { values[i] = Convert.ChangeType(args[i], ps[i].ParameterType, CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                {
                    return "Failed: " + ps[i].Name + " is not a " + ps[i].ParameterType.Name;
                }
            }
            object result;
            try { result = m.Invoke(null, values); }
            catch (TargetInvocationException e) { return "Failed: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message; }
            return result is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : result?.ToString() ?? "null";
        }
    }

    /// <summary>Runs a class of self-checks: each static method answering PASS, FAIL or SKIP text.</summary>
    public static class TestLabSupport
    {
        public static string RunInGameTests(Type tests, bool writeMarkers)
        {
            if (writeMarkers) ModLog.Info("TESTLAB BEGIN " + tests.Name);
            List<string> lines = new List<string>();
            int failed = 0;
            foreach (MethodInfo m in tests.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0 && !m.IsSpecialName))
            {
                string result;
                try { result = (string)m.Invoke(null, null); }
                catch (TargetInvocationException e) { result = "FAIL: threw " + e.InnerException.Message; }
                if (result.StartsWith("FAIL")) failed++;
                lines.Add(m.Name + " " + result);
                if (writeMarkers) ModLog.Info("TESTLAB " + m.Name + " " + result);
            }
            string summary = (failed == 0 ? "PASS" : "FAIL") + ": " + (lines.Count - failed) + "/" + lines.Count + " passed";
            if (writeMarkers) ModLog.Info("TESTLAB END " + tests.Name + " " + summary);
            return summary + "\n" + string.Join("\n", lines);
        }
    }

    /// <summary>An open, flat spot away from the world's places, where test mobs are spawned.</summary>
    public static class TestArena
    {
        private const string StartKey = "Kydl.TestArena.Start";

        public static string MovePlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "Failed: no local player";
            Vector3 start = new Vector3(1000f, 0f, 1000f);
            start.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(start) : 0f;
            AppDomain.CurrentDomain.SetData(StartKey, start);
            player.transform.position = start;
            if (ZNet.instance != null) ZNet.instance.SetReferencePosition(start);
            return "moved to the arena at " + start;
        }
    }

    /// <summary>The framework itself, loaded by BepInEx before the plugins that depend on it.</summary>
    [BepInPlugin("com.kydldev.KydlCore", "KydlCore", "1.0.0")]
    public sealed class KydlCorePlugin : BaseUnityPlugin
    {
    }
}
