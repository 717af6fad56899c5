// Stand-in for Valheim's Menu, TextInput, Console, StoreGui and Minimap: each is shown while its panel object is
// active, written from the plug-in's calls. Escape opens and shuts the menu.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        m_panel = GuiPanels.Ensure(this, m_panel, "Menu");
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            m_panel.SetActive(!m_panel.activeSelf);
        }
    }

    public static bool IsVisible()
    {
        return GuiPanels.Shown(instance, instance != null ? instance.m_panel : null);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        m_panel = GuiPanels.Ensure(this, m_panel, "TextInput");
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible()
    {
        return GuiPanels.Shown(instance, instance != null ? instance.m_panel : null);
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;

    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        m_panel = GuiPanels.Ensure(this, m_panel, "Console");
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return GuiPanels.Shown(instance, instance != null ? instance.m_panel : null);
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        m_panel = GuiPanels.Ensure(this, m_panel, "Store");
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return GuiPanels.Shown(instance, instance != null ? instance.m_panel : null);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    // The large map.
    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        m_panel = GuiPanels.Ensure(this, m_panel, "LargeMap");
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen()
    {
        return GuiPanels.Shown(instance, instance != null ? instance.m_panel : null);
    }
}

internal static class GuiPanels
{
    // The panel given, or a new inactive one under the owner.
    internal static GameObject Ensure(Component owner, GameObject panel, string name)
    {
        if (panel != null)
        {
            return panel;
        }
        panel = new GameObject(name, typeof(RectTransform));
        panel.SetActive(false);
        panel.transform.SetParent(owner.transform, false);
        return panel;
    }

    internal static bool Shown(Component owner, GameObject panel)
    {
        return owner != null && panel != null && panel.activeSelf;
    }
}
