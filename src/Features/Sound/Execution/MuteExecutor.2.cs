using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;

namespace SuperSoundSliderThingPlus.Features.Sound.Execution
{
    // Puts a mute level onto a game slider, behind the owner check (PROJECT_RULES 4:
    // owner-authoritative).
    //
    internal sealed class MuteExecutor
    {
        internal const string NotOwner = "not the owner";
        internal const string Applied = "applied";

        private readonly IOwnership _owner;
        private readonly Action<SoundSlider, float> _apply;

        internal MuteExecutor(IOwnership owner, Action<SoundSlider, float> apply)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            if (apply == null) throw new ArgumentNullException("apply");
            _owner = owner;
            _apply = apply;
        }

        /// <summary>
        /// When not the owner, this rejects and _apply is never called. level goes through
        /// unclamped, so SetMuteHandler clamps it first.
        /// </summary>
        internal OperationResponse<float> Apply(SoundSlider slider, float level)
        {
            if (!_owner.IsOwner) return OperationResponse<float>.Rejected(NotOwner);

            _apply(slider, level);
            return OperationResponse<float>.Success(level, Applied);
        }
    }
}
