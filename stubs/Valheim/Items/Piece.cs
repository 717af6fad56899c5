// Stand-in for Valheim's Piece, PieceTable, CraftingStation, WearNTear and EffectList: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class Piece : MonoBehaviour
{
    // Every live piece (placed pieces and the placement ghost).
    public static List<Piece> s_allPieces = new List<Piece>();

    private const string CreatorKey = "creator";

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public bool m_groundOnly;
    public EffectList m_placeEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    // The player who built the piece; stored in the ZDO by its owner.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(CreatorKey, uid);
        }
    }

    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Max = 5,
        All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

// A tool's build menu: the piece prefabs it builds and the one selected.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory = Piece.PieceCategory.Misc;
    // Index into m_pieces.
    public int m_selectedPiece;

    public Piece GetSelectedPiece()
    {
        if (m_selectedPiece < 0 || m_selectedPiece >= m_pieces.Count || m_pieces[m_selectedPiece] == null)
        {
            return null;
        }
        return m_pieces[m_selectedPiece].GetComponent<Piece>();
    }

    public void SetSelected(int index)
    {
        m_selectedPiece = Mathf.Clamp(index, 0, Mathf.Max(0, m_pieces.Count - 1));
        Piece piece = GetSelectedPiece();
        if (piece != null)
        {
            m_selectedCategory = piece.m_category;
        }
    }

    // Selects a piece by its prefab (or a piece of it); false when the table does not hold it.
    public bool SetSelected(GameObject prefab)
    {
        int index = prefab != null ? m_pieces.FindIndex(p => p == prefab || (p != null && p.name == Utils.GetPrefabName(prefab))) : -1;
        if (index < 0)
        {
            return false;
        }
        SetSelected(index);
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
}

// Health of a built piece; destroying it runs m_onDestroyed and removes the object.
public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Action m_onDestroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The hammer's remove.
    public void Remove()
    {
        Destroy();
    }

    public void Destroy()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}

// Effects a piece or machine plays: each entry's prefab is instantiated (drawing and sound do nothing here).
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null && effect.m_attach)
            {
                go.transform.SetParent(baseParent, true);
            }
            go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }
}
