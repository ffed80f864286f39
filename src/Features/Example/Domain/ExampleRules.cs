/*
 * Validates and clamps a requested value into 0..10 without touching any game or hub code,
 * returning either a rejection or a success with a message that says whether clamping happened.
 */
using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;
using static SuperSoundSliderThingPlus.Core.RuleLog;

namespace SuperSoundSliderThingPlus.Features.Example.Domain
{
    /// <summary>
    /// The pure end of the example feature - no host, no executor, no hub, runs under a plain .NET
    /// Framework test runner. A value in 0..10, default 5.
    /// </summary>
    internal static class ExampleRules
    {
        /// <summary>
        /// Lower bound of the accepted range.
        /// </summary>
        internal const float Min = 0f;
        /// <summary>
        /// Upper bound of the accepted range.
        /// </summary>
        internal const float Max = 10f;
        /// <summary>
        /// The value used when none has been set.
        /// </summary>
        internal const float Default = 5f;

        internal const string NotANumber = "not a number";
        internal const string Clamped = "clamped into range";
        internal const string InRange = "in range";

        internal static OperationResponse<float> Decide(float requested)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(ExampleRules)}.{nameof(Decide)}(requested={requested})");

            // NaN must be rejected here: every comparison with NaN is false, so the clamp below
            // would pass it through unchanged.
            if (float.IsNaN(requested) || float.IsInfinity(requested))
            {
                OperationResponse<float> rejected = OperationResponse<float>.Rejected(NotANumber); if (RuleLog.IsOn()) Verbose($"{nameof(ExampleRules)}.{nameof(Decide)}: returns {rejected} (line 19)"); return rejected;
            }
            // Example: -3 becomes 0, 12 becomes 10, and 7.5 stays 7.5.
            float value = requested < Min ? Min : requested > Max ? Max : requested;
            // A difference under 1e-6 counts as unchanged, so 7.5 reports "in range" and 12
            // reports "clamped into range".
            OperationResponse<float> result = (OperationResponse<float>.Success(value, Math.Abs(value - requested) < 1e-6f ? InRange : Clamped));
            if (RuleLog.IsOn()) Verbose($"{nameof(ExampleRules)}.{nameof(Decide)}: returns {result} (line 21)");
            return result;
        }
    }
}
