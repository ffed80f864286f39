/*
 * Reports the local client as owner of its sound sliders, with a fixed owner id of zero.
 */
using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure;

/// <summary>Sound sliders are private to the player holding them: every client owns its own copy.</summary>
// Local volume control: this game instance owns its own audio.
// Presses act here and nowhere else, so the ownership protocol is satisfied trivially.
internal sealed class LocalSoundOwnership : IOwnership
{
    private const bool Local = true;

    public bool IsOwner { get { return Local; } }
    /// <summary>
    /// A fixed id. IsOwner is always true, so there is only ever one owner.
    /// </summary>
    public long OwnerId { get { return 0L; } }
}
