// Stand-in for UnityEngine.UI and TextMeshPro (TMPro): the widgets the project's screens use, drawn as text:
// each change of a label prints one line (TextScreen), and typed commands click, type, toggle and select.
// Not Unity; only the members the project's files call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityStandIn;

namespace UnityEngine.UI
{
    /// <summary>
    /// Widgets kept as plain objects: instead of drawing, a label or sprite change is passed to
    /// TextScreen, and the value setters of Toggle, Slider, InputField and Dropdown raise
    /// onValueChanged only when the stored value changes.
    /// </summary>
    public class Graphic : Behaviour
    {
        Color colorValue = Color.white;
        public virtual Color color { get => colorValue; set => colorValue = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        string value = "";
        public string text { get => value; set { var old = this.value; this.value = value ?? ""; if (old != this.value) TextScreen.TextChanged(this, old, this.value); } }
    }

    public class Image : MaskableGraphic
    {
        Sprite spriteValue;
        public Sprite sprite
        {
            get => spriteValue;
            set { var old = spriteValue; spriteValue = value; if (old != value) TextScreen.SpriteChanged(this, old?.name, value?.name); }
        }
        /// <summary>
        /// Stores any float; Unity's Image clamps fillAmount to the range 0 to 1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
    }
    public class RawImage : MaskableGraphic { public Texture texture { get; set; } }
    public class Outline : Behaviour { public Color effectColor { get; set; } }
    public class GraphicRaycaster : Behaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1 };
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent click = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => click; set => click = value; }
    }

    public class ToggleGroup : Behaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        public void SetAllTogglesOff(bool sendCallback = true)
        {
            foreach (var t in toggles) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
        public void RegisterToggle(Toggle t) { if (!toggles.Contains(t)) toggles.Add(t); }
        public void UnregisterToggle(Toggle t) => toggles.Remove(t);
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        ToggleGroup groupValue;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public ToggleGroup group
        {
            get => groupValue;
            set { groupValue?.UnregisterToggle(this); groupValue = value; value?.RegisterToggle(this); }
        }
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (on == value) return;
            if (!value && groupValue != null && !groupValue.allowSwitchOff && TextScreen.Typing) return;
            on = value;
            if (value && groupValue != null)
                foreach (var t in groupValue.toggles.ToArray()) if (t != this && t.on) { t.on = false; if (notify) t.onValueChanged.Invoke(false); }
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        float v;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; } = 0f;
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public float value
        {
            get => v;
            set
            {
                var n = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) n = Mathf.RoundToInt(n);
                if (n == v) return;
                v = n; onValueChanged.Invoke(n);
            }
        }
    }

    public class InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        string t = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool readOnly { get; set; }
        public string text { get => t; set { value ??= ""; if (t == value) return; t = value; onValueChanged.Invoke(value); } }
    }

    public class Dropdown : Selectable
    {
        public class OptionData { public string text; }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        int v;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>
        /// Stores any int and fires even when options is empty; Unity's Dropdown clamps the value
        /// to the option indices and ignores the set when there are no options.
        /// </summary>
        public int value { get => v; set { if (v == value) return; v = value; onValueChanged.Invoke(value); } }
    }
}

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
    public class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_Text : MaskableGraphic
    {
        string value = "";
        public string text { get => value; set { var old = this.value; this.value = value ?? ""; if (old != this.value) TextScreen.TextChanged(this, old, this.value); } }
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        string t = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public bool readOnly { get; set; }
        public string text { get => t; set { value ??= ""; if (t == value) return; t = value; onValueChanged.Invoke(value); } }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData { public string text; public OptionData() { } public OptionData(string text) { this.text = text; } }
        [Serializable] public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }
        int v;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>
        /// As in Dropdown above, the value is not clamped to the option indices, unlike
        /// TextMeshPro's TMP_Dropdown.
        /// </summary>
        public int value { get => v; set { if (v == value) return; v = value; onValueChanged.Invoke(value); } }
        public void ClearOptions() { options.Clear(); v = 0; }
        public void AddOptions(List<string> o) => options.AddRange(o.Select(s => new OptionData(s)));
        public void AddOptions(List<OptionData> o) => options.AddRange(o);
        /// <summary>
        /// Empty here, so no caption is updated; TextMeshPro's version writes the selected option's
        /// text into the caption.
        /// </summary>
        public void RefreshShownValue() { }
    }
}
