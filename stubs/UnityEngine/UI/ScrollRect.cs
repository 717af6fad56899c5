// Stand-in for UnityEngine.UI.ScrollRect: a scroll view's settings kept as given, written from the plug-in's calls.
namespace UnityEngine.UI
{
    /// <summary>
    /// Nothing scrolls here; Unity's ScrollRect moves content inside the viewport on drag and wheel
    /// input.
    /// </summary>
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        public Scrollbar verticalScrollbar { get; set; }

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; } = ScrollbarVisibility.Permanent;
    }
}
