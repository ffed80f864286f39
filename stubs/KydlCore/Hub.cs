// Small working replacement for the KydlCore hub: each plugin's titled list of tabs, whose
// content is built when the tab is opened. Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    public sealed class KyTab
    {
        internal KyTab(string owner, string id, string title, Func<VisualElement> build, int order)
        {
            Owner = owner;
            Id = id;
            Title = title;
            Build = build;
            Order = order;
        }

        public string Owner { get; }
        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        public Func<VisualElement> Build { get; }
    }

    public static class KyHub
    {
        private static readonly List<KyTab> AllTabs = new List<KyTab>();
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();

        public static void SetModTitle(string owner, string title, object icon) => Titles[owner] = title;

        public static string TitleOf(string owner) => Titles.TryGetValue(owner, out string t) ? t : owner;

        /// <summary>Adds a tab, or replaces the owner's tab of the same id.</summary>
        public static KyTab AddTab(string owner, string id, string title, Func<VisualElement> build, int order)
        {
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(id) || build == null) return null;
            RemoveTab(owner, id);
            KyTab tab = new KyTab(owner, id, title, build, order);
            AllTabs.Add(tab);
            return tab;
        }

        public static bool RemoveTab(string owner, string id) => AllTabs.RemoveAll(t => t.Owner == owner && t.Id == id) > 0;

        public static bool HasTab(string owner, string id) => AllTabs.Any(t => t.Owner == owner && t.Id == id);

        /// <summary>The owner's tabs in their order.</summary>
        public static List<KyTab> Tabs(string owner) => AllTabs.Where(t => t.Owner == owner).OrderBy(t => t.Order).ToList();

        /// <summary>A slider for every ranged number setting of the file, each writing its setting.</summary>
        public static VisualElement ConfigEntries(ConfigFile config)
        {
            VisualElement root = new VisualElement();
            foreach (ConfigEntryBase entry in config.Values)
            {
                if (!(entry is ConfigEntry<float> number) || !(entry.Description.AcceptableValues is AcceptableValueRange<float> range)) continue;
                Slider slider = new Slider(entry.Definition.Section + "/" + entry.Definition.Key, range.MinValue, range.MaxValue);
                slider.value = number.Value;
                slider.RegisterValueChangedCallback(e => number.Value = e.newValue);
                root.Add(slider);
            }
            return root;
        }
    }
}
