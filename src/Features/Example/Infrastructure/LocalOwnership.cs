using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Example.Infrastructure
{
    // Single-player ownership: the local client always owns its own
    // world.
    //
    internal sealed class LocalOwnership : IOwnership
    {
        private const bool IsLocal = true;

        public bool IsOwner { get { return IsLocal; } }
        /// <summary>
        /// Always 0, and IsOwner is always true.
        /// </summary>
        public long OwnerId { get { return 0L; } }
    }
}
