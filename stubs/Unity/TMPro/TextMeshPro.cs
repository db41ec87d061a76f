// Stand-in for TextMeshPro: text components, input field and dropdown. Nothing is rendered; texts, settings and
// events behave as TMP's, and preferred sizes are estimated from the text (half a font size per character, 1.2 lines).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified, Left, Center, Right, Justified, BottomLeft, Bottom, BottomRight,
        MidlineLeft, Midline, MidlineRight, CaplineLeft, Capline, BaselineLeft, Baseline, Flush, CenterGeoAligned
    }

    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public FontStyles fontStyle { get; set; }
        [field: SerializeField] public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; }
        [field: SerializeField] public TMP_FontAsset font { get; set; }
        [field: SerializeField] public Vector4 margin { get; set; }
        [field: SerializeField] public bool enableAutoSizing { get; set; }
        [field: SerializeField] public float fontSizeMin { get; set; } = 18f;
        [field: SerializeField] public float fontSizeMax { get; set; } = 72f;
        [field: SerializeField] public float outlineWidth { get; set; }
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself, so edits reach every text that shares it, unlike
        /// TMP, whose fontMaterial gives each text its own instance copy.
        /// </summary>
        public Material fontMaterial { get => fontSharedMaterial ??= new Material(Shader.Find("TextMeshPro/Distance Field")); set => fontSharedMaterial = value; }

        public virtual string text
        {
            get => m_text;
            set { m_text = value ?? string.Empty; OnTextChanged(); }
        }

        protected virtual void OnTextChanged() { }

        public void SetText(string value) => text = value;
        /// <summary>
        /// Does nothing in this stub, unlike TMP, which regenerates the text mesh and its text info
        /// at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(m_text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string value) => GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>Geschätzte Textgröße: eine halbe Schriftgröße je Zeichen, Zeilenhöhe 1,2 Schriftgrößen, Umbruch an der Breite.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            string plain = Debug.StripTags(value ?? string.Empty);
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f;
            float inner = width - margin.x - margin.z;
            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            int lines = 0;
            float widest = 0f;
            foreach (string line in plain.Split('\n'))
            {
                float w = line.Length * charWidth;
                int count = wrap && inner > 0f && !float.IsInfinity(inner) ? Math.Max(1, (int)Math.Ceiling(w / inner)) : 1;
                lines += count;
                widest = Math.Max(widest, count > 1 ? inner : w);
            }
            return new Vector2(widest + margin.x + margin.z, lines * lineHeight + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = string.Empty;
        [field: SerializeField] public TMP_Text textComponent { get; set; }
        [field: SerializeField] public Graphic placeholder { get; set; }
        [field: SerializeField] public RectTransform textViewport { get; set; }
        [field: SerializeField] public Scrollbar verticalScrollbar { get; set; }
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        [field: SerializeField] public LineType lineType { get; set; }
        [field: SerializeField] public ContentType contentType { get; set; }
        [field: SerializeField] public InputType inputType { get; set; }
        [field: SerializeField] public int characterLimit { get; set; }
        [field: SerializeField] public bool readOnly { get; set; }
        [field: SerializeField] public float pointSize { get; set; } = 14f;
        [field: SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: SerializeField] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        [field: SerializeField] public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        [field: SerializeField] public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        [field: SerializeField] public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public bool isFocused { get; private set; }
        public int caretPosition { get; set; }
        public bool multiLine => lineType != LineType.SingleLine;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (lineType == LineType.SingleLine) value = value.Replace("\n", string.Empty).Replace("\r", string.Empty);
            if (m_Text == value) { Refresh(); return; }
            m_Text = value;
            caretPosition = value.Length;
            Refresh();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        // Das Textfeld zeigt den Text (Passwörter als Sternchen), der Platzhalter nur bei leerem Text.
        private void Refresh()
        {
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password || inputType == InputType.Password ? new string('*', m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected virtual void Start() => Refresh();

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            Select();
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            if (isFocused) return;
            isFocused = true;
            onSelect.Invoke(m_Text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(m_Text);
        }

        /// <summary>
        /// Activates the field on any mouse button here, while TMP reacts to the left button only.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();

        /// <summary>Tippen wie an der Tastatur: ersetzt den Text (nur wenn bedienbar und nicht schreibgeschützt).</summary>
        public void Type(string input)
        {
            if (!IsActive() || !IsInteractable() || readOnly) return;
            ActivateInputField();
            SetText(input, true);
        }

        /// <summary>Enter: onSubmit und onEndEdit wie TMP, bei einzeiligen Feldern.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            [SerializeField] private Sprite m_Image;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private int m_Value;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [field: SerializeField] public TMP_Text captionText { get; set; }
        [field: SerializeField] public TMP_Text itemText { get; set; }
        [field: SerializeField] public RectTransform template { get; set; }
        [field: SerializeField] public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            int v = m_Options.Count == 0 ? 0 : Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (m_Value == v) return;
            m_Value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text : string.Empty;
        }

        public void AddOptions(List<string> texts) { m_Options.AddRange(texts.Select(t => new OptionData(t))); RefreshShownValue(); }
        public void AddOptions(List<OptionData> data) { m_Options.AddRange(data); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }

        private GameObject list;
        public bool IsExpanded => list != null;

        /// <summary>Klappt die Liste auf wie TMP: "Dropdown List" mit einem "Item i: Text" je Option unter dem Feld, in einem eigenen Canvas obenauf.</summary>
        public void Show()
        {
            // The list ignores template and itemText and adds no blocker, unlike TMP, which clones
            // the template for the list and its items and puts a full-screen blocker behind the
            // list that closes it on a click outside.
            if (!IsActive() || !IsInteractable() || list != null) return;
            var own = (RectTransform)transform;
            float h = own.rect.height;
            list = new GameObject("Dropdown List", typeof(RectTransform));
            var listRect = (RectTransform)list.transform;
            listRect.SetParent(transform, false);
            listRect.anchorMin = new Vector2(0f, 0f); listRect.anchorMax = new Vector2(1f, 0f); listRect.pivot = new Vector2(0.5f, 1f);
            listRect.sizeDelta = new Vector2(0f, h * m_Options.Count);
            var canvas = list.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;
            list.AddComponent<GraphicRaycaster>();
            for (int i = 0; i < m_Options.Count; i++)
            {
                int index = i;
                var item = new GameObject($"Item {i}: {m_Options[i].text}", typeof(RectTransform));
                var itemRect = (RectTransform)item.transform;
                itemRect.SetParent(listRect, false);
                itemRect.anchorMin = new Vector2(0f, 1f); itemRect.anchorMax = new Vector2(1f, 1f); itemRect.pivot = new Vector2(0.5f, 1f);
                itemRect.sizeDelta = new Vector2(0f, h);
                itemRect.anchoredPosition = new Vector2(0f, -h * i);
                var background = item.AddComponent<Image>();
                var toggle = item.AddComponent<Toggle>();
                toggle.targetGraphic = background;
                toggle.SetIsOnWithoutNotify(i == m_Value);
                var label = new GameObject("Item Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(itemRect, false);
                label.text = m_Options[i].text;
                label.raycastTarget = false;
                toggle.onValueChanged.AddListener(_ => { value = index; Hide(); });
            }
        }

        public void Hide()
        {
            // Removes the list at once with no fade, unlike TMP, which fades it out and destroys
            // it after a short delay.
            if (list != null) Destroy(list);
            list = null;
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();

        protected virtual void Start() => RefreshShownValue();
    }
}
