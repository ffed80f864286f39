using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Example.Application;

namespace SuperSoundSliderThingPlus.Presentation.Hub.Commands
{
    /// <summary>
    /// The example page's button handlers. Each one builds a command and hands
    /// it to the dispatcher; none of them hold the feature, so the page cannot
    /// reach past these to change anything.
    /// </summary>
    internal static class ExampleCommands
    {
        internal static OperationResponse<float> SetValue(CommandDispatcher commands, float requested)
        {
            // No range check here; the value is dispatched as requested.
            var response = commands.Dispatch(new SetExampleValueCommand(requested));
            // Errors log as warnings and the rest as verbose; the response is returned either way,
            // so the caller sees its status.
            if (response.Status == ResponseStatus.Error)
            {
                ModLog.Warn("ExampleCommands: SetValue " + requested + " - " + response);
            }
            else
            {
                ModLog.Verbose("ExampleCommands: SetValue " + requested + " - " + response);
            }

            return response;
        }
    }
}
