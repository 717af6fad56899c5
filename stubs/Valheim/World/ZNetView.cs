// Stand-in for Valheim's ZNetView: ties a live object to its ZDO, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set around the creation of an object that must not get a ZDO (a placement ghost).
    public static bool m_forceDisableInit;
    // Set by ZNetScene while it creates the object of an existing ZDO.
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;

    [NonSerialized]
    public ZDO m_zdo;
    [NonSerialized]
    private Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_useInitZDO = false;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.m_persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(this);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public void ResetZDO()
    {
        m_zdo = null;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public string GetPrefabName()
    {
        return Utils.GetPrefabName(gameObject);
    }

    // Removes the object and its ZDO.
    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    }

    // Runs the handler on the ZDO's owner (this peer when there is none).
    public void InvokeRPC(string method, params object[] parameters)
    {
        long owner = IsValid() && m_zdo.HasOwner() ? m_zdo.GetOwner() : ZDOMan.GetSessionID();
        InvokeRPC(owner, method, parameters);
    }

    // Runs the handler as the target peer (every peer for ZRoutedRpc.Everybody), with this peer as sender;
    // a peer that is not connected gets nothing.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        RoutedMethodBase handler;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out handler))
        {
            return;
        }
        long sender = ZDOMan.GetSessionID();
        foreach (long peer in ZRoutedRpc.Receivers(target))
        {
            object[] copy = ZRoutedRpc.Copy(parameters);
            try
            {
                ZDOMan.RunAs(peer, delegate { handler.Invoke(sender, copy); });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
