// Stand-in for Valheim's ObjectDB and Recipe: the item prefabs and recipes, written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Rebuilds the name look-up from m_items.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    // Items added to m_items after Awake are found too.
    public GameObject GetItemPrefab(int hash)
    {
        GameObject found;
        if (m_itemByHash.TryGetValue(hash, out found) && found != null && m_items.Contains(found))
        {
            return found;
        }
        // The game's GetItemPrefab only reads the table that UpdateRegisters builds. This fallback
        // scan, which also caches what it finds, belongs to the stub.
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = item;
                return item;
            }
        }
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
