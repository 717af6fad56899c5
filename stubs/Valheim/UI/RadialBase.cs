// Stand-in for Valheim's radial menu (Valheim.UI.RadialBase, IRadialConfig): opening with a config, laying out its
// elements in a ring, and each frame picking the element in the mouse direction, using it on release and closing,
// written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valheim.UI
{
    // What a radial shows: its title, its icon, and the elements it builds into the ring.
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    public class RadialBase : MonoBehaviour
    {
        private const float ElementRadius = 200f;

        public RectTransform m_elementContainer;
        public RadialArray<RadialMenuElement> m_elements = new RadialArray<RadialMenuElement>();
        public RadialAnimationManager m_animationManager = new RadialAnimationManager();
        public bool m_isClosing;
        public bool m_closeQueued;

        // Input the radial reads each frame; whoever opens it sets them.
        public Func<bool> GetConfirm;
        public Func<bool> GetReleaseToUse;
        public Func<bool> GetClose;
        public Func<bool> GetBack;
        public Func<Vector2> GetMouseDirection;

        public bool CanOpen = true;
        public bool Active { get; private set; }
        public IRadialConfig CurrentConfig { get; private set; }
        public IRadialConfig BackConfig { get; private set; }
        public RadialMenuElement Selected { get; private set; }

        // The radial does not open while the player is placing a piece.
        public bool InRadialBlockingPlaceMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                Player player = Player.m_localPlayer;
                return player != null && player.InPlaceMode();
            }
        }

        // Opens the ring with the config's elements; nothing happens when it may not open now.
        public void Open(IRadialConfig config, IRadialConfig back = null)
        {
            if (config == null || !CanOpen || InRadialBlockingPlaceMode)
            {
                return;
            }
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            m_isClosing = false;
            m_closeQueued = false;
            Selected = null;
            CurrentConfig = config;
            BackConfig = back;
            config.InitRadialConfig(this);
            Active = true;
        }

        // Replaces the ring's elements with these, placed round the centre clockwise from straight up.
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            Transform container = m_elementContainer != null ? m_elementContainer : transform;
            for (int i = 0; i < m_elements.Count; i++)
            {
                RadialMenuElement old = m_elements.GetElement(i);
                if (old != null && !elements.Contains(old))
                {
                    old.transform.SetParent(null, false);
                    Destroy(old.gameObject);
                }
            }
            m_elements.Clear();
            Selected = null;
            for (int i = 0; i < elements.Count; i++)
            {
                RadialMenuElement element = elements[i];
                if (element == null)
                {
                    continue;
                }
                float angle = i * Mathf.PI * 2f / elements.Count;
                Vector2 at = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * ElementRadius;
                element.transform.SetParent(container, false);
                RectTransform rect = element.transform as RectTransform;
                if (rect != null)
                {
                    rect.anchoredPosition = at;
                }
                else
                {
                    element.transform.localPosition = new Vector3(at.x, at.y, 0f);
                }
                element.gameObject.SetActive(true);
                m_elements.Add(element);
            }
        }

        // Closes at once: no animation, the ring's object switched off.
        public void InstantClose()
        {
            m_animationManager.EndAll();
            Active = false;
            m_isClosing = false;
            m_closeQueued = false;
            Selected = null;
            CurrentConfig = null;
            BackConfig = null;
            gameObject.SetActive(false);
        }

        // Closes on the next frame.
        public void QueueClose()
        {
            m_closeQueued = true;
        }

        public void Update()
        {
            if (!Active)
            {
                return;
            }
            if (m_closeQueued)
            {
                InstantClose();
                return;
            }
            Selected = Pick(GetMouseDirection != null ? GetMouseDirection() : Vector2.zero);
            if (GetClose != null && GetClose())
            {
                QueueClose();
                return;
            }
            if (GetBack != null && GetBack())
            {
                if (BackConfig != null)
                {
                    Open(BackConfig, null);
                }
                else
                {
                    QueueClose();
                }
                return;
            }
            bool use = (GetReleaseToUse != null && GetReleaseToUse()) || (GetConfirm != null && GetConfirm());
            if (use && Selected != null)
            {
                RadialMenuElement used = Selected;
                if (used.Interact != null)
                {
                    used.Interact();
                }
                if (used.CloseOnInteract == null || used.CloseOnInteract())
                {
                    QueueClose();
                }
            }
        }

        // The element whose direction from the centre is nearest the given one; none for no direction.
        private RadialMenuElement Pick(Vector2 direction)
        {
            if (direction.sqrMagnitude < 0.0001f)
            {
                return null;
            }
            Vector2 wanted = direction.normalized;
            RadialMenuElement best = null;
            float bestDot = -2f;
            for (int i = 0; i < m_elements.Count; i++)
            {
                RadialMenuElement element = m_elements.GetElement(i);
                if (element == null)
                {
                    continue;
                }
                Vector2 at = element.LocalPosition;
                float dot = at.sqrMagnitude < 0.0001f ? -1f : Vector2.Dot(at.normalized, wanted);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = element;
                }
            }
            return best;
        }
    }

    // The ring's elements in order.
    public class RadialArray<T> where T : RadialMenuElement
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public T GetElement(int index)
        {
            return items[index];
        }

        public void Add(T element)
        {
            items.Add(element);
        }

        public void Clear()
        {
            items.Clear();
        }
    }

    // The ring's open and close animations; the stand-in has none to end.
    public class RadialAnimationManager
    {
        public void EndAll()
        {
        }
    }
}
