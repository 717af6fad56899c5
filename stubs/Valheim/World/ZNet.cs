// Stand-in for Valheim's ZNet and ZNetPeer: the session of a listen server (or a dedicated one), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

// Another player connected to this server; in the stand-in just an id and the place the player stands.
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;

    public ZNetPeer(long uid, string playerName, Vector3 refPos)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_refPos = refPos;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Stand-in only, read at Awake: run as a dedicated server (no local player) instead of a listen server.
    public static bool s_dedicated;

    public bool m_dedicated;
    public long m_serverUID;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // Seconds of game time; GetTime counts from a fixed date. Stand-in only: add to it to let time pass.
    public double m_netTime = 3600.0;

    // Stand-in only: the reference position used when there is no local player or camera.
    public Vector3 m_referencePosition;

    private static readonly DateTime Epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private void Awake()
    {
        instance = this;
        m_dedicated = s_dedicated;
        m_serverUID = ZDOMan.s_localSessionID;
        new ZDOMan();
        new ZRoutedRpc(true);
        if (WorldGenerator.instance == null)
        {
            new WorldGenerator();
        }
    }

    private void OnDestroy()
    {
        if (instance != this)
        {
            return;
        }
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    // The server is the peer whose session is running now, unless a routed call runs on another peer.
    public bool IsServer()
    {
        return ZDOMan.GetSessionID() == m_serverUID;
    }

    public bool IsDedicated()
    {
        return m_dedicated;
    }

    public DateTime GetTime()
    {
        return Epoch.AddTicks((long)(m_netTime * TimeSpan.TicksPerSecond));
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    public int GetNrOfPlayers()
    {
        return m_peers.Count + (m_dedicated ? 0 : 1);
    }

    // The local player's position, else the main camera's, else the stand-in's reference position.
    public Vector3 GetReferencePosition()
    {
        if (!m_dedicated && Player.m_localPlayer != null)
        {
            return Player.m_localPlayer.transform.position;
        }
        Camera camera = Camera.main;
        return !m_dedicated && camera != null ? camera.transform.position : m_referencePosition;
    }

    // Stand-in only: the place a peer keeps loaded, false for an unknown peer (or a dedicated server itself).
    public bool TryGetReferencePosition(long uid, out Vector3 position)
    {
        if (uid == m_serverUID && !m_dedicated)
        {
            position = GetReferencePosition();
            return true;
        }
        ZNetPeer peer = GetPeer(uid);
        position = peer != null ? peer.m_refPos : Vector3.zero;
        return peer != null;
    }

    // Stand-in only: connects (or moves) another player.
    public ZNetPeer AddPeer(long uid, Vector3 refPos, string playerName = "")
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer == null)
        {
            peer = new ZNetPeer(uid, playerName, refPos);
            m_peers.Add(peer);
        }
        peer.m_refPos = refPos;
        return peer;
    }
}
