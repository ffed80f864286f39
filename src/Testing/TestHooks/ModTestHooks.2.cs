using KydlCore.Common;

namespace SuperSoundSliderThingPlus.Testing.TestHooks
{
    static class ModTestHooks
    {
        [TestHook("SuperSoundSliderThingPlus.arena")]
        static string Arena()
        {
            return TestArena.MovePlayer();
        }

        [TestHook("SuperSoundSliderThingPlus.selftest")]
        static string SelfTest()
        {
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }

        [TestHook("SuperSoundSliderThingPlus.featureRunning")]
        static bool FeatureRunning(string id)
        {
            // False while no installer exists, so a call made before startup reads as not running.
            return Bootstrap.ModInstaller.Current != null &&
                   Bootstrap.ModInstaller.Current.Features.IsRunning(id);
        }
    }
}
