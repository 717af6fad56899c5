// Stand-in for TextMeshPro's TMP_InputField: the field's text, parts and events, written from the plug-in's calls.
// Type and EndEdit are stand-in only: the host types into the field as a player would.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField]
        private string m_Text = "";
        [SerializeField]
        private TMP_Text m_TextComponent;
        [SerializeField]
        private Graphic m_Placeholder;
        [SerializeField]
        private ContentType m_ContentType = ContentType.Standard;
        [SerializeField]
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField]
        private SubmitEvent m_OnEndEdit = new SubmitEvent();

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        // Setting the text shows it and tells onValueChanged when it changed.
        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool notify)
        {
            value = value ?? "";
            bool changed = value != m_Text;
            m_Text = value;
            if (m_TextComponent != null)
            {
                m_TextComponent.text = value;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = value.Length == 0;
            }
            if (changed && notify)
            {
                m_OnValueChanged.Invoke(value);
            }
        }

        public RectTransform textViewport { get; set; }

        public TMP_Text textComponent
        {
            get { return m_TextComponent; }
            set { m_TextComponent = value; }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set { m_Placeholder = value; }
        }

        public ContentType contentType
        {
            get { return m_ContentType; }
            set { m_ContentType = value; }
        }

        public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);

        // Stand-in only: the player types `input` in place of the field's text (an integer field takes digits and a
        // leading minus only), which tells onValueChanged. False when the field can't be typed in.
        public bool Type(string input)
        {
            if (!interactable || !isActiveAndEnabled)
            {
                return false;
            }
            input = input ?? "";
            if (m_ContentType == ContentType.IntegerNumber)
            {
                StringBuilder kept = new StringBuilder();
                foreach (char c in input)
                {
                    if (char.IsDigit(c) || (c == '-' && kept.Length == 0))
                    {
                        kept.Append(c);
                    }
                }
                input = kept.ToString();
            }
            SetText(input, true);
            return true;
        }

        // Stand-in only: the player leaves the field (Enter or a click elsewhere), which tells onEndEdit.
        public void EndEdit()
        {
            m_OnEndEdit.Invoke(m_Text);
        }
    }
}
