/*
 * Wraps a caller-given apply action behind an ownership check that is read fresh on each Apply
 * call. When ownership has been lost, Apply returns a rejection carrying NotOwner and never calls
 * the action. Otherwise it calls the action and returns success with the level it was given.
 */
using KydlCore.Core;
using SuperSoundSliderThingPlus.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using System;

namespace SuperSoundSliderThingPlus.Features.Sound.Execution
{
    // Applies one slider, and only while this plugin is still the owner of
    // it. When another plugin takes a slider over, this one stops applying
    // and says so in its result - it never takes the slider back.
    // Puts a mute level onto a game slider, behind the owner check.
    //
    internal sealed class MuteExecutor
    {
        internal const string NotOwner = "not the owner";
        internal const string Applied = "applied";

        private readonly IOwnership _owner;
        private readonly Action<SoundSlider, float> _apply;

        /// <summary>
        /// Both arguments are required here, so Apply needs no null checks of its own.
        /// </summary>
        internal MuteExecutor(IOwnership owner, Action<SoundSlider, float> apply)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("MuteExecutor.MuteExecutor(owner={0}, apply={1})", owner, apply));
            }
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
            if (apply == null)
            {
                throw new ArgumentNullException("apply");
            }
            _owner = owner;
            _apply = apply;
        }

        /// <summary>
        /// When not the owner, this rejects and _apply is never called. level goes through
        /// unclamped, so SetMuteHandler clamps it first.
        /// </summary>
        internal OperationResponse<float> Apply(SoundSlider slider, float level)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("MuteExecutor.Apply", 2.0, string.Format("MuteExecutor.Apply(slider={0}, level={1})", slider, level));
            }
            // Asked on every call rather than stored, so a change of owner takes effect on the
            // very next Apply.
            if (!_owner.IsOwner)
            {
                OperationResponse<float> result = OperationResponse<float>.Rejected(NotOwner);
                if (RuleLog.IsOn())
                {
                    RuleLog.Every("MuteExecutor.Apply:31", 2.0, string.Format("MuteExecutor.Apply: returns {0} (line 31)", result));
                }
                return result;
            }
            _apply(slider, level);
            // The executor does not check or clamp level; the success value is the level that was
            // passed in.
            OperationResponse<float> applied = OperationResponse<float>.Success(level, Applied);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("MuteExecutor.Apply:33", 2.0, string.Format("MuteExecutor.Apply: returns {0} (line 33)", applied));
            }
            return applied;
        }
    }
}
