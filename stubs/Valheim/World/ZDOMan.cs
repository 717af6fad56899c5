// Stand-in for Valheim's ZDOMan: every ZDO of the world by id and by sector, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    // Stand-in only: the session id of this process's peer, and the one GetSessionID answers right now
    // (ZRoutedRpc switches it while a handler runs "on" another peer; see RunAs).
    public static long s_localSessionID = 1L;
    private static long s_currentSessionID;
    private static int s_runAsDepth;

    // Sectors are the 64 m zones; the grid covers s_sectorWidth zones around the origin, lists made as needed.
    public const int s_sectorWidth = 256;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[s_sectorWidth * s_sectorWidth];
    // Stand-in choice: the ZDOs whose sector lies outside the grid, by sector, so a ZDO is never in both.
    public readonly Dictionary<Vector2i, List<ZDO>> m_portalObjects = new Dictionary<Vector2i, List<ZDO>>();

    // Ids stay unique for the life of the process, as the game's are across sessions, so what the plug-in keeps by
    // id from an earlier boot never meets a new object.
    private static uint s_nextUid = 1u;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_runAsDepth > 0 ? s_currentSessionID : s_localSessionID;
    }

    // Stand-in only: runs an action as the given peer (GetSessionID answers its id meanwhile).
    public static void RunAs(long sessionID, Action action)
    {
        long before = s_currentSessionID;
        s_currentSessionID = sessionID;
        s_runAsDepth++;
        try
        {
            action();
        }
        finally
        {
            s_runAsDepth--;
            s_currentSessionID = before;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long session = GetSessionID();
        ZDOID uid = new ZDOID(session, s_nextUid++);
        while (m_objectsByID.ContainsKey(uid))
        {
            uid = new ZDOID(session, s_nextUid++);
        }
        ZDO zdo = new ZDO(uid, position);
        zdo.m_prefab = prefabHash;
        zdo.m_owner = session;
        Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner may destroy a ZDO; its live object goes with it.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.ContainsKey(zdo.m_uid))
        {
            return;
        }
        HandleDestroyedZDO(zdo.m_uid);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null)
        {
            return;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.OnZDODestroyed(zdo);
        }
        m_objectsByID.Remove(uid);
        SectorList(zdo.m_sector, false)?.Remove(zdo);
        zdo.m_registered = false;
        zdo.m_destroyed = true;
    }

    // Is the point inside the area the given peer keeps loaded?
    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (ZNet.instance == null)
        {
            return false;
        }
        Vector3 reference;
        if (!ZNet.instance.TryGetReferencePosition(uid, out reference))
        {
            return false;
        }
        return ZoneSystem.InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(reference));
    }

    // Stand-in only: the ZDOs filed under one sector (null when it has none).
    public List<ZDO> GetSectorObjects(Vector2i sector)
    {
        return SectorList(sector, false);
    }

    internal void Add(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.m_sector = ZoneSystem.GetZone(zdo.m_position);
        SectorList(zdo.m_sector, true).Add(zdo);
        zdo.m_registered = true;
        zdo.m_destroyed = false;
    }

    internal void MoveSector(ZDO zdo, Vector2i from)
    {
        SectorList(from, false)?.Remove(zdo);
        SectorList(zdo.m_sector, true).Add(zdo);
    }

    public static int SectorToIndex(Vector2i sector)
    {
        int x = sector.x + s_sectorWidth / 2;
        int y = sector.y + s_sectorWidth / 2;
        if (x < 0 || y < 0 || x >= s_sectorWidth || y >= s_sectorWidth)
        {
            return -1;
        }
        return y * s_sectorWidth + x;
    }

    private List<ZDO> SectorList(Vector2i sector, bool create)
    {
        int index = SectorToIndex(sector);
        List<ZDO> list;
        if (index >= 0)
        {
            list = m_objectsBySector[index];
            if (list == null && create)
            {
                list = m_objectsBySector[index] = new List<ZDO>();
            }
            return list;
        }
        if (!m_portalObjects.TryGetValue(sector, out list) && create)
        {
            list = m_portalObjects[sector] = new List<ZDO>();
        }
        return list;
    }
}
