// Stand-in for the game: effects (FX_EffectSystem), GPU tentacle curves (GPUCurves), loaded asset shards and enemy tentacles.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Enemies;
using GPUCurves;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FX_EffectSystem
{
    public enum FX_GroupName
    {
        DebrisSmall,
        Explosives
    }

    /// <summary>What starts an effect.</summary>
    public class FX_Trigger : Il2CppSystem.Object
    {
    }

    /// <summary>A pool effects come from and go back to.</summary>
    public class FX_Pool : Il2CppSystem.Object
    {
        public void Return(FX_EffectBase_Poolable effect)
        {
        }
    }

    /// <summary>An effect that belongs to a pool. Playing it places it; returning it ends it.</summary>
    public class FX_EffectBase_Poolable : MonoBehaviour
    {
        public FX_Pool m_pool;
        public bool m_isPlaying;

        public FX_EffectBase_Poolable() : base()
        {
        }

        public FX_EffectBase_Poolable(System.IntPtr pointer) : base(pointer)
        {
        }

        protected void PlayAt(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
            m_isPlaying = true;
        }

        public void ReturnToPool()
        {
            m_isPlaying = false;
            if (m_pool != null)
            {
                m_pool.Return(this);
            }
        }
    }

    public class FX_Effect : FX_EffectBase_Poolable
    {
        public FX_Effect() : base()
        {
        }

        public FX_Effect(System.IntPtr pointer) : base(pointer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(FX_Trigger trigger, Vector3 position, Quaternion rotation)
        {
            PlayAt(position, rotation);
        }
    }

    public class FX_EffectContent : FX_EffectBase_Poolable
    {
        public FX_EffectContent() : base()
        {
        }

        public FX_EffectContent(System.IntPtr pointer) : base(pointer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(FX_Trigger trigger, Vector3 position, Quaternion rotation)
        {
            PlayAt(position, rotation);
        }
    }

    /// <summary>Plays pooled effects by group. Nothing is drawn.</summary>
    public static class FX_Manager
    {
        public static void PlayEffect(bool sync, FX_GroupName groupName, Vector3 position, Quaternion rotation)
        {
            PlayEffect(sync, groupName, position, rotation, false);
        }

        public static void PlayEffect(bool sync, FX_GroupName groupName, Vector3 position, Quaternion rotation, bool parentToCamera)
        {
        }
    }
}

namespace GPUCurves
{
    public enum GPUCurvyType
    {
        In,
        Out,
        InOut,
        OutIn
    }

    public struct GPUC_ControlPoint
    {
        public Vector3 pos;
    }

    /// <summary>A pooled curve (a tentacle) drawn from control points. It keeps the control positions it is fed.</summary>
    public class GPUCurvy : Il2CppSystem.Object
    {
        public GPUCurvyType m_type;
        public int m_pointCount = 12;
        public bool m_isVisible;
        public bool m_allocated;
        public Vector3[] m_positions = new Vector3[0];

        public void FeedControlPositions(Il2CppStructArray<GPUC_ControlPoint> points)
        {
            int count = points != null ? points.Length : 0;
            m_positions = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                m_positions[i] = points[i].pos;
            }
        }

        public void FeedSettings(float extend, float width, Vector3 up)
        {
        }

        public void CalculateEndPointsAndUpdateGPU()
        {
        }
    }

    /// <summary>The curve pools: PoolSize curves of each type.</summary>
    public static class GPUCurvyManager
    {
        public static int PoolSize { get; set; } = 16;

        private static readonly List<GPUCurvy> s_allocated = new List<GPUCurvy>();

        public static bool TryAllocateGPUCurvy(GPUCurvyType type, out GPUCurvy curvy)
        {
            int inUse = 0;
            foreach (GPUCurvy c in s_allocated)
            {
                if (c.m_type == type)
                {
                    inUse++;
                }
            }

            if (inUse >= PoolSize)
            {
                curvy = null;
                return false;
            }

            curvy = new GPUCurvy { m_type = type, m_allocated = true };
            s_allocated.Add(curvy);
            return true;
        }

        public static void DeallocateGPUCurvy(GPUCurvy curvy)
        {
            if (curvy == null)
            {
                return;
            }

            curvy.m_allocated = false;
            curvy.m_isVisible = false;
            s_allocated.Remove(curvy);
        }
    }
}

namespace AssetShards
{
    /// <summary>The game's loaded assets by path. The host or a test puts assets into LoadedAssets.</summary>
    public static class AssetShardManager
    {
        public static readonly Dictionary<string, Object> LoadedAssets = new Dictionary<string, Object>();

        public static T GetLoadedAsset<T>(string path, bool forceLoad = false) where T : Object
        {
            if (path != null && LoadedAssets.TryGetValue(path, out Object asset))
            {
                return asset as T;
            }

            return null;
        }
    }
}

/// <summary>
/// An enemy's tentacle: it reaches from its source to a target along a GPU curve. The ray check casts from
/// the source to the target (the stand-in's physics sees only the colliders laid out in Physics.Surfaces).
/// </summary>
public class MovingEnemyTentacleBase : MonoBehaviour
{
    public float m_damage = 5f;
    public Transform m_sourceAlign;
    public bool m_hasStaticTargetPos;
    public Vector3 m_staticTargetPos;
    public Vector3 m_localSpaceTargetPos;
    public Vector3 m_playerTargetTentaclePos;
    public float m_tentacleRelLen;
    public GPUCurvy m_curvy;
    public Vector3[] m_splinePositions = new Vector3[0];

    public MovingEnemyTentacleBase() : base()
    {
    }

    public MovingEnemyTentacleBase(System.IntPtr pointer) : base(pointer)
    {
    }

    private void Awake()
    {
        m_curvy = null;
        m_splinePositions = new Vector3[0];
    }

    public float Damage
    {
        get { return m_damage; }
        set { m_damage = value; }
    }

    public Transform SourceAlign
    {
        get { return m_sourceAlign; }
        set { m_sourceAlign = value; }
    }

    public Vector3 PlayerTargetTentaclePos
    {
        get { return m_playerTargetTentaclePos; }
        set { m_playerTargetTentaclePos = value; }
    }

    public float TentacleRelLen
    {
        get { return m_tentacleRelLen; }
        set { m_tentacleRelLen = value; }
    }

    public bool CurvyAllocated()
    {
        return m_curvy != null && m_curvy.m_allocated;
    }

    /// <summary>Takes a curve from the pool for an attack (false when the pool is empty).</summary>
    public bool AllocateCurvy()
    {
        if (CurvyAllocated())
        {
            return true;
        }

        return GPUCurvyManager.TryAllocateGPUCurvy(GPUCurvyType.OutIn, out m_curvy);
    }

    public void ReleaseCurvy()
    {
        GPUCurvyManager.DeallocateGPUCurvy(m_curvy);
        m_curvy = null;
    }

    private Vector3 SourcePosition
    {
        get { return m_sourceAlign != null ? m_sourceAlign.position : transform.position; }
    }

    private Vector3 TargetPosition
    {
        get { return m_hasStaticTargetPos ? m_staticTargetPos : m_playerTargetTentaclePos; }
    }

    /// <summary>Whether the tentacle's ray from its source to its target hits something.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StepTentacleRayCheck(ref RaycastHit rayHit)
    {
        return Physics.Linecast(SourcePosition, TargetPosition, out rayHit);
    }

    public void BuildAndUpdateAttackSpline()
    {
        UpdateSplinePositions(true);
    }

    /// <summary>Lays the spline from the source toward the target, TentacleRelLen of the way.</summary>
    public void UpdateSplinePositions(bool updateGPU)
    {
        Vector3 from = SourcePosition;
        Vector3 to = Vector3.Lerp(from, TargetPosition, Mathf.Clamp01(m_tentacleRelLen));
        m_splinePositions = new[] { from, to };
        if (updateGPU && m_curvy != null)
        {
            m_curvy.m_isVisible = true;
        }
    }
}

/// <summary>
/// An enemy's tentacle attack ability. Trigger starts an attack: the tentacle takes a curve and reaches to
/// the AI's target.
/// </summary>
public class EAB_MovingEnemeyTentacle : MonoBehaviour
{
    public EnemyAgent m_owner;
    public MovingEnemyTentacleBase m_tentacle;
    public bool m_attackActive;

    public EAB_MovingEnemeyTentacle() : base()
    {
    }

    public EAB_MovingEnemeyTentacle(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger()
    {
        if (m_tentacle == null || !m_tentacle.AllocateCurvy())
        {
            return;
        }

        m_attackActive = true;
        if (m_owner != null && m_owner.AI != null && m_owner.AI.m_target != null)
        {
            m_tentacle.m_hasStaticTargetPos = false;
            m_tentacle.PlayerTargetTentaclePos = m_owner.AI.m_target.Position;
        }

        m_tentacle.TentacleRelLen = 1f;
        m_tentacle.BuildAndUpdateAttackSpline();
    }
}
