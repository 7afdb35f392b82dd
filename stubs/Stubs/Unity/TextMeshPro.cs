// Stand-in for TextMeshPro (TMPro): text components, font assets and the input field. Text is only kept, never
// drawn; font assets are blank placeholders.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public partial class SubmitEvent : UnityEvent<string> { }

        private string m_text = string.Empty;
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; } = new SubmitEvent();

        public string text
        {
            get => m_text;
            set
            {
                m_text = value ?? string.Empty;
                if (characterLimit > 0 && m_text.Length > characterLimit) m_text = m_text.Substring(0, characterLimit);
                if (textComponent != null) textComponent.text = m_text;
            }
        }

        /// <summary>
        /// Only sets isFocused. No caret or typing is simulated, so the field's text changes only
        /// through the text property.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }

        /// <summary>Leaving the field ends the edit: onEndEdit runs with the text, after onSubmit when Enter is held.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            if (Input.GetKey(KeyCode.Return)) onSubmit.Invoke(m_text);
            onEndEdit.Invoke(m_text);
        }
    }
}
