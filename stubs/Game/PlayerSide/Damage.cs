// Stand-in for the game: damageables, the synced damage base, the player's damage components and their packets.
using System.Runtime.CompilerServices;
using Agents;
using Player;
using UnityEngine;

public enum DamageNoiseLevel
{
    None
}

public enum ImpactDirection
{
}

public enum pInfectionMode
{
    Add,
    RateOverTime
}

public enum pInfectionEffect
{
    None,
    Increase,
    DisinfectionPack
}

/// <summary>
/// An unsigned network value sent as a part of a maximum: Set(value, max) keeps value (clamped to 0..max),
/// Get(max) gives it back scaled to the maximum asked for (the same value when asked with the same maximum).
/// </summary>
public struct UFloat16
{
    public float m_value;
    public float m_max;

    public float Get(float maxValue)
    {
        if (m_max <= 0f)
        {
            return 0f;
        }

        return m_max == maxValue ? m_value : m_value / m_max * maxValue;
    }

    public void Set(float value, float maxValue)
    {
        m_max = maxValue;
        m_value = maxValue > 0f ? Mathf.Clamp(value, 0f, maxValue) : 0f;
    }
}

/// <summary>Health added to a player. The player packets carry their amounts with the maximum 100.</summary>
public struct pAddHealthData
{
    public UFloat16 health;
    public Agent source;
}

public struct pBulletDamageData
{
    public UFloat16 damage;
    public Agent source;
    public Vector3 position;
}

public struct pFullDamageData
{
    public UFloat16 damage;
    public Agent source;
    public Vector3 position;
    public Vector3 direction;
}

public struct pExplosionDamageData
{
    public UFloat16 damage;
    public Vector3 position;
}

public struct pSmallDamageData
{
    public UFloat16 damage;
    public Agent source;
}

public struct pInfection
{
    public float amount;
    public pInfectionMode mode;
    public pInfectionEffect effect;
}

/// <summary>The maximum that the player damage and health packets pack their amounts with.</summary>
internal static class PlayerDamagePackets
{
    public const float MaxValue = 100f;
}

/// <summary>
/// Something that takes damage: a component that a collider leads to (directly or through ColliderMaterial).
/// GetBaseDamagable gives the component that holds the health, GetBaseAgent the agent it belongs to.
/// </summary>
public class IDamageable : MonoBehaviour
{
    public IDamageable() : base()
    {
    }

    public IDamageable(System.IntPtr pointer) : base(pointer)
    {
    }

    public uint TempSearchID { get; set; }

    public virtual Agent GetBaseAgent()
    {
        return null;
    }

    public virtual BaseDamageable GetBaseDamagable()
    {
        return null;
    }

    /// <summary>A bullet hit on this damageable (no limb given; a limb knows its own).</summary>
    public virtual void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId)
    {
    }

    /// <summary>A melee hit on this damageable (no limb given; a limb knows its own).</summary>
    public virtual void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
    }
}

/// <summary>The damageable that holds an agent's health.</summary>
public class BaseDamageable : IDamageable
{
    public BaseDamageable() : base()
    {
    }

    public BaseDamageable(System.IntPtr pointer) : base(pointer)
    {
    }

    public override BaseDamageable GetBaseDamagable()
    {
        return this;
    }
}

/// <summary>
/// Health and the damage entry points shared by players and enemies. Each entry point does the plain
/// bookkeeping through TakeDamage: health goes down and clamps at 0. Subclasses route it their own way.
/// </summary>
public class Dam_SyncedDamageBase : BaseDamageable
{
    public float m_health = 100f;
    public float m_healthMax = 100f;

    public Dam_SyncedDamageBase() : base()
    {
    }

    public Dam_SyncedDamageBase(System.IntPtr pointer) : base(pointer)
    {
    }

    public float Health
    {
        get { return m_health; }
        set { m_health = value; }
    }

    public float HealthMax
    {
        get { return m_healthMax; }
        set { m_healthMax = value; }
    }

    /// <summary>Sets the health (clamped to 0..HealthMax) as the master would send it to everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SendSetHealth(float health)
    {
        m_health = Mathf.Clamp(health, 0f, m_healthMax);
        OnHealthChanged();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, int limbID, float staggerMulti, float precisionMulti, uint gearCategoryId)
    {
        TakeDamage(DamageKind.Bullet, dam, sourceAgent, position, direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, int limbID, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
        TakeDamage(DamageKind.Melee, dam, sourceAgent, position, direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ExplosionDamage(float dam, Vector3 sourcePos, Vector3 force, uint lightID)
    {
        TakeDamage(DamageKind.Explosion, dam, null, sourcePos, force);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ShooterProjectileDamage(float dam, Vector3 position)
    {
        TakeDamage(DamageKind.Bullet, dam, null, position, Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PushDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction)
    {
        TakeDamage(DamageKind.Melee, dam, sourceAgent, position, direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TentacleAttackDamage(float dam, Agent sourceAgent, Vector3 position)
    {
        TakeDamage(DamageKind.Melee, dam, sourceAgent, position, Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TentacleTankGrabDamage(float dam, Agent sourceAgent)
    {
        TakeDamage(DamageKind.Melee, dam, sourceAgent, Vector3.zero, Vector3.zero);
    }

    protected enum DamageKind
    {
        Bullet,
        Melee,
        Explosion
    }

    /// <summary>Where every entry point ends: by default health goes down, clamped at 0.</summary>
    protected virtual void TakeDamage(DamageKind kind, float dam, Agent sourceAgent, Vector3 position, Vector3 direction)
    {
        if (dam <= 0f)
        {
            return;
        }

        m_health = Mathf.Clamp(m_health - dam, 0f, m_healthMax);
        OnHealthChanged();
    }

    /// <summary>Called after the health changed.</summary>
    protected virtual void OnHealthChanged()
    {
    }
}

/// <summary>
/// A player's damage component. Owner is the player. Health reaching 0 downs the player (Alive false,
/// locomotion Downed); a revive brings the player back with ReviveHealthRel of the maximum.
/// </summary>
public class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public PlayerAgent m_owner;
    public float m_infection;
    public float m_reviveHealthRel = 0.2f;

    public Dam_PlayerDamageBase() : base()
    {
    }

    public Dam_PlayerDamageBase(System.IntPtr pointer) : base(pointer)
    {
    }

    public PlayerAgent Owner
    {
        get { return m_owner; }
        set { m_owner = value; }
    }

    /// <summary>Infection, 0..1.</summary>
    public float Infection
    {
        get { return m_infection; }
        set { m_infection = Mathf.Clamp01(value); }
    }

    public float ReviveHealthRel
    {
        get { return m_reviveHealthRel; }
        set { m_reviveHealthRel = value; }
    }

    public bool IsDowned
    {
        get { return m_owner != null ? m_owner.IsDowned : m_health <= 0f; }
    }

    public override Agent GetBaseAgent()
    {
        return m_owner;
    }

    public override void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId)
    {
        BulletDamage(dam, sourceAgent, position, direction, normal, allowDirectionalBonus, 0, staggerMulti, precisionMulti, gearCategoryId);
    }

    public override void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
        MeleeDamage(dam, sourceAgent, position, direction, 0, staggerMulti, precisionMulti, environmentMulti, backstabberMulti, sleeperMulti, skipLimbDestruction, damageNoiseLevel, gearCategoryId);
    }

    /// <summary>Adds the packet's health (clamped to HealthMax). A downed player is not healed by it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveAddHealth(pAddHealthData data)
    {
        if (m_owner != null && !m_owner.Alive)
        {
            return;
        }

        float amount = data.health.Get(PlayerDamagePackets.MaxValue);
        m_health = Mathf.Clamp(m_health + amount, 0f, m_healthMax);
        OnHealthChanged();
    }

    /// <summary>Damage that reached this player: health goes down by damage, clamped at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnIncomingDamage(float damage, float originalDamage, Agent sourceAgent)
    {
        if (damage <= 0f)
        {
            return;
        }

        m_health = Mathf.Clamp(m_health - damage, 0f, m_healthMax);
        OnHealthChanged();
    }

    /// <summary>Brings a downed player back: alive, standing, with ReviveHealthRel of the maximum health.</summary>
    public void Revive()
    {
        m_health = Mathf.Clamp(Mathf.Max(m_health, m_healthMax * m_reviveHealthRel), 0f, m_healthMax);
        if (m_owner != null)
        {
            m_owner.Alive = true;
            if (m_owner.Locomotion != null && m_owner.Locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Downed)
            {
                m_owner.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Stand, false);
            }
        }
    }

    protected override void TakeDamage(DamageKind kind, float dam, Agent sourceAgent, Vector3 position, Vector3 direction)
    {
        OnIncomingDamage(dam, dam, sourceAgent);
    }

    protected override void OnHealthChanged()
    {
        if (m_health > 0f || m_owner == null || !m_owner.Alive)
        {
            return;
        }

        m_owner.Alive = false;
        if (m_owner.Locomotion != null)
        {
            m_owner.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Downed, false);
        }
    }
}

/// <summary>
/// The local player's damage component: damage arrives as packets (ReceiveXxxDamage), which pass their
/// amount to OnIncomingDamage. Infection is changed here too.
/// </summary>
public class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
{
    public Dam_PlayerDamageLocal() : base()
    {
    }

    public Dam_PlayerDamageLocal(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveBulletDamage(pBulletDamageData data)
    {
        float damage = data.damage.Get(PlayerDamagePackets.MaxValue);
        OnIncomingDamage(damage, damage, data.source);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveMeleeDamage(pFullDamageData data)
    {
        float damage = data.damage.Get(PlayerDamagePackets.MaxValue);
        OnIncomingDamage(damage, damage, data.source);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveExplosionDamage(pExplosionDamageData data)
    {
        float damage = data.damage.Get(PlayerDamagePackets.MaxValue);
        OnIncomingDamage(damage, damage, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveFireDamage(pSmallDamageData data)
    {
        float damage = data.damage.Get(PlayerDamagePackets.MaxValue);
        OnIncomingDamage(damage, damage, data.source);
    }

    /// <summary>
    /// Add changes the infection (0..1) by amount at once; RateOverTime by amount per second, a call counting for
    /// its second (callers call once a second), so both change it by amount.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ModifyInfection(pInfection data, bool sync, bool updatePageMap)
    {
        Infection = m_infection + data.amount;
    }

    protected override void TakeDamage(DamageKind kind, float dam, Agent sourceAgent, Vector3 position, Vector3 direction)
    {
        if (dam <= 0f)
        {
            return;
        }

        switch (kind)
        {
            case DamageKind.Bullet:
            {
                var data = new pBulletDamageData { source = sourceAgent, position = position };
                data.damage.Set(dam, PlayerDamagePackets.MaxValue);
                ReceiveBulletDamage(data);
                break;
            }
            case DamageKind.Explosion:
            {
                var data = new pExplosionDamageData { position = position };
                data.damage.Set(dam, PlayerDamagePackets.MaxValue);
                ReceiveExplosionDamage(data);
                break;
            }
            default:
            {
                var data = new pFullDamageData { source = sourceAgent, position = position, direction = direction };
                data.damage.Set(dam, PlayerDamagePackets.MaxValue);
                ReceiveMeleeDamage(data);
                break;
            }
        }
    }
}

/// <summary>Put on a collider: leads to the damageable that the collider belongs to.</summary>
public class ColliderMaterial : MonoBehaviour
{
    public IDamageable Damageable;

    public ColliderMaterial() : base()
    {
    }

    public ColliderMaterial(System.IntPtr pointer) : base(pointer)
    {
    }
}

/// <summary>A damage source on an object (a mine's explosion).</summary>
public class GenericDamageComponent : MonoBehaviour
{
    public GenericDamageComponent() : base()
    {
    }

    public GenericDamageComponent(System.IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>An explosion reaches this object's damage receiver: the mine it belongs to (if any) goes off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplosionDamage(float dam, Vector3 sourcePos, Vector3 force, uint gearCategoryId)
    {
        MineDeployerInstance mine = GetComponentInParent<MineDeployerInstance>();
        if (mine != null)
        {
            mine.SyncedTrigger(mine.Owner);
        }
    }
}

public static class DamageUtil
{
    /// <summary>
    /// Explosion damage in range: each alive player and enemy within radius takes damage falling off
    /// linearly with distance; so does each active damage receiver (GenericDamageComponent, e.g. a mine's).
    /// </summary>
    public static void DoExplosionDamage(Vector3 sourcePos, float radius, float damage, int layerMask, int layerMaskBlockers, bool addImpulse, float impulseForce)
    {
        if (radius <= 0f || damage <= 0f)
        {
            return;
        }

        void Hurt(Agent agent, Dam_SyncedDamageBase target)
        {
            float distance = agent.Alive && target != null ? Vector3.Distance(sourcePos, agent.Position) : float.MaxValue;
            if (distance <= radius)
            {
                target.ExplosionDamage(damage * (1f - distance / radius), sourcePos, agent.Position - sourcePos, 0u);
            }
        }

        foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null)
            {
                Hurt(player, player.Damage);
            }
        }

        foreach (Enemies.EnemyAgent enemy in Object.FindObjectsOfType<Enemies.EnemyAgent>())
        {
            Hurt(enemy, enemy.Damage);
        }

        foreach (GenericDamageComponent receiver in Object.FindObjectsOfType<GenericDamageComponent>())
        {
            float distance = receiver != null && receiver.gameObject.activeInHierarchy ? Vector3.Distance(sourcePos, receiver.transform.position) : float.MaxValue;
            if (distance <= radius)
            {
                receiver.ExplosionDamage(damage * (1f - distance / radius), sourcePos, receiver.transform.position - sourcePos, 0u);
            }
        }
    }
}
