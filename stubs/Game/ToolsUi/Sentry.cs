// Stand-in for the game: the sentry gun (first-person tool), a placed sentry, its target detection and its firing.
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Player;
using SNetwork;
using UnityEngine;

/// <summary>The sentry in the player's hands: CheckCanPlace looks for ground in front; PlaceOnGround puts it down.</summary>
public class SentryGunFirstPerson : ItemEquippable
{
    public float m_placementRange = 2.5f;
    public float m_maxGroundAngleDegrees = 30f;
    public uint m_sentryIdToSpawn = 126u;
    public RaycastHit m_lastRayHit;
    public bool m_hasRayHit;

    public SentryGunFirstPerson() : base()
    {
    }

    public SentryGunFirstPerson(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanPlace()
    {
        Vector3 origin = m_owner != null ? m_owner.EyePosition : transform.position;
        Vector3 direction = m_owner != null ? m_owner.Forward : transform.forward;
        m_hasRayHit = Physics.Raycast(origin, direction, out RaycastHit hit, m_placementRange);
        m_lastRayHit = hit;
        return m_hasRayHit && Vector3.Angle(hit.normal, Vector3.up) <= m_maxGroundAngleDegrees;
    }

    /// <summary>Asks item replication to spawn the sentry at the last ground hit (in front of the owner without one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceOnGround()
    {
        Vector3 position = m_hasRayHit ? m_lastRayHit.point : transform.position + transform.forward;
        Vector3 forward = m_owner != null ? m_owner.Forward : transform.forward;
        forward.y = 0f;
        Quaternion rotation = forward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        pItemData data = new pItemData
        {
            itemID_gearCRC = m_sentryIdToSpawn
        };
        ItemReplicationManager.SpawnItem(data, null, ItemMode.Instance, position, rotation, m_owner != null ? m_owner.CourseNode : null, m_owner);
    }
}

/// <summary>
/// A placed sentry: its owner, its ammo (each bullet costs CalcCostOfBullet), and its detection and firing parts,
/// which are components on it.
/// </summary>
public class SentryGunInstance : ItemInstance
{
    public PlayerAgent m_owner;
    public float m_ammo = 100f;
    public float m_costOfBullet = 1f;
    public GameData.ArchetypeDataBlock m_archetypeData;
    public SentryGunInstance_Detection m_detection;
    public SentryGunInstance_Firing_Bullets m_firing;

    public SentryGunInstance() : base()
    {
    }

    public SentryGunInstance(System.IntPtr pointer) : base(pointer)
    {
    }

    public PlayerAgent Owner
    {
        get { return m_owner; }
        set { m_owner = value; }
    }

    public float Ammo
    {
        get { return m_ammo; }
        set { m_ammo = value; }
    }

    /// <summary>Finds its detection and firing parts and ties them to this sentry.</summary>
    public void Setup()
    {
        if (m_detection == null)
        {
            m_detection = GetComponentInChildren<SentryGunInstance_Detection>(true);
        }

        if (m_firing == null)
        {
            m_firing = GetComponentInChildren<SentryGunInstance_Firing_Bullets>(true);
        }

        if (m_detection != null)
        {
            m_detection.m_core = this;
        }

        if (m_firing != null)
        {
            m_firing.m_core = this;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CalcCostOfBullet()
    {
        return m_costOfBullet;
    }

    /// <summary>Where to aim: the detected target's eyes.</summary>
    public bool TryGetTargetAimPos(ref Vector3 pos)
    {
        Agent target = m_detection != null ? m_detection.Target : null;
        if (target == null || !target.Alive)
        {
            return false;
        }

        pos = target.EyePosition;
        return true;
    }
}

/// <summary>
/// Picks the sentry's target: the nearest living enemy within m_range (any enemy in the scene), kept while it
/// stays alive and in range.
/// </summary>
public class SentryGunInstance_Detection : MonoBehaviour
{
    public SentryGunInstance m_core;
    public float m_range = 15f;
    public Agent m_target;

    public SentryGunInstance_Detection() : base()
    {
    }

    public SentryGunInstance_Detection(System.IntPtr pointer) : base(pointer)
    {
    }

    public Agent Target
    {
        get { return m_target; }
        set { m_target = value; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDetection()
    {
        Vector3 origin = transform.position;
        if (m_target != null && m_target.Alive && Vector3.Distance(origin, m_target.Position) <= m_range)
        {
            return;
        }

        m_target = null;
        float best = m_range;
        foreach (EnemyAgent enemy in Object.FindObjectsOfType<EnemyAgent>())
        {
            if (enemy == null || !enemy.Alive)
            {
                continue;
            }

            float distance = Vector3.Distance(origin, enemy.Position);
            if (distance <= best)
            {
                best = distance;
                m_target = enemy;
            }
        }
    }

    private void Update()
    {
        UpdateDetection();
    }
}

/// <summary>
/// Fires the sentry's bullets at the detected target. On the master each bullet spends ammo and deals the
/// archetype's sentry damage; a client only shows the shots. Shots are m_shotDelay apart.
/// </summary>
public class SentryGunInstance_Firing_Bullets : MonoBehaviour
{
    public SentryGunInstance m_core;
    public float m_shotDelay = 0.2f;
    public float m_damage = 10f;
    public float m_nextFireTime;
    public int m_bulletsFired;

    public SentryGunInstance_Firing_Bullets() : base()
    {
    }

    public SentryGunInstance_Firing_Bullets(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireMaster()
    {
        if (CanFire())
        {
            FireBullet(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireClient()
    {
        if (CanFire())
        {
            FireBullet(false);
        }
    }

    /// <summary>One bullet at the target; with doDamage it costs ammo and hurts the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBullet(bool doDamage)
    {
        float delay = m_shotDelay;
        float damage = m_damage;
        PlayerAgent owner = m_core != null ? m_core.Owner : null;
        if (m_core != null && m_core.m_archetypeData != null)
        {
            delay = m_core.m_archetypeData.GetSentryShotDelay(owner);
            damage = m_core.m_archetypeData.GetSentryDamage(owner);
        }

        m_nextFireTime = Time.time + delay;
        m_bulletsFired++;
        if (!doDamage || m_core == null)
        {
            return;
        }

        m_core.m_ammo = Mathf.Max(0f, m_core.m_ammo - m_core.CalcCostOfBullet());
        Agent target = m_core.m_detection != null ? m_core.m_detection.Target : null;
        EnemyAgent enemy = target != null ? target.TryCast<EnemyAgent>() : null;
        if (enemy != null && enemy.Damage != null)
        {
            Vector3 direction = (enemy.Position - transform.position).normalized;
            enemy.Damage.BulletDamage(damage, owner, enemy.Position, direction, -direction, false, 0, 1f, 1f, 0u);
        }
    }

    private bool CanFire()
    {
        if (m_core == null || !m_core.gameObject.activeInHierarchy || Time.time < m_nextFireTime)
        {
            return false;
        }

        Agent target = m_core.m_detection != null ? m_core.m_detection.Target : null;
        return target != null && target.Alive && m_core.m_ammo >= m_core.CalcCostOfBullet();
    }

    private void Update()
    {
        if (SNet.IsMaster)
        {
            UpdateFireMaster();
        }
        else
        {
            UpdateFireClient();
        }
    }
}
