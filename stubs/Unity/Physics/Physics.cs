// Stand-in for Unity: physics queries (rays, line and sphere casts and sphere overlaps see only the surfaces a host or test lays out), RaycastHit, LayerMask and QueryTriggerInteraction.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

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
        private Collider m_collider;
        private Vector3 m_point;
        private Vector3 m_normal;
        private float m_distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_collider = collider;
            m_point = point;
            m_normal = normal;
            m_distance = distance;
        }

        public Collider collider => m_collider;

        public Vector3 point => m_point;

        public Vector3 normal => m_normal;

        public float distance
        {
            get => m_distance;
            set => m_distance = value;
        }

        public Transform transform => m_collider != null ? m_collider.transform : null;
    }

    public struct LayerMask
    {
        // The layers of the game's project settings that the plug-in names, after Unity's built-in ones.
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 },
            { "TransparentFX", 1 },
            { "Ignore Raycast", 2 },
            { "Water", 4 },
            { "UI", 5 },
            { "Default_NoGraph", 8 },
            { "Default_BlockGraph", 9 },
            { "Dynamic", 10 },
            { "Enemy", 11 },
            { "EnemyDamagable", 12 },
            { "ProjectileBlocker", 13 },
            { "PlayerSynced", 14 },
            { "PlayerMover", 15 }
        };

        /// <summary>The layer index for a name, or -1 for a layer the project doesn't have.</summary>
        public static int NameToLayer(string layerName)
        {
            return layerName != null && s_layers.TryGetValue(layerName, out int layer) ? layer : -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null)
            {
                return 0;
            }
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    /// <summary>
    /// The stand-in has no physics scene. Every query sees only the colliders in Surfaces (the level's walls and
    /// floors and the enemies' limbs a host or test lays out; none by default), by their bounds, and only those
    /// live, enabled and on a layer in the mask: rays and line casts hit the bounds, sphere casts hit the bounds
    /// grown by the radius, overlaps find the bounds within the radius. Triggers are not told apart.
    /// </summary>
    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = -5;

        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        public static List<Collider> Surfaces { get; } = new List<Collider>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastSurfaces(new Ray(origin, direction), maxDistance, layerMask, out _);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastSurfaces(new Ray(origin, direction), maxDistance, layerMask, out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastSurfaces(ray, maxDistance, layerMask, out hitInfo);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastSurfaces(new Ray(start, end - start), Vector3.Distance(start, end), layerMask, out _);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastSurfaces(new Ray(start, end - start), Vector3.Distance(start, end), layerMask, out hitInfo);
        }

        /// <summary>The nearest hit on a live, enabled surface whose layer is in the mask.</summary>
        private static bool CastSurfaces(Ray ray, float maxDistance, int layerMask, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (Collider surface in Surfaces)
            {
                if (Queried(surface, layerMask) && surface.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }

            return found;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = SphereCastSurfaces(new Ray(origin, direction), radius, maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereCastSurfaces(new Ray(origin, direction), radius, maxDistance, layerMask), results.Length, (i, hit) => results[i] = hit);
        }

        /// <summary>The plug-in also hands in managed buffers; the hits are written into them.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereCastSurfaces(new Ray(origin, direction), radius, maxDistance, layerMask), results.Length, (i, hit) => results[i] = hit);
        }

        public static int SphereCastNonAlloc(Ray ray, float radius, Il2CppStructArray<RaycastHit> results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereCastSurfaces(ray, radius, maxDistance, layerMask), results.Length, (i, hit) => results[i] = hit);
        }

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereCastSurfaces(ray, radius, maxDistance, layerMask), results.Length, (i, hit) => results[i] = hit);
        }

        public static Il2CppStructArray<RaycastHit> SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return new Il2CppStructArray<RaycastHit>(SphereCastSurfaces(ray, radius, maxDistance, layerMask).ToArray());
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereCastSurfaces(new Ray(origin, direction), 0f, maxDistance, layerMask), results.Length, (i, hit) => results[i] = hit);
        }

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return new Il2CppReferenceArray<Collider>(OverlapSurfaces(position, radius, layerMask).ToArray());
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapSurfaces(position, radius, layerMask), results.Length, (i, collider) => results[i] = collider);
        }

        /// <summary>The plug-in also hands in managed buffers; the colliders are written into them.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapSurfaces(position, radius, layerMask), results.Length, (i, collider) => results[i] = collider);
        }

        /// <summary>A live, enabled surface whose layer is in the mask.</summary>
        private static bool Queried(Collider surface, int layerMask)
        {
            return surface != null && surface.enabled && surface.gameObject.activeInHierarchy && (layerMask & (1 << surface.gameObject.layer)) != 0;
        }

        /// <summary>
        /// Every surface the sphere meets along the ray, nearest first: the ray against the surface's bounds grown by
        /// the radius. The hit point is the bounds' point nearest the sphere's centre there.
        /// </summary>
        private static List<RaycastHit> SphereCastSurfaces(Ray ray, float radius, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider surface in Surfaces)
            {
                if (!Queried(surface, layerMask))
                {
                    continue;
                }

                Bounds box = surface.bounds;
                Bounds grown = box;
                grown.Expand(radius * 2f);
                if (!grown.IntersectRay(ray, out float distance) || distance > maxDistance)
                {
                    continue;
                }

                Vector3 centre = ray.GetPoint(distance);
                Vector3 point = box.ClosestPoint(centre);
                Vector3 normal = (centre - point).sqrMagnitude > 1E-8f ? (centre - point).normalized : -ray.direction;
                hits.Add(new RaycastHit(surface, point, normal, distance));
            }

            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>The surfaces whose bounds come within the radius of the position.</summary>
        private static List<Collider> OverlapSurfaces(Vector3 position, float radius, int layerMask)
        {
            var found = new List<Collider>();
            foreach (Collider surface in Surfaces)
            {
                if (Queried(surface, layerMask) && (surface.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(surface);
                }
            }

            return found;
        }

        /// <summary>Writes what was found into the caller's buffer, as many as fit; the count written.</summary>
        private static int Fill<T>(List<T> found, int length, System.Action<int, T> set)
        {
            int count = System.Math.Min(found.Count, length);
            for (int i = 0; i < count; i++)
            {
                set(i, found[i]);
            }

            return count;
        }
    }
}
