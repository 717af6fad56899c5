// Stand-in for TextMeshPro's TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and their enums: the text and how it
// was asked to look, not drawn. Written from the plug-in's calls.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        MidlineLeft = 513,
        Center = 514
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public class TMP_FontAsset : Object
    {
        public Material material;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField]
        private string m_text = "";
        [SerializeField]
        private float m_fontSize = 36f;
        [SerializeField]
        private TMP_FontAsset m_fontAsset;
        [SerializeField]
        private Material m_sharedMaterial;
        // The text's own copy of its material, made on first use of fontMaterial.
        [System.NonSerialized]
        private Material m_fontMaterial;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.MidlineLeft;

        // A new font brings its material along.
        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                m_fontAsset = value;
                m_sharedMaterial = value != null ? value.material : null;
                m_fontMaterial = null;
            }
        }

        public Material fontSharedMaterial
        {
            get { return m_sharedMaterial; }
            set
            {
                m_sharedMaterial = value;
                m_fontMaterial = null;
            }
        }

        // This text's own instance of the shared material (null when there is none to copy).
        public Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null && m_sharedMaterial != null)
                {
                    m_fontMaterial = new Material(m_sharedMaterial);
                }
                return m_fontMaterial;
            }
        }

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        // The size `value` would take unwrapped, estimated from its visible characters and the font size (there are
        // no glyph metrics here): half the size per character, 1.2 times the size per line.
        public Vector2 GetPreferredValues(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Vector2.zero;
            }
            string[] lines = value.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                int visible = 0;
                bool inTag = false;
                foreach (char c in line)
                {
                    if (c == '<')
                    {
                        inTag = true;
                    }
                    else if (c == '>' && inTag)
                    {
                        inTag = false;
                    }
                    else if (!inTag)
                    {
                        visible++;
                    }
                }
                longest = System.Math.Max(longest, visible);
            }
            return new Vector2(longest * m_fontSize * 0.5f, lines.Length * m_fontSize * 1.2f);
        }
    }

    // Text on a UI canvas.
    public class TextMeshProUGUI : TMP_Text
    {
    }

    // Text placed in the world.
    public class TextMeshPro : TMP_Text
    {
    }
}
