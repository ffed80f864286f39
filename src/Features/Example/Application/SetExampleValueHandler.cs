using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Example.Domain;
using SuperSoundSliderThingPlus.Features.Example.Execution;

namespace SuperSoundSliderThingPlus.Features.Example.Application
{
    // Owns one OperationPipeline: validate - decide - execute under owner authority.
    // Extra checks go with .Validate(label, rule), never as a second ad-hoc guard.
    // Mechanical magic word (allowed): NoCommand.
    //
    internal sealed class SetExampleValueHandler : ICommandHandler<SetExampleValueCommand, float>
    {
        internal const string NoCommand = "no command";

        private readonly OperationPipeline<SetExampleValueCommand, float> _pipeline;
        private readonly ExampleValueExecutor _executor;

        internal SetExampleValueHandler(ExampleValueExecutor executor, Action<string> trace)
        {
            if (executor == null) throw new ArgumentNullException("executor");
            _executor = executor;
            _pipeline = new OperationPipeline<SetExampleValueCommand, float>(
                "SetExampleValue",
                delegate(SetExampleValueCommand c) { return ExampleRules.Decide(c.Requested); })
                .Validate("command given", delegate(SetExampleValueCommand c) {
                    return ValidationResult.RejectUnless(c != null, NoCommand);
                });
            _pipeline.Trace = trace;
        }

        public OperationResponse<float> Handle(SetExampleValueCommand command)
        {
            OperationResponse<float> decided = _pipeline.Run(command);
            // A run that does not succeed returns its own response, and the executor is not
            // called.
            if (!decided.IsSuccess) return decided;

            // On success, the pipeline's reason (InRange or Clamped) is replaced by Applied.
            // Without ownership, the result is NotOwner instead.
            return _executor.Apply(decided.Value);
        }
    }
}
