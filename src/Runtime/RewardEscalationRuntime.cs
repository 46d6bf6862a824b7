/*
 * Keeps a global stack count that scales enemy health and enemy melee and tentacle attack damage,
 * and remembers baselines so the scaling can be undone. TryApplyToEnemy registers an enemy the
 * first time it is seen, capturing its body and limb health and its balancing block, then applies
 * the current multipliers. AddStacks and SetStacks change the count and call RefreshOverrides,
 * which rescales every tracked living enemy and every tracked balancing block. Health rescaling
 * keeps the share of damage already taken by dividing current health by the previously applied
 * multiplier before multiplying by the new one. Reset and RestoreOverrides write baselines back
 * and forget all entries, while ForgetEnemyHealth drops one entry without restoring it.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using GameData;
using QualeTra.Core;
using QualeTra.Localization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace QualeTra.Runtime
{
    public static class RewardEscalationRuntime
    {
        /// <summary>
        /// Health stops growing past this many stacks: at 10 or more the health multiplier is 1 +
        /// 0.03 * 10 = 1.3.
        /// </summary>
        private const int MaxHealthStacks = 10;
        /// <summary>
        /// Added to the damage multiplier per stack with no cap, so 4 stacks give 1.2 and 20 stacks
        /// give 2.0.
        /// </summary>
        private const float EnemyDamagePerStack = 0.05f;
        private const float EnemyHealthPerStack = 0.03f;

        /// <summary>
        /// Never negative: AddStacks saturates at int.MaxValue and SetStacks clamps to 0.
        /// </summary>
        private static int _stacks;
        /// <summary>
        /// Keyed by GetEnemyInstanceId; entries for dead enemies are dropped in RefreshOverrides or
        /// through ForgetEnemyHealth.
        /// </summary>
        private static readonly Dictionary<ulong, RewardEscalationEnemyHealthState> EnemyHealthOverrides = new();
        /// <summary>
        /// Keyed by the balancing block's hash code, so enemies sharing one block share one entry
        /// and its damage is always scaled from one captured baseline.
        /// </summary>
        private static readonly Dictionary<int, RewardEscalationBalanceOverride> BalanceOverrides = new();
        /// <summary>
        /// Scratch list reused by RefreshOverrides so dead keys can be removed after the loop;
        /// removing from a Dictionary while enumerating it would throw.
        /// </summary>
        private static readonly List<ulong> ExpiredEnemyKeys = new();

        /// <summary>
        /// Baseline for one limb, captured when its enemy is first registered; Limb is a reference,
        /// so Apply and Restore write to the live limb.
        /// </summary>
        private readonly struct RewardEscalationLimbHealthState
        {
            public RewardEscalationLimbHealthState(Dam_EnemyDamageLimb limb, float healthMax, float health)
            {
                Limb = limb;
                // The 0.1 floor keeps the maximum positive, and the starting health is clamped
                // into that range.
                BaseHealthMax = Mathf.Max(0.1f, healthMax);
                BaseHealth = Mathf.Clamp(health, 0f, BaseHealthMax);
            }

            public Dam_EnemyDamageLimb Limb { get; }

            public float BaseHealthMax { get; }

            public float BaseHealth { get; }

            /// <summary>
            /// Rescales the limb using the enemy's previous multiplier. Example: base max 100,
            /// previous 1.1, current 55, so unscaled health is 50; with a new multiplier of 1.2 the
            /// max becomes 120 and health 60.
            /// </summary>
            public void Apply(float multiplier, float previousMultiplier)
            {
                if (Limb == null)
                {
                    return;
                }

                float currentHealth = Mathf.Max(0f, Limb.m_health);
                float baseHealth = previousMultiplier > 0.0001f
                    ? currentHealth / previousMultiplier
                    : BaseHealth;
                float scaledMax = BaseHealthMax * multiplier;
                Limb.m_healthMax = scaledMax;
                Limb.m_health = Mathf.Clamp(baseHealth * multiplier, 0f, scaledMax);
            }

            /// <summary>
            /// Undoes the scaling. Example: max 120, current 60, previous 1.2, giving max 100 and
            /// health 50, so damage taken while scaled is kept.
            /// </summary>
            public void Restore(float previousMultiplier)
            {
                if (Limb == null)
                {
                    return;
                }

                float currentHealth = Mathf.Max(0f, Limb.m_health);
                float baseHealth = previousMultiplier > 0.0001f
                    ? currentHealth / previousMultiplier
                    : BaseHealth;
                Limb.m_healthMax = BaseHealthMax;
                Limb.m_health = Mathf.Clamp(baseHealth, 0f, BaseHealthMax);
            }
        }

        /// <summary>
        /// Baseline for one enemy's main health pool and its limbs, plus the multiplier now
        /// applied; AppliedMultiplier starts at 1 because the captured values are taken as
        /// unscaled.
        /// </summary>
        private sealed class RewardEscalationEnemyHealthState
        {
            public RewardEscalationEnemyHealthState(Dam_EnemyDamageBase damage, float healthMax, float health, List<RewardEscalationLimbHealthState> limbs)
            {
                Damage = damage;
                BaseHealthMax = Mathf.Max(0.1f, healthMax);
                BaseHealth = Mathf.Clamp(health, 0f, BaseHealthMax);
                Limbs = limbs ?? new List<RewardEscalationLimbHealthState>();
                AppliedMultiplier = 1f;
            }

            public Dam_EnemyDamageBase Damage { get; }

            public float BaseHealthMax { get; }

            public float BaseHealth { get; }

            public List<RewardEscalationLimbHealthState> Limbs { get; }

            public float AppliedMultiplier { get; private set; }

            /// <summary>
            /// Any exception while reading Health counts as dead, so RefreshOverrides drops the
            /// entry instead of touching it.
            /// </summary>
            public bool IsAlive
            {
                get
                {
                    try
                    {
                        return Damage != null && Damage.Health > 0f;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// The multiplier is floored at 1, so health never drops below baseline. Example: base
            /// max 200, applied 1.09 (3 stacks), current 109, giving unscaled 100; at 5 stacks
            /// (1.15) the max becomes 230 and health 115.
            /// </summary>
            public void Apply(float multiplier)
            {
                if (Damage == null)
                {
                    return;
                }

                multiplier = Mathf.Max(1f, multiplier);
                float currentHealth = Mathf.Max(0f, Damage.Health);
                float previousMultiplier = Mathf.Max(1f, AppliedMultiplier);
                float baseHealth = previousMultiplier > 0.0001f
                    ? currentHealth / previousMultiplier
                    : BaseHealth;
                float scaledMax = BaseHealthMax * multiplier;
                float scaledHealth = Mathf.Clamp(baseHealth * multiplier, 0f, scaledMax);

                // The maximum is set even for a dead enemy, but health is only written while above
                // 0, so a dead enemy is not revived.
                Damage.HealthMax = scaledMax;
                if (Damage.Health > 0f)
                {
                    Damage.SendSetHealth(scaledHealth);
                }

                foreach (RewardEscalationLimbHealthState limb in Limbs)
                {
                    // Limbs get the same previous multiplier as the body, taken before
                    // AppliedMultiplier is overwritten.
                    limb.Apply(multiplier, previousMultiplier);
                }

                // Recorded last so the next Apply or Restore divides by exactly this value.
                AppliedMultiplier = multiplier;
            }

            /// <summary>
            /// Reverses Apply from the current health, then resets AppliedMultiplier to 1 so a
            /// later Apply treats health as unscaled.
            /// </summary>
            public void Restore()
            {
                if (Damage == null)
                {
                    return;
                }

                float currentHealth = Mathf.Max(0f, Damage.Health);
                float previousMultiplier = Mathf.Max(1f, AppliedMultiplier);
                float baseHealth = previousMultiplier > 0.0001f
                    ? currentHealth / previousMultiplier
                    : BaseHealth;
                Damage.HealthMax = BaseHealthMax;
                if (Damage.Health > 0f)
                {
                    Damage.SendSetHealth(Mathf.Clamp(baseHealth, 0f, BaseHealthMax));
                }

                foreach (RewardEscalationLimbHealthState limb in Limbs)
                {
                    limb.Restore(previousMultiplier);
                }

                AppliedMultiplier = 1f;
            }
        }

        /// <summary>
        /// Baseline attack damage for one balancing block; Apply always multiplies the captured
        /// baseline, so repeated calls at the same stack count do not compound.
        /// </summary>
        private sealed class RewardEscalationBalanceOverride
        {
            public RewardEscalationBalanceOverride(EnemyBalancingDataBlock balance, float baseMeleeAttackDamage, float baseTentacleAttackDamage)
            {
                Balance = balance;
                BaseMeleeAttackDamage = Mathf.Max(0f, baseMeleeAttackDamage);
                BaseTentacleAttackDamage = Mathf.Max(0f, baseTentacleAttackDamage);
            }

            public EnemyBalancingDataBlock Balance { get; }

            public float BaseMeleeAttackDamage { get; }

            public float BaseTentacleAttackDamage { get; }

            public void Apply(float multiplier)
            {
                if (Balance == null)
                {
                    return;
                }

                multiplier = Mathf.Max(1f, multiplier);
                Balance.MeleeAttackDamage = BaseMeleeAttackDamage * multiplier;
                Balance.TentacleAttackDamage = BaseTentacleAttackDamage * multiplier;
            }

            public void Restore()
            {
                if (Balance == null)
                {
                    return;
                }

                Balance.MeleeAttackDamage = BaseMeleeAttackDamage;
                Balance.TentacleAttackDamage = BaseTentacleAttackDamage;
            }
        }

        public static int Stacks => _stacks;

        /// <summary>
        /// Number of tracked enemies plus tracked balancing blocks.
        /// </summary>
        public static int RuntimeStateCount => EnemyHealthOverrides.Count + BalanceOverrides.Count;

        /// <summary>
        /// Non-positive counts are ignored. The log reports the stacks actually added, which can be
        /// fewer than count once the total saturates at int.MaxValue.
        /// </summary>
        public static void AddStacks(int count, string source)
        {
            if (count <= 0)
            {
                return;
            }

            int previousStacks = _stacks;
            _stacks = AddStacksUnbounded(_stacks, count);
            RefreshOverrides();
            RogueLogger.Info($"[RewardEscalation] Added {Math.Max(0, _stacks - previousStacks)} stack(s) from {source}. Stacks={_stacks}, enemy damage +{GetEnemyDamagePercent():P0}, effective enemy health +{GetEnemyHealthPercent():P0} (health cap {MaxHealthStacks} stacks).");
        }

        /// <summary>
        /// Negative counts become 0; an unchanged count returns early, skipping the refresh and the
        /// log.
        /// </summary>
        public static void SetStacks(int count, string source)
        {
            count = Math.Max(0, count);
            if (_stacks == count)
            {
                return;
            }

            _stacks = count;
            RefreshOverrides();
            RogueLogger.Info($"[RewardEscalation] Synced stacks from {source}. Stacks={_stacks}, enemy damage +{GetEnemyDamagePercent():P0}, effective enemy health +{GetEnemyHealthPercent():P0} (health cap {MaxHealthStacks} stacks).");
        }

        /// <summary>
        /// Empty when there are no stacks; otherwise, at 4 stacks for example, it shows damage +20%
        /// and health +12%.
        /// </summary>
        public static string GetStatusText()
        {
            if (_stacks <= 0)
            {
                return string.Empty;
            }

            return RogueLocalization.Format("Enemy damage +{0:0.#}%\nEnemy health +{1:0.#}%", "敌人伤害 +{0:0.#}%\n敌人生命 +{1:0.#}%", GetEnemyDamagePercent() * 100f, GetEnemyHealthPercent() * 100f);
        }

        /// <summary>
        /// Baselines are written back and tracking is cleared before the count is zeroed.
        /// </summary>
        public static void Reset()
        {
            RestoreOverrides();
            _stacks = 0;
        }

        /// <summary>
        /// The stack count is left as it is, so later TryApplyToEnemy calls capture fresh baselines
        /// from the restored values.
        /// </summary>
        public static void RestoreOverrides()
        {
            if (EnemyHealthOverrides.Count > 0)
            {
                foreach (RewardEscalationEnemyHealthState state in EnemyHealthOverrides.Values)
                {
                    state.Restore();
                }

                EnemyHealthOverrides.Clear();
            }

            if (BalanceOverrides.Count > 0)
            {
                foreach (RewardEscalationBalanceOverride state in BalanceOverrides.Values)
                {
                    state.Restore();
                }

                BalanceOverrides.Clear();
            }
        }

        /// <summary>
        /// Does nothing with zero stacks or when the enemy is not a live candidate; health and
        /// attack are applied separately, each catching its own errors.
        /// </summary>
        public static void TryApplyToEnemy(EnemyAgent enemy)
        {
            if (_stacks <= 0 || !IsCandidate(enemy))
            {
                return;
            }

            TryApplyHealth(enemy);
            TryApplyAttack(enemy.EnemyBalancingData);
        }

        /// <summary>
        /// Drops the entry without restoring health; 0 is skipped because it is the no-key value.
        /// </summary>
        public static void ForgetEnemyHealth(ulong enemyInstanceId)
        {
            if (enemyInstanceId == 0)
            {
                return;
            }

            EnemyHealthOverrides.Remove(enemyInstanceId);
        }

        private static void TryApplyHealth(EnemyAgent enemy)
        {
            if (enemy?.Damage == null)
            {
                return;
            }

            try
            {
                ulong key = GetEnemyInstanceId(enemy, enemy.Damage);
                // Key 0 means there is no usable id, and such an enemy is left unscaled.
                if (key == 0)
                {
                    return;
                }

                // Only the first sighting captures a baseline; later calls reuse the entry, so
                // already scaled values are never taken as the baseline.
                if (!EnemyHealthOverrides.TryGetValue(key, out RewardEscalationEnemyHealthState state))
                {
                    state = new RewardEscalationEnemyHealthState(
                        enemy.Damage,
                        Mathf.Max(0.1f, enemy.Damage.HealthMax),
                        Mathf.Max(0f, enemy.Damage.Health),
                        CaptureLimbs(enemy));
                    EnemyHealthOverrides[key] = state;
                }

                state.Apply(GetEnemyHealthMultiplier());
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[RewardEscalation] Failed to apply enemy health reinforcement.", ex);
            }
        }

        private static void TryApplyAttack(EnemyBalancingDataBlock balance)
        {
            if (balance == null)
            {
                return;
            }

            try
            {
                int balanceKey = GetBalanceKey(balance);
                // A hash of 0 is treated as having no key, so the block is not scaled.
                if (balanceKey == 0)
                {
                    return;
                }

                // The baseline is captured once per block, before any scaling is written into it.
                if (!BalanceOverrides.TryGetValue(balanceKey, out RewardEscalationBalanceOverride state))
                {
                    state = new RewardEscalationBalanceOverride(
                        balance,
                        balance.MeleeAttackDamage,
                        balance.TentacleAttackDamage);
                    BalanceOverrides[balanceKey] = state;
                }

                state.Apply(GetEnemyDamageMultiplier());
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[RewardEscalation] Failed to apply enemy attack reinforcement.", ex);
            }
        }

        /// <summary>
        /// Reapplies the current multipliers to every tracked entry. Dead enemies are removed
        /// without being restored, and their keys are collected first so the dictionary is not
        /// changed during enumeration.
        /// </summary>
        private static void RefreshOverrides()
        {
            float healthMultiplier = GetEnemyHealthMultiplier();
            ExpiredEnemyKeys.Clear();
            foreach (KeyValuePair<ulong, RewardEscalationEnemyHealthState> entry in EnemyHealthOverrides)
            {
                RewardEscalationEnemyHealthState state = entry.Value;
                if (!state.IsAlive)
                {
                    ExpiredEnemyKeys.Add(entry.Key);
                    continue;
                }

                state.Apply(healthMultiplier);
            }

            foreach (ulong key in ExpiredEnemyKeys)
            {
                EnemyHealthOverrides.Remove(key);
            }

            ExpiredEnemyKeys.Clear();

            float damageMultiplier = GetEnemyDamageMultiplier();
            foreach (RewardEscalationBalanceOverride state in BalanceOverrides.Values)
            {
                state.Apply(damageMultiplier);
            }
        }

        private static int GetBalanceKey(EnemyBalancingDataBlock balance)
        {
            // Returns 0 for a null block, which callers treat as no key.
            return balance?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Records a baseline for each non-null limb. If reading the limbs throws, the limbs
        /// gathered so far are returned and a warning is logged, so the body is still scaled.
        /// </summary>
        private static List<RewardEscalationLimbHealthState> CaptureLimbs(EnemyAgent enemy)
        {
            var limbs = new List<RewardEscalationLimbHealthState>();
            try
            {
                Il2CppReferenceArray<Dam_EnemyDamageLimb> limbArray = enemy.Damage?.DamageLimbs;
                if (limbArray == null)
                {
                    return limbs;
                }

                foreach (Dam_EnemyDamageLimb limb in limbArray)
                {
                    if (limb == null)
                    {
                        continue;
                    }

                    limbs.Add(new RewardEscalationLimbHealthState(
                        limb,
                        Mathf.Max(0.1f, limb.m_healthMax),
                        Mathf.Max(0f, limb.m_health)));
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Warning("[RewardEscalation] Failed to capture enemy limb health baseline: " + ex.Message);
            }

            return limbs;
        }

        private static float GetEnemyDamageMultiplier()
        {
            return 1f + EnemyDamagePerStack * Mathf.Max(0, _stacks);
        }

        /// <summary>
        /// Example: 15 stacks are capped at 10, giving 1.3; negative stacks count as 0.
        /// </summary>
        private static float GetEnemyHealthMultiplier()
        {
            int cappedStacks = Mathf.Min(MaxHealthStacks, Mathf.Max(0, _stacks));
            return 1f + EnemyHealthPerStack * cappedStacks;
        }

        /// <summary>
        /// Saturating add. Example: current int.MaxValue - 3 plus amount 5 returns int.MaxValue
        /// instead of wrapping to a negative number.
        /// </summary>
        private static int AddStacksUnbounded(int current, int amount)
        {
            if (amount <= 0)
            {
                return Math.Max(0, current);
            }

            if (current >= int.MaxValue - amount)
            {
                return int.MaxValue;
            }

            return Math.Max(0, current + amount);
        }

        private static float GetEnemyDamagePercent()
        {
            return GetEnemyDamageMultiplier() - 1f;
        }

        private static float GetEnemyHealthPercent()
        {
            return GetEnemyHealthMultiplier() - 1f;
        }

        /// <summary>
        /// Alive is checked first; if reading Damage.Health throws, the enemy still counts as a
        /// candidate, because TryApplyHealth guards its own work.
        /// </summary>
        private static bool IsCandidate(EnemyAgent enemy)
        {
            if (enemy == null || !enemy.Alive)
            {
                return false;
            }

            try
            {
                return enemy.Damage != null && enemy.Damage.Health > 0f;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Uses the enemy's instance id when enemy is non-null; otherwise it tries the damage
        /// component's base agent, then the component itself, and finally returns 0.
        /// </summary>
        private static ulong GetEnemyInstanceId(EnemyAgent enemy, Dam_EnemyDamageBase damageBase)
        {
            if (enemy != null)
            {
                return ToStableUnityKey(enemy.GetInstanceID());
            }

            if (damageBase != null)
            {
                Agent baseAgent = damageBase.GetBaseAgent();
                if (baseAgent != null)
                {
                    return ToStableUnityKey(baseAgent.GetInstanceID());
                }

                return ToStableUnityKey(damageBase.GetInstanceID());
            }

            return 0;
        }

        /// <summary>
        /// Casts the int to uint and then widens it, so negative ids become distinct positive keys
        /// (-2 becomes 4294967294) while 0 stays the no-key value.
        /// </summary>
        private static ulong ToStableUnityKey(int instanceId)
        {
            return instanceId == 0 ? 0UL : unchecked((uint)instanceId);
        }
    }
}
