/*
 * Forwards a sound page's mute request to the command dispatcher as a SetMuteCommand and logs the
 * outcome, as a warning when the response status is Error and as verbose otherwise.
 */
using KydlCore.Common;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Sound.Application;
using SuperSoundSliderThingPlus.Features.Sound.Domain;

namespace SuperSoundSliderThingPlus.Presentation.Hub.Commands
{
    /// <summary>The sound page's button handlers.</summary>
    internal static class SoundCommands
    {
        /// <summary>
        /// Returns the dispatcher's response unchanged, so the caller sees the same status that the
        /// log line reports.
        /// </summary>
        internal static OperationResponse<float> SetMute(
            CommandDispatcher commands, SoundSlider slider, float requested)
        {
            var response = commands.Dispatch(new SetMuteCommand(slider, requested));
            if (response.Status == ResponseStatus.Error)
            {
                ModLog.Warn("SoundCommands: SetMute " + slider + " " + requested + " - " + response);
            }
            else
            {
                ModLog.Verbose("SoundCommands: SetMute " + slider + " " + requested + " - " + response);
            }

            return response;
        }
    }
}
