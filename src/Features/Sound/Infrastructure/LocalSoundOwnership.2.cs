using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Sound.Infrastructure
{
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
}
