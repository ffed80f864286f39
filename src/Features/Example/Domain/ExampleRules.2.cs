using System;
using KydlCore.Core;

namespace SuperSoundSliderThingPlus.Features.Example.Domain
{
    // Pure rules: value in, decision out. Tests cover every branch (PROJECT_RULES.md 5).
    // Mechanical magic words (allowed in Domain code): the reason codes below.
    //
    internal static class ExampleRules
    {
        internal const float Min = 0f;
        internal const float Max = 10f;
        internal const float Default = 5f;

        internal const string NotANumber = "not a number";
        internal const string Clamped = "clamped into range";
        internal const string InRange = "in range";

        internal static OperationResponse<float> Decide(float requested)
        {
            if (float.IsNaN(requested) || float.IsInfinity(requested))
            {
                return OperationResponse<float>.Rejected(NotANumber);
            }

            // Example: 12 keeps 10 and -1 keeps 0, both Clamped. 7.5 stays InRange.
            float kept = requested < Min ? Min : (requested > Max ? Max : requested);

            return OperationResponse<float>.Success(
                kept,
                Math.Abs(kept - requested) < 0.000001f ? InRange : Clamped);
        }
    }
}
