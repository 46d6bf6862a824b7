// Stand-in for the game: the players' backpacks (gear per slot), ammo storage and the backpack manager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Gear;
using SNetwork;
using UnityEngine;

namespace Player
{
    public enum InventorySlot
    {
        None,
        GearStandard,
        GearSpecial,
        GearMelee,
        GearClass
    }

    public enum AmmoType
    {
        Standard,
        Special,
        Class,
        ClassSpecific
    }

    /// <summary>An item as the network knows it.</summary>
    public struct pItemData
    {
        public uint itemID_gearCRC;
    }

    /// <summary>The ammo packs as they are sent: each pack's amount packed with the maximum 500.</summary>
    public struct pAmmoStorageData
    {
        public UFloat16 standardAmmo;
        public UFloat16 specialAmmo;
        public UFloat16 classAmmo;
    }

    /// <summary>
    /// One ammo pack. Amounts are in ammo units; a bullet costs CostOfBullet units.
    /// </summary>
    public class InventorySlotAmmo : Il2CppSystem.Object
    {
        public AmmoType AmmoType;
        public float AmmoInPack;
        public float AmmoMaxCap;
        public float CostOfBullet = 1f;
        public int BulletsMaxCap;
        public float BulletsToRelConv;
        public int BulletClipSize;

        public InventorySlotAmmo() : base()
        {
        }

        public InventorySlotAmmo(AmmoType ammoType, float ammoMaxCap) : base()
        {
            AmmoType = ammoType;
            AmmoMaxCap = ammoMaxCap;
            UpdateBulletCaps();
        }

        /// <summary>Bullets that fit in the pack and the pack part one bullet is, from the cap and the cost.</summary>
        internal void UpdateBulletCaps()
        {
            BulletsMaxCap = CostOfBullet > 0f ? Mathf.FloorToInt(AmmoMaxCap / CostOfBullet) : 0;
            BulletsToRelConv = BulletsMaxCap > 0 ? 1f / BulletsMaxCap : 0f;
        }
    }

    /// <summary>
    /// A player's three ammo packs (standard, special, class; ClassSpecific is the class pack too) and the
    /// clips of the items in its backpack's slots.
    /// </summary>
    public class PlayerAmmoStorage : Il2CppSystem.Object
    {
        public PlayerBackpack m_playerBackpack;
        public InventorySlotAmmo StandardAmmo;
        public InventorySlotAmmo SpecialAmmo;
        public InventorySlotAmmo ClassAmmo;
        public bool NeedsSync;

        public PlayerAmmoStorage(PlayerBackpack backpack) : base()
        {
            m_playerBackpack = backpack;
            StandardAmmo = new InventorySlotAmmo(AmmoType.Standard, 500f);
            SpecialAmmo = new InventorySlotAmmo(AmmoType.Special, 500f);
            ClassAmmo = new InventorySlotAmmo(AmmoType.Class, 500f);
        }

        public static InventorySlot GetSlotFromAmmoType(AmmoType ammoType)
        {
            switch (ammoType)
            {
                case AmmoType.Standard:
                    return InventorySlot.GearStandard;
                case AmmoType.Special:
                    return InventorySlot.GearSpecial;
                default:
                    return InventorySlot.GearClass;
            }
        }

        internal InventorySlotAmmo GetAmmo(AmmoType ammoType)
        {
            switch (ammoType)
            {
                case AmmoType.Standard:
                    return StandardAmmo;
                case AmmoType.Special:
                    return SpecialAmmo;
                default:
                    return ClassAmmo;
            }
        }

        public InventorySlotAmmo GetInventorySlotAmmo(InventorySlot slot)
        {
            switch (slot)
            {
                case InventorySlot.GearStandard:
                    return StandardAmmo;
                case InventorySlot.GearSpecial:
                    return SpecialAmmo;
                case InventorySlot.GearClass:
                    return ClassAmmo;
                default:
                    return null;
            }
        }

        /// <summary>Sets up a pack for an item: bullet cost, clip size and (when ammoMaxCap is above 0) the cap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAmmoType(AmmoType type, float costOfBullet, int bulletClipSize, float ammoMaxCap)
        {
            InventorySlotAmmo ammo = GetAmmo(type);
            ammo.AmmoType = type;
            ammo.CostOfBullet = costOfBullet > 0f ? costOfBullet : 1f;
            ammo.BulletClipSize = bulletClipSize;
            if (ammoMaxCap > 0f)
            {
                ammo.AmmoMaxCap = ammoMaxCap;
            }

            ammo.AmmoInPack = Mathf.Min(ammo.AmmoInPack, ammo.AmmoMaxCap);
            ammo.UpdateBulletCaps();
        }

        public void SetAmmo(AmmoType ammoType, float ammo)
        {
            InventorySlotAmmo slotAmmo = GetAmmo(ammoType);
            slotAmmo.AmmoInPack = Mathf.Clamp(ammo, 0f, slotAmmo.AmmoMaxCap);
            NeedsSync = true;
        }

        /// <summary>Adds (or, when negative, takes) ammo units; the pack stays within 0..AmmoMaxCap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAmmoInPack(AmmoType ammoType, float delta)
        {
            InventorySlotAmmo ammo = GetAmmo(ammoType);
            ammo.AmmoInPack = Mathf.Clamp(ammo.AmmoInPack + delta, 0f, ammo.AmmoMaxCap);
            NeedsSync = true;
            UpdateSlotAmmoUI(GetSlotFromAmmoType(ammoType));
        }

        /// <summary>Adds (or, when negative, takes) bulletCount bullets' worth of ammo units.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBulletsInPack(AmmoType ammoType, int bulletCount)
        {
            InventorySlotAmmo ammo = GetAmmo(ammoType);
            ammo.AmmoInPack = Mathf.Clamp(ammo.AmmoInPack + bulletCount * ammo.CostOfBullet, 0f, ammo.AmmoMaxCap);
            NeedsSync = true;
            UpdateSlotAmmoUI(GetSlotFromAmmoType(ammoType));
        }

        public int GetBulletsInPack(AmmoType ammoType)
        {
            InventorySlotAmmo ammo = GetAmmo(ammoType);
            return ammo.CostOfBullet > 0f ? Mathf.FloorToInt(ammo.AmmoInPack / ammo.CostOfBullet + 0.0001f) : 0;
        }

        /// <summary>Adds rel of the pack's maximum.</summary>
        internal void AddAmmoRel(AmmoType ammoType, float rel)
        {
            if (rel == 0f)
            {
                return;
            }

            UpdateAmmoInPack(ammoType, rel * GetAmmo(ammoType).AmmoMaxCap);
        }

        public int GetClipAmmoFromSlot(InventorySlot slot)
        {
            ItemEquippable item = GetSlotItem(slot);
            return item != null ? item.GetCurrentClip() : 0;
        }

        /// <summary>Fills the clip of the item in the slot.</summary>
        public void SetClipAmmoInSlot(InventorySlot slot)
        {
            ItemEquippable item = GetSlotItem(slot);
            if (item != null)
            {
                item.SetCurrentClip(item.GetMaxClip());
            }
        }

        /// <summary>Fills the clip of the item in the slot, with ammo as the pack it draws on.</summary>
        public void SetClipAmmoInSlot(InventorySlot slot, AmmoType ammoType, InventorySlotAmmo ammo)
        {
            ItemEquippable item = GetSlotItem(slot);
            if (item == null)
            {
                return;
            }

            int clip = ammo != null && ammo.BulletClipSize > 0 ? ammo.BulletClipSize : item.GetMaxClip();
            item.SetCurrentClip(clip);
        }

        /// <summary>Fills the clips of the items in all slots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FillAllClips()
        {
            SetClipAmmoInSlot(InventorySlot.GearStandard);
            SetClipAmmoInSlot(InventorySlot.GearSpecial);
            SetClipAmmoInSlot(InventorySlot.GearClass);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public pAmmoStorageData GetStorageData()
        {
            var data = new pAmmoStorageData();
            data.standardAmmo.Set(StandardAmmo.AmmoInPack, 500f);
            data.specialAmmo.Set(SpecialAmmo.AmmoInPack, 500f);
            data.classAmmo.Set(ClassAmmo.AmmoInPack, 500f);
            return data;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public pAmmoStorageData GetStorageDataForCapture()
        {
            return GetStorageData();
        }

        /// <summary>Shows the slot's pack and clip on the HUD.</summary>
        public void UpdateSlotAmmoUI(InventorySlot slot)
        {
            InventorySlotAmmo ammo = GetInventorySlotAmmo(slot);
            if (ammo != null)
            {
                UpdateSlotAmmoUI(ammo, GetClipAmmoFromSlot(slot));
            }
        }

        /// <summary>Shows a pack and a clip on the HUD (the stand-in draws nothing).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSlotAmmoUI(InventorySlotAmmo ammo, int clip)
        {
        }

        public void UpdateAllAmmoUI()
        {
            UpdateSlotAmmoUI(InventorySlot.GearStandard);
            UpdateSlotAmmoUI(InventorySlot.GearSpecial);
            UpdateSlotAmmoUI(InventorySlot.GearClass);
        }

        private ItemEquippable GetSlotItem(InventorySlot slot)
        {
            if (m_playerBackpack == null || !m_playerBackpack.TryGetBackpackItem(slot, out BackpackItem backpackItem) || backpackItem == null || backpackItem.Instance == null)
            {
                return null;
            }

            return backpackItem.Instance.TryCast<ItemEquippable>();
        }
    }

    /// <summary>An item in a backpack slot: its gear and, once loaded, its instance.</summary>
    public class BackpackItem : Il2CppSystem.Object
    {
        public GearIDRange GearIDRange;
        public Item Instance;
        public uint ItemID;
        public string Name = string.Empty;
        public bool IsLoaded;

        public BackpackItem() : base()
        {
        }
    }

    /// <summary>A player's backpack: an item per slot and the ammo storage.</summary>
    public class PlayerBackpack : Il2CppSystem.Object
    {
        /// <summary>Called with the backpack item once it is equipped.</summary>
        public sealed class delBackpackItemCallback : Il2CppSystem.Object
        {
            private readonly Action<BackpackItem> m_action;

            public delBackpackItemCallback(Action<BackpackItem> action) : base()
            {
                m_action = action;
            }

            public void Invoke(BackpackItem item)
            {
                if (m_action != null)
                {
                    m_action(item);
                }
            }

            public static implicit operator delBackpackItemCallback(Action<BackpackItem> action)
            {
                return action == null ? null : new delBackpackItemCallback(action);
            }
        }

        public SNet_Player Owner;
        public PlayerAgent m_agent;
        public PlayerAmmoStorage AmmoStorage;
        public Dictionary<InventorySlot, BackpackItem> m_items = new Dictionary<InventorySlot, BackpackItem>();

        public PlayerBackpack(SNet_Player owner) : base()
        {
            Owner = owner;
            AmmoStorage = new PlayerAmmoStorage(this);
        }

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem backpackItem)
        {
            return m_items.TryGetValue(slot, out backpackItem) && backpackItem != null;
        }

        /// <summary>
        /// Puts an item in a slot, as equipping gear ends: the instance gets the backpack's player as owner,
        /// and the slot's ammo is set up for it.
        /// </summary>
        public void SetBackpackItem(InventorySlot slot, BackpackItem backpackItem)
        {
            m_items[slot] = backpackItem;
            if (backpackItem == null || backpackItem.Instance == null)
            {
                return;
            }

            ItemEquippable equippable = backpackItem.Instance.TryCast<ItemEquippable>();
            if (equippable != null)
            {
                equippable.Owner = m_agent;
            }

            SetupAmmoStorageForItem(backpackItem.Instance, slot);
        }

        /// <summary>Sets the slot's pack up for a bullet weapon: its ammo type, bullet cost and clip size.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAmmoStorageForItem(Item item, InventorySlot slot)
        {
            BulletWeapon weapon = item != null ? item.TryCast<BulletWeapon>() : null;
            if (weapon == null)
            {
                return;
            }

            float costOfBullet = weapon.ArchetypeData != null ? weapon.ArchetypeData.CostOfBullet : 1f;
            AmmoStorage.SetupAmmoType(weapon.AmmoType, costOfBullet, weapon.ClipSize, -1f);
        }
    }

    /// <summary>
    /// The backpacks of all players. LocalBackpack is the local player's. Equipping gear replaces the
    /// slot's gear with an item built for it: a weapon when the gear's category names an archetype, else a
    /// plain item named after the gear (the stand-in builds no models).
    /// </summary>
    public class PlayerBackpackManager : Il2CppSystem.Object
    {
        public static PlayerBackpackManager Current { get; set; } = new PlayerBackpackManager();

        public static PlayerBackpack LocalBackpack { get; set; }

        public static List<PlayerBackpack> Backpacks { get; } = new List<PlayerBackpack>();

        public PlayerAgent m_localPlayer;

        public PlayerBackpackManager() : base()
        {
        }

        public static PlayerBackpack GetBackpack(SNet_Player player)
        {
            if (player == null)
            {
                return null;
            }

            foreach (PlayerBackpack backpack in Backpacks)
            {
                if (backpack != null && ReferenceEquals(backpack.Owner, player))
                {
                    return backpack;
                }
            }

            return null;
        }

        public static BackpackItem GetLocalItem(InventorySlot slot)
        {
            if (LocalBackpack != null && LocalBackpack.TryGetBackpackItem(slot, out BackpackItem item))
            {
                return item;
            }

            return null;
        }

        /// <summary>The local player's gear in the slot, as a packet.</summary>
        public pGearIDRange GetLocalGearRange(InventorySlot slot)
        {
            BackpackItem item = GetLocalItem(slot);
            if (item == null || item.GearIDRange == null)
            {
                throw new InvalidOperationException("No local gear in slot " + slot + ".");
            }

            return item.GearIDRange.GetPacketStruct();
        }

        /// <summary>
        /// Equips gear in the local slot: a new backpack item with the gear and the item built for it, the slot's
        /// ammo set up again and a local ammo reset; then the callback gets the new item.
        /// </summary>
        public static void EquipLocalGearAsync(InventorySlot slot, GearIDRange gearIDRange, PlayerBackpack.delBackpackItemCallback callback = null)
        {
            PlayerBackpack backpack = LocalBackpack;
            if (backpack == null || gearIDRange == null)
            {
                return;
            }

            var item = new BackpackItem
            {
                GearIDRange = gearIDRange,
                Instance = BuildGearItem(slot, gearIDRange),
                ItemID = gearIDRange.GetCompID(GameData.eGearComponent.BaseItem),
                Name = gearIDRange.PublicGearName,
                IsLoaded = true
            };
            if (item.Instance == null)
            {
                // Gear without a model here still gets an item to hold, as the game builds one.
                item.Instance = new GameObject(gearIDRange.PublicGearName).AddComponent<ItemEquippable>();
            }

            backpack.SetBackpackItem(slot, item);
            ResetLocalAmmoStorage(false);
            if (callback != null)
            {
                callback.Invoke(item);
            }
        }

        /// <summary>
        /// The item the game builds for gear whose category names a gun archetype (a bullet weapon with that
        /// archetype's data and clip, on the slot's ammo) or a melee archetype, and for any gear in the melee slot (a melee
        /// weapon, its archetype data empty when the category names none here); null for other gear.
        /// </summary>
        private static Item BuildGearItem(InventorySlot slot, GearIDRange gearIDRange)
        {
            GameData.GearCategoryDataBlock category = GameData.GearCategoryDataBlock.GetBlock(gearIDRange.GetCompID(GameData.eGearComponent.Category));
            GameData.ArchetypeDataBlock archetype = category != null && category.Archetype != 0u ? GameData.ArchetypeDataBlock.GetBlock(category.Archetype) : null;
            if (archetype != null)
            {
                BulletWeapon gun = new GameObject(gearIDRange.PublicGearName).AddComponent<BulletWeapon>();
                gun.ArchetypeData = archetype;
                gun.ClipSize = archetype.DefaultClipSize;
                gun.AmmoType = slot == InventorySlot.GearClass ? AmmoType.Class : slot == InventorySlot.GearSpecial ? AmmoType.Special : AmmoType.Standard;
                return gun;
            }

            GameData.MeleeArchetypeDataBlock melee = category != null && category.MeleeArchetype != 0u ? GameData.MeleeArchetypeDataBlock.GetBlock(category.MeleeArchetype) : null;
            if (melee == null && slot != InventorySlot.GearMelee)
            {
                return null;
            }

            MeleeWeaponFirstPerson weapon = new GameObject(gearIDRange.PublicGearName).AddComponent<MeleeWeaponFirstPerson>();
            weapon.MeleeArchetypeData = melee;
            return weapon;
        }

        /// <summary>Refills the local clips; with full, the local packs are filled to their caps as well.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetLocalAmmoStorage(bool full)
        {
            PlayerAmmoStorage storage = LocalBackpack != null ? LocalBackpack.AmmoStorage : null;
            if (storage == null)
            {
                return;
            }

            if (full)
            {
                storage.StandardAmmo.AmmoInPack = storage.StandardAmmo.AmmoMaxCap;
                storage.SpecialAmmo.AmmoInPack = storage.SpecialAmmo.AmmoMaxCap;
                storage.ClassAmmo.AmmoInPack = storage.ClassAmmo.AmmoMaxCap;
            }

            storage.FillAllClips();
            storage.NeedsSync = true;
        }

        /// <summary>Sends the local ammo to the others; after it nothing waits to be synced.</summary>
        public static void SendLocalAmmoData()
        {
            if (LocalBackpack != null && LocalBackpack.AmmoStorage != null)
            {
                LocalBackpack.AmmoStorage.NeedsSync = false;
            }
        }
    }
}
