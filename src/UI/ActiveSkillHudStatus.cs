/*
 * Holds one immutable snapshot of a single skill's HUD state, filled in by the game side and only
 * read by the UI. The constructor clamps the counters and timers so readers get sane ranges:
 * charges and remaining times are never negative, and both totals are at least 0.1.
 * DisplayPriority and HasValue are derived from the stored flags and the skill id, not stored
 * themselves.
 */
using UnityEngine;

namespace QualeTra.UI
{
    /// <summary>
    /// HUD 顶部技能条的一份冻结快照。状态由游戏侧职业逻辑提供，UI 只读取该快照以避免反向依赖。
    /// </summary>
    public readonly struct ActiveSkillHudStatus
    {
        public ActiveSkillHudStatus(string skillId,
                                    string skillName,
                                    string stateText,
                                    bool isReady,
                                    bool isActive,
                                    bool isLocked,
                                    float cooldownRemaining,
                                    float cooldownTotal,
                                    float activeRemaining,
                                    float activeTotal,
                                    Color accentColor,
                                    int skillOrder = 0,
                                    int charges = 0,
                                    int maxCharges = 0)
        {
            // 缺省 charges=0 / maxCharges=0 表示「单次消耗型」技能；多次消耗型技能必须显式传入 maxCharges>1。
            Charges   = Mathf.Max(0, charges);
            // A negative maxCharges is stored as 0, so IsMultiCharge stays false unless more than
            // one charge is passed.
            MaxCharges = Mathf.Max(0, maxCharges);
            SkillId = skillId;
            SkillName = skillName;
            StateText = stateText;
            IsReady = isReady;
            IsActive = isActive;
            IsLocked = isLocked;
            CooldownRemaining = Mathf.Max(0f, cooldownRemaining);
            // The 0.1 floor keeps any remaining/total ratio from dividing by zero; a cooldownTotal
            // of 0 with cooldownRemaining 0 yields 0.1 and a ratio of 0.
            CooldownTotal = Mathf.Max(0.1f, cooldownTotal);
            ActiveRemaining = Mathf.Max(0f, activeRemaining);
            ActiveTotal = Mathf.Max(0.1f, activeTotal);
            AccentColor = accentColor;
            SkillOrder = skillOrder;
        }

        /// <summary>当前充能层数。</summary>
        public int Charges { get; }

        /// <summary>最大充能层数；0/1 都按单次消耗型处理。</summary>
        public int MaxCharges { get; }

        /// <summary>是否应当走多层 pip 皮肤。</summary>
        public bool IsMultiCharge => MaxCharges > 1;

        /// <summary>
        /// Ranks the slot as 3 active, 2 ready, 1 unlocked but not ready, 0 locked. Checks run in
        /// that order, so a skill flagged both active and locked still returns 3.
        /// </summary>
        public int DisplayPriority
        {
            get
            {
                if (IsActive) return 3;
                if (IsReady) return 2;
                return IsLocked ? 0 : 1;
            }
        }

        public string SkillId { get; }
        public string SkillName { get; }
        public string StateText { get; }
        public bool IsReady { get; }
        public bool IsActive { get; }
        public bool IsLocked { get; }
        public float CooldownRemaining { get; }
        public float CooldownTotal { get; }
        public float ActiveRemaining { get; }
        public float ActiveTotal { get; }
        public Color AccentColor { get; }
        public int SkillOrder { get; }
        /// <summary>
        /// A null or empty skill id marks an empty slot.
        /// </summary>
        public bool HasValue => !string.IsNullOrEmpty(SkillId);
    }
}
