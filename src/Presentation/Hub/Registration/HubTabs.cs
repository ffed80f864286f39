/*
 * Registers and removes this mod's tabs in KyHub under the mod's Guid. The mod title and the
 * settings tab come first, and that tab lists the BepInEx config entries. Separate calls add the
 * sound and example tabs, and each builds its view from a page that a delegate supplies. The add
 * methods succeed when AddTab returns a tab. The remove methods succeed when the tab is gone
 * afterwards.
 */
using System;
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SuperSoundSliderThingPlus.Ui;
using UnityEngine.UIElements;

namespace SuperSoundSliderThingPlus.Presentation.Hub.Registration
{
    /// <summary>Sets the mod title and the tabs.</summary>
    internal static class HubTabs
    {
        internal const string ExampleId = "example";
        internal const string SoundId = "sound";
        internal const string SettingsId = "settings";

        /// <summary>
        /// These are the order values handed to AddTab: the sound tab gets the lowest, example the
        /// next, and settings the highest.
        /// </summary>
        private const int ExampleOrder = 1;
        private const int SoundOrder = 0;
        private const int SettingsOrder = 100;

        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle(ModInfo.Guid, ModInfo.Name, null);

            KyTab settings = KyHub.AddTab(ModInfo.Guid, SettingsId,
                Loc.T("supersoundsliderthingplus_tab_settings"),
                () => KyHub.ConfigEntries(config), SettingsOrder);
            ModLog.Verbose("HubTabs: title + settings tab " +
                           (settings != null ? "registered" : "FAILED"));
            return settings != null;
        }

        /// <summary>
        /// The page delegate is invoked inside the builder lambda, so a SoundPage is taken each
        /// time the hub invokes the builder, not once at registration.
        /// </summary>
        internal static bool AddSoundTab(Func<SoundPage> page)
        {
            KyTab tab = KyHub.AddTab(ModInfo.Guid, SoundId,
                Loc.T("supersoundsliderthingplus_tab_sound"),
                () => SoundTabView.Build(k => Loc.T(k), page()),
                SoundOrder);
            ModLog.Verbose("HubTabs: sound tab " + (tab != null ? "registered" : "FAILED"));
            return tab != null;
        }

        internal static bool RemoveSoundTab()
        {
            return RemoveTab(SoundId);
        }

        internal static bool AddExampleTab(Func<ExamplePage> page)
        {
            KyTab tab = KyHub.AddTab(ModInfo.Guid, ExampleId,
                Loc.T("supersoundsliderthingplus_tab_example"),
                () => ExampleTabView.Build(k => Loc.T(k), page()),
                ExampleOrder);
            ModLog.Verbose("HubTabs: example tab " + (tab != null ? "registered" : "FAILED"));
            return tab != null;
        }

        internal static bool RemoveExampleTab()
        {
            return RemoveTab(ExampleId);
        }

        internal static bool UnregisterModPage()
        {
            return RemoveTab(SettingsId);
        }

        /// <summary>
        /// Success comes from checking HasTab after RemoveTab. An id that was never registered
        /// still counts as removed. A removal that reports true while the tab remains returns
        /// false.
        /// </summary>
        private static bool RemoveTab(string id)
        {
            bool removed = KyHub.RemoveTab(ModInfo.Guid, id);
            bool stillThere = KyHub.HasTab(ModInfo.Guid, id);
            ModLog.Verbose("HubTabs: tab '" + id + "' " + (removed ? "removed" : "was not registered") +
                           (stillThere ? " - STILL THERE" : ""));
            return !stillThere;
        }

    }
}
