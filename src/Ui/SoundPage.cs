using System;
using System.Collections.Generic;

namespace SuperSoundSliderThingPlus.Ui
{
    /// <summary>The sound tab: one mute slider row per sound slider, in draw order.</summary>
    internal sealed class SoundPage
    {
        internal IList<SoundSliderRow> Rows { get; private set; }

        internal SoundPage(IList<SoundSliderRow> rows)
        {
            Rows = rows;
        }
    }

    /// <summary>One slider: its label key, its mute (0-100) and what a move hands on.</summary>
    internal sealed class SoundSliderRow
    {
        internal string LabelKey { get; private set; }
        internal float Value { get; private set; }
        internal Action<float> OnChange { get; private set; }

        internal SoundSliderRow(string labelKey, float value, Action<float> onChange)
        {
            LabelKey = labelKey;
            Value = value;
            OnChange = onChange;
        }
    }

    /// <summary>The example tab: one slider over Min..Max.</summary>
    internal sealed class ExamplePage
    {
        internal float Value { get; private set; }
        internal float Min { get; private set; }
        internal float Max { get; private set; }
        internal Action<float> OnChange { get; private set; }

        internal ExamplePage(float value, float min, float max, Action<float> onChange)
        {
            Value = value;
            Min = min;
            Max = max;
            OnChange = onChange;
        }
    }
}
