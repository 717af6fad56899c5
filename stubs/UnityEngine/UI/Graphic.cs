// Stand-in for UnityEngine.UI's Graphic, MaskableGraphic and Image: what a UI picture was given, not drawn,
// written from the plug-in's calls.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField]
        private Color m_Color = Color.white;
        [SerializeField]
        private bool m_RaycastTarget = true;
        [SerializeField]
        private Material m_Material;

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public virtual Material material
        {
            // Unity returns the default material when none is set, but this stub returns null.
            get { return m_Material; }
            set { m_Material = value; }
        }

        public RectTransform rectTransform
        {
            get
            {
                RectTransform rect = transform as RectTransform;
                // This stub adds a RectTransform when there is none, while Unity's Graphic only
                // looks it up.
                return rect != null ? rect : gameObject.AddComponent<RectTransform>();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}
