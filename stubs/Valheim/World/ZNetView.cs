// Stand-in for Valheim's ZNetView: ties a live object to its ZDO, written from the plug-in's calls.
using System;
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
}
