/*
 * Routes three test hooks to the mod: one moves the player to the test arena, one runs the
 * InGameTests class with markers written, and one reports whether the feature with a given id is
 * running.
 */
using SuperSoundSliderThingPlus.Bootstrap;
using KydlCore.Common;

namespace SuperSoundSliderThingPlus.Testing.TestHooks;

/// <summary>
/// Handlers for the arena, self-test and feature-running test hooks.
/// </summary>
internal static class ModTestHooks
{
    [TestHook("SuperSoundSliderThingPlus.arena")]
    static string Arena()
    {
        return TestArena.MovePlayer();
    }

    [TestHook("SuperSoundSliderThingPlus.selftest")]
    static string SelfTest()
    {
        return TestLabSupport.RunInGameTests(typeof(InGameTests), writeMarkers: true);
    }

    [TestHook("SuperSoundSliderThingPlus.featureRunning")]
    static bool FeatureRunning(string id)
    {
        return ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);
    }
}
