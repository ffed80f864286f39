using System;
using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Example.Execution
{
    // Applies a value the game keeps, behind the single-writer owner check.
    // Mechanical magic word (allowed in Execution code): the reason codes.
    //
    internal sealed class ExampleValueExecutor
    {
        internal const string NotOwner = "not the owner";
        internal const string Applied = "applied";

        private readonly IOwnership _owner;
        private readonly Action<float> _apply;

        internal ExampleValueExecutor(IOwnership owner, Action<float> apply)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            if (apply == null) throw new ArgumentNullException("apply");
            _owner = owner;
            _apply = apply;
        }

        /// <summary>
        /// When not the owner, _apply is never called. value goes through as given, and the handler
        /// passes only ExampleRules.Decide's clamped result.
        /// </summary>
        internal OperationResponse<float> Apply(float value)
        {
            if (!_owner.IsOwner) return OperationResponse<float>.Rejected(NotOwner);

            _apply(value);
            return OperationResponse<float>.Success(value, Applied);
        }
    }
}
