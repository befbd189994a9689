// Stand-in for TextMeshPro's text and input field. Text measures its preferred width from its
// characters; the input field keeps its text and focus: the host focuses it (a click,
// ActivateInputField) and types (text), and setting its text raises onValueChanged.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }

        // An average glyph is about half as wide as the font is tall.
        public float preferredWidth => (text ?? "").Length * fontSize * 0.5f;
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string m_Text = "";
        protected bool m_AllowInput;
        protected bool m_IsCompositionActive;

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public LineType lineType { get; set; }
        public int compositionLength => m_IsCompositionActive ? Input.compositionString.Length : 0;
        public bool isFocused => m_AllowInput;

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value)
                    return;
                m_Text = value;
                ForceLabelUpdate();
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField()
        {
            if (m_AllowInput)
                return;
            m_AllowInput = true;
            onSelect.Invoke(m_Text);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput)
                return;
            m_AllowInput = false;
            onEndEdit.Invoke(m_Text);
            onDeselect.Invoke(m_Text);
        }

        public void ForceLabelUpdate()
        {
            if (textComponent)
                textComponent.text = m_Text;
        }
    }
}
