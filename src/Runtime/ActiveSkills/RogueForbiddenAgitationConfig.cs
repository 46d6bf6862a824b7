/*
 * Plain settings for a Forbidden Agitation skill, with defaults for duration, cooldown, range,
 * damage, attack rate, heal per hit and a 0.50 move-speed fraction; nothing here clamps them.
 */
using GameData;
using QualeTra.Core;
using QualeTra.Localization;
using QualeTra.UI;
using UnityEngine;

namespace QualeTra.Runtime.ActiveSkills
{
    public sealed class RogueForbiddenAgitationConfig
    {
        public float Duration { get; set; } = 10f;
        public float Cooldown { get; set; } = 60f;
        public float Range { get; set; } = 30f;
        public float Damage { get; set; } = 10f;
        public float AttacksPerSecond { get; set; } = 15f;
        public float HealPerHit { get; set; } = 5f;
        public float MoveSpeedPercent { get; set; } = 0.50f;
    }
}
