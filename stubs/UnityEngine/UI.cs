// Stand-in for the engine's UnityEngine.UI controls, with the behaviours that the app's scripts rely on.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        float _fillAmount = 1f;

        public Sprite sprite { get; set; }

        /// <summary>
        /// Clamped to 0..1.
        /// </summary>
        public float fillAmount
        {
            get => _fillAmount;
            set => _fillAmount = value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public class Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color disabledColor;
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>
        /// Starts as default(ColorBlock) here; Unity's Selectable starts with
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        bool _isOn;

        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>
        /// Raises onValueChanged when the value changes.
        /// </summary>
        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        float _value;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;

        /// <summary>
        /// Clamped to minValue..maxValue.
        /// </summary>
        public float value
        {
            get => _value;
            // Only clamps; no onValueChanged is raised here, unlike Unity's Slider, which notifies
            // listeners when the value changes.
            set => _value = value < minValue ? minValue : value > maxValue ? maxValue : value;
        }
    }

    public class InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class SubmitEvent : UnityEvent<string>
        {
        }

        static InputField _focused;

        public string text { get; set; } = "";

        /// <summary>
        /// Asked about each typed character; returning '\0' drops it.
        /// </summary>
        public OnValidateInput onValidateInput { get; set; }

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public bool isFocused => _focused == this;

        public void Select() => _focused = this;
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        int _value;

        public Text captionText;

        public List<OptionData> options { get; set; } = new List<OptionData>();

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>
        /// Clamped to the options; raises onValueChanged when it changes. Ignored while there are no options.
        /// </summary>
        public int value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            if (input == _value || options.Count == 0) return;
            _value = input < 0 ? 0 : input >= options.Count ? options.Count - 1 : input;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(_value);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = _value < options.Count ? options[_value].text : "";
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> added)
        {
            options.AddRange(added);
            RefreshShownValue();
        }

        public void AddOptions(List<string> added)
        {
            foreach (var text in added) options.Add(new OptionData(text));
            RefreshShownValue();
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }
}
