// Stand-in for the BepInEx plugin loader: the plugin attributes, the base plugin class and a
// chainloader that starts plugins in dependency order. Only what the mod and its host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Where the loader keeps its files; the host sets the root.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Starts each plugin whose dependencies are loaded on one manager object, as the loader does at game start.</summary>
        public static void Start(GameObject manager, params Type[] plugins)
        {
            // Plugins start in the order given, unlike BepInEx, which sorts them by dependency
            // first; here a plugin listed before its dependency is skipped.
            foreach (Type type in plugins)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                bool ready = true;
                foreach (BepInDependency d in type.GetCustomAttributes<BepInDependency>())
                {
                    if (!PluginInfos.ContainsKey(d.DependencyGUID))
                    {
                        Debug.LogError("[Error  :   BepInEx] " + meta.Name + " needs " + d.DependencyGUID + ", which is not loaded; skipped");
                        ready = false;
                    }
                }
                if (!ready) continue;
                MethodInfo add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type);
                BaseUnityPlugin plugin = (BaseUnityPlugin)add.Invoke(manager, null);
                PluginInfos[meta.GUID] = plugin.Info;
                Debug.Log("[Info   :   BepInEx] Loaded " + meta.Name + " " + meta.Version);
            }
        }
    }
}
