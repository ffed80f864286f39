/*
 * Carries a slider and its requested mute to SetMuteHandler. The value is unchecked here and may
 * be NaN or out of range until SoundMixRules.Level validates it.
 */
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;

namespace SuperSoundSliderThingPlus.Features.Sound.Application
{
    /// <summary>
    /// Carries a slider and a raw request. SetMuteHandler clamps Requested before any of it reaches
    /// the game.
    /// </summary>
    internal sealed class SetMuteCommand : ICommand<float>
    {
        internal SoundSlider Slider { get; }
        internal float Requested { get; }

        internal SetMuteCommand(SoundSlider slider, float requested)
        {
            Slider = slider;
            Requested = requested;
        }
    }
}
