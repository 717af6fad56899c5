// Stand-in for Valheim's ZRoutedRpc: named calls routed to a peer, all peers living in this one process, written from the plug-in's calls.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    public bool m_server;

    // Stand-in only: the calls made (the last 500 to 1000), in order, whether a peer got them or not.
    public readonly List<Call> m_calls = new List<Call>();

    public sealed class Call
    {
        public long Sender;
        public long Target;
        public string Method;
        public bool Delivered;
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name.GetStableHashCode(), new RoutedMethod<T>(f));
    }

    public long GetServerPeerID()
    {
        return ZNet.instance != null ? ZNet.instance.m_serverUID : ZDOMan.s_localSessionID;
    }

    // Runs the handler at once for the target peer (every peer for Everybody): the sender is the peer running
    // now, and while the handler runs ZDOMan.GetSessionID answers the target's id. A peer that is not
    // connected gets nothing, as over a network.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZDOMan.GetSessionID();
        List<long> targets = Receivers(targetPeerID);
        if (m_calls.Count >= 1000)
        {
            m_calls.RemoveRange(0, 500);
        }
        m_calls.Add(new Call { Sender = sender, Target = targetPeerID, Method = methodName, Delivered = targets.Count > 0 });
        RoutedMethodBase method;
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out method))
        {
            return;
        }
        foreach (long target in targets)
        {
            object[] copy = Copy(parameters);
            try
            {
                ZDOMan.RunAs(target, delegate { method.Invoke(sender, copy); });
            }
            catch (Exception e)
            {
                // As over a network, the receiver's failure does not reach the sender.
                UnityEngine.Debug.LogException(e);
            }
        }
    }

    // The connected peers a call to the target reaches (all of them for Everybody).
    internal static List<long> Receivers(long targetPeerID)
    {
        List<long> targets = new List<long>();
        long server = ZNet.instance != null ? ZNet.instance.m_serverUID : ZDOMan.s_localSessionID;
        if (targetPeerID == Everybody || targetPeerID == server)
        {
            targets.Add(server);
        }
        if (ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.m_peers)
            {
                if (targetPeerID == Everybody || targetPeerID == peer.m_uid)
                {
                    targets.Add(peer.m_uid);
                }
            }
        }
        return targets;
    }

    // Each receiver reads its own copy, as if the values had crossed the network.
    internal static object[] Copy(object[] parameters)
    {
        object[] copy = new object[parameters != null ? parameters.Length : 0];
        for (int i = 0; i < copy.Length; i++)
        {
            object value = parameters[i];
            if (value is ZPackage pkg)
            {
                value = new ZPackage(pkg.GetArray());
            }
            else if (value is byte[] bytes)
            {
                value = (byte[])bytes.Clone();
            }
            copy[i] = value;
        }
        return copy;
    }
}

public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, object[] parameters);
}

public class RoutedMethod<T> : RoutedMethodBase
{
    private readonly Action<long, T> m_action;

    public RoutedMethod(Action<long, T> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender, (T)parameters[0]);
    }
}
