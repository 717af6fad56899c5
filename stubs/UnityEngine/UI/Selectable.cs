// Stand-in for UnityEngine.UI's Selectable, Button, Scrollbar, Navigation and ColorBlock, written from the plug-in's calls.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode;
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color pressedColor;
        public Color selectedColor;
    }

    // Anything the player can press or pick; the tint colours and navigation are kept, not drawn.
    public class Selectable : MonoBehaviour
    {
        [SerializeField]
        private bool m_Interactable = true;
        [SerializeField]
        private Graphic m_TargetGraphic;
        [SerializeField]
        private Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };
        [SerializeField]
        private ColorBlock m_Colors = new ColorBlock
        {
            normalColor = Color.white,
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f)
        };

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public Graphic targetGraphic
        {
            get { return m_TargetGraphic; }
            set { m_TargetGraphic = value; }
        }

        public Navigation navigation
        {
            get { return m_Navigation; }
            set { m_Navigation = value; }
        }

        public ColorBlock colors
        {
            get { return m_Colors; }
            set { m_Colors = value; }
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField]
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        // Stand-in only: the host clicks the button as a player would. Nothing happens unless the button is
        // interactable and shown. True when onClick ran.
        public bool Click()
        {
            if (!interactable || !isActiveAndEnabled)
            {
                return false;
            }
            m_OnClick.Invoke();
            return true;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [SerializeField]
        private Direction m_Direction = Direction.LeftToRight;
        [SerializeField]
        private RectTransform m_HandleRect;

        public Direction direction
        {
            get { return m_Direction; }
            set { m_Direction = value; }
        }

        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set { m_HandleRect = value; }
        }
    }
}
