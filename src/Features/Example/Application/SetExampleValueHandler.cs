/*
 * Turns a requested float into a command, runs it through a pipeline that checks the command is
 * present and applies ExampleRules.Decide, and applies a successful result through the executor. A
 * rejection from the pipeline goes back unchanged and the executor is not called. Worked case: 12
 * requested, Decide succeeds with 10 "clamped into range", the executor applies 10 and answers
 * success with "applied".
 */
using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Example.Domain;
using SuperSoundSliderThingPlus.Features.Example.Execution;
using SuperSoundSliderThingPlus.Core;
using static SuperSoundSliderThingPlus.Core.RuleLog;

namespace SuperSoundSliderThingPlus.Features.Example.Application
{
    // Owns one OperationPipeline: validate - decide - execute under owner authority.
    // Extra checks go with .Validate(label, rule), never as a second ad-hoc guard.
    //
    /// <summary>
    /// Runs the pipeline, then hands the result to the executor only when it says so. A rejection
    /// goes straight back to the caller.
    /// </summary>
    internal sealed class SetExampleValueHandler : ICommandHandler<SetExampleValueCommand, float>
    {
        /// <summary>
        /// Rejection message when the command passed in is null.
        /// </summary>
        internal const string NoCommand = "no command";

        private readonly OperationPipeline<SetExampleValueCommand, float> _pipeline;
        private readonly ExampleValueExecutor _executor;

        internal SetExampleValueHandler(ExampleValueExecutor executor, Action<string> trace)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(SetExampleValueHandler)}.{nameof(SetExampleValueHandler)}(executor={executor}, trace={trace})");
            if (executor == null) throw new ArgumentNullException(nameof(executor));
            _executor = executor;
            // The pipeline is built once per handler with the decision step and a named
            // null-command check.
            _pipeline = new OperationPipeline<SetExampleValueCommand, float>(
                "SetExampleValue",
                c => ExampleRules.Decide(c.Requested))
                .Validate("command given", c => ValidationResult.RejectUnless(c != null, NoCommand));
            // The trace delegate passed in is attached to the pipeline.
            _pipeline.Trace = trace;
        }

        public OperationResponse<float> Handle(SetExampleValueCommand command)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(SetExampleValueHandler)}.{nameof(Handle)}(command={command})");
            OperationResponse<float> decided = _pipeline.Run(command);
            // The executor gets the decided value, not the requested one, so a clamped 10 is
            // applied rather than 12; the executor may still reject for ownership.
            OperationResponse<float> result = decided.IsSuccess ? _executor.Apply(decided.Value) : decided;
            if (RuleLog.IsOn()) Verbose($"{nameof(SetExampleValueHandler)}.{nameof(Handle)}: returns {result} (line 34)");
            return result;
        }
    }
}
