// Stand-in for the game: the enemy agent (Enemies.EnemyAgent), its spawn packet and its sync component.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AIGraph;
using Agents;
using GameData;
using SNetwork;
using UnityEngine;

namespace Enemies
{
    /// <summary>Identifies a replicated object on every peer.</summary>
    public struct pEnemyReplicationData
    {
        public ulong ReplicatorKey;
    }

    /// <summary>What an enemy spawns with: its AI mode, its course node and its replication key.</summary>
    public struct pEnemySpawnData
    {
        public AgentMode mode;
        public pCourseNode courseNode;
        public pEnemyReplicationData replicationData;
    }

    /// <summary>A patrol path of up to four points.</summary>
    public struct pEnemyPathData
    {
        public int currentIndex;
        public int pathSteps;
        public Vector3 p0;
        public Vector3 p1;
        public Vector3 p2;
        public Vector3 p3;
    }

    /// <summary>
    /// An enemy. It is a component on the enemy's game object; when it wakes it makes sure the game object
    /// also has its damage (Dam_EnemyDamageBase), AI, locomotion, sync and transform sync components, as the
    /// enemy prefab would. The host or a test sets EnemyDataID, EnemyBalancingData, the position and the
    /// course node, adds limb children (Dam_EnemyDamageLimb, collected at setup), then spawns it with
    /// Sync.OnSpawn(spawnData), which runs Setup: the enemy joins its course node's m_enemiesInNode and its
    /// health is set from the balancing data. Damage through Dam_EnemyDamageBase lowers the health; at 0 the
    /// enemy dies through OnDead (Alive false, removed from its node).
    /// </summary>
    public class EnemyAgent : Agent
    {
        public EnemyBalancingDataBlock m_enemyBalancingData;
        public Dam_EnemyDamageBase m_damage;
        public EnemyAI m_ai;
        public EnemyLocomotion m_locomotion;
        public EnemySync m_sync;
        public EnemyTransformSync m_transformSync;
        public C_MovingCuller m_movingCuller;
        public bool m_isSetup;
        public pEnemySpawnData m_spawnData;
        public Agent m_lastDamageInflictor;

        public Transform AimTarget;
        public Transform AimTargetBody;
        public Vector3 GoodPosition;
        public bool IsInDetectedList;
        public bool IsScout;
        public bool IsTagged;
        public bool WasTagged;
        public float EnemyTaggedTimer;

        public EnemyAgent() : base()
        {
            m_type = AgentType.Enemy;
        }

        public EnemyAgent(System.IntPtr pointer) : base(pointer)
        {
            m_type = AgentType.Enemy;
        }

        public uint EnemyDataID { get; set; }

        public EnemyBalancingDataBlock EnemyBalancingData
        {
            get { return m_enemyBalancingData; }
            set { m_enemyBalancingData = value; }
        }

        public Dam_EnemyDamageBase Damage
        {
            get { return m_damage; }
        }

        public EnemyAI AI
        {
            get { return m_ai; }
        }

        public EnemyLocomotion Locomotion
        {
            get { return m_locomotion; }
        }

        public EnemySync Sync
        {
            get { return m_sync; }
        }

        public EnemyTransformSync TransfromSync
        {
            get { return m_transformSync; }
        }

        public C_MovingCuller MovingCuller
        {
            get { return m_movingCuller; }
        }

        public Agent LastDamageInflictor
        {
            get { return m_lastDamageInflictor; }
        }

        private void Awake()
        {
            m_damage = GetOrAdd<Dam_EnemyDamageBase>();
            m_damage.m_owner = this;
            m_ai = GetOrAdd<EnemyAI>();
            m_ai.m_enemyAgent = this;
            m_locomotion = GetOrAdd<EnemyLocomotion>();
            m_locomotion.m_agent = this;
            m_sync = GetOrAdd<EnemySync>();
            m_sync.m_agent = this;
            m_transformSync = GetOrAdd<EnemyTransformSync>();
            m_transformSync.m_agent = this;
            m_movingCuller = new C_MovingCuller();
        }

        private T GetOrAdd<T>() where T : Component
        {
            T existing = gameObject.GetComponent<T>();
            return existing != null ? existing : gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Sets the enemy up from its spawn data: the AI mode, the course node (from the packet, else the one
        /// already set), the limbs under it and the health from the balancing data. It is then alive and in
        /// its node's enemy list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(pEnemySpawnData spawnData)
        {
            if (m_damage == null)
            {
                Awake();
            }

            if (spawnData.courseNode.TryGet(out AIG_CourseNode node))
            {
                m_courseNode = node;
            }

            if (m_courseNode != null)
            {
                m_dimensionIndex = m_courseNode.m_dimension;
                if (!m_courseNode.m_enemiesInNode.Contains(this))
                {
                    m_courseNode.m_enemiesInNode.Add(this);
                }
            }

            m_damage.CollectLimbs();
            if (m_enemyBalancingData != null && m_enemyBalancingData.Health != null && m_enemyBalancingData.Health.HealthMax > 0f)
            {
                m_damage.HealthMax = m_enemyBalancingData.Health.HealthMax;
            }

            m_damage.Health = m_damage.HealthMax;
            m_spawnData = spawnData;
            m_ai.Mode = spawnData.mode;
            m_sync.m_enemyStateData.agentMode = spawnData.mode;
            m_alive = true;
            m_isSetup = true;
            m_locomotion.ChangeState(spawnData.mode == AgentMode.Off ? ES_StateEnum.Hibernate : ES_StateEnum.PathMove);
        }

        /// <summary>Told by the damage component after damage was taken (before a death).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTakeDamage(Agent damageSource, float damage)
        {
            if (damageSource != null && m_ai != null && m_ai.Mode == AgentMode.Off)
            {
                m_ai.Mode = AgentMode.Agressive;
            }
        }

        /// <summary>The enemy dies: no longer alive and gone from its node's enemy list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDead()
        {
            m_alive = false;
            if (m_courseNode != null)
            {
                m_courseNode.m_enemiesInNode.Remove(this);
            }

            if (m_locomotion != null)
            {
                m_locomotion.ChangeState(ES_StateEnum.Dead);
            }
        }

        public bool HasValidTarget()
        {
            return m_ai != null && m_ai.m_target != null && m_ai.m_target.Alive;
        }

        public void RegisterDamageInflictor(Agent agent)
        {
            if (agent != null)
            {
                m_lastDamageInflictor = agent;
            }
        }

        /// <summary>Makes the agent the enemy's target and puts it into combat.</summary>
        public void PropagateTargetFull(Agent target)
        {
            if (m_ai == null || target == null)
            {
                return;
            }

            m_ai.SetTarget(target);
            m_ai.Mode = AgentMode.Agressive;
        }

        public void SetAnimatorCullingEnabled(bool enabled)
        {
        }
    }

    /// <summary>
    /// The enemy's replication: the spawn, the AI state and path packets. A spawn arrives through OnSpawn,
    /// which sets the agent up. Packets sent from here are recorded in the packet (the stand-in has no other
    /// peer); IncomingState applies one as the receiving side does.
    /// </summary>
    public class EnemySync : MonoBehaviour
    {
        /// <summary>The AI state that is replicated.</summary>
        public struct pEnemyStateData
        {
            public AgentMode agentMode;
        }

        /// <summary>A packet of one kind. Send records what was sent and to whom (null: everyone).</summary>
        public class SyncPacket<T> : Il2CppSystem.Object where T : struct
        {
            public readonly List<KeyValuePair<T, SNet_Player>> Sent = new List<KeyValuePair<T, SNet_Player>>();

            public void Send(T data, SNet_ChannelType type)
            {
                Sent.Add(new KeyValuePair<T, SNet_Player>(data, null));
            }

            public void Send(T data, SNet_ChannelType type, SNet_Player player)
            {
                Sent.Add(new KeyValuePair<T, SNet_Player>(data, player));
            }
        }

        public EnemyAgent m_agent;
        public pEnemyStateData m_enemyStateData;
        public SyncPacket<pEnemyStateData> m_aiStatePacket = new SyncPacket<pEnemyStateData>();
        public SyncPacket<pEnemyPathData> m_aiPathPacket = new SyncPacket<pEnemyPathData>();

        public EnemySync() : base()
        {
        }

        public EnemySync(System.IntPtr pointer) : base(pointer)
        {
        }

        private void Awake()
        {
            m_aiStatePacket = new SyncPacket<pEnemyStateData>();
            m_aiPathPacket = new SyncPacket<pEnemyPathData>();
        }

        /// <summary>
        /// The enemy spawns. An agent not set up yet is set up from the spawn data, and the spawn data it
        /// settled on (Setup may change it) is the spawn data from then on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn(pEnemySpawnData spawnData)
        {
            if (m_agent == null)
            {
                m_agent = GetComponent<EnemyAgent>();
            }

            if (m_agent != null && !m_agent.m_isSetup)
            {
                m_agent.Setup(spawnData);
                spawnData = m_agent.m_spawnData;
            }
        }

        /// <summary>Applies an AI state: the AI's mode.</summary>
        public void IncomingState(pEnemyStateData data)
        {
            m_enemyStateData = data;
            if (m_agent != null && m_agent.AI != null)
            {
                m_agent.AI.Mode = data.agentMode;
            }
        }

        /// <summary>A patrol path arrives; the stand-in has no patrol to apply it to.</summary>
        public void IncomingPath(pEnemyPathData data)
        {
        }
    }
}

/// <summary>Captures an enemy's position for the clients (the stand-in has no clients to send it to).</summary>
public class EnemyTransformSync : MonoBehaviour
{
    public Enemies.EnemyAgent m_agent;

    public EnemyTransformSync() : base()
    {
    }

    public EnemyTransformSync(System.IntPtr pointer) : base(pointer)
    {
    }

    public void CaptureToBuffer()
    {
    }

    /// <summary>The capture used when the enemy has no navmesh agent.</summary>
    public void CaptureToBufferFallback()
    {
        CaptureToBuffer();
    }
}

/// <summary>An enemy's culling: the bucket of its renderers.</summary>
public class C_MovingCuller : Il2CppSystem.Object
{
    public CullingSystem.C_MovingCuller_Cullbucket Culler = new CullingSystem.C_MovingCuller_Cullbucket();
}

/// <summary>
/// An enemy's navmesh agent. It has no mesh of its own: every position is on the graph and no navmesh ray
/// hits an edge; a warp moves nextPosition (and the agent) there.
/// </summary>
public class INavigation : Il2CppSystem.Object
{
    public bool enabled = true;
    public bool isOnNavMesh = true;
    public Vector3 nextPosition;

    public bool IsPositionOnGraph(Vector3 position)
    {
        return true;
    }

    public bool Raycast(Vector3 targetPosition, ref UnityEngine.AI.NavMeshHit hit)
    {
        hit.position = targetPosition;
        return false;
    }
}
