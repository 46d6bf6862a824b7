// Stand-in for the game: the barrier (first-person tool), a placed barrier, its damage receiver and its status.
using System.Runtime.CompilerServices;
using Agents;
using Player;
using UnityEngine;
using UnityEngine.AI;

public enum eBarrierStatus
{
    Active,
    Broken
}

/// <summary>
/// The barrier in the player's hands. Placing it spawns m_idToSpawn through item replication; the spawned barrier
/// comes back through OnBarrierSpawned.
/// </summary>
public class BarrierFirstPerson : ItemEquippable
{
    public ToolPlacementIndicator m_placementIndicator;
    public bool m_isConsumable;
    public uint m_idToSpawn = 127u;

    public BarrierFirstPerson() : base()
    {
    }

    public BarrierFirstPerson(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        if (m_placementIndicator != null)
        {
            m_placementIndicator.SetVisible(false);
        }
    }

    /// <summary>The tool's model parts have spawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGearSpawnComplete()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnWield()
    {
        base.OnWield();
        if (m_placementIndicator != null)
        {
            m_placementIndicator.SetVisible(true);
        }
    }

    /// <summary>The spawned barrier: it is set up and spawned in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBarrierSpawned(ISyncedItem item, PlayerAgent sourceAgent)
    {
        BarrierInstance barrier = item != null ? item.TryCast<BarrierInstance>() : null;
        if (barrier == null)
        {
            return;
        }

        barrier.Setup();
        barrier.OnSpawn(barrier.transform.position, barrier.transform.rotation);
    }
}

/// <summary>
/// A placed barrier. ApplyDamage takes damage off Health (through OnDamageAction); at 0 the barrier's status
/// becomes Broken, which makes it no longer Alive and hides it. Picking it up or despawning removes it.
/// </summary>
public class BarrierInstance : ItemInstance
{
    public float m_healthStart = 100f;
    public float m_health = 100f;
    public bool m_alive = true;
    public eBarrierStatus m_status = eBarrierStatus.Active;
    public Interact_Pickup_PickupItem m_interactPickup;
    public NavMeshObstacle m_navMeshObstacle;

    public BarrierInstance() : base()
    {
    }

    public BarrierInstance(System.IntPtr pointer) : base(pointer)
    {
    }

    public float Health
    {
        get { return m_health; }
        set { m_health = value; }
    }

    public bool Alive
    {
        get { return m_alive; }
        set { m_alive = value; }
    }

    public eBarrierStatus Status
    {
        get { return m_status; }
    }

    /// <summary>Starts at full health, alive and active; finds its pickup and nav obstacle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        m_health = m_healthStart;
        m_alive = true;
        m_status = eBarrierStatus.Active;
        if (m_interactPickup == null)
        {
            m_interactPickup = GetComponentInChildren<Interact_Pickup_PickupItem>(true);
        }

        if (m_navMeshObstacle == null)
        {
            m_navMeshObstacle = GetComponentInChildren<NavMeshObstacle>(true);
        }

        PickupInteraction = m_interactPickup;
    }

    /// <summary>Put into the world at position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        gameObject.SetActive(true);
        if (m_navMeshObstacle != null)
        {
            m_navMeshObstacle.enabled = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage)
    {
        if (!m_alive)
        {
            return;
        }

        OnDamageAction(damage);
    }

    /// <summary>The damage lands: health goes down, and at 0 the barrier breaks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamageAction(float damage)
    {
        m_health = Mathf.Max(0f, m_health - damage);
        if (m_health <= 0f)
        {
            OnSyncStatusChanged(eBarrierStatus.Broken);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSyncStatusChanged(eBarrierStatus status)
    {
        m_status = status;
        if (status == eBarrierStatus.Broken)
        {
            m_alive = false;
            if (m_navMeshObstacle != null)
            {
                m_navMeshObstacle.enabled = false;
            }

            gameObject.SetActive(false);
        }
    }

    /// <summary>Picked up on every client: the barrier is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncedPickup(PlayerAgent player)
    {
        if (!m_canBePickedUp)
        {
            return;
        }

        OnDespawn();
    }

    public void OnDespawn()
    {
        m_alive = false;
        if (m_navMeshObstacle != null)
        {
            m_navMeshObstacle.enabled = false;
        }

        gameObject.SetActive(false);
    }
}

/// <summary>
/// A damageable part of a barrier (a collider's damage receiver): bullet and melee hits on it become damage
/// to its barrier through ProcessIncomingDamage.
/// </summary>
public class BarrierDamage : IDamageable
{
    public BarrierInstance m_barrier;

    public BarrierDamage() : base()
    {
    }

    public BarrierDamage(System.IntPtr pointer) : base(pointer)
    {
    }

    public void Setup(BarrierInstance barrier)
    {
        m_barrier = barrier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessIncomingDamage(float damage)
    {
        if (enabled && m_barrier != null)
        {
            m_barrier.ApplyDamage(damage);
        }
    }

    public override void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId)
    {
        ProcessIncomingDamage(dam);
    }

    public override void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
        ProcessIncomingDamage(dam);
    }
}
