/*
 * Carries one requested float; SetExampleValueHandler feeds Requested to ExampleRules.Decide,
 * which may clamp it.
 */
using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Example.Application
{
    internal sealed class SetExampleValueCommand : ICommand<float>
    {
        /// <summary>
        /// Stays unclamped: a request of 12 remains 12 here.
        /// </summary>
        internal float Requested { get; private set; }

        internal SetExampleValueCommand(float requested)
        {
            Requested = requested;
        }
    }
}
