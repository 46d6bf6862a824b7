/*
 * Collects the fire coverage tuning from the card effect's parameters into a config and arms the
 * fire coverage runtime for the local player. The Player namespace supplies the ProjectileType
 * enum, which is read by name with a default. The item and visual ids are read as integers and
 * cast to uint before they are stored in the config.
 */
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Runtime.ActiveSkills;
using Player;

namespace QualeTra.Effects;

public sealed class FireCoverageEffect : IRogueEffect
{
    public string Type => "FireCoverage";

    public void Apply(RogueCardEffect effect, RogueCard sourceCard, RogueState state)
    {
        // HorizontalSpread is read twice: once for its own field, with a default of 4, and again
        // as the fallback for CoverageWidth, with a default of 7. With neither key set, the width
        // is 7 while the spread is 4. If only HorizontalSpread is set, for example to 5, both
        // fields become 5. An explicit CoverageWidth overrides the spread for the width alone. The
        // inner lookup runs on every call because it is an ordinary argument. VisualTint defaults
        // to an empty string.
        RogueFireCoverageRuntime.ArmForLocalPlayer(new RogueFireCoverageConfig
        {
            Cooldown = EffectParameters.GetFloat(effect, "Cooldown", 35f),
            ProjectileCount = EffectParameters.GetInt(effect, "ProjectileCount", 20),
            ProjectilesPerShot = EffectParameters.GetInt(effect, "ProjectilesPerShot", 1),
            Damage = EffectParameters.GetFloat(effect, "Damage", 10f),
            Radius = EffectParameters.GetFloat(effect, "Radius", 4f),
            StaggerDamage = EffectParameters.GetFloat(effect, "StaggerDamage", 0f),
            ShotInterval = EffectParameters.GetFloat(effect, "ShotInterval", 0.08f),
            ForwardSpacing = EffectParameters.GetFloat(effect, "ForwardSpacing", 1.8f),
            HorizontalSpread = EffectParameters.GetFloat(effect, "HorizontalSpread", 4f),
            CoverageForwardMin = EffectParameters.GetFloat(effect, "CoverageForwardMin", 7f),
            CoverageForwardMax = EffectParameters.GetFloat(effect, "CoverageForwardMax", 25f),
            CoverageWidth = EffectParameters.GetFloat(effect, "CoverageWidth", EffectParameters.GetFloat(effect, "HorizontalSpread", 7f)),
            CoverageFlightTimeMin = EffectParameters.GetFloat(effect, "CoverageFlightTimeMin", 0.8f),
            CoverageFlightTimeMax = EffectParameters.GetFloat(effect, "CoverageFlightTimeMax", 1.45f),
            VerticalArc = EffectParameters.GetFloat(effect, "VerticalArc", 0.55f),
            BurstShotDelay = EffectParameters.GetFloat(effect, "BurstShotDelay", 0f),
            ThrowForwardForceMin = EffectParameters.GetFloat(effect, "ThrowForwardForceMin", 11f),
            ThrowForwardForceMax = EffectParameters.GetFloat(effect, "ThrowForwardForceMax", 22f),
            ThrowUpwardForceMin = EffectParameters.GetFloat(effect, "ThrowUpwardForceMin", 4.5f),
            ThrowUpwardForceMax = EffectParameters.GetFloat(effect, "ThrowUpwardForceMax", 10f),
            ThrowSideForce = EffectParameters.GetFloat(effect, "ThrowSideForce", 5.5f),
            ProjectileType = EffectParameters.GetEnum(effect, "ProjectileType", ProjectileType.WeakPlayerDropItem),
            ItemId = (uint)EffectParameters.GetInt(effect, "ItemId", 136),
            VisualItemId = (uint)EffectParameters.GetInt(effect, "VisualItemId", 113),
            VisualTint = EffectParameters.GetString(effect, "VisualTint", string.Empty)
        });
    }
}
