// Stand-in for the game: the mine deployer (first-person tool), a placed mine, its laser tripwire and its explosive.
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;

/// <summary>
/// The mine deployer in the player's hands. CheckCanPlace casts from the owner's eyes; PlaceMine asks item
/// replication to spawn the mine there, and the spawned mine comes back through OnStickyMineSpawned.
/// </summary>
public class MineDeployerFirstPerson : ItemEquippable
{
    public ToolPlacementIndicator m_placementIndicator;
    public float m_timeBetweenPlacements = 1f;
    public float m_placementRange = 2.5f;
    public RaycastHit m_lastRayHit;
    public bool m_hasRayHit;
    public bool m_requiresGroundSurface = true;
    public float m_maxGroundSurfaceAngleDegrees = 45f;
    public uint m_mineIdToSpawn = 125u;
    public float m_lastPlacementTime = -1000f;
    public int m_placementMask = -1;

    public MineDeployerFirstPerson() : base()
    {
    }

    public MineDeployerFirstPerson(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        m_hasRayHit = false;
        if (m_placementIndicator != null)
        {
            m_placementIndicator.SetVisible(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUnWield()
    {
        base.OnUnWield();
        if (m_placementIndicator != null)
        {
            m_placementIndicator.SetVisible(false);
        }
    }

    /// <summary>True when the ray from the owner's eyes hits a surface in range and the placement cooldown is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanPlace()
    {
        Vector3 origin = m_owner != null ? m_owner.EyePosition : transform.position;
        Vector3 direction = m_owner != null ? m_owner.Forward : transform.forward;
        m_hasRayHit = Physics.Raycast(origin, direction, out RaycastHit hit, m_placementRange, m_placementMask);
        m_lastRayHit = hit;
        if (!m_hasRayHit || Time.time - m_lastPlacementTime < m_timeBetweenPlacements)
        {
            return false;
        }

        return !m_requiresGroundSurface || Vector3.Angle(hit.normal, Vector3.up) <= m_maxGroundSurfaceAngleDegrees;
    }

    /// <summary>Spawns a mine at the last ray hit through item replication.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceMine()
    {
        m_lastPlacementTime = Time.time;
        Vector3 position = m_hasRayHit ? m_lastRayHit.point : transform.position;
        Vector3 normal = m_hasRayHit ? m_lastRayHit.normal : Vector3.up;
        Quaternion rotation = Quaternion.LookRotation(normal);
        pItemData data = new pItemData
        {
            itemID_gearCRC = m_mineIdToSpawn
        };
        ItemReplicationManager.delItemCallback callback = new System.Action<ISyncedItem, PlayerAgent>(OnStickyMineSpawned);
        ItemReplicationManager.SpawnItem(data, callback, ItemMode.Instance, position, rotation, m_owner != null ? m_owner.CourseNode : null, m_owner);
    }

    /// <summary>The spawned mine: it belongs to the player that placed it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStickyMineSpawned(ISyncedItem item, PlayerAgent sourceAgent)
    {
        MineDeployerInstance mine = item != null ? item.TryCast<MineDeployerInstance>() : null;
        if (mine == null)
        {
            return;
        }

        if (mine.Owner == null)
        {
            mine.Owner = sourceAgent;
        }

        mine.LocallyPlaced = sourceAgent != null && sourceAgent.Owner != null && sourceAgent.Owner.IsLocal;
    }
}

/// <summary>
/// A placed mine. Its tripwire (m_detection) and its explosive are components on it; SyncedTrigger sets it off
/// on every client. Picking it up removes it.
/// </summary>
public class MineDeployerInstance : ItemInstance
{
    public PlayerAgent m_owner;
    public bool m_alive = true;
    public bool m_locallyPlaced;
    public float m_lastDetectionRange = 3f;
    public float m_lineLength = 3f;
    public MineDeployerInstance_Detect_Laser m_detection;
    public MineDeployerInstance_Detonate_Explosive m_detonation;
    public Interact_Pickup_PickupItem m_interactPickup;

    public MineDeployerInstance() : base()
    {
    }

    public MineDeployerInstance(System.IntPtr pointer) : base(pointer)
    {
    }

    public PlayerAgent Owner
    {
        get { return m_owner; }
        set { m_owner = value; }
    }

    public bool Alive
    {
        get { return m_alive; }
        set { m_alive = value; }
    }

    public bool LocallyPlaced
    {
        get { return m_locallyPlaced; }
        set { m_locallyPlaced = value; }
    }

    /// <summary>Finds its tripwire and explosive on the same object (or below) and ties them to this mine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        m_alive = true;
        if (m_detection == null)
        {
            m_detection = GetComponentInChildren<MineDeployerInstance_Detect_Laser>(true);
        }

        if (m_detonation == null)
        {
            m_detonation = GetComponentInChildren<MineDeployerInstance_Detonate_Explosive>(true);
        }

        if (m_detection != null)
        {
            m_detection.m_core = this;
            m_detection.UpdateDetectionRange(m_lastDetectionRange);
        }

        if (m_detonation != null)
        {
            m_detonation.m_core = this;
        }

        if (m_interactPickup == null)
        {
            m_interactPickup = GetComponentInChildren<Interact_Pickup_PickupItem>(true);
        }

        PickupInteraction = m_interactPickup;
    }

    /// <summary>The local player picks the mine up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp()
    {
        if (!m_canBePickedUp)
        {
            return;
        }

        SyncedPickup(m_owner);
    }

    /// <summary>The mine is picked up on every client: it is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncedPickup(PlayerAgent player)
    {
        if (!m_alive)
        {
            return;
        }

        m_alive = false;
        gameObject.SetActive(false);
    }

    /// <summary>Sets the mine off: its explosive detonates with the tripwire's range.</summary>
    public void SyncedTrigger(PlayerAgent player)
    {
        if (!m_alive)
        {
            return;
        }

        float range = m_detection != null ? m_detection.DetectionRange : m_lastDetectionRange;
        if (m_detonation != null)
        {
            m_detonation.TriggerDetonate(range);
        }
        else
        {
            m_alive = false;
        }
    }
}

/// <summary>
/// The mine's laser tripwire along its forward axis. UpdateDetection casts the laser each frame and sets the
/// mine off when it hits something (physics here sees only the colliders laid out in Physics.Surfaces).
/// </summary>
public class MineDeployerInstance_Detect_Laser : MonoBehaviour
{
    public MineDeployerInstance m_core;
    public Transform m_lineRendererAlign;
    public LineRenderer m_lineRenderer;
    public int m_scanMask;
    public float m_detectionRange = 3f;

    public MineDeployerInstance_Detect_Laser() : base()
    {
    }

    public MineDeployerInstance_Detect_Laser(System.IntPtr pointer) : base(pointer)
    {
    }

    public float DetectionRange
    {
        get { return m_detectionRange; }
    }

    public void UpdateDetectionRange(float range)
    {
        m_detectionRange = range;
        if (m_lineRenderer != null)
        {
            Transform align = m_lineRendererAlign != null ? m_lineRendererAlign : transform;
            m_lineRenderer.SetPosition(0, align.position);
            m_lineRenderer.SetPosition(1, align.position + align.forward * range);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDetection()
    {
        if (m_core == null || !m_core.Alive)
        {
            return;
        }

        Transform align = m_lineRendererAlign != null ? m_lineRendererAlign : transform;
        int mask = m_scanMask != 0 ? m_scanMask : -1;
        if (Physics.Raycast(align.position, align.forward, out RaycastHit hit, m_detectionRange, mask))
        {
            m_core.SyncedTrigger(m_core.Owner);
        }
    }

    private void Update()
    {
        UpdateDetection();
    }
}

/// <summary>
/// The mine's explosive. TriggerDetonate explodes it at the mine with the sticky-mine radius and damage; the blast
/// hurts players and enemies in range and reaches other mines' damage receivers (GenericDamageComponent), which
/// sets them off in a chain.
/// </summary>
public class MineDeployerInstance_Detonate_Explosive : MonoBehaviour
{
    public MineDeployerInstance m_core;
    public float m_radius = 6f;
    public float m_stickyMineExplosionRadius = 6f;
    public float m_damageMin = 5f;
    public float m_damageMax = 50f;
    public float m_stickyMineMaxDamage = 50f;
    public float m_distanceMin = 1f;
    public float m_distanceMax = 6f;
    public bool m_detonated;
    public float m_lastDetectionRange;

    public MineDeployerInstance_Detonate_Explosive() : base()
    {
    }

    public MineDeployerInstance_Detonate_Explosive(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        m_detonated = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerDetonate(float detectionRange)
    {
        if (m_detonated)
        {
            return;
        }

        m_detonated = true;
        m_lastDetectionRange = detectionRange;
        if (m_core != null)
        {
            m_core.Alive = false;
        }

        DamageUtil.DoExplosionDamage(transform.position, Mathf.Max(m_radius, m_stickyMineExplosionRadius), Mathf.Max(m_damageMax, m_stickyMineMaxDamage),
            LayerManager.MASK_EXPLOSION_TARGETS, LayerManager.MASK_EXPLOSION_BLOCKERS, false, 0f);
    }
}
