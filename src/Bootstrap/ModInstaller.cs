using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Example.Infrastructure;
using SuperSoundSliderThingPlus.Features.Music.Infrastructure;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using SuperSoundSliderThingPlus.Presentation.Hub.Registration;

namespace SuperSoundSliderThingPlus.Bootstrap
{
    // The ONE place that knows the full feature list (all wiring in
    // Bootstrap). Configuration binding (ModSettings.Bind) stays separate because hub
    // pages take the config file.
    //
    internal sealed class ModInstaller
    {
        private readonly ConfigFile _config;

        internal static ModInstaller Current { get; private set; }

        // Shared seams (Trace, Clock, Commands).
        internal DependencyRegistry Deps { get; private set; }

        // The feature list.
        internal FeatureRegistry Features { get; private set; }

        internal ModInstaller(ConfigFile config)
        {
            _config = config;
            Deps = new DependencyRegistry();
            Features = new FeatureRegistry(Deps.Trace);
        }

        internal bool Install()
        {
            // Set before any feature is added, so code reached during install can already read
            // Current.
            Current = this;

            // Hub page first: the listing shows it even if a feature fails to start.
            bool hub = HubTabs.RegisterModPage(_config);
            // A failed Add is logged at Error, and install still goes on to Refresh.
            Add(new SoundFeature(Deps));
            Add(new MusicFeature());
            Add(new ExampleFeature(Deps));

            bool started = Refresh();
            ModLog.Verbose("ModInstaller: installed " + Features.Count.ToString()
                + " feature(s), hub page " + hub.ToString() + ", started " + started.ToString());
            // Install is true only if both the hub page and the refresh succeed. A failed hub page
            // does not stop the features from starting.
            return hub && started;
        }

        // Verbose trace only: a fresh install is a no-op, so no log
        // at Info.
        internal bool Refresh()
        {
            OperationResponse<int> response = Features.Refresh();
            // Only Rejected warns. Any other failed status is logged at Verbose and still returns
            // false.
            if (response.Status == ResponseStatus.Rejected)
                ModLog.Warn("ModInstaller: " + response.Reason);
            else ModLog.Verbose("ModInstaller: refresh - " + response.ToString());
            return response.IsSuccess;
        }

        // Stops the features and removes the hub page.
        internal bool Uninstall()
        {
            // Features stop before the hub page goes. The page is removed even when stopping
            // fails.
            OperationResponse<int> stopped = Features.StopAll();
            if (!stopped.IsSuccess) ModLog.Warn("ModInstaller: " + stopped.Reason);
            bool removed = HubTabs.UnregisterModPage();
            // Clears Current only while it still points here, so uninstalling an older installer
            // leaves a newer one in place.
            if (Current == this) Current = null;
            return stopped.IsSuccess && removed;
        }

        private void Add(IFeature feature)
        {
            OperationResponse<int> added = Features.Add(feature);
            if (!added.IsSuccess) ModLog.Error("ModInstaller: feature not added - " + added.Reason);
        }
    }
}
