// The example host's command line: starts the mod in the stand-in world, then reads commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace SuperSoundSliderThingPlus.Example
{
    internal static class Program
    {
        private const string Help = "commands: step N | spawn PREFAB | move X Z | sources | config SECTION KEY VALUE | tabs | tab ID | slide ID ROW VALUE | hooks | hook NAME [ARG...] | help | quit";

        private static int Main(string[] args)
        {
            // Without an argument the files go under example/run relative to the working
            // directory, made absolute so the printed path and the BepInEx and prefs paths that
            // ExampleWorld.Start builds from it agree.
            string root = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("example", "run"));
            ExampleWorld.Start(root);
            ExampleWorld.Step(1);
            Console.WriteLine("world ready; files under " + root);
            Console.WriteLine("prefabs: " + string.Join(", ", ZNetScene.instance.m_prefabs.Select(p => p.name)));
            Console.WriteLine("music places: " + string.Join(", ", Resources.FindObjectsOfTypeAll<MusicVolume>()
                .Select(v => v.gameObject.name + " '" + v.m_musicName + "' at " + v.transform.position + " radius " + v.m_radius)));
            Console.WriteLine(Help);
            string line;
            // The loop ends at end of input as well as on quit, and in both cases
            // ExampleWorld.Stop runs afterwards, so the plugins are destroyed and the prefs saved.
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "quit") break;
                try
                {
                    Console.WriteLine(Run(w));
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.WriteLine("bad command: " + e.Message + "\n" + Help);
                }
            }
            ExampleWorld.Stop();
            // The count is taken after the manager object is destroyed, so it shows how many tabs
            // the mod left registered with the hub under its id.
            Console.WriteLine("mod stopped; tabs left: " + KyHub.Tabs(ModInfo.Guid).Count);
            return 0;
        }

        private static string Run(string[] w)
        {
            switch (w[0])
            {
                case "step":
                    ExampleWorld.Step(int.Parse(w[1]));
                    return "t=" + Time.time.ToString("F2");
                case "spawn":
                    GameObject prefab = ZNetScene.instance.GetPrefab(w[1]);
                    if (prefab == null) return "no prefab " + w[1];
                    // The copy is placed at the player's position, so sounds spawned without a
                    // move start right at the listener.
                    return "spawned " + UnityEngine.Object.Instantiate(prefab, Player.m_localPlayer.transform.position, Quaternion.identity).name;
                case "move":
                    Player.m_localPlayer.transform.position = new Vector3(F(w[1]), 0f, F(w[2]));
                    return "player at " + Player.m_localPlayer.transform.position;
                case "sources":
                    // The listener's last 1024 samples of channel 0 are reduced to an rms, the
                    // square root of the mean square; samples that are all 0.5 or -0.5 give
                    // 0.5000.
                    float[] output = new float[1024];
                    AudioListener.GetOutputData(output, 0);
                    // FindObjectsOfTypeAll also returns the inactive prefabs, and the isPlaying
                    // filter leaves only the sources that are sounding.
                    return string.Join("\n", Resources.FindObjectsOfTypeAll<AudioSource>().Where(s => s.isPlaying)
                        .Select(s => s.gameObject.name + " '" + s.clip.name + "' volume " + s.volume.ToString("F3", CultureInfo.InvariantCulture)))
                        + "\nlistener output rms " + Math.Sqrt(output.Average(x => x * x)).ToString("F4", CultureInfo.InvariantCulture);
                case "config":
                    // Every word after the key is joined with single spaces into the value.
                    // Reading the value back prints what the entry actually holds, so a rejected
                    // or range-clamped input shows as its kept value.
                    ConfigFile config = ExampleWorld.Manager.GetComponent<Plugin>().Config;
                    if (!config.TryGetValue(new ConfigDefinition(w[1], w[2]), out ConfigEntryBase entry)) return "no setting " + w[1] + "/" + w[2];
                    entry.SetSerializedValue(string.Join(" ", w.Skip(3)));
                    return w[1] + "/" + w[2] + " = " + entry.GetSerializedValue();
                case "tabs":
                    return string.Join("\n", KyHub.Tabs(ModInfo.Guid).Select(t => t.Id + ": " + t.Title));
                case "tab":
                    return string.Join("\n", Sliders(w[1]).Select((s, i) => i + " " + s.label + " = " + s.value.ToString("0.##", CultureInfo.InvariantCulture)));
                case "slide":
                    // Sliders builds the tab afresh on every call, so the row index refers to the
                    // order that tab prints, and the value is set on a new slider whose change
                    // callback reaches the mod.
                    Slider slider = Sliders(w[1])[int.Parse(w[2])];
                    slider.value = F(w[3]);
                    return slider.label + " = " + slider.value.ToString("0.##", CultureInfo.InvariantCulture);
                case "hooks":
                    return string.Join("\n", TestHookHost.All().Keys);
                case "hook":
                    string result = TestHookHost.Invoke(w[1], w.Skip(2).ToArray());
                    return result;
                default:
                    return Help;
            }
        }

        /// <summary>Opens a tab, as the hub does when it is clicked, and finds its sliders.</summary>
        internal static List<Slider> Sliders(string id)
        {
            // An unknown id throws an ArgumentException, which Main reports as a bad command.
            KyTab tab = KyHub.Tabs(ModInfo.Guid).FirstOrDefault(t => t.Id == id);
            if (tab == null) throw new ArgumentException("no tab " + id);
            List<Slider> found = new List<Slider>();
            Collect(tab.Build(), found);
            return found;
        }

        /// <summary>
        /// Pre-order depth-first, so slider indexes follow the tab's layout from top to bottom.
        /// </summary>
        private static void Collect(VisualElement e, List<Slider> found)
        {
            if (e is Slider s) found.Add(s);
            foreach (VisualElement child in e.Children()) Collect(child, found);
        }

        /// <summary>
        /// With the invariant culture, a dot is the decimal point on any system locale.
        /// </summary>
        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
