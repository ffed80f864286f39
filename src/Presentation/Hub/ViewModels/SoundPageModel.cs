/*
 * Builds the sound page with one row per slider in a fixed order. Each row holds a localization
 * key, the slider's current mute level from SoundLevels, and a callback that dispatches SetMute
 * for that slider.
 */
using System.Collections.Generic;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Features.Sound.Domain;
using SuperSoundSliderThingPlus.Features.Sound.Infrastructure;
using SuperSoundSliderThingPlus.Presentation.Hub.Commands;
using SuperSoundSliderThingPlus.Ui;

namespace SuperSoundSliderThingPlus.Presentation.Hub.ViewModels
{
    /// <summary>Turns the sliders into the rows the page draws.</summary>
    internal static class SoundPageModel
    {
        /// <summary>
        /// This array fixes the row order on the page, and a SoundSlider value left out of it gets
        /// no row.
        /// </summary>
        private static readonly SoundSlider[] Order =
        {
            SoundSlider.Master,
            SoundSlider.Music,
            SoundSlider.Effects,
            SoundSlider.Weather,
            SoundSlider.WolfPup,
            SoundSlider.ShieldGenerator,
            SoundSlider.ChickenLove,
            SoundSlider.Portal
        };

        internal static SoundPage Build(CommandDispatcher commands)
        {
            var rows = new List<SoundSliderRow>(Order.Length);
            foreach (SoundSlider slider in Order)
            {
                // Copying the loop variable gives each callback its own slider whatever the
                // compiler's foreach capture rules are.
                SoundSlider captured = slider;
                rows.Add(new SoundSliderRow(
                    LabelKey(slider),
                    SoundLevels.MuteOf(slider),
                    v => SoundCommands.SetMute(commands, captured, v)));
            }

            return new SoundPage(rows);
        }

        internal static string LabelKey(SoundSlider slider)
        {
            // SoundSlider.WolfPup, for example, gives "supersoundsliderthingplus_slider_wolfpup".
            return "supersoundsliderthingplus_slider_" + slider.ToString().ToLowerInvariant();
        }
    }
}
