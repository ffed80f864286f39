/*
 * Example feature that carries one float from a hub button through a command handler to a value
 * stored on the feature. The constructor builds an executor, gives it SetValue as the write step,
 * and registers the command handler. Start adds the hub tab and Stop removes it. LocalOwnership
 * always reports ownership, so every successful command is applied.
 */
using KydlCore.Core;
using SuperSoundSliderThingPlus.Bootstrap;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Configuration;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Example.Application;
using SuperSoundSliderThingPlus.Features.Example.Domain;
using SuperSoundSliderThingPlus.Features.Example.Execution;
using SuperSoundSliderThingPlus.Presentation.Hub.Registration;
using SuperSoundSliderThingPlus.Presentation.Hub.ViewModels;
using static KydlCore.Common.ModLog;

namespace SuperSoundSliderThingPlus.Features.Example.Infrastructure
{
    /// <summary>
    /// An example feature, ONE value from ONE button through the whole KYDL shape: Presentation ->
    /// command -> handler -> pipeline -> executor. It registers its handler when constructed
    /// and adds its hub page at Start and removes it at Stop.
    /// </summary>
    internal sealed class ExampleFeature : IFeature
    {
        /// <summary>
        /// The identifier returned by Id.
        /// </summary>
        internal const string FeatureId = "example";

        /// <summary>The running instance.</summary>
        internal static ExampleFeature Instance { get; private set; }

        /// <summary>
        /// Kept so Start can pass the command registry to the hub page model.
        /// </summary>
        private readonly DependencyRegistry _deps;

        internal ExampleFeature(DependencyRegistry deps)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(ExampleFeature)}.{nameof(ExampleFeature)}(deps={deps})");
            _deps = deps;
            // SetValue is the executor's write step, so a command that passes the rules and the
            // ownership check ends up changing Value.
            ExampleValueExecutor executor = new ExampleValueExecutor(new LocalOwnership(), SetValue);
            // The handler is registered at construction, not in Start, and Stop does not
            // unregister it.
            deps.Commands.Register<SetExampleValueCommand, float>(new SetExampleValueHandler(executor, deps.Trace));
            // Instance points at the most recently constructed feature.
            Instance = this;
        }

        /// <summary>
        /// A plain local field.
        /// </summary>
        internal float Value { get; private set; } = ExampleRules.Default;

        public string Id => FeatureId;

        /// <summary>Whether the feature may run.</summary>
        public bool IsEnabled()
        {
            return ModSettings.FeatureOn(null);
        }

        public bool Start()
        {
            // A factory is passed rather than a built page, so the page model is created from this
            // feature and the command registry when the hub asks; the result reports whether the
            // tab was added.
            bool added = HubTabs.AddExampleTab(() => ExamplePageModel.Build(this, _deps.Commands));
            // Start logs the current value and whether the tab was added.
            ModLog.State("example feature", "stopped", "started", "value " + Value + ", hub tab added " + added);
            return added;
        }

        public bool Stop()
        {
            bool removed = HubTabs.RemoveExampleTab();
            ModLog.State("example feature", "started", "stopped", "hub tab removed " + removed);
            return removed;
        }

        private void SetValue(float value)
        {
            // The old value is logged before it is overwritten.
            ModLog.State("example value", Value.ToString("0.##"), value.ToString("0.##"), "SetExampleValue command, owner checked");
            Value = value;
        }
    }
}
