// Stand-in for Unity's Physics queries (Raycast, RaycastAll, OverlapSphere, CheckCapsule), RaycastHit and
// QueryTriggerInteraction: written from the plug-in's calls; real geometry against the enabled colliders of
// active objects, filtered by layer mask and triggers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point
        {
            get { return m_Point; }
            set { m_Point = value; }
        }

        public Vector3 normal
        {
            get { return m_Normal; }
            set { m_Normal = value; }
        }

        public float distance
        {
            get { return m_Distance; }
            set { m_Distance = value; }
        }

        public Collider collider
        {
            get { return m_Collider; }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        // Transforms are read live by every query, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.m_Distance < hitInfo.m_Distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        // One hit per collider, in no particular order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        // Colliders touching or inside the sphere.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            Bounds reach = new Bounds(position, Vector3.one * (radius * 2f));
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (Touches(c.WorldBounds(), reach) && c.Distance(position) <= radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        // True when any collider touches the capsule around the segment start-end.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds reach = new Bounds(start, Vector3.one * (radius * 2f));
            reach.Encapsulate(new Bounds(end, Vector3.one * (radius * 2f)));
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (Touches(c.WorldBounds(), reach) && c.SegmentDistance(start, end) <= radius)
                {
                    return true;
                }
            }
            return false;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-9f || float.IsNaN(length) || maxDistance < 0f)
            {
                return hits;
            }
            Vector3 dir = direction / length;
            foreach (Collider c in Candidates(layerMask, query))
            {
                if (c.Cast(origin, dir, maxDistance, out float distance, out Vector3 normal))
                {
                    hits.Add(new RaycastHit
                    {
                        m_Point = origin + dir * distance,
                        m_Normal = normal,
                        m_Distance = distance,
                        m_Collider = c
                    });
                }
            }
            return hits;
        }

        // Enabled colliders of active objects on the masked layers; triggers as the query asks.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> list = new List<Collider>();
            List<GameObject> all = GameObject.All;
            for (int i = 0; i < all.Count; i++)
            {
                GameObject go = all[i];
                if ((layerMask & (1 << (go.layer & 31))) == 0 || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component component in go.components)
                {
                    if (component is Collider c && c.enabled && !c.destroyed && (triggers || !c.isTrigger))
                    {
                        list.Add(c);
                    }
                }
            }
            return list;
        }

        private static bool Touches(Bounds a, Bounds b)
        {
            Vector3 aMin = a.min;
            Vector3 aMax = a.max;
            Vector3 bMin = b.min;
            Vector3 bMax = b.max;
            const float slack = 1e-4f;
            return aMin.x <= bMax.x + slack && aMax.x >= bMin.x - slack
                && aMin.y <= bMax.y + slack && aMax.y >= bMin.y - slack
                && aMin.z <= bMax.z + slack && aMax.z >= bMin.z - slack;
        }
    }
}
