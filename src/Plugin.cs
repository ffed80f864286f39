using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Bootstrap;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;

namespace SuperSoundSliderThingPlus
{
    // The start: BepInEx creates this once the framework is loaded. It binds the settings,
    // installs the features and applies the sound patches; OnDestroy takes all of it back.
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    [BepInDependency("com.kydldev.KydlCore")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            ModSettings.Initialize(Config);
            // The rules' detail lines go to the log while the DebugLog setting is on.
            ModLog.DebugOn = () => ModSettings.DebugLog.Value;
            RuleLog.DebugOn = () => ModSettings.DebugLog.Value;
            RuleLog.Sink = ModLog.Verbose;
            new ModInstaller(Config).Install();
            _harmony = new Harmony(ModInfo.Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void OnDestroy()
        {
            if (ModInstaller.Current != null) ModInstaller.Current.Uninstall();
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
