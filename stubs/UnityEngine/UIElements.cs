// Stand-in for Unity's UIElements: a tree of elements and a slider that reports its changes.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();

        public IEnumerable<VisualElement> Children() => _children;

        /// <summary>
        /// Unity's Add also detaches the child from a former parent; this only appends.
        /// </summary>
        public void Add(VisualElement child) => _children.Add(child);
    }

    public class ChangeEvent<T>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public delegate void EventCallback<TEvent>(TEvent evt);

    public class Slider : VisualElement
    {
        private float _value;
        internal event EventCallback<ChangeEvent<float>> Changed;

        public Slider(string label, float start, float end)
        {
            this.label = label;
            lowValue = start;
            highValue = end;
        }

        public string label { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; }

        /// <summary>Clamped to the range; a change tells every registered callback.</summary>
        public float value
        {
            get => _value;
            set
            {
                // Math.Clamp throws if lowValue exceeds highValue; Unity's slider clamps within
                // the reversed range.
                float next = Math.Clamp(value, lowValue, highValue);
                if (next == _value) return;
                ChangeEvent<float> e = new ChangeEvent<float> { previousValue = _value, newValue = next };
                _value = next;
                Changed?.Invoke(e);
            }
        }

        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<float>> callback) => Changed += callback;
    }
}
