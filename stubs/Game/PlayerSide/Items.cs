// Stand-in for the game: items (equippable, synced, spawned by replication), weapons and their hit data, the first-person camera and recoil.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AIGraph;
using Gear;
using Player;
using UnityEngine;

public enum ItemMode
{
    Prefab,
    Instance,
    Fire
}

/// <summary>An item on a game object.</summary>
public class Item : MonoBehaviour
{
    public Transform m_itemModelHolder;
    public pItemData pItemData;
    public GameData.ItemDataBlock ItemDataBlock;

    public Item() : base()
    {
    }

    public Item(IntPtr pointer) : base(pointer)
    {
    }
}

/// <summary>An item that the network keeps in step on every client (every item here).</summary>
public class ISyncedItem : Item
{
    public ISyncedItem() : base()
    {
    }

    public ISyncedItem(IntPtr pointer) : base(pointer)
    {
    }

    public Item GetItem()
    {
        return this;
    }
}

/// <summary>A flashlight attached to an item.</summary>
public class ItemFlashlight : MonoBehaviour
{
    public Transform m_lightAlign;
    public uint m_settingsID;

    public ItemFlashlight() : base()
    {
    }

    public ItemFlashlight(IntPtr pointer) : base(pointer)
    {
    }

    public bool IsEnabled { get; set; }
}

/// <summary>
/// An item a player can wield: its owner, its clip (current and size) and reloading. A reload takes the
/// missing bullets from the owner's ammo pack when it ends.
/// </summary>
public class ItemEquippable : ISyncedItem
{
    public PlayerAgent m_owner;
    public int m_clip;
    public int m_clipSize;
    public bool m_isReloading;
    public float m_reloadEndTime;
    public ItemFlashlight m_attachedFlashlight;
    public GameData.ArchetypeDataBlock m_archetypeData;

    public ItemEquippable() : base()
    {
    }

    public ItemEquippable(IntPtr pointer) : base(pointer)
    {
    }

    public PlayerAgent Owner
    {
        get { return m_owner; }
        set { m_owner = value; }
    }

    public FirstPersonItemHolder FPItemHolder
    {
        get { return m_owner != null ? m_owner.FPItemHolder : null; }
    }

    public GameData.ArchetypeDataBlock ArchetypeData
    {
        get { return m_archetypeData; }
        set { m_archetypeData = value; }
    }

    public int ClipSize
    {
        get { return m_clipSize; }
        set { m_clipSize = value; }
    }

    public bool IsReloading
    {
        get { return m_isReloading; }
        set { m_isReloading = value; }
    }

    public ItemFlashlight AttachedFlashlight
    {
        get { return m_attachedFlashlight; }
        set { m_attachedFlashlight = value; }
    }

    public bool HasFlashlight
    {
        get { return m_attachedFlashlight != null; }
    }

    public Vector3 GetFlashlightForward()
    {
        if (m_attachedFlashlight != null && m_attachedFlashlight.m_lightAlign != null)
        {
            return m_attachedFlashlight.m_lightAlign.forward;
        }

        return transform.forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAttachedFlashlightEnabled(bool mode)
    {
        if (m_attachedFlashlight != null)
        {
            m_attachedFlashlight.IsEnabled = mode;
        }
    }

    public int GetCurrentClip()
    {
        return m_clip;
    }

    public void SetCurrentClip(int clip)
    {
        m_clip = Mathf.Max(0, clip);
    }

    public int GetMaxClip()
    {
        return m_clipSize;
    }

    /// <summary>The owner's ammo pack this item's clip is filled from (none for items without ammo).</summary>
    public virtual InventorySlotAmmo GetAmmoPack()
    {
        return null;
    }

    /// <summary>Seconds a reload takes.</summary>
    public virtual float GetReloadTime()
    {
        return 0f;
    }

    /// <summary>True when not reloading, the clip is not full and the pack holds a bullet.</summary>
    public bool CanReload()
    {
        InventorySlotAmmo pack = GetAmmoPack();
        return !m_isReloading && m_clip < GetMaxClip() && pack != null && pack.CostOfBullet > 0f && pack.AmmoInPack + 0.0001f >= pack.CostOfBullet;
    }

    /// <summary>Starts a reload that ends after the reload time (in this item's Update).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTriggerReloadAnimationSequence()
    {
        if (!CanReload())
        {
            return false;
        }

        m_isReloading = true;
        m_reloadEndTime = Time.time + GetReloadTime();
        return true;
    }

    /// <summary>Ends a running reload when its time is up: the missing bullets move from the pack to the clip.</summary>
    protected void UpdateReload()
    {
        if (!m_isReloading || Time.time < m_reloadEndTime)
        {
            return;
        }

        m_isReloading = false;
        InventorySlotAmmo pack = GetAmmoPack();
        PlayerAmmoStorage storage = GetOwnerAmmoStorage();
        if (pack == null || storage == null)
        {
            return;
        }

        int missing = GetMaxClip() - m_clip;
        int available = storage.GetBulletsInPack(pack.AmmoType);
        int loaded = Mathf.Min(missing, available);
        if (loaded <= 0)
        {
            return;
        }

        storage.UpdateBulletsInPack(pack.AmmoType, -loaded);
        m_clip += loaded;
    }

    public PlayerAmmoStorage GetOwnerAmmoStorage()
    {
        if (m_owner == null)
        {
            return null;
        }

        PlayerBackpack backpack = PlayerBackpackManager.GetBackpack(m_owner.Owner);
        return backpack != null ? backpack.AmmoStorage : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnWield()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnUnWield()
    {
        m_isReloading = false;
    }
}

/// <summary>A placed or thrown item in the world (a mine, a barrier, a flare).</summary>
public class ItemInstance : ItemEquippable
{
    public bool m_canBePickedUp = true;

    public ItemInstance() : base()
    {
    }

    public ItemInstance(IntPtr pointer) : base(pointer)
    {
    }

    public Interact_Pickup_PickupItem PickupInteraction { get; set; }
}

/// <summary>A weapon: casts its shots as rays and has recoil offsets.</summary>
public class Weapon : ItemEquippable
{
    /// <summary>One shot: who fired it, from where and where to, its damage, and what the ray hit.</summary>
    public class WeaponHitData : Il2CppSystem.Object
    {
        public PlayerAgent owner;
        public Vector3 fireAtPos;
        public Vector3 fireDir;
        public bool hasFireDir;
        public float maxRayDist;
        public float damage;
        public float staggerMulti = 1f;
        public float precisionMulti = 1f;
        public Vector2 damageFalloff;
        public float randomSpread;
        public float angOffsetX;
        public float angOffsetY;
        public uint gearCategoryId;
        public GameObject vfxBulletHit;
        public RaycastHit rayHit;

        public WeaponHitData() : base()
        {
        }
    }

    public Weapon() : base()
    {
    }

    public Weapon(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>Casts the shot from originPos along its fire direction (the muzzle's forward without one); the hit goes in rayHit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CastWeaponRay(Transform muzzle, ref WeaponHitData weaponRayData, Vector3 originPos, int rayMask)
    {
        if (weaponRayData == null)
        {
            return false;
        }

        Vector3 direction = weaponRayData.hasFireDir || muzzle == null ? weaponRayData.fireDir : muzzle.forward;
        bool hit = Physics.Raycast(originPos, direction, out RaycastHit rayHit, weaponRayData.maxRayDist, rayMask);
        weaponRayData.rayHit = rayHit;
        return hit;
    }

    /// <summary>Casts the shot from the muzzle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CastWeaponRay(Transform muzzle, ref WeaponHitData weaponRayData, int rayMask)
    {
        Vector3 origin = muzzle != null ? muzzle.position : (weaponRayData != null ? weaponRayData.fireAtPos : Vector3.zero);
        return CastWeaponRay(muzzle, ref weaponRayData, origin, rayMask);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRecoilPosOffset()
    {
        return Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRecoilRotOffset()
    {
        return Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRecoilCameraPosOffset()
    {
        return Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRecoilCameraRotOffset()
    {
        return Vector3.zero;
    }
}

/// <summary>Spawns and throws items for every client. Each request is kept in Requests; the host hands the item to the callback.</summary>
public static class ItemReplicationManager
{
    /// <summary>Called with the item once it exists and the player it is for.</summary>
    public sealed class delItemCallback : Il2CppSystem.Object
    {
        private readonly Action<ISyncedItem, PlayerAgent> m_action;

        public delItemCallback(Action<ISyncedItem, PlayerAgent> action) : base()
        {
            m_action = action;
        }

        public void Invoke(ISyncedItem item, PlayerAgent player)
        {
            if (m_action != null)
            {
                m_action(item, player);
            }
        }

        public static implicit operator delItemCallback(Action<ISyncedItem, PlayerAgent> action)
        {
            return action == null ? null : new delItemCallback(action);
        }
    }

    /// <summary>A spawn or throw asked for.</summary>
    public sealed class Request
    {
        public pItemData Data;
        public delItemCallback Callback;
        public ItemMode Mode;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Force;
        public Vector3 ImpulsePos;
        public AIG_CourseNode CourseNode;
        public PlayerAgent Player;
        public bool Thrown;
    }

    public static List<Request> Requests { get; } = new List<Request>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnItem(pItemData data, delItemCallback callback, ItemMode mode, Vector3 position, Quaternion rotation, AIG_CourseNode courseNode, PlayerAgent player)
    {
        Requests.Add(new Request
        {
            Data = data,
            Callback = callback,
            Mode = mode,
            Position = position,
            Rotation = rotation,
            CourseNode = courseNode,
            Player = player
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ThrowItem(pItemData data, delItemCallback callback, ItemMode mode, Vector3 position, Quaternion rotation, Vector3 force, Vector3 impulsePos, AIG_CourseNode courseNode, PlayerAgent player)
    {
        Requests.Add(new Request
        {
            Data = data,
            Callback = callback,
            Mode = mode,
            Position = position,
            Rotation = rotation,
            Force = force,
            ImpulsePos = impulsePos,
            CourseNode = courseNode,
            Player = player,
            Thrown = true
        });
    }
}

/// <summary>The local player's first-person camera: where it is and where it looks.</summary>
public class FPSCamera : MonoBehaviour
{
    public PlayerAgent m_owner;
    public Camera m_camera;

    public FPSCamera() : base()
    {
    }

    public FPSCamera(IntPtr pointer) : base(pointer)
    {
    }

    public Vector3 Position
    {
        get { return transform.position; }
    }

    public Vector3 Forward
    {
        get { return transform.forward; }
    }

    public Vector3 CameraRayDir
    {
        get { return transform.forward; }
    }

    public Vector3 FlatRight
    {
        get
        {
            Vector3 right = transform.right;
            right.y = 0f;
            return right.sqrMagnitude > 0.0001f ? right.normalized : Vector3.right;
        }
    }
}

/// <summary>The camera's recoil. The last recoil applied is kept in m_lastRecoilData.</summary>
public class FPS_RecoilSystem : MonoBehaviour
{
    public GameData.RecoilDataBlock m_lastRecoilData;

    public FPS_RecoilSystem() : base()
    {
    }

    public FPS_RecoilSystem(IntPtr pointer) : base(pointer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyRecoil(bool resetSimilarity, GameData.RecoilDataBlock recoilData)
    {
        m_lastRecoilData = recoilData;
    }
}

/// <summary>Moves the player's body.</summary>
public class PlayerCharacterController : MonoBehaviour
{
    public PlayerCharacterController() : base()
    {
    }

    public PlayerCharacterController(IntPtr pointer) : base(pointer)
    {
    }

    public void Move(Vector3 motion)
    {
        transform.position = transform.position + motion;
    }
}
