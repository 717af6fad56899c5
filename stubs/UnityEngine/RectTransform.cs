// Stand-in for UnityEngine.RectTransform (and the RequireComponent attribute UI components carry): anchors, pivot and size
// kept as given, written from the plug-in's calls.
using System;

namespace UnityEngine
{
    // A UI object's transform. Anchors, pivot, anchored position and size are kept as set; setting them also moves
    // localPosition (x, y) to where the engine would put the pivot inside the parent's rect.
    public class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { m_AnchorMin = value; Place(); }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { m_AnchorMax = value; Place(); }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { m_Pivot = value; Place(); }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set { m_AnchoredPosition = value; Place(); }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; Place(); }
        }

        // Lower left corner relative to the lower left anchor.
        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - m_SizeDelta * m_Pivot; }
            set
            {
                Vector2 delta = value - offsetMin;
                m_SizeDelta -= delta;
                m_AnchoredPosition += delta * (Vector2.one - m_Pivot);
                Place();
            }
        }

        // Upper right corner relative to the upper right anchor.
        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + m_SizeDelta * (Vector2.one - m_Pivot); }
            set
            {
                Vector2 delta = value - offsetMax;
                m_SizeDelta += delta;
                m_AnchoredPosition += delta * m_Pivot;
                Place();
            }
        }

        // The rect in local space: the anchors' share of the parent's size plus sizeDelta, placed by the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta + ParentSize() * (m_AnchorMax - m_AnchorMin);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ParentSize()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.rect.size : Vector2.zero;
        }

        private void Place()
        {
            RectTransform p = parent as RectTransform;
            Rect area = p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
            Vector2 reference = new Vector2(
                area.xMin + area.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                area.yMin + area.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
            Vector2 at = reference + m_AnchoredPosition;
            localPosition = new Vector3(at.x, at.y, localPosition.z);
        }
    }

    // Components that need another on their object (UI graphics need a RectTransform); AddComponent adds it first.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }
}
