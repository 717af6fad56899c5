// Stand-in for Valheim's ZNetScene: the network prefabs and the live object of each loaded ZDO, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized]
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized]
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    // Stand-in only: when set (the default), Update creates the objects of the ZDOs in the loaded area and
    // unloads those that left it.
    public bool m_stream = true;
    // Stand-in only: ZDOs unloaded by Unload that stay unloaded until Reload.
    [NonSerialized]
    public HashSet<ZDO> m_held = new HashSet<ZDO>();
    [NonSerialized]
    private HashSet<int> m_missingPrefabs = new HashSet<int>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        Jotunn.Managers.PrefabManager.Instance.RegisterCustomPrefabs();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (m_stream)
        {
            CreateObjects();
            RemoveObjects();
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out ZNetView view))
        {
            return null;
        }
        return view != null ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    // Removes a networked object and its ZDO (the ZDO only when this peer owns it).
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view))
        {
            m_instances.Remove(zdo);
        }
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        m_held.Remove(zdo);
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    // Stand-in only: creates the object of every ZDO in the loaded area (around the local player and the
    // connected peers) that has none.
    public void CreateObjects()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        List<ZDO> wanted = new List<ZDO>();
        List<Vector2i> centers = AreaCenters();
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        HashSet<Vector2i> seen = new HashSet<Vector2i>();
        foreach (Vector2i center in centers)
        {
            for (int y = center.y - area; y <= center.y + area; y++)
            {
                for (int x = center.x - area; x <= center.x + area; x++)
                {
                    Vector2i sector = new Vector2i(x, y);
                    if (!seen.Add(sector))
                    {
                        continue;
                    }
                    List<ZDO> list = ZDOMan.instance.GetSectorObjects(sector);
                    if (list == null)
                    {
                        continue;
                    }
                    foreach (ZDO zdo in list)
                    {
                        if (!m_held.Contains(zdo) && FindInstance(zdo) == null && !m_missingPrefabs.Contains(zdo.GetPrefab()))
                        {
                            wanted.Add(zdo);
                        }
                    }
                }
            }
        }
        // This creates every wanted object in one frame. The game caps how many it creates per
        // frame.
        foreach (ZDO zdo in wanted)
        {
            if (zdo.IsValid() && FindInstance(zdo) == null)
            {
                CreateObject(zdo);
            }
        }
    }

    // Stand-in only: creates the object of one ZDO from its prefab, at its position.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            if (m_missingPrefabs.Add(zdo.GetPrefab()))
            {
                Debug.LogWarning("ZNetScene: no prefab for ZDO " + zdo.m_uid + " (prefab hash " + zdo.GetPrefab() + ")");
            }
            return null;
        }
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try
        {
            go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null)
        {
            m_missingPrefabs.Add(zdo.GetPrefab());
            UnityEngine.Object.Destroy(go);
            return null;
        }
        if (view.GetZDO() == null)
        {
            // An inactive prefab: its view did not wake, link it all the same.
            view.m_zdo = zdo;
            AddInstance(zdo, view);
        }
        return go;
    }

    // Stand-in only: removes the objects of the persistent ZDOs that left the loaded area; their ZDOs stay.
    public void RemoveObjects()
    {
        if (ZDOMan.instance == null || ZNet.instance == null)
        {
            return;
        }
        List<Vector2i> centers = AreaCenters();
        List<ZDO> leaving = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value == null)
            {
                leaving.Add(pair.Key);
                continue;
            }
            if (!pair.Key.m_persistent)
            {
                continue;
            }
            bool inside = false;
            foreach (Vector2i center in centers)
            {
                if (ZoneSystem.InActiveArea(pair.Key.GetSector(), center))
                {
                    inside = true;
                    break;
                }
            }
            if (!inside)
            {
                leaving.Add(pair.Key);
            }
        }
        foreach (ZDO zdo in leaving)
        {
            Unload(zdo, false);
        }
    }

    // Stand-in only: removes the object of a ZDO but keeps the ZDO (its owner is cleared when this peer
    // owned it). With hold set it stays unloaded until Reload.
    public void Unload(ZDO zdo, bool hold = true)
    {
        if (zdo == null)
        {
            return;
        }
        if (hold)
        {
            m_held.Add(zdo);
        }
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
        if (zdo.GetOwner() == ZDOMan.GetSessionID())
        {
            zdo.SetOwner(0L);
        }
    }

    // Stand-in only: lets a held ZDO load again (at once when it is in the loaded area).
    public void Reload(ZDO zdo)
    {
        m_held.Remove(zdo);
        if (m_stream)
        {
            CreateObjects();
        }
    }

    private static List<Vector2i> AreaCenters()
    {
        List<Vector2i> centers = new List<Vector2i>();
        if (ZNet.instance == null)
        {
            return centers;
        }
        if (!ZNet.instance.IsDedicated())
        {
            centers.Add(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()));
        }
        foreach (ZNetPeer peer in ZNet.instance.m_peers)
        {
            centers.Add(ZoneSystem.GetZone(peer.m_refPos));
        }
        return centers;
    }
}
