// Stand-in for UnityEngine.UI's layout and effect components (LayoutElement, VerticalLayoutGroup, GridLayoutGroup,
// ContentSizeFitter, RectMask2D, Outline): settings kept as given, no layout is computed. Written from the plug-in's calls.
namespace UnityEngine.UI
{
    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
        public float preferredHeight = -1f;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        public bool childForceExpandHeight = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount
        }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing = Vector2.zero;
        public Constraint constraint = Constraint.Flexible;
        public int constraintCount = 2;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode verticalFit = FitMode.Unconstrained;
    }

    /// <summary>
    /// Empty here, so nothing is clipped; Unity's RectMask2D clips child graphics to its rectangle.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour
    {
    }

    /// <summary>
    /// Draws nothing here; Unity's Outline adds four offset copies of the graphic's mesh.
    /// </summary>
    public class Outline : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }
}
