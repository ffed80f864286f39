using System;
using UnityEngine.UIElements;

namespace SuperSoundSliderThingPlus.Ui
{
    /// <summary>Draws the sound tab: a labelled 0-100 slider per row.</summary>
    internal static class SoundTabView
    {
        internal static VisualElement Build(Func<string, string> loc, SoundPage page)
        {
            var root = new VisualElement();
            foreach (SoundSliderRow row in page.Rows)
            {
                root.Add(TabSlider.Make(loc(row.LabelKey), 0f, 100f, row.Value, row.OnChange));
            }
            return root;
        }
    }

    /// <summary>Draws the example tab: one slider over the page's range.</summary>
    internal static class ExampleTabView
    {
        internal static VisualElement Build(Func<string, string> loc, ExamplePage page)
        {
            var root = new VisualElement();
            root.Add(TabSlider.Make(loc("supersoundsliderthingplus_tab_example"), page.Min, page.Max, page.Value, page.OnChange));
            return root;
        }
    }

    internal static class TabSlider
    {
        // A slider whose every change goes to onChange.
        internal static Slider Make(string label, float min, float max, float value, Action<float> onChange)
        {
            var slider = new Slider(label, min, max);
            slider.value = value;
            slider.RegisterValueChangedCallback(e => onChange(e.newValue));
            return slider;
        }
    }
}
