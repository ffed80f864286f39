// The rules the jobs rest on: mixing, game volume, loudness, custom names, music overlap,
// sorting sounds, and the command pipelines with their validation and ownership.
using System.Collections.Generic;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Example.Application;
using SuperSoundSliderThingPlus.Features.Example.Domain;
using SuperSoundSliderThingPlus.Features.Example.Execution;
using SuperSoundSliderThingPlus.Features.Music.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Application;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Execution;
using Xunit;

namespace SuperSoundSliderThingPlus.Tests
{
    public sealed class RuleTests
    {
        /// <summary>
        /// Settable IsOwner lets a test withdraw ownership between two calls on the same handler,
        /// while OwnerId stays fixed at 1.
        /// </summary>
        private sealed class Owner : IOwnership
        {
            public bool IsOwner { get; set; }
            public long OwnerId => 1;
        }

        [Fact]
        public void MixFactorMultipliesMasterAndCategoryAndRejectsOrClampsBadInput()
        {
            // Both inputs are read as percentages and multiplied, so 50 and 50 give 0.5 × 0.5 =
            // 0.25, checked to three decimals.
            Assert.Equal(0.25f, SoundMixRules.Factor(50f, 50f).Value, 3);
            Assert.False(SoundMixRules.Factor(float.NaN, 0f).IsSuccess);
            // An out-of-range category of 150 is clamped with a reason that says so, not rejected
            // as NaN is, and the master of 0 still makes the product 0.
            OperationResponse<float> high = SoundMixRules.Factor(0f, 150f);
            Assert.Equal(0f, high.Value);
            Assert.Contains("clamped", high.Reason);
            Assert.Equal(100f, SoundMixRules.Level(250f).Value);
            // The same two flags give a different answer for Music than for Weather, so the result
            // depends on the slider as well as the flags.
            Assert.True(SoundMixRules.GroupOn(SoundSlider.Music, true, false));
            Assert.False(SoundMixRules.GroupOn(SoundSlider.Weather, true, false));
        }

        [Fact]
        public void GameVolumeAndMasterMuteConvertBothWays()
        {
            // Mute is the complement of game volume in percent: 0.75 becomes 100 − 75 = 25, and 25
            // turns back into 0.75.
            Assert.Equal(25f, MasterVolumeRules.MuteFromVolume(0.75f).Value, 1);
            Assert.Equal(0.75f, MasterVolumeRules.VolumeFromMute(25f).Value, 3);
            // SameMute has a tolerance, so a gap of 0.04 counts as equal while 0.2 does not.
            Assert.True(MasterVolumeRules.SameMute(25f, 25.04f));
            Assert.False(MasterVolumeRules.SameMute(25f, 25.2f));
        }

        [Fact]
        public void LoudnessRejectsBadInputAndLimitsTheGain()
        {
            // Null samples and a count of 3 for a two-item array both fail; {0.5, −0.5} squares to
            // 0.25 each, and the root of that mean is 0.5.
            Assert.False(LoudnessRules.Rms(null, 1).IsSuccess);
            Assert.False(LoudnessRules.Rms(new float[2], 3).IsSuccess);
            Assert.Equal(0.5f, LoudnessRules.Rms(new[] { 0.5f, -0.5f }, 2).Value, 4);
            // The third argument above the fourth (2 over 1) fails, and a measured level of 0 gets
            // a neutral gain of 1 instead of dividing by zero.
            Assert.False(LoudnessRules.Gain(0.1f, 0.1f, 2f, 1f).IsSuccess);
            Assert.Equal(1f, LoudnessRules.Gain(0f, 0.1f, 0.5f, 2f).Value);
            // A target of 0.1 over a level of 1 wants 0.1, which is below the 0.5 floor, so the
            // gain is limited to 0.5 and the reason says so.
            OperationResponse<float> loud = LoudnessRules.Gain(1f, 0.1f, 0.5f, 2f);
            Assert.Equal(0.5f, loud.Value);
            Assert.Contains("limited", loud.Reason);
            // 0.1 / 0.05 = 2 lies inside 0.5..4, so it is returned unchanged.
            Assert.Equal(2f, LoudnessRules.Gain(0.05f, 0.1f, 0.5f, 4f).Value, 3);
            // 0.1f + 0.2f is not exactly 0.3f, so Same must allow for rounding.
            Assert.True(FloatCompare.Same(0.1f + 0.2f, 0.3f));
        }

        [Fact]
        public void LoudnessEstimateIgnoresUnusableBlocksAndWaitsForEnough()
        {
            var estimate = new LoudnessEstimate();
            // NaN and silent blocks are refused and not counted.
            Assert.False(estimate.Add(float.NaN));
            Assert.False(estimate.Add(0f));
            estimate.Add(0.1f);
            estimate.Add(0.2f);
            // Two usable blocks are not yet enough, so Rms stays 0.
            Assert.Equal(0f, estimate.Rms);
            estimate.Add(0.2f);
            // Three blocks give sqrt((0.01 + 0.04 + 0.04) / 3) = sqrt(0.03) ≈ 0.173.
            Assert.Equal(0.173f, estimate.Rms, 3);
            while (estimate.WantsMore) estimate.Add(0.1f);
            // Once WantsMore turns false, further blocks are refused.
            Assert.False(estimate.Add(0.1f));
        }

        [Fact]
        public void CustomSoundNamesAreNormalisedValidatedAndMatched()
        {
            // Trimmed, lower-cased and stripped of the "(Clone)" suffix.
            Assert.Equal("sfx_chop", CustomSoundRules.Normalise(" SFX_Chop(Clone) "));
            Assert.False(CustomSoundRules.IsValid("a"));
            Assert.False(CustomSoundRules.IsValid("bad=name"));
            // Semicolons and commas both separate names, and A_B is dropped as a case-insensitive
            // duplicate of a_b.
            Assert.Equal(new List<string> { "a_b", "c_d" }, CustomSoundRules.ParseList("a_b; c_d, A_B"));
            Assert.Equal("a_b, c_d", CustomSoundRules.AddName("a_b", "c_d"));
            Assert.Equal("c_d", CustomSoundRules.RemoveName("a_b, c_d", "a_b"));
            // The longer match "sfx_chop" (index 1) beats "sfx", a space matches an underscore
            // even inside the sound name, and no match gives −1.
            Assert.Equal(1, CustomSoundRules.BestMatch(new[] { "sfx", "sfx_chop" }, "sfx_chop_01"));
            Assert.Equal(0, CustomSoundRules.BestMatch(new[] { "wood chop" }, "sfx_wood_chop"));
            Assert.Equal(-1, CustomSoundRules.BestMatch(new[] { "thunder" }, "sfx_chop"));
        }

        [Fact]
        public void MusicOverlapFollowsTheModeAndBossMusicAlwaysWins()
        {
            // With the second argument true, even Both refuses; with only the third true,
            // KeepPlaying refuses and ClosestWins allows only when the fourth value is below the
            // fifth.
            Assert.False(MusicOverlapRules.Allow(MusicOverlapMode.Both, true, false, 1f, 2f));
            Assert.False(MusicOverlapRules.Allow(MusicOverlapMode.KeepPlaying, false, true, 1f, 2f));
            Assert.True(MusicOverlapRules.Allow(MusicOverlapMode.Both, false, true, 1f, 2f));
            Assert.True(MusicOverlapRules.Allow(MusicOverlapMode.ClosestWins, false, true, 1f, 2f));
            Assert.False(MusicOverlapRules.Allow(MusicOverlapMode.ClosestWins, false, true, 3f, 2f));
            Assert.True(MusicOverlapRules.IsBossTrack("Boss_Eikthyr"));
        }

        [Fact]
        public void SoundsAreSortedByTheFirstMatchingCategory()
        {
            // The portal object name outranks the thunder sound name, and null inputs fall back to
            // Effects.
            Assert.Equal(SoundCategory.Portal, SoundClassifier.Classify("sfx_thunder", "portal_wood"));
            Assert.Equal(SoundCategory.WolfPup, SoundClassifier.Classify("sfx_love", "Wolf_cub(Clone)"));
            Assert.Equal(SoundCategory.ChickenLove, SoundClassifier.Classify("fx_hen_love", "Hen(Clone)"));
            Assert.Equal(SoundCategory.Weather, SoundClassifier.Classify("amb_rain_loop", "Weather"));
            Assert.Equal(SoundCategory.Effects, SoundClassifier.Classify(null, null));
        }

        [Fact]
        public void SetMutePipelineValidatesAndNeedsTheOwner()
        {
            var applied = new List<float>();
            var owner = new Owner { IsOwner = true };
            // The executor's callback records every value that reaches the game, and the handler's
            // second callback is a no-op here.
            var handler = new SetMuteHandler(new MuteExecutor(owner, (s, v) => applied.Add(v)), _ => { });
            // 140 is clamped to 100 and applied, while NaN and a null command fail.
            Assert.Equal(100f, handler.Handle(new SetMuteCommand(SoundSlider.Weather, 140f)).Value);
            Assert.False(handler.Handle(new SetMuteCommand(SoundSlider.Weather, float.NaN)).IsSuccess);
            Assert.False(handler.Handle(null).IsSuccess);
            owner.IsOwner = false;
            Assert.Equal(MuteExecutor.NotOwner, handler.Handle(new SetMuteCommand(SoundSlider.Weather, 10f)).Reason);
            // Only the clamped 100 was applied; failed validation and the non-owner call never
            // reach the callback.
            Assert.Equal(new List<float> { 100f }, applied);
        }

        [Fact]
        public void SetExampleValuePipelineValidatesAndNeedsTheOwner()
        {
            var applied = new List<float>();
            var owner = new Owner { IsOwner = true };
            var handler = new SetExampleValueHandler(new ExampleValueExecutor(owner, applied.Add), _ => { });
            // −3 is clamped to 0, and Decide alone rejects NaN.
            Assert.Equal(0f, handler.Handle(new SetExampleValueCommand(-3f)).Value);
            Assert.False(ExampleRules.Decide(float.NaN).IsSuccess);
            owner.IsOwner = false;
            Assert.False(handler.Handle(new SetExampleValueCommand(4f)).IsSuccess);
            // The non-owner call with 4 left only the clamped 0 applied.
            Assert.Equal(new List<float> { 0f }, applied);
        }
    }
}
