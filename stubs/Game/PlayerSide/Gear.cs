// Stand-in for the game: the Gear namespace (bullet weapons and their fire, melee weapons and their states, the scanner, gear ids).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Enemies;
using Player;
using UnityEngine;

public enum eMeleeAttackSide
{
    Left,
    Right
}

/// <summary>The data of a melee attack state: which side it swings from.</summary>
public class MeleeAttackData : Il2CppSystem.Object
{
    public eMeleeAttackSide m_side;

    public MeleeAttackData() : base()
    {
    }
}

namespace Gear
{
    public enum eMeleeWeaponState
    {
        Ready,
        Scanning,
        PushForward,
        PushedForward,
        AttackChargeUpLeft,
        AttackChargeUpRight,
        AttackChargeReleaseLeft,
        AttackChargeReleaseRight,
        AttackHitLeft,
        AttackHitRight,
        HeavyAttackLeft_ChargeUp,
        HeavyAttackRight_ChargeUp,
        ChargeUp,
        PowerAttack
    }

    /// <summary>A gear's id as a packet: its components and public name.</summary>
    public struct pGearIDRange
    {
        public uint[] comps;
        public string publicName;
    }

    /// <summary>
    /// A gear: a component id per eGearComponent (from the gear JSON's Packet.Comps, "c" is the component,
    /// "v" the id) and its names.
    /// </summary>
    public class GearIDRange : Il2CppSystem.Object
    {
        private const int CompCount = 64;

        public uint[] m_comps = new uint[CompCount];
        public string PlayfabItemId = string.Empty;
        public string PlayfabItemInstanceId = string.Empty;
        public string PlayfabItemName = string.Empty;
        public string PublicGearName = string.Empty;
        public GameData.eOfflineGearType OfflineGearType;

        public GearIDRange(string gearJson) : base()
        {
            if (string.IsNullOrEmpty(gearJson))
            {
                return;
            }

            using JsonDocument document = JsonDocument.Parse(gearJson);
            JsonElement root = document.RootElement;
            if (root.TryGetProperty("Name", out JsonElement name) && name.ValueKind == JsonValueKind.String)
            {
                PublicGearName = name.GetString();
                PlayfabItemName = PublicGearName;
            }

            if (!root.TryGetProperty("Packet", out JsonElement packet) || packet.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            if (packet.TryGetProperty("Comps", out JsonElement comps) && comps.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty comp in comps.EnumerateObject())
                {
                    if (comp.Value.ValueKind == JsonValueKind.Object
                        && comp.Value.TryGetProperty("c", out JsonElement c)
                        && comp.Value.TryGetProperty("v", out JsonElement v)
                        && c.TryGetInt32(out int component)
                        && v.TryGetUInt32(out uint id)
                        && component >= 0 && component < CompCount)
                    {
                        m_comps[component] = id;
                    }
                }
            }

            if (packet.TryGetProperty("publicName", out JsonElement publicName)
                && publicName.ValueKind == JsonValueKind.Object
                && publicName.TryGetProperty("data", out JsonElement data)
                && data.ValueKind == JsonValueKind.String)
            {
                PublicGearName = data.GetString();
            }
        }

        public GearIDRange(pGearIDRange packet) : base()
        {
            if (packet.comps != null)
            {
                Array.Copy(packet.comps, m_comps, Math.Min(packet.comps.Length, CompCount));
            }

            PublicGearName = packet.publicName ?? string.Empty;
        }

        public uint GetCompID(GameData.eGearComponent component)
        {
            int index = (int)component;
            return index >= 0 && index < CompCount ? m_comps[index] : 0u;
        }

        public pGearIDRange GetPacketStruct()
        {
            return new pGearIDRange { comps = (uint[])m_comps.Clone(), publicName = PublicGearName };
        }
    }

    /// <summary>All gear the players can pick, per slot. Plain data the host or a test sets.</summary>
    public static class GearManager
    {
        public static Dictionary<InventorySlot, List<GearIDRange>> GearBySlot { get; } = new Dictionary<InventorySlot, List<GearIDRange>>();

        public static GearIDRange[] GetAllGearForSlot(InventorySlot slot)
        {
            return GearBySlot.TryGetValue(slot, out List<GearIDRange> gear) ? gear.ToArray() : Array.Empty<GearIDRange>();
        }
    }

    /// <summary>
    /// A gun's fire mode: its data, weapon and owner. ShotDelay is the seconds between shots; aiming starts
    /// with OnZoomStart when the owner's aim trigger comes on.
    /// </summary>
    public class BulletWeaponArchetype : Il2CppSystem.Object
    {
        public GameData.ArchetypeDataBlock m_archetypeData;
        public BulletWeapon m_weapon;
        public PlayerAgent m_owner;
        public bool m_isZooming;

        public BulletWeaponArchetype(BulletWeapon weapon) : base()
        {
            m_weapon = weapon;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float ShotDelay()
        {
            return m_archetypeData != null ? m_archetypeData.ShotDelay : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            FirstPersonItemHolder holder = m_owner != null ? m_owner.FPItemHolder : null;
            bool aimWanted = holder != null && (holder.ItemAimTrigger || holder.ForceAimTrigger);
            if (aimWanted && !m_isZooming)
            {
                OnZoomStart();
            }
            else if (!aimWanted)
            {
                m_isZooming = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnZoomStart()
        {
            m_isZooming = true;
        }
    }

    /// <summary>
    /// A gun. Fire spends a bullet from the clip and casts the shot; a ray that hits something damageable deals
    /// the archetype's damage through BulletHit. Reloading takes ReloadTime and refills the clip from the pack.
    /// </summary>
    public class BulletWeapon : Weapon
    {
        public static FX_EffectSystem.FX_Pool s_tracerPool;

        public BulletWeaponArchetype m_archeType;
        public AmmoType m_ammoType;
        public Transform m_muzzleAlign;
        public GameObject m_muzzleFlash;
        public float m_reloadTime = 2f;
        public GameData.RecoilDataBlock m_recoilData;
        public uint m_damageSearchID;

        public BulletWeapon() : base()
        {
            m_archeType = new BulletWeaponArchetype(this);
        }

        public BulletWeapon(IntPtr pointer) : base(pointer)
        {
            m_archeType = new BulletWeaponArchetype(this);
        }

        public uint ArchetypeID
        {
            get { return ArchetypeData != null ? ArchetypeData.persistentID : 0u; }
        }

        public AmmoType AmmoType
        {
            get { return m_ammoType; }
            set { m_ammoType = value; }
        }

        public Transform MuzzleAlign
        {
            get { return m_muzzleAlign; }
            set { m_muzzleAlign = value; }
        }

        public float ReloadTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_reloadTime; }
        }

        public override float GetReloadTime()
        {
            return ReloadTime;
        }

        public override InventorySlotAmmo GetAmmoPack()
        {
            PlayerAmmoStorage storage = GetOwnerAmmoStorage();
            return storage != null ? storage.GetAmmo(m_ammoType) : null;
        }

        /// <summary>Fires once: spends a clip bullet and casts the shot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire(bool resetRecoilSimilarity)
        {
            if (!TrySpendBullet())
            {
                return;
            }

            FireShot();
            ApplyOwnerRecoil(resetRecoilSimilarity);
            UpdateAmmoStatus();
        }

        protected bool TrySpendBullet()
        {
            if (m_clip <= 0 || IsReloading)
            {
                return false;
            }

            m_clip--;
            return true;
        }

        /// <summary>Casts one shot from the muzzle (the owner's camera without one) and hits what the ray found.</summary>
        protected void FireShot()
        {
            GameData.ArchetypeDataBlock data = ArchetypeData;
            FPSCamera camera = m_owner != null ? m_owner.FPSCamera : null;
            Transform muzzle = m_muzzleAlign != null ? m_muzzleAlign : camera != null ? camera.transform : transform;
            var hitData = new WeaponHitData
            {
                owner = m_owner,
                fireAtPos = camera != null ? camera.Position : muzzle.position,
                fireDir = camera != null ? camera.CameraRayDir : muzzle.forward,
                hasFireDir = true,
                damage = data != null ? data.Damage : 0f,
                staggerMulti = data != null ? data.StaggerDamageMulti : 1f,
                precisionMulti = data != null ? data.PrecisionDamageMulti : 1f,
                damageFalloff = data != null ? data.DamageFalloff : Vector2.zero
            };
            hitData.maxRayDist = hitData.damageFalloff.y > 0f ? hitData.damageFalloff.y : 100f;
            // A cast that used up the ray's reach (maxRayDist 0) has dealt its hits already.
            if (CastWeaponRay(muzzle, ref hitData, LayerManager.MASK_BULLETWEAPON_RAY) && hitData.maxRayDist > 0f)
            {
                m_damageSearchID++;
                BulletHit(hitData, true, 0f, m_damageSearchID, true);
            }
        }

        protected void ApplyOwnerRecoil(bool resetRecoilSimilarity)
        {
            FPSCamera camera = m_owner != null ? m_owner.FPSCamera : null;
            FPS_RecoilSystem recoil = camera != null ? camera.GetComponent<FPS_RecoilSystem>() : null;
            if (recoil != null && m_recoilData != null)
            {
                recoil.ApplyRecoil(resetRecoilSimilarity, m_recoilData);
            }
        }

        /// <summary>
        /// Deals a shot's damage to what its ray hit: the damageable behind the hit collider (through its
        /// ColliderMaterial or on it). A damageable already hit with the same damageSearchID is skipped.
        /// True when something damageable was hit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BulletHit(WeaponHitData weaponRayData, bool doDamage, float additionalDis, uint damageSearchID, bool allowDirectionalBonus)
        {
            if (weaponRayData == null)
            {
                return false;
            }

            Collider collider = weaponRayData.rayHit.collider;
            if (collider == null)
            {
                return false;
            }

            ColliderMaterial material = collider.GetComponent<ColliderMaterial>();
            IDamageable damageable = material != null && material.Damageable != null ? material.Damageable : collider.GetComponent<IDamageable>();
            if (damageable == null)
            {
                return false;
            }

            if (damageSearchID != 0u)
            {
                if (damageable.TempSearchID == damageSearchID)
                {
                    return false;
                }

                damageable.TempSearchID = damageSearchID;
            }

            if (doDamage)
            {
                Agents.Agent source = weaponRayData.owner;
                damageable.BulletDamage(weaponRayData.damage, source, weaponRayData.rayHit.point, weaponRayData.fireDir, weaponRayData.rayHit.normal,
                    allowDirectionalBonus, weaponRayData.staggerMulti, weaponRayData.precisionMulti, weaponRayData.gearCategoryId);
            }

            return true;
        }

        /// <summary>Shows the clip and pack on the HUD.</summary>
        public void UpdateAmmoStatus()
        {
            PlayerAmmoStorage storage = GetOwnerAmmoStorage();
            if (storage != null)
            {
                storage.UpdateSlotAmmoUI(PlayerAmmoStorage.GetSlotFromAmmoType(m_ammoType));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            m_archeType.m_owner = m_owner;
            m_archeType.m_archetypeData = ArchetypeData;
            m_archeType.Update();
            UpdateReload();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnWield()
        {
            m_archeType.m_owner = m_owner;
            m_archeType.m_archetypeData = ArchetypeData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield()
        {
            base.OnUnWield();
            m_archeType.m_isZooming = false;
        }
    }

    /// <summary>A shotgun: one bullet fires m_pelletCount pellets.</summary>
    public class Shotgun : BulletWeapon
    {
        public int m_pelletCount = 1;

        public Shotgun() : base()
        {
        }

        public Shotgun(IntPtr pointer) : base(pointer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity)
        {
            if (!TrySpendBullet())
            {
                return;
            }

            for (int i = 0; i < Mathf.Max(1, m_pelletCount); i++)
            {
                FireShot();
            }

            ApplyOwnerRecoil(resetRecoilSimilarity);
            UpdateAmmoStatus();
        }
    }

    /// <summary>The bio tracker: its scan timing and the enemies it found.</summary>
    public class EnemyScanner : ItemEquippable
    {
        public float m_scanTimer;
        public float m_scanDelay = 1f;
        public float m_rechargeDuration = 1f;
        public float m_maxScanWorldRadius;
        public Il2CppSystem.Collections.Generic.List<EnemyAgent> m_enemiesDetected = new Il2CppSystem.Collections.Generic.List<EnemyAgent>();
        public Il2CppSystem.Collections.Generic.List<EnemyAgent> m_taggableEnemies = new Il2CppSystem.Collections.Generic.List<EnemyAgent>();

        public EnemyScanner() : base()
        {
        }

        public EnemyScanner(IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>The scan timer runs down to 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (m_scanTimer > 0f)
            {
                m_scanTimer = Mathf.Max(0f, m_scanTimer - Time.deltaTime);
            }
        }
    }

    /// <summary>What a melee swing hit.</summary>
    public class MeleeWeaponDamageData : Il2CppSystem.Object
    {
        public GameObject damageGO;

        public MeleeWeaponDamageData() : base()
        {
        }
    }

    /// <summary>A melee weapon state: Enter and Exit on change, Update every frame while current.</summary>
    public class MWS_Base : Il2CppSystem.Object
    {
        public MeleeWeaponFirstPerson m_weapon;
        public eMeleeWeaponState m_state;

        public MWS_Base(MeleeWeaponFirstPerson weapon, eMeleeWeaponState state) : base()
        {
            m_weapon = weapon;
            m_state = state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Enter()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Exit()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Update()
        {
        }
    }

    /// <summary>Charging a swing: m_elapsed counts up from Enter; OnChargeupRelease swings (changes to m_releaseState).</summary>
    public class MWS_ChargeUp : MWS_Base
    {
        public float m_startTime;
        public float m_elapsed;
        public float m_maxDamageTime = 1f;
        public eMeleeWeaponState m_releaseState;

        public MWS_ChargeUp(MeleeWeaponFirstPerson weapon, eMeleeWeaponState state, eMeleeWeaponState releaseState) : base(weapon, state)
        {
            m_releaseState = releaseState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter()
        {
            m_startTime = Time.time;
            m_elapsed = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            m_elapsed = Time.time - m_startTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnChargeupRelease()
        {
            if (m_weapon != null)
            {
                m_weapon.ChangeState(m_releaseState);
            }
        }
    }

    /// <summary>A charged swing; m_data says its side.</summary>
    public class MWS_AttackHeavy : MWS_Base
    {
        public MeleeAttackData m_data;

        public MWS_AttackHeavy(MeleeWeaponFirstPerson weapon, eMeleeWeaponState state, eMeleeAttackSide side) : base(weapon, state)
        {
            m_data = new MeleeAttackData { m_side = side };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter()
        {
        }
    }

    /// <summary>
    /// A first-person melee weapon: a state per eMeleeWeaponState (m_states is indexed by it), the damage of the
    /// current swing, and DoAttackDamage to deal it to what the swing hit.
    /// </summary>
    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        public MWS_Base[] m_states;
        public MWS_Base m_currentState;
        public eMeleeWeaponState m_currentStateName;
        public float m_damageToDeal;
        public float m_staggerMultiToDeal = 1f;
        public float m_meleeSpeedModifier = 1f;
        public GameData.MeleeArchetypeDataBlock MeleeArchetypeData;
        public Animator WeaponAnimator;

        public MeleeWeaponFirstPerson() : base()
        {
            BuildStates();
        }

        public MeleeWeaponFirstPerson(IntPtr pointer) : base(pointer)
        {
            BuildStates();
        }

        private void BuildStates()
        {
            Array values = Enum.GetValues(typeof(eMeleeWeaponState));
            m_states = new MWS_Base[values.Length];
            foreach (eMeleeWeaponState state in values)
            {
                m_states[(int)state] = state switch
                {
                    eMeleeWeaponState.AttackChargeUpLeft => new MWS_ChargeUp(this, state, eMeleeWeaponState.AttackChargeReleaseLeft),
                    eMeleeWeaponState.AttackChargeUpRight => new MWS_ChargeUp(this, state, eMeleeWeaponState.AttackChargeReleaseRight),
                    eMeleeWeaponState.HeavyAttackLeft_ChargeUp => new MWS_ChargeUp(this, state, eMeleeWeaponState.AttackChargeReleaseLeft),
                    eMeleeWeaponState.HeavyAttackRight_ChargeUp => new MWS_ChargeUp(this, state, eMeleeWeaponState.AttackChargeReleaseRight),
                    eMeleeWeaponState.ChargeUp => new MWS_ChargeUp(this, state, eMeleeWeaponState.PowerAttack),
                    eMeleeWeaponState.AttackChargeReleaseLeft => new MWS_AttackHeavy(this, state, eMeleeAttackSide.Left),
                    eMeleeWeaponState.AttackChargeReleaseRight => new MWS_AttackHeavy(this, state, eMeleeAttackSide.Right),
                    eMeleeWeaponState.PowerAttack => new MWS_AttackHeavy(this, state, eMeleeAttackSide.Right),
                    _ => new MWS_Base(this, state)
                };
            }

            m_currentStateName = eMeleeWeaponState.Ready;
            m_currentState = m_states[(int)eMeleeWeaponState.Ready];
        }

        public eMeleeWeaponState CurrentStateName
        {
            get { return m_currentStateName; }
        }

        public float MeleeSpeedModifier
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_meleeSpeedModifier; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeState(eMeleeWeaponState newState)
        {
            if (m_currentState != null)
            {
                m_currentState.Exit();
            }

            m_currentStateName = newState;
            int index = (int)newState;
            m_currentState = index >= 0 && index < m_states.Length ? m_states[index] : null;
            if (m_currentState != null)
            {
                m_currentState.Enter();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (m_currentState != null)
            {
                m_currentState.Update();
            }
        }

        /// <summary>Deals m_damageToDeal to the damageable behind the hit object (a push deals none).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAttackDamage(MeleeWeaponDamageData data, bool isPush)
        {
            if (isPush || data == null || data.damageGO == null)
            {
                return;
            }

            ColliderMaterial material = data.damageGO.GetComponent<ColliderMaterial>();
            IDamageable damageable = material != null && material.Damageable != null ? material.Damageable : data.damageGO.GetComponentInParent<IDamageable>();
            if (damageable == null)
            {
                return;
            }

            Vector3 position = data.damageGO.transform.position;
            Vector3 direction = m_owner != null ? position - m_owner.Position : transform.forward;
            damageable.MeleeDamage(m_damageToDeal, m_owner, position, direction.normalized, m_staggerMultiToDeal, 1f, 1f, 1f, 1f, false, DamageNoiseLevel.None, 0u);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield()
        {
            base.OnUnWield();
            ChangeState(eMeleeWeaponState.Ready);
        }
    }

    /// <summary>Holds a gear's spawned parts; OnAllPartsSpawned runs when the model is complete.</summary>
    public class GearPartHolder : MonoBehaviour
    {
        public GameData.GearCategoryDataBlock CategoryData;
        public GameObject MeleeHeadPart;
        public GameObject MeleeHandlePart;
        public GameObject MeleeNeckPart;

        public GearPartHolder() : base()
        {
        }

        public GearPartHolder(IntPtr pointer) : base(pointer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAllPartsSpawned()
        {
        }
    }
}
