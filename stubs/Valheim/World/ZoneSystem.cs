// Stand-in for Valheim's ZoneSystem: the world's 64 m zones and the area kept loaded, written from the plug-in's calls.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    // Zones around the reference position (in each direction) whose objects are kept loaded.
    public int m_activeArea = 2;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The zone a point lies in; zone (0, 0) is centred on the origin.
    public static Vector2i GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2i(x, y);
    }

    // The active area of the zones around the given reference zone.
    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone)
    {
        int area = instance != null ? instance.m_activeArea : 2;
        return Mathf.Abs(zone.x - refCenterZone.x) <= area && Mathf.Abs(zone.y - refCenterZone.y) <= area;
    }
}
