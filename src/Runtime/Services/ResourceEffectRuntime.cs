/*
 * Holds per-run resource effect switches, tuning values, two trigger counters and a per-enemy tag
 * table as static members shared by all instances. Reset turns switches off and sets values back
 * to their initializer defaults. It then clears the tag table and zeroes both counters and the
 * mirroring flag. Tick passes the time to RogueGameplayRuntime.RemoveExpiredDataBackflowTags.
 */
using System.Collections.Generic;
using GameData;
using QualeTra.Core;
using QualeTra.Effects;
using Player;
using SNetwork;
using UnityEngine;

namespace QualeTra.Runtime.Services
{
    public sealed class ResourceEffectRuntime : IRogueRuntimeService
    {
        /// <summary>
        /// A three-second constant, so reset leaves it unchanged.
        /// </summary>
        internal const float DataBackflowTaggedMemorySeconds = 3f;
        internal static int BulletTaxTriggerCount;
        internal static int DataBackflowTriggerCount;

        /// <summary>
        /// A plain static flag with no locking. It is cleared on reset so a run never starts with
        /// it set.
        /// </summary>
        internal static bool _mirroringResource;

        public static bool MutualSupplyActive { get; set; }
        public static float MutualSupplyMirrorRatio { get; set; } = 0.75f;
        public static bool BulletTaxActive { get; set; }
        public static float BulletTaxAmmoStandardRel { get; set; } = 0.05f;
        public static float BulletTaxAmmoSpecialRel { get; set; } = 0.05f;
        /// <summary>
        /// Reset replaces this with a new set instead of clearing it, so code still holding the old
        /// set keeps that set's contents.
        /// </summary>
        public static System.Collections.Generic.HashSet<uint> BulletTaxLargeEnemyIds { get; set; } = new System.Collections.Generic.HashSet<uint>();
        public static float BulletTaxLargeEnemyHealthThreshold { get; set; } = 40f;
        public static bool DataBackflowActive { get; set; }
        public static float DataBackflowToolChance { get; set; } = 0.05f;
        public static float DataBackflowToolRel { get; set; } = 0.05f;
        public static float DataBackflowAmmoChance { get; set; } = 0.05f;
        public static float DataBackflowAmmoRel { get; set; } = 0.05f;

        // 供插件 Runtime 只读统计扫描这些敌人级状态；不要改它们的生命周期职责。
        internal static readonly Dictionary<ulong, float> DataBackflowTaggedUntil = new();
        /// <summary>
        /// Scratch list for expired ids. It is cleared on reset and is not part of StateCount.
        /// </summary>
        internal static readonly List<ulong> DataBackflowExpiredEnemies = new();
        /// <summary>
        /// Counts tagged enemies only; the trigger counters and the scratch list are not included.
        /// </summary>
        internal static int StateCount => DataBackflowTaggedUntil.Count;

        public void Reset()
        {
            ResetState();
        }

        public void Tick(float now)
        {
            TickState(now);
        }

        internal static void ResetState()
        {
            MutualSupplyActive = false;
            MutualSupplyMirrorRatio = 0.75f;
            BulletTaxActive = false;
            BulletTaxAmmoStandardRel = 0.05f;
            BulletTaxAmmoSpecialRel = 0.05f;
            BulletTaxLargeEnemyIds = new System.Collections.Generic.HashSet<uint>();
            BulletTaxLargeEnemyHealthThreshold = 40f;
            DataBackflowActive = false;
            DataBackflowToolChance = 0.05f;
            DataBackflowToolRel = 0.05f;
            DataBackflowAmmoChance = 0.05f;
            DataBackflowAmmoRel = 0.05f;
            ClearRuntimeState();
        }

        internal static void ClearRuntimeState()
        {
            DataBackflowTaggedUntil.Clear();
            DataBackflowExpiredEnemies.Clear();
            BulletTaxTriggerCount = 0;
            DataBackflowTriggerCount = 0;
            _mirroringResource = false;
        }

        internal static void TickState(float now)
        {
            // Keep state lifetime mechanical and isolated here. Effect rules stay in RogueGameplayRuntime.
            RogueGameplayRuntime.RemoveExpiredDataBackflowTags(now);
        }
    }
}
