using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;

namespace SuperSoundSliderThingPlus.Features.Sound.Application
{
    /// <summary>
    /// Carries a slider and a raw request. SetMuteHandler clamps Requested before any of it reaches
    /// the game.
    /// </summary>
    internal sealed class SetMuteCommand : ICommand<float>
    {
        internal SoundSlider Slider { get; private set; }
        internal float Requested { get; private set; }

        internal SetMuteCommand(SoundSlider slider, float requested)
        {
            Slider = slider;
            Requested = requested;
        }
    }
}
