/*
 * Reports the local client as owner of its sound sliders, with a fixed owner id of zero.
 */
using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

/// <summary>Sound sliders are private to the player holding them: every client owns its own copy.</summary>
internal sealed class LocalSoundOwnership : IOwnership
{
    private const bool Local = true;

    public bool IsOwner { get { return Local; } }
    public long OwnerId { get { return 0L; } }
}
