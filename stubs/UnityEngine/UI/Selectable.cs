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
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f)
        };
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

        public Direction direction { get; set; } = Direction.LeftToRight;

        public RectTransform handleRect { get; set; }
    }
}
