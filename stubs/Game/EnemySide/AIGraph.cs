// Stand-in for the game: the AIGraph namespace (the level's course nodes, the portals between them, search ids).
using System.Collections.Generic;
using System.Linq;
using Enemies;
using LevelGeneration;
using UnityEngine;
using UnityEngine.AI;

namespace AIGraph
{
    /// <summary>Something in the course graph that a search can mark as visited.</summary>
    public class AIG_CourseGraphMember : Il2CppSystem.Object
    {
        public ushort m_searchID;

        public AIG_CourseGraphMember() : base()
        {
        }

        public AIG_CourseGraphMember(System.IntPtr pointer) : base(pointer)
        {
        }
    }

    /// <summary>
    /// The global search id. A search increments it and marks the nodes it visits with the new value,
    /// so marks from earlier searches never match.
    /// </summary>
    public static class AIG_SearchID
    {
        private static ushort s_searchID;

        public static ushort SearchID
        {
            get { return s_searchID; }
        }

        public static void IncrementSearchID()
        {
            s_searchID++;
            if (s_searchID == 0)
            {
                s_searchID = 1;
            }
        }
    }

    /// <summary>
    /// An area of the level. The level (host or test) creates the nodes; each node registers itself in
    /// s_allNodes with the next NodeID. The live enemies in an area are in m_enemiesInNode, its
    /// connections in m_portals. m_bounds is the node's volume, which TryGetCourseNode looks positions up in
    /// and NavMesh.SamplePosition takes as walkable.
    /// </summary>
    public class AIG_CourseNode : AIG_CourseGraphMember
    {
        public static readonly List<AIG_CourseNode> s_allNodes = new List<AIG_CourseNode>();
        private static int s_nextNodeID = 1;

        public int NodeID;
        public eDimensionIndex m_dimension;
        public Bounds m_bounds;
        public AIG_NodeCluster m_nodeCluster;
        public Il2CppSystem.Collections.Generic.List<EnemyAgent> m_enemiesInNode = new Il2CppSystem.Collections.Generic.List<EnemyAgent>();
        public Il2CppSystem.Collections.Generic.List<AIG_CoursePortal> m_portals = new Il2CppSystem.Collections.Generic.List<AIG_CoursePortal>();

        /// <summary>The listed nodes' bounds, as they are at each sample, are the navigation mesh's walkable area.</summary>
        static AIG_CourseNode()
        {
            NavMesh.WalkableArea = () => s_allNodes.Where(node => node != null).Select(node => node.m_bounds);
        }

        public AIG_CourseNode() : base()
        {
            Register();
        }

        public AIG_CourseNode(System.IntPtr pointer) : base(pointer)
        {
            Register();
        }

        private void Register()
        {
            NodeID = s_nextNodeID++;
            m_nodeCluster = new AIG_NodeCluster { m_node = this };
            s_allNodes.Add(this);
        }

        /// <summary>
        /// The node of the given dimension whose bounds hold the position; heightOffset widens the
        /// bounds up and down. False when no node holds it.
        /// </summary>
        public static bool TryGetCourseNode(eDimensionIndex dimensionIndex, Vector3 position, float heightOffset, out AIG_CourseNode courseNode)
        {
            foreach (AIG_CourseNode node in s_allNodes)
            {
                if (node == null || node.m_dimension != dimensionIndex)
                {
                    continue;
                }

                Bounds bounds = node.m_bounds;
                bounds.Expand(new Vector3(0f, Mathf.Max(0f, heightOffset) * 2f, 0f));
                if (bounds.Contains(position))
                {
                    courseNode = node;
                    return true;
                }
            }

            courseNode = null;
            return false;
        }
    }

    /// <summary>A packed reference to a course node, as spawn packets carry it (the node's id plus one; 0 is none).</summary>
    public struct pCourseNode
    {
        public ushort courseNodeIDPlusOne;

        public bool TryGet(out AIG_CourseNode node)
        {
            node = null;
            if (courseNodeIDPlusOne == 0)
            {
                return false;
            }

            int id = courseNodeIDPlusOne - 1;
            foreach (AIG_CourseNode candidate in AIG_CourseNode.s_allNodes)
            {
                if (candidate != null && candidate.NodeID == id)
                {
                    node = candidate;
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The connection between two nodes: optionally a door (m_door) and the culling portal whose bounds
    /// are the opening. Creating one with two nodes adds it to both nodes' portal lists.
    /// </summary>
    public class AIG_CoursePortal : AIG_CourseGraphMember
    {
        public AIG_CourseNode m_nodeA;
        public AIG_CourseNode m_nodeB;
        public iLG_Door_Core m_door;
        public CullingSystem.C_Portal m_cullPortal;

        public AIG_CoursePortal() : base()
        {
        }

        public AIG_CoursePortal(System.IntPtr pointer) : base(pointer)
        {
        }

        public AIG_CoursePortal(AIG_CourseNode nodeA, AIG_CourseNode nodeB) : base()
        {
            m_nodeA = nodeA;
            m_nodeB = nodeB;
            nodeA?.m_portals.Add(this);
            nodeB?.m_portals.Add(this);
        }

        public AIG_CourseNode GetOppositeNode(AIG_CourseNode node)
        {
            if (ReferenceEquals(node, m_nodeA))
            {
                return m_nodeB;
            }

            if (ReferenceEquals(node, m_nodeB))
            {
                return m_nodeA;
            }

            return null;
        }
    }

    /// <summary>The walkable area of a node.</summary>
    public class AIG_NodeCluster : Il2CppSystem.Object
    {
        public AIG_CourseNode m_node;

        public AIG_NodeCluster() : base()
        {
        }

        public AIG_NodeCluster(System.IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>A random point on the floor of the node's bounds.</summary>
        public Vector3 GetRandomPosition(bool allowEdges)
        {
            if (m_node == null)
            {
                return Vector3.zero;
            }

            Bounds bounds = m_node.m_bounds;
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            return new Vector3(Random.Range(min.x, max.x), min.y, Random.Range(min.z, max.z));
        }
    }
}
