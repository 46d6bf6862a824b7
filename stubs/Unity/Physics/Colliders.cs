// Stand-in for Unity: colliders (Collider, SphereCollider, BoxCollider2D); bounds follow the Transform.
using System;

namespace UnityEngine
{
    /// <summary>
    /// ClosestPoint and Raycast both work only on the bounds box, so a shape's bounds override such
    /// as SphereCollider's changes what both see, whereas Unity tests the collider's actual shape.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>World-space box: the Transform's position and scale (shape colliders refine it).</summary>
        public virtual Bounds bounds
        {
            get
            {
                Transform t = transform;
                return t == null ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds(t.position, Abs(t.lossyScale));
            }
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Vector3 ClosestPoint(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        /// <summary>A ray test against this collider's bounds.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || m_destroyed)
            {
                return false;
            }
            if (bounds.IntersectRay(ray, out float distance) && distance <= maxDistance)
            {
                hitInfo = new RaycastHit(this, ray.GetPoint(distance), -ray.direction, distance);
                return true;
            }
            return false;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        public Vector3 center { get; set; } = Vector3.zero;

        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                if (t == null)
                {
                    return new Bounds(center, Vector3.one * radius * 2f);
                }
                Vector3 s = Abs(t.lossyScale);
                float r = radius * Math.Max(s.x, Math.Max(s.y, s.z));
                return new Bounds(t.TransformPoint(center), Vector3.one * r * 2f);
            }
        }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        public Vector2 offset { get; set; } = Vector2.zero;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
    }
}
