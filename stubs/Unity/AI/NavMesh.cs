// Stand-in for Unity: UnityEngine.AI (NavMesh queries find nothing; NavMeshObstacle keeps what is set).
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

    /// <summary>The stand-in has no navigation mesh: sampling finds nothing.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            return false;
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
