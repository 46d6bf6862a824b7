// Stand-in for Unity: UnityEngine.AI (NavMesh samples the walkable area the game stand-in hands over; NavMeshObstacle keeps what is set).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape
    {
        Capsule = 0,
        Box = 1
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    /// <summary>
    /// The stand-in has no navigation mesh: the walkable area is the boxes WalkableArea gives (the game stand-in
    /// sets it to its level's course node bounds, read at each sample; none when unset). Areas are not told apart.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static Func<IEnumerable<Bounds>> WalkableArea;

        /// <summary>The nearest point of the walkable area within maxDistance of the position; false when none is that near.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            bool found = false;
            float nearest = maxDistance;
            foreach (Bounds area in WalkableArea?.Invoke() ?? Array.Empty<Bounds>())
            {
                Vector3 point = area.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= nearest)
                {
                    nearest = distance;
                    hit.position = point;
                    found = true;
                }
            }

            return found;
        }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 1f;

        public Vector3 center { get; set; } = Vector3.zero;
    }
}
