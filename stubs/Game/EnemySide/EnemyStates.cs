// Stand-in for the game: the enemy's AI, behaviour, locomotion and its states (Enemies namespace).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using SNetwork;
using StateMachines;
using UnityEngine;

namespace Enemies
{
    public enum ES_StateEnum
    {
        None,
        Hibernate,
        Calm,
        PathMove,
        InCombat,
        StrikerAttack,
        ShooterAttack,
        SpecialAttack,
        JumpToSpit,
        JumpFromSpit,
        ScreamWarning,
        Tantrum,
        ExplWarning,
        ExplWarningImmortal,
        FleeOutOfSight,
        Hitreact,
        Stunned,
        StuckInGlue,
        Disable,
        Dead
    }

    public enum ES_HitreactType
    {
        Light,
        Medium,
        Heavy
    }

    /// <summary>
    /// The enemy's AI: its mode, its target and its navmesh agent. Each frame its behaviour updates the
    /// decision state.
    /// </summary>
    public class EnemyAI : MonoBehaviour
    {
        public EnemyAgent m_enemyAgent;
        public AgentMode m_mode = AgentMode.Agressive;
        public Agent m_target;
        public INavigation m_navMeshAgent = new INavigation();
        public Vector3 m_navmeshAgentGoal;
        public EnemyBehaviour m_behaviour;
        public List<Agent> m_detectedAgents = new List<Agent>();

        public EnemyAI() : base()
        {
            m_behaviour = new EnemyBehaviour { m_ai = this };
        }

        public EnemyAI(System.IntPtr pointer) : base(pointer)
        {
            m_behaviour = new EnemyBehaviour { m_ai = this };
        }

        private void Awake()
        {
            m_behaviour = new EnemyBehaviour { m_ai = this };
            m_navMeshAgent = new INavigation();
            m_detectedAgents = new List<Agent>();
        }

        public AgentMode Mode
        {
            get { return m_mode; }
            set { m_mode = value; }
        }

        public Vector3 NavmeshAgentGoal
        {
            get { return m_navmeshAgentGoal; }
            set { m_navmeshAgentGoal = value; }
        }

        private void Update()
        {
            if (m_enemyAgent != null && m_enemyAgent.Alive && m_behaviour != null)
            {
                m_behaviour.UpdateState();
            }
        }

        /// <summary>Moves the enemy to the position at once, through its navmesh agent.</summary>
        public void NavmeshAgentWarp(Vector3 position)
        {
            if (m_navMeshAgent != null)
            {
                m_navMeshAgent.nextPosition = position;
            }

            if (m_enemyAgent != null)
            {
                m_enemyAgent.Position = position;
            }
        }

        public void SetDetectedAgent(Agent agent, AgentTargetDetectionType detectionType)
        {
            if (agent == null)
            {
                return;
            }

            if (!m_detectedAgents.Contains(agent))
            {
                m_detectedAgents.Add(agent);
            }

            if (m_enemyAgent != null)
            {
                m_enemyAgent.IsInDetectedList = true;
            }
        }

        public void InjectPropagatedTarget(Agent agent, AgentTargetPropagationType propagationType)
        {
            SetTarget(agent);
        }

        public void SetTarget(Agent agent)
        {
            m_target = agent;
        }

        /// <summary>Puts the enemy into combat.</summary>
        public void ForceCombatState()
        {
            m_mode = AgentMode.Agressive;
            if (m_enemyAgent != null && m_enemyAgent.Locomotion != null)
            {
                m_enemyAgent.Locomotion.ChangeState(ES_StateEnum.InCombat);
            }
        }
    }

    /// <summary>The AI's decision making: a dead target is dropped, a valid one makes the enemy aggressive.</summary>
    public class EnemyBehaviour : Il2CppSystem.Object
    {
        public EnemyAI m_ai;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateState()
        {
            if (m_ai == null)
            {
                return;
            }

            if (m_ai.m_target != null && !m_ai.m_target.Alive)
            {
                m_ai.m_target = null;
            }

            if (m_ai.m_target != null && m_ai.Mode != AgentMode.Agressive)
            {
                m_ai.Mode = AgentMode.Agressive;
            }
        }
    }

    /// <summary>
    /// The enemy's movement: a state machine over ES_StateEnum. ChangeState leaves the current state and
    /// enters the new one (the master enters, other peers sync-enter); each frame the current state updates.
    /// </summary>
    public class EnemyLocomotion : MonoBehaviour
    {
        public EnemyAgent m_agent;
        public Animator m_animator;
        public float m_maxMovementSpeed = 3f;
        public ES_Base m_currentState;
        public Dictionary<ES_StateEnum, ES_Base> m_states = new Dictionary<ES_StateEnum, ES_Base>();

        public EnemyLocomotion() : base()
        {
        }

        public EnemyLocomotion(System.IntPtr pointer) : base(pointer)
        {
        }

        private void Awake()
        {
            m_states = new Dictionary<ES_StateEnum, ES_Base>();
            m_currentState = null;
        }

        public ES_StateEnum CurrentStateEnum
        {
            get { return m_currentState != null ? m_currentState.m_stateEnum : ES_StateEnum.None; }
        }

        public ES_HitreactBase Hitreact
        {
            get { return GetState(ES_StateEnum.Hitreact) as ES_HitreactBase; }
        }

        public ES_StuckInGlue StuckInGlue
        {
            get { return GetState(ES_StateEnum.StuckInGlue) as ES_StuckInGlue; }
        }

        public ES_Base GetState(ES_StateEnum state)
        {
            if (!m_states.TryGetValue(state, out ES_Base es))
            {
                es = CreateState(state);
                es.m_stateEnum = state;
                es.m_locomotion = this;
                es.m_enemyAgent = m_agent;
                m_states[state] = es;
            }

            return es;
        }

        private static ES_Base CreateState(ES_StateEnum state)
        {
            switch (state)
            {
                case ES_StateEnum.PathMove:
                    return new ES_PathMoveBase();
                case ES_StateEnum.Hitreact:
                    return new ES_Hitreact();
                case ES_StateEnum.StuckInGlue:
                    return new ES_StuckInGlue();
                case ES_StateEnum.StrikerAttack:
                case ES_StateEnum.ShooterAttack:
                case ES_StateEnum.SpecialAttack:
                    return new ES_EnemyAttackBase();
                default:
                    return new ES_Base();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeState(ES_StateEnum state)
        {
            ES_Base previous = m_currentState;
            if (previous != null)
            {
                previous.SyncExit();
            }

            ES_Base next = GetState(state);
            next.m_enemyAgent = m_agent;
            next.m_previousState = previous != null ? previous.m_stateEnum : ES_StateEnum.PathMove;
            m_currentState = next;
            if (!SNet.HasMaster || SNet.IsMaster)
            {
                next.Enter();
            }
            else
            {
                next.SyncEnter();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxMovementSpeed()
        {
            return m_maxMovementSpeed;
        }

        public bool IsAttacking()
        {
            return m_currentState is ES_EnemyAttackBase;
        }

        public bool IsChargingAttack()
        {
            return m_currentState is ES_EnemyAttackBase attack && attack.m_chargingUp;
        }

        private void Update()
        {
            if (m_currentState != null)
            {
                m_currentState.Update();
            }
        }
    }

    /// <summary>An enemy state. Leaving goes through SyncExit (which exits), entering on a non-master through SyncEnter.</summary>
    public class ES_Base : MachineState<EnemyLocomotion>
    {
        public ES_StateEnum m_stateEnum;
        public ES_StateEnum m_previousState;
        public EnemyLocomotion m_locomotion;
        public EnemyAgent m_enemyAgent;
        public float m_enterTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Enter()
        {
            m_enterTime = Time.time;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SyncEnter()
        {
            Enter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Exit()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SyncExit()
        {
            Exit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Update()
        {
        }
    }

    /// <summary>Walking a path.</summary>
    public class ES_PathMoveBase : ES_Base
    {
    }

    /// <summary>An attack: entering starts it (DoStartAttack), leaving ends it (SyncExit).</summary>
    public class ES_EnemyAttackBase : ES_Base
    {
        public bool m_attackStarted;
        public bool m_chargingUp;

        public override void Enter()
        {
            base.Enter();
            DoStartAttack();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoStartAttack()
        {
            m_attackStarted = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SyncExit()
        {
            m_attackStarted = false;
            m_chargingUp = false;
            base.SyncExit();
        }
    }

    /// <summary>
    /// A hit reaction. ActivateState enters it; after m_duration seconds it returns to the state before.
    /// A dead enemy can't react.
    /// </summary>
    public class ES_HitreactBase : ES_Base
    {
        public ES_HitreactType m_hitreactType;
        public ImpactDirection m_impactDirection;
        public float m_duration = 0.5f;

        public bool CanHitreact(ES_HitreactType type, bool forceHitreact)
        {
            return m_enemyAgent != null && m_enemyAgent.Alive && m_locomotion != null
                && m_locomotion.CurrentStateEnum != ES_StateEnum.Dead;
        }

        public void ActivateState(ES_HitreactType type, ImpactDirection impactDirection, bool forceHitreact, Agent damageSource, Vector3 damagePosition, DamageNoiseLevel noiseLevel)
        {
            m_hitreactType = type;
            m_impactDirection = impactDirection;
            if (m_locomotion != null)
            {
                m_locomotion.ChangeState(ES_StateEnum.Hitreact);
            }
        }

        public override void Update()
        {
            if (Time.time - m_enterTime >= m_duration && m_locomotion != null)
            {
                m_locomotion.ChangeState(m_previousState == ES_StateEnum.Hitreact ? ES_StateEnum.PathMove : m_previousState);
            }
        }
    }

    public class ES_Hitreact : ES_HitreactBase
    {
        /// <summary>The side a hit from that world direction comes from, relative to the enemy's facing.</summary>
        public static ImpactDirection GetDirection(Transform transform, Vector3 direction)
        {
            if (transform == null)
            {
                return (ImpactDirection)0;
            }

            float forward = Vector3.Dot(transform.forward, direction);
            float right = Vector3.Dot(transform.right, direction);
            if (Mathf.Abs(forward) >= Mathf.Abs(right))
            {
                return forward >= 0f ? (ImpactDirection)0 : (ImpactDirection)1;
            }

            return right >= 0f ? (ImpactDirection)2 : (ImpactDirection)3;
        }
    }

    /// <summary>
    /// Stuck in foam. m_fadeOutTimer is a Clock time: before the fade-out is triggered, the time it starts (enter
    /// sets it to now); once triggered, the time it ends (start + m_fadeOutDuration, the balancing data's
    /// GlueFadeOutTime). Then the glue comes off and the enemy walks again.
    /// </summary>
    public class ES_StuckInGlue : ES_Base
    {
        public float m_fadeOutTimer;
        public float m_fadeOutDuration = 10f;
        public bool m_glueFadeOutTriggered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter()
        {
            base.Enter();
            m_fadeOutTimer = global::Clock.Time;
            m_glueFadeOutTriggered = false;
            if (m_enemyAgent != null && m_enemyAgent.EnemyBalancingData != null && m_enemyAgent.EnemyBalancingData.GlueFadeOutTime > 0f)
            {
                m_fadeOutDuration = m_enemyAgent.EnemyBalancingData.GlueFadeOutTime;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SyncEnter()
        {
            Enter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            if (global::Clock.Time < m_fadeOutTimer)
            {
                return;
            }

            if (!m_glueFadeOutTriggered)
            {
                m_glueFadeOutTriggered = true;
                m_fadeOutTimer = global::Clock.Time + m_fadeOutDuration;
                return;
            }

            if (m_enemyAgent != null && m_enemyAgent.Damage != null)
            {
                m_enemyAgent.Damage.ClearGlue();
            }

            if (m_locomotion != null)
            {
                m_locomotion.ChangeState(ES_StateEnum.PathMove);
            }
        }
    }

    /// <summary>The ability that spawns a fog sphere: the prefab it spawns.</summary>
    public class EAB_FogSphere : MonoBehaviour
    {
        public GameObject m_fogSpherePrefab;

        public EAB_FogSphere() : base()
        {
        }

        public EAB_FogSphere(System.IntPtr pointer) : base(pointer)
        {
        }
    }

    /// <summary>
    /// A fog sphere's look over its life: colour, intensity, range and density go from min to max over
    /// m_totalLength seconds. Play starts it (false when it can't play: a length of 0 or less).
    /// </summary>
    public class FogSphereHandler : MonoBehaviour
    {
        public Color m_colorMin;
        public Color m_colorMax;
        public float m_intensityMin;
        public float m_intensityMax;
        public float m_rangeMin;
        public float m_rangeMax;
        public float m_densityMin;
        public float m_densityMax;
        public float m_densityAmountMin;
        public float m_densityAmountMax;
        public float m_totalLength = 1f;
        public bool m_isPlaying;
        public float m_playStartTime;

        public FogSphereHandler() : base()
        {
        }

        public FogSphereHandler(System.IntPtr pointer) : base(pointer)
        {
        }

        public bool Play()
        {
            if (m_totalLength <= 0f)
            {
                return false;
            }

            m_isPlaying = true;
            m_playStartTime = Time.time;
            return true;
        }
    }
}

namespace StateMachines
{
    /// <summary>A state of a state machine owned by T.</summary>
    public class MachineState<T> : Il2CppSystem.Object
    {
    }
}
