// Stand-in for Valheim's InventoryGui: the inventory window with its container panel (title, "Take all" button and
// grid), opened on a container and refreshed each frame, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public float m_autoCloseDistance = 4f;

    private bool visible;

    // Parts not given are made plain: the player panel and a container panel with its title, button and grid.
    public void Awake()
    {
        instance = this;
        if (m_container == null)
        {
            BuildPlain();
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Escape or Tab shuts the open window.
    public void Update()
    {
        if (visible && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)))
        {
            Hide();
        }
        UpdateContainer(Player.m_localPlayer);
    }

    public static bool IsVisible()
    {
        return instance != null && instance.visible;
    }

    // Opens the window, on this container's contents when one is given.
    public void Show(Container container, int activeGroup = 1)
    {
        visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        visible = false;
        CloseContainer();
    }

    public void CloseContainer()
    {
        m_currentContainer = null;
        if (m_container != null && m_container.gameObject.activeSelf)
        {
            m_container.gameObject.SetActive(false);
        }
    }

    // Shows the open container's title and contents; shuts the panel when the container is gone or the player is
    // further than m_autoCloseDistance from it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (!visible || m_currentContainer == null)
        {
            if (!ReferenceEquals(m_currentContainer, null) || (m_container != null && m_container.gameObject.activeSelf))
            {
                CloseContainer();
            }
            return;
        }
        // No ownership check or in-use marking happens here, unlike the game, which shows the
        // container panel only while this peer owns the container; this stub shows it for any open
        // container within m_autoCloseDistance.
        if (player != null && Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        if (!m_container.gameObject.activeSelf)
        {
            m_container.gameObject.SetActive(true);
        }
        Inventory inventory = m_currentContainer.GetInventory();
        m_containerName.text = inventory != null ? Localization.instance.Localize(inventory.m_name) : "";
        m_containerGrid.UpdateInventory(inventory, player, null);
    }

    // Moves everything in the open container to the local player's inventory, as far as it fits.
    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player != null && m_currentContainer != null && m_currentContainer.GetInventory() != null)
        {
            player.GetInventory().MoveAll(m_currentContainer.GetInventory());
        }
    }

    private void BuildPlain()
    {
        TMP_FontAsset font = new TMP_FontAsset();
        font.name = "Plain font";
        Shader shader = Shader.Find("TextMeshPro/Distance Field");
        font.material = shader != null ? new Material(shader) : null;

        // The player panel is an empty image in this stub, while the game's inventory window fills
        // it with the player's own grid; only the container panel gets a grid here.
        m_player = Panel("Player", transform, new Vector2(0f, -150f), new Vector2(700f, 350f));
        m_container = Panel("Container", transform, new Vector2(0f, 250f), new Vector2(700f, 400f));
        m_container.gameObject.SetActive(false);

        GameObject title = new GameObject("container_name", typeof(RectTransform));
        title.transform.SetParent(m_container, false);
        TextMeshProUGUI titleText = title.AddComponent<TextMeshProUGUI>();
        titleText.font = font;
        titleText.fontSize = 24f;
        titleText.color = new Color(1f, 0.82f, 0.5f, 1f);
        titleText.alignment = TextAlignmentOptions.Center;
        titleText.rectTransform.anchoredPosition = new Vector2(0f, 175f);
        titleText.rectTransform.sizeDelta = new Vector2(400f, 40f);
        m_containerName = titleText;

        GameObject take = new GameObject("TakeAll", typeof(RectTransform));
        take.transform.SetParent(m_container, false);
        Image takeImage = take.AddComponent<Image>();
        m_takeAllButton = take.AddComponent<Button>();
        m_takeAllButton.targetGraphic = takeImage;
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        ((RectTransform)take.transform).anchoredPosition = new Vector2(250f, -170f);
        ((RectTransform)take.transform).sizeDelta = new Vector2(160f, 40f);
        GameObject label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(take.transform, false);
        TextMeshProUGUI labelText = label.AddComponent<TextMeshProUGUI>();
        labelText.font = font;
        labelText.fontSize = 20f;
        labelText.alignment = TextAlignmentOptions.Center;
        labelText.text = "Take all";

        GameObject grid = new GameObject("ContainerGrid", typeof(RectTransform));
        grid.transform.SetParent(m_container, false);
        m_containerGrid = grid.AddComponent<InventoryGrid>();
        GameObject root = new GameObject("Root", typeof(RectTransform));
        root.transform.SetParent(grid.transform, false);
        m_containerGrid.m_gridRoot = (RectTransform)root.transform;
        m_containerGrid.m_elementPrefab = InventoryGrid.PlainElement(font);
    }

    private static RectTransform Panel(string name, Transform parent, Vector2 position, Vector2 size)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform));
        panel.transform.SetParent(parent, false);
        panel.AddComponent<Image>();
        RectTransform rect = (RectTransform)panel.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }
}
