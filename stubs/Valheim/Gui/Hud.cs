// Stand-in for Valheim's Hud: the radial menu and the build menu (piece selection window) it holds, written from the
// plug-in's calls.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Valheim.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public RadialBase m_radialMenu;
    public GameObject m_pieceSelectionWindow;
    // The hovered object's text by the crosshair.
    public TMP_Text m_hoverName;

    // Parts not given are made plain: an inactive radial with its element container, a closed build menu, and
    // the radial's data when none is loaded.
    public void Awake()
    {
        instance = this;
        if (m_radialMenu == null)
        {
            GameObject radial = new GameObject("RadialMenu", typeof(RectTransform));
            radial.SetActive(false);
            radial.transform.SetParent(transform, false);
            m_radialMenu = radial.AddComponent<RadialBase>();
            GameObject container = new GameObject("ElementContainer", typeof(RectTransform));
            container.transform.SetParent(radial.transform, false);
            m_radialMenu.m_elementContainer = (RectTransform)container.transform;
        }
        if (m_pieceSelectionWindow == null)
        {
            m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
            m_pieceSelectionWindow.SetActive(false);
            m_pieceSelectionWindow.transform.SetParent(transform, false);
        }
        if (m_hoverName == null)
        {
            GameObject hover = new GameObject("HoverName", typeof(RectTransform));
            hover.transform.SetParent(transform, false);
            m_hoverName = hover.AddComponent<TextMeshProUGUI>();
        }
        if (RadialData.SO == null || RadialData.SO.EmoteElement == null)
        {
            RadialData.Init(RadialDataSO.Plain());
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The crosshair shows what the player hovers. In place mode the right mouse button opens and shuts the build
    // menu; out of it the menu is shut.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        GameObject hovering = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hovering != null ? hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : string.Empty;
        if (player == null || !player.InPlaceMode())
        {
            if (m_pieceSelectionWindow.activeSelf)
            {
                m_pieceSelectionWindow.SetActive(false);
            }
            return;
        }
        if (Input.GetMouseButtonDown(1))
        {
            TogglePieceSelection();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePieceSelection()
    {
        m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    }
}
