/*
 * Builds the example tab's page from the feature's value and the ExampleRules Min and Max bounds.
 * The page's change callback is wired to ExampleCommands.SetValue on the given dispatcher.
 */
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Example.Domain;
using SuperSoundSliderThingPlus.Features.Example.Infrastructure;
using SuperSoundSliderThingPlus.Presentation.Hub.Commands;
using SuperSoundSliderThingPlus.Ui;

namespace SuperSoundSliderThingPlus.Presentation.Hub.ViewModels
{
    /// <summary>Projects the example feature into the tab's page model.</summary>
    internal static class ExamplePageModel
    {
        internal static ExamplePage Build(ExampleFeature feature, CommandDispatcher commands)
        {
            return new ExamplePage(
                feature.Value,
                ExampleRules.Min,
                ExampleRules.Max,
                v => ExampleCommands.SetValue(commands, v));
        }
    }
}
