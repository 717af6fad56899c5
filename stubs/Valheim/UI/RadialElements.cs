// Stand-in for Valheim's radial menu elements and data (Valheim.UI.RadialMenuElement, EmoteElement, RadialData,
// RadialDataSO), written from the plug-in's calls.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    // One entry of a radial: what it is called, what using it does, and whether the ring then closes.
    public class RadialMenuElement : MonoBehaviour
    {
        public string Name;
        public string Description;
        public Func<bool> Interact;
        public Func<bool> CloseOnInteract;

        // Where the element sits relative to the ring's centre.
        public Vector2 LocalPosition
        {
            get { return new Vector2(transform.localPosition.x, transform.localPosition.y); }
        }
    }

    // An entry with an icon.
    public class EmoteElement : RadialMenuElement
    {
        public Image Icon;
    }

    // The radial's assets: the element prefab entries are cloned from.
    public class RadialDataSO : ScriptableObject
    {
        public EmoteElement EmoteElement;

        // The stand-in's asset: an inactive element prefab with an icon child.
        internal static RadialDataSO Plain()
        {
            GameObject prefab = new GameObject("EmoteElement", typeof(RectTransform));
            prefab.SetActive(false);
            EmoteElement element = prefab.AddComponent<EmoteElement>();
            ((RectTransform)prefab.transform).sizeDelta = new Vector2(80f, 80f);
            GameObject icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(prefab.transform, false);
            element.Icon = icon.AddComponent<Image>();
            element.Icon.raycastTarget = false;
            RadialDataSO data = CreateInstance<RadialDataSO>();
            data.name = "RadialData";
            data.EmoteElement = element;
            return data;
        }
    }

    public static class RadialData
    {
        public static RadialDataSO SO { get; private set; }

        public static void Init(RadialDataSO so)
        {
            SO = so;
        }
    }
}
