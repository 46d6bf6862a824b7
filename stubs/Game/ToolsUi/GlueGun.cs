// Stand-in for the game: the C-Foam launcher (GlueGun) and its projectiles.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

/// <summary>
/// The C-Foam launcher. The trigger charges pressure (0..1); a burst fires GetShotCount shots m_burstShotDelay
/// apart, each spending one class bullet from the owner's ammo and firing one glue projectile.
/// </summary>
public class GlueGun : ItemEquippable
{
    public int m_burstShotsMin = 1;
    public int m_burstShotsMax = 8;
    public float m_burstShotDelay = 0.08f;
    public float m_spreadMin = 0.5f;
    public float m_spreadMax = 4f;
    public float m_projectileSpeed = 20f;
    public float m_expandVolume = 1f;
    public Il2CppStructArray<uint> m_burstSounds = new Il2CppStructArray<uint>(0);

    /// <summary>Charge of the trigger, 0..1.</summary>
    public float m_pressure;
    public int m_shotsLeftInBurst;
    public float m_shotDelayInBurst;
    public float m_spreadInBurst;
    public float m_nextBurstShotTime;
    public int m_shotsFired;

    public GlueGun() : base()
    {
    }

    public GlueGun(System.IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        m_pressure = 0f;
        m_shotsLeftInBurst = 0;
    }

    /// <summary>Shots in a burst at the current pressure.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetShotCount()
    {
        return Mathf.RoundToInt(Mathf.Lerp(m_burstShotsMin, m_burstShotsMax, Mathf.Clamp01(m_pressure)));
    }

    /// <summary>Starts a burst: the first shot now, the rest in Update, shotDelay apart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBurtShots(int shotCount, float shotDelay, float spread, bool isLocal)
    {
        m_shotsLeftInBurst = Mathf.Max(0, shotCount);
        m_shotDelayInBurst = Mathf.Max(0f, shotDelay);
        m_spreadInBurst = spread;
        m_nextBurstShotTime = Time.time;
        UpdateBurst();
    }

    /// <summary>What releasing the trigger does: a burst at the current pressure, then the pressure is spent.</summary>
    public void ReleaseTrigger()
    {
        float spread = Mathf.Lerp(m_spreadMin, m_spreadMax, Mathf.Clamp01(m_pressure));
        FireBurtShots(GetShotCount(), m_burstShotDelay, spread, true);
        m_pressure = 0f;
    }

    private void Update()
    {
        UpdateBurst();
        UpdateReload();
    }

    private void UpdateBurst()
    {
        while (m_shotsLeftInBurst > 0 && Time.time >= m_nextBurstShotTime)
        {
            m_shotsLeftInBurst--;
            m_nextBurstShotTime += m_shotDelayInBurst;
            FireOneShot();
            if (m_shotDelayInBurst > 0f)
            {
                break;
            }
        }
    }

    private void FireOneShot()
    {
        PlayerAmmoStorage storage = GetOwnerAmmoStorage();
        if (storage != null)
        {
            if (storage.GetBulletsInPack(AmmoType.Class) <= 0)
            {
                m_shotsLeftInBurst = 0;
                return;
            }

            storage.UpdateBulletsInPack(AmmoType.Class, -1);
        }

        Vector3 origin = m_owner != null ? m_owner.EyePosition : transform.position;
        Vector3 forward = m_owner != null ? m_owner.Forward : transform.forward;
        Vector3 direction = Quaternion.Euler(Random.Range(-m_spreadInBurst, m_spreadInBurst), Random.Range(-m_spreadInBurst, m_spreadInBurst), 0f) * forward;
        ProjectileManager.WantToFireGlue(m_owner, origin, direction.normalized * m_projectileSpeed, m_expandVolume, true);
        m_shotsFired++;
    }
}

/// <summary>
/// One glue projectile. It glues the enemy it hits (through the enemy's damage base) or lands where it hits;
/// SyncDestroy removes it on every client.
/// </summary>
public class GlueGunProjectile : MonoBehaviour
{
    public PlayerAgent m_owner;
    public Vector3 m_velocity;
    public float m_expandVolume;
    public bool m_isLocal;
    public bool m_landed;

    public GlueGunProjectile() : base()
    {
    }

    public GlueGunProjectile(System.IntPtr pointer) : base(pointer)
    {
    }

    public uint SyncID { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider coll)
    {
        OnProjectileCollision(transform.position, coll);
    }

    /// <summary>A hit while flying: an enemy gets the glue and the projectile is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProjectileCollision(Vector3 rayHitPoint, Collider rayHitCollider)
    {
        transform.position = rayHitPoint;
        Dam_EnemyDamageBase enemyDamage = rayHitCollider != null ? rayHitCollider.GetComponentInParent<Dam_EnemyDamageBase>() : null;
        if (enemyDamage == null)
        {
            OnProjectileLanded(rayHitPoint, rayHitCollider, Vector3.up);
            return;
        }

        GlueVolumeDesc volume = new GlueVolumeDesc
        {
            volume = m_expandVolume,
            expandVolume = m_expandVolume,
            currentScale = 1f
        };
        enemyDamage.AddToTotalGlueVolume(this, volume);
        SyncDestroy();
    }

    /// <summary>The projectile sticks where it hit the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProjectileLanded(Vector3 rayHitPoint, Collider rayHitCollider, Vector3 rayHitNormal)
    {
        transform.position = rayHitPoint;
        m_landed = true;
        m_velocity = Vector3.zero;
    }

    public void SyncDestroy()
    {
        ProjectileManager.Projectiles.Remove(this);
        Object.Destroy(gameObject);
    }
}
