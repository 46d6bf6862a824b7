// Stand-in for the game: an enemy's damage (Dam_EnemyDamageBase), its limbs (Dam_EnemyDamageLimb) and the limb types.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public enum eLimbDamageType
{
    Normal,
    Weakspot,
    Armor
}

/// <summary>
/// An enemy's health. Every damage entry point ends in ProcessReceivedDamage: the hit limb loses health
/// too, health goes down (not for an immortal enemy), the owner is told (OnTakeDamage) and at 0 health the
/// owner dies (OnDead). Bullet and melee hits on a weakspot deal m_weakspotDamageMulti (times the precision
/// multiplier), on armor m_armorDamageMulti. Foam adds glue volume; enough of it sticks the enemy.
/// </summary>
public class Dam_EnemyDamageBase : Dam_SyncedDamageBase
{
    public EnemyAgent m_owner;
    public Il2CppReferenceArray<Dam_EnemyDamageLimb> m_damageLimbs = new Il2CppReferenceArray<Dam_EnemyDamageLimb>(0);
    public bool m_isImortal;
    public float m_attachedGlueVolume;
    public float m_glueVolumeToStick = 1f;
    /// <summary>Stagger taken so far: each hit adds its damage times the hit's stagger multiplier.</summary>
    public float m_staggerDamage;

    public Dam_EnemyDamageBase() : base()
    {
    }

    public Dam_EnemyDamageBase(System.IntPtr pointer) : base(pointer)
    {
    }

    public EnemyAgent Owner
    {
        get { return m_owner; }
        set { m_owner = value; }
    }

    public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs
    {
        get { return m_damageLimbs; }
        set { m_damageLimbs = value; }
    }

    public bool IsImortal
    {
        get { return m_isImortal; }
        set { m_isImortal = value; }
    }

    public bool IsStuckInGlue
    {
        get { return m_attachedGlueVolume >= m_glueVolumeToStick && m_attachedGlueVolume > 0f; }
    }

    public override Agent GetBaseAgent()
    {
        return m_owner;
    }

    /// <summary>Collects the limbs under the enemy into DamageLimbs, numbering them.</summary>
    internal void CollectLimbs()
    {
        GameObject root = m_owner != null ? m_owner.gameObject : gameObject;
        if (root == null)
        {
            return;
        }

        List<Dam_EnemyDamageLimb> limbs = new List<Dam_EnemyDamageLimb>();
        foreach (Dam_EnemyDamageLimb limb in root.GetComponentsInChildren<Dam_EnemyDamageLimb>(true))
        {
            limb.m_base = this;
            limb.m_limbID = limbs.Count;
            limbs.Add(limb);
        }

        m_damageLimbs = new Il2CppReferenceArray<Dam_EnemyDamageLimb>(limbs.ToArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, int limbID, float staggerMulti, float precisionMulti, uint gearCategoryId)
    {
        float damage = dam * GetLimbMultiplier(limbID, precisionMulti);
        ProcessReceivedDamage(damage, sourceAgent, position, direction, ES_HitreactType.Light, false, limbID, staggerMulti, DamageNoiseLevel.None, gearCategoryId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, int limbID, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
        float damage = dam * GetLimbMultiplier(limbID, precisionMulti) * Mathf.Max(0f, environmentMulti);
        if (m_owner != null && m_owner.AI != null && m_owner.AI.Mode == AgentMode.Off)
        {
            damage *= Mathf.Max(0f, sleeperMulti);
        }

        ProcessReceivedDamage(damage, sourceAgent, position, direction, ES_HitreactType.Medium, false, limbID, staggerMulti, damageNoiseLevel, gearCategoryId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ExplosionDamage(float dam, Vector3 sourcePos, Vector3 force, uint lightID)
    {
        ProcessReceivedDamage(dam, null, sourcePos, force, ES_HitreactType.Heavy, false, -1, 1f, DamageNoiseLevel.None, 0u);
    }

    /// <summary>
    /// Applies damage: the limb (if any) and the enemy lose health, the enemy is told, and at 0 health it
    /// dies. A forced hit reaction is started when the enemy can react. No damage (0 or less) only reacts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessReceivedDamage(float damage, Agent damageSource, Vector3 position, Vector3 direction, ES_HitreactType hitreact, bool tryForceHitreact, int limbID, float staggerDamageMulti, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
        if (m_owner != null && !m_owner.Alive)
        {
            return;
        }

        if (m_owner != null && damageSource != null)
        {
            m_owner.RegisterDamageInflictor(damageSource);
        }

        if (damage > 0f)
        {
            if (m_damageLimbs != null && limbID >= 0 && limbID < m_damageLimbs.Length)
            {
                Dam_EnemyDamageLimb limb = m_damageLimbs[limbID];
                if (limb != null)
                {
                    limb.m_health = Mathf.Max(0f, limb.m_health - damage);
                }
            }

            if (!m_isImortal)
            {
                m_health = Mathf.Clamp(m_health - damage, 0f, m_healthMax);
            }

            m_staggerDamage += damage * Mathf.Max(0f, staggerDamageMulti);

            if (m_owner != null)
            {
                m_owner.OnTakeDamage(damageSource, damage);
            }
        }

        if (tryForceHitreact && m_health > 0f && m_owner != null && m_owner.Locomotion != null)
        {
            ES_HitreactBase state = m_owner.Locomotion.Hitreact;
            if (state != null && state.CanHitreact(hitreact, true))
            {
                state.ActivateState(hitreact, ES_Hitreact.GetDirection(m_owner.transform, direction), true, damageSource, position, damageNoiseLevel);
            }
        }

        OnHealthChanged();
    }

    /// <summary>Adds foam to the enemy; when the total reaches m_glueVolumeToStick it is stuck in glue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToTotalGlueVolume(GlueGunProjectile proj, GlueVolumeDesc volume)
    {
        if (m_owner != null && !m_owner.Alive)
        {
            return;
        }

        bool wasStuck = IsStuckInGlue;
        m_attachedGlueVolume += Mathf.Max(0f, volume.volume);
        if (!wasStuck && IsStuckInGlue && m_owner != null && m_owner.Locomotion != null)
        {
            m_owner.Locomotion.ChangeState(ES_StateEnum.StuckInGlue);
        }
    }

    /// <summary>The foam comes off.</summary>
    public void ClearGlue()
    {
        m_attachedGlueVolume = 0f;
    }

    protected override void TakeDamage(DamageKind kind, float dam, Agent sourceAgent, Vector3 position, Vector3 direction)
    {
        ProcessReceivedDamage(dam, sourceAgent, position, direction, ES_HitreactType.Light, false, -1, 1f, DamageNoiseLevel.None, 0u);
    }

    /// <summary>At 0 health a living owner dies.</summary>
    protected override void OnHealthChanged()
    {
        if (m_health <= 0f && m_owner != null && m_owner.Alive)
        {
            m_owner.OnDead();
        }
    }

    private float GetLimbMultiplier(int limbID, float precisionMulti)
    {
        if (m_damageLimbs == null || limbID < 0 || limbID >= m_damageLimbs.Length)
        {
            return 1f;
        }

        Dam_EnemyDamageLimb limb = m_damageLimbs[limbID];
        if (limb == null)
        {
            return 1f;
        }

        switch (limb.m_type)
        {
            case eLimbDamageType.Weakspot:
                return limb.m_weakspotDamageMulti * Mathf.Max(0f, precisionMulti);
            case eLimbDamageType.Armor:
                return limb.m_armorDamageMulti;
            default:
                return 1f;
        }
    }
}

/// <summary>
/// A hittable part of an enemy (a child object with a collider, on the EnemyDamagable layer as the enemy
/// prefab's limbs are). Hits on it go to the enemy's damage with its limb id. It has its own health; at 0 it
/// is destroyed.
/// </summary>
public class Dam_EnemyDamageLimb : IDamageable
{
    public Dam_EnemyDamageBase m_base;
    public int m_limbID = -1;
    public eLimbDamageType m_type;
    public float m_health = 10f;
    public float m_healthMax = 10f;
    public float m_weakspotDamageMulti = 3f;
    public float m_armorDamageMulti = 0.5f;

    public Dam_EnemyDamageLimb() : base()
    {
    }

    public Dam_EnemyDamageLimb(System.IntPtr pointer) : base(pointer)
    {
    }

    private void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("EnemyDamagable");
    }

    public bool IsDestroyed
    {
        get { return m_healthMax > 0f && m_health <= 0f; }
    }

    public override Agent GetBaseAgent()
    {
        return m_base != null ? m_base.Owner : null;
    }

    public override BaseDamageable GetBaseDamagable()
    {
        return m_base;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId)
    {
        if (m_base != null)
        {
            m_base.BulletDamage(dam, sourceAgent, position, direction, normal, allowDirectionalBonus, m_limbID, staggerMulti, precisionMulti, gearCategoryId);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti, float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction, DamageNoiseLevel damageNoiseLevel, uint gearCategoryId)
    {
        if (m_base != null)
        {
            m_base.MeleeDamage(dam, sourceAgent, position, direction, m_limbID, staggerMulti, precisionMulti, environmentMulti, backstabberMulti, sleeperMulti, skipLimbDestruction, damageNoiseLevel, gearCategoryId);
        }
    }
}
