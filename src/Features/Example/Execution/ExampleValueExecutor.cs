/*
 * Applies an already decided value through a supplied delegate, but only when the ownership check
 * says this instance owns the value. Otherwise it returns a rejection and leaves the value alone.
 */
using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;
using static SuperSoundSliderThingPlus.Core.RuleLog;

namespace SuperSoundSliderThingPlus.Features.Example.Execution
{
    /// <summary>
    /// Performs a change ONLY when the instance running it owns that value.
    /// </summary>
    internal sealed class ExampleValueExecutor
    {
        /// <summary>
        /// Rejection message returned when the ownership check fails.
        /// </summary>
        internal const string NotOwner = "not the owner";
        /// <summary>
        /// Success message; it replaces whatever message the rules produced.
        /// </summary>
        internal const string Applied = "applied";

        private readonly IOwnership _owner;
        private readonly Action<float> _apply;

        internal ExampleValueExecutor(IOwnership owner, Action<float> apply)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(ExampleValueExecutor)}.{nameof(ExampleValueExecutor)}(owner={owner}, apply={apply})");
            // Both dependencies are required; a null one fails at construction rather than on the
            // first Apply.
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (apply == null) throw new ArgumentNullException(nameof(apply));
            _owner = owner;
            _apply = apply;
        }

        internal OperationResponse<float> Apply(float value)
        {
            // Throttled to one line per two seconds, so repeated slider moves do not flood the
            // trace.
            if (RuleLog.IsOn()) Every($"{nameof(ExampleValueExecutor)}.{nameof(Apply)}", 2d, $"{nameof(ExampleValueExecutor)}.{nameof(Apply)}(value={value})");
            // A rejection returns before _apply, so the stored value is unchanged.
            if (!_owner.IsOwner) { OperationResponse<float> rejected = OperationResponse<float>.Rejected(NotOwner); if (RuleLog.IsOn()) Every($"{nameof(ExampleValueExecutor)}.{nameof(Apply)}:30", 2d, $"{nameof(ExampleValueExecutor)}.{nameof(Apply)}: returns {rejected} (line 30)"); return rejected; }
            // The write runs before the success response is built; an exception from the delegate
            // escapes without a response.
            _apply(value);
            OperationResponse<float> result = (OperationResponse<float>.Success(value, Applied));
            if (RuleLog.IsOn()) Every($"{nameof(ExampleValueExecutor)}.{nameof(Apply)}:32", 2d, $"{nameof(ExampleValueExecutor)}.{nameof(Apply)}: returns {result} (line 32)");
            return result;
        }
    }
}
