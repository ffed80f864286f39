/*
 * Sets a slider's mute in two stages. The constructor builds one reusable pipeline that rejects a
 * null command and maps the requested value through SoundMixRules.Level. Handle runs that
 * pipeline, passes the clamped value and the command's slider to the executor only on success, and
 * returns a failure unchanged without touching the executor.
 */
using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Execution;

namespace SuperSoundSliderThingPlus.Features.Sound.Application
{
    /// <summary>
    /// Validate a Mute, then write it: Validate - Transform - Execute.
    /// Composes KydlCore.Core.OperationPipeline, which fixes the order and hands the executor
    /// a value that has already been validated once.
    /// </summary>
    internal sealed class SetMuteHandler : ICommandHandler<SetMuteCommand, float>
    {
        internal const string NoCommand = "no command";

        private readonly OperationPipeline<SetMuteCommand, float> _pipeline;
        private readonly MuteExecutor _executor;

        internal SetMuteHandler(MuteExecutor executor, Action<string> trace)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"SetMuteHandler.SetMuteHandler(executor={executor}, trace={trace})");
            }

            if (executor == null)
            {
                // Failing here at construction lets Handle call the executor without checking for
                // null.
                throw new ArgumentNullException(nameof(executor));
            }

            _executor = executor;
            _pipeline = new OperationPipeline<SetMuteCommand, float>(
                    "SetMute",
                    command => SoundMixRules.Level(command.Requested))
                .Validate("command given", command => ValidationResult.RejectUnless(command != null, NoCommand));
            _pipeline.Trace = trace;
        }

        public OperationResponse<float> Handle(SetMuteCommand command)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"SetMuteHandler.Handle(command={command})");
            }

            var validated = _pipeline.Run(command);
            // The command's Slider is read only after the pipeline succeeded, and a null command
            // is rejected by the validation step. On success the executor's response replaces the
            // pipeline's.
            var result = validated.IsSuccess ? _executor.Apply(command.Slider, validated.Value) : validated;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"SetMuteHandler.Handle: returns {result} (line 34)");
            }
            return result;
        }
    }
}
