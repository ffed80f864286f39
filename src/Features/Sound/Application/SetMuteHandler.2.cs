using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Execution;

namespace SuperSoundSliderThingPlus.Features.Sound.Application
{
    internal sealed class SetMuteHandler : ICommandHandler<SetMuteCommand, float>
    {
        internal const string NoCommand = "no command";

        private readonly OperationPipeline<SetMuteCommand, float> _pipeline;
        private readonly MuteExecutor _executor;

        internal SetMuteHandler(MuteExecutor executor, Action<string> trace)
        {
            if (executor == null) throw new ArgumentNullException("executor");

            _executor = executor;
            _pipeline = new OperationPipeline<SetMuteCommand, float>(
                "SetMute",
                delegate(SetMuteCommand c) { return SoundMixRules.Level(c.Requested); })
                .Validate("command given", delegate(SetMuteCommand c) {
                    return ValidationResult.RejectUnless(c != null, NoCommand);
                });

            _pipeline.Trace = trace;
        }

        public OperationResponse<float> Handle(SetMuteCommand command)
        {
            OperationResponse<float> clamped = _pipeline.Run(command);
            // If the run does not succeed, its response is returned and the executor is never
            // called.
            if (!clamped.IsSuccess) return clamped;

            // The executor gets the clamped value, never Requested. It can still reject with
            // NotOwner after a successful run.
            return _executor.Apply(command.Slider, clamped.Value);
        }
    }
}
