/*
 * Asks the configuration manager plugin, when one is loaded, to rebuild its settings panel so that
 * a custom sound slider added or removed at run time shows at once. Without that plugin it does
 * nothing.
 */
using BepInEx;
using BepInEx.Bootstrap;
using KydlCore.Common;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

internal static class ConfigManagerRefresh
{
    internal const string ManagerGuid = "com.bepis.bepinex.configurationmanager";

    /// <summary>True when a loaded manager was told to rebuild.</summary>
    internal static bool Rebuild()
    {
        if (!Chainloader.PluginInfos.TryGetValue(ManagerGuid, out PluginInfo info) || info.Instance == null) return false;
        System.Reflection.MethodInfo build = info.Instance.GetType().GetMethod("BuildSettingList",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (build == null) return false;
        build.Invoke(info.Instance, null);
        ModLog.Verbose("ConfigManagerRefresh: the configuration manager rebuilt its settings list");
        return true;
    }
}
