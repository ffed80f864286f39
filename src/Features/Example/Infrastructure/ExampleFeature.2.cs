using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Bootstrap;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Features.Example.Application;
using SuperSoundSliderThingPlus.Features.Example.Domain;
using SuperSoundSliderThingPlus.Features.Example.Execution;
using SuperSoundSliderThingPlus.Presentation.Hub.Registration;
using SuperSoundSliderThingPlus.Presentation.Hub.ViewModels;

namespace SuperSoundSliderThingPlus.Features.Example.Infrastructure
{
    // Reference wiring (PROJECT_RULES.md 5): a dev command -> hub tab -> value.
    // It proves feature, hub tab, config and dispatcher work together.
    //
    internal sealed class ExampleFeature : IFeature
    {
        internal const string FeatureId = "example";

        private readonly DependencyRegistry _deps;

        internal static ExampleFeature Instance { get; private set; }
        internal float Value { get; private set; }

        internal ExampleFeature(DependencyRegistry deps)
        {
            _deps = deps;
            Value = ExampleRules.Default;
            // LocalOwnership always owns, so every command that passes ExampleRules reaches
            // SetValue.
            LocalOwnership owner = new LocalOwnership();
            ExampleValueExecutor executor = new ExampleValueExecutor(owner, SetValue);
            deps.Commands.Register<SetExampleValueCommand, float>(new SetExampleValueHandler(executor, deps.Trace));
            // Set last, after the handler is registered. A second construction replaces it.
            Instance = this;
        }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            // Null means no own switch, so only EnableAll decides.
            return ModSettings.FeatureOn(null);
        }

        public bool Start()
        {
            bool added = HubTabs.AddExampleTab(delegate { return ExamplePageModel.Build(this, _deps.Commands); });
            ModLog.State("example feature", "stopped", "started",
                "value " + Value.ToString() + ", hub tab added " + added.ToString());
            // Start succeeds only when the hub tab was added.
            return added;
        }

        public bool Stop()
        {
            bool removed = HubTabs.RemoveExampleTab();
            ModLog.State("example feature", "started", "stopped", "hub tab removed " + removed.ToString());
            return removed;
        }

        // Reached only through the owner check inside ExampleValueExecutor.
        private void SetValue(float value)
        {
            // Logs old and new with up to two decimals, then assigns. Value changes only here,
            // behind the executor's owner check.
            ModLog.State("example value", Value.ToString("0.##"), value.ToString("0.##"),
                "SetExampleValue command, owner checked");
            Value = value;
        }
    }
}
