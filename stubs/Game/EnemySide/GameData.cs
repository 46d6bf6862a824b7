// Stand-in for the game: the GameData namespace (datablocks and their stores, warden event data, data enums) and the Health namespace.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace GameData
{
    /// <summary>
    /// A datablock of kind T. Each kind has its own store keyed by persistentID and by name; the host, a
    /// test or the data loader fills it with AddBlock (a block with the same id replaces the old one).
    /// </summary>
    public class GameDataBlockBase<T> : Il2CppSystem.Object where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> s_blocksByID = new Dictionary<uint, T>();
        private static readonly Dictionary<string, T> s_blocksByName = new Dictionary<string, T>();
        private static readonly List<T> s_blocks = new List<T>();

        public uint persistentID;
        public string name = string.Empty;

        public GameDataBlockBase() : base()
        {
        }

        public GameDataBlockBase(System.IntPtr pointer) : base(pointer)
        {
        }

        public static T GetBlock(uint id)
        {
            return s_blocksByID.TryGetValue(id, out T block) ? block : null;
        }

        public static T GetBlock(string name)
        {
            return name != null && s_blocksByName.TryGetValue(name, out T block) ? block : null;
        }

        public static void AddBlock(T block)
        {
            if (block == null)
            {
                return;
            }

            if (s_blocksByID.TryGetValue(block.persistentID, out T old))
            {
                s_blocks.Remove(old);
                if (old.name != null && s_blocksByName.TryGetValue(old.name, out T named) && ReferenceEquals(named, old))
                {
                    s_blocksByName.Remove(old.name);
                }
            }

            s_blocksByID[block.persistentID] = block;
            if (!string.IsNullOrEmpty(block.name))
            {
                s_blocksByName[block.name] = block;
            }

            s_blocks.Add(block);
        }

        public static Il2CppReferenceArray<T> GetAllBlocks()
        {
            return new Il2CppReferenceArray<T>(s_blocks.ToArray());
        }
    }

    public class MinMaxValue : Il2CppSystem.Object
    {
        public float Min;
        public float Max;
    }

    /// <summary>A gun's firing data. The booster and sentry variants give the plain values (there are no boosters).</summary>
    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public float Damage;
        public float ShotDelay = 0.1f;
        public float HipFireSpread;
        public bool PiercingBullets;
        public int PiercingDamageCountLimit;
        public float StaggerDamageMulti = 1f;
        public float PrecisionDamageMulti = 1f;
        public Vector2 DamageFalloff = new Vector2(10f, 100f);
        public float CostOfBullet = 1f;
        public int DefaultClipSize = 10;

        public float GetDamageWithBoosterEffect(PlayerAgent owner, InventorySlot slot)
        {
            return Damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetSentryDamage(PlayerAgent owner)
        {
            return Damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetSentryShotDelay(PlayerAgent owner)
        {
            return ShotDelay;
        }
    }

    public class EnemyBalancingDataBlock : GameDataBlockBase<EnemyBalancingDataBlock>
    {
        public global::Health.HealthData Health = new global::Health.HealthData();
        public float GlueFadeOutTime = 10f;
        public float MeleeAttackDamage = 5f;
        public float TentacleAttackDamage = 5f;
    }

    public class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock>
    {
    }

    public class FlashlightSettingsDataBlock : GameDataBlockBase<FlashlightSettingsDataBlock>
    {
        public float range = 20f;
        public float angle = 30f;
    }

    /// <summary>A text of the game data in its untranslated form.</summary>
    public class LocalizedText : Il2CppSystem.Object
    {
        public string UntranslatedText = string.Empty;
    }

    /// <summary>A gear category: its name and the gun or melee archetype the game builds its item from.</summary>
    public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
    {
        public LocalizedText PublicName = new LocalizedText();
        public uint Archetype;
        public uint MeleeArchetype;
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public InventorySlot inventorySlot;
        public float ClassAmmoCostFactor = 1f;
        public Il2CppSystem.Collections.Generic.List<string> InstancePrefabs = new Il2CppSystem.Collections.Generic.List<string>();
    }

    public class MeleeArchetypeDataBlock : GameDataBlockBase<MeleeArchetypeDataBlock>
    {
    }

    public class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
    {
        public int AmmoClassMaxCap = 100;
        public int AmmoClassInitial = 100;
        public int AmmoClassInitialOnDropin = 100;
        public int AmmoClassResourcePackMaxCap = 100;
        public float healthRegenRelMax = 0.2f;
        public float walkMoveSpeed = 2f;
        public float runMoveSpeed = 4f;
        public float crouchMoveSpeed = 1.5f;
        public float airMoveSpeed = 2f;
    }

    public class PlayerOfflineGearDataBlock : GameDataBlockBase<PlayerOfflineGearDataBlock>
    {
        public string GearJSON = string.Empty;
        public eOfflineGearType Type;
    }

    public class RecoilDataBlock : GameDataBlockBase<RecoilDataBlock>
    {
        public MinMaxValue power = new MinMaxValue();
        public MinMaxValue horizontalScale = new MinMaxValue();
        public MinMaxValue verticalScale = new MinMaxValue();
        public Vector3 recoilPosImpulse;
        public Vector3 recoilPosShift;
        public float recoilPosImpulseWeight;
        public float recoilPosShiftWeight;
        public float recoilCameraPosWeight;
        public float recoilAimingWeight;
        public Vector3 recoilRotImpulse;
        public float recoilRotImpulseWeight;
        public float recoilCameraRotWeight;
        public float hipFireCrosshairRecoilPop;
        public float concussionIntensity;
        public float concussionDuration;
    }

    public class SurvivalWaveSettingsDataBlock : GameDataBlockBase<SurvivalWaveSettingsDataBlock>
    {
        public float m_populationPointsTotal;
    }

    /// <summary>A warden objective event: what it does (Type), when (Trigger, Delay) and its data.</summary>
    public class WardenObjectiveEventData : Il2CppSystem.Object
    {
        public eWardenObjectiveEventType Type;
        public eWardenObjectiveEventTrigger Trigger;
        public float Delay;
        public float Duration;
        public int Count;
        public bool Enabled;
        public string AchievementKey = string.Empty;
    }

    /// <summary>A part of a gear; the value is the part's index ("c") in the gear's packet.</summary>
    public enum eGearComponent
    {
        BaseItem = 1,
        Category = 2,
        GearCategory = 3,
        ToolMain = 4,
        ToolDelivery = 5,
        ToolPayload = 6,
        ToolTargeting = 7,
        ToolScreen = 8
    }

    public enum eOfflineGearType
    {
        StandardInventory,
        RundownSpecificInventory
    }

    public enum eWardenObjectiveEventTrigger
    {
        None,
        OnStart,
        OnMid,
        OnEnd
    }

    public enum eWardenObjectiveEventType
    {
        None,
        AllLightsOff,
        AllLightsOn,
        ChangeAllLightColors,
        LightsInZone,
        LightsInZoneToggle,
        Donotabuse_ExplosiveGoo
    }
}

namespace Health
{
    /// <summary>The health data of an enemy kind (its maximum health).</summary>
    public class HealthData : Il2CppSystem.Object
    {
        public float HealthMax = 100f;
    }
}
