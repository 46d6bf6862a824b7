// Stand-in for the game: the Agents namespace (the base agent of players and enemies and its enums).
using System.Runtime.CompilerServices;
using AIGraph;
using Player;
using UnityEngine;

namespace Agents
{
    public enum AgentType
    {
        Player,
        Enemy
    }

    public enum AgentMode
    {
        Off,
        Patrolling,
        Agressive,
        Scout
    }

    public enum AgentTargetDetectionType
    {
        ForcedTargetName
    }

    public enum AgentTargetPropagationType
    {
        ForceAggrod
    }

    /// <summary>
    /// An agent is a component on the agent's game object. Its position is the transform's, the other
    /// values are plain data that the host, a test or the agent's own code sets.
    /// </summary>
    public class Agent : MonoBehaviour
    {
        public enum NoiseType
        {
            Silent,
            Small,
            Bump,
            Crouch,
            Run,
            Jump,
            Falling
        }

        private static int s_nextGameObjectID = 1;

        public AgentType m_type;
        public bool m_alive = true;
        public AIG_CourseNode m_courseNode;
        public eDimensionIndex m_dimensionIndex;
        public int m_gameObjectID;
        public float m_eyeHeight = 1.6f;

        public Agent() : base()
        {
            m_gameObjectID = s_nextGameObjectID++;
        }

        public Agent(System.IntPtr pointer) : base(pointer)
        {
            m_gameObjectID = s_nextGameObjectID++;
        }

        public AgentType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public bool Alive
        {
            get { return m_alive; }
            set { m_alive = value; }
        }

        public AIG_CourseNode CourseNode
        {
            get { return m_courseNode; }
            set { m_courseNode = value; }
        }

        public eDimensionIndex DimensionIndex
        {
            get { return m_dimensionIndex; }
            set { m_dimensionIndex = value; }
        }

        public int GameObjectID
        {
            get { return m_gameObjectID; }
            set { m_gameObjectID = value; }
        }

        public Vector3 Position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Vector3 Forward
        {
            get { return transform.forward; }
        }

        public virtual Vector3 EyePosition
        {
            get { return transform.position + Vector3.up * m_eyeHeight; }
        }
    }

    /// <summary>
    /// Actions that the game replicates to every client. Reviving brings a downed player back.
    /// </summary>
    public static class AgentReplicatedActions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayerReviveAction(PlayerAgent target, PlayerAgent source, Vector3 position)
        {
            if (target == null)
            {
                return;
            }

            Dam_PlayerDamageBase damage = target.Damage;
            if (damage != null)
            {
                damage.Revive();
            }
            else
            {
                target.Alive = true;
            }
        }
    }
}
