/*
 * Holds tunable values for a fire-coverage active skill as a mutable settings object with
 * defaults. The values cover projectile count and damage, timing between shots, a target area
 * ahead of the player given by forward min/max and width, a flight-time range, and min/max throw
 * forces. Nothing here clamps or checks them, and each min/max pair is two separate properties, so
 * nothing keeps min at or below max.
 */
using System;
using Agents;
using Enemies;
using GameData;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using Player;
using SNetwork;
using UnityEngine;
using Random = UnityEngine.Random;

namespace QualeTra.Runtime.ActiveSkills;

public sealed class RogueFireCoverageConfig
{
    public float Cooldown { get; set; } = 35f;
    public int ProjectileCount { get; set; } = 20;
    public int ProjectilesPerShot { get; set; } = 1;
    public float Damage { get; set; } = 10f;
    public float Radius { get; set; } = 4f;
    public float ShotInterval { get; set; } = 0.08f;
    public float ForwardSpacing { get; set; } = 1.8f;
    public float HorizontalSpread { get; set; } = 4f;
    public float CoverageForwardMin { get; set; } = 7f;
    public float CoverageForwardMax { get; set; } = 25f;
    public float CoverageWidth { get; set; } = 7f;
    public float CoverageFlightTimeMin { get; set; } = 0.8f;
    public float CoverageFlightTimeMax { get; set; } = 1.45f;
    public float VerticalArc { get; set; } = 0.55f;
    public float ThrowForwardForceMin { get; set; } = 11f;
    public float ThrowForwardForceMax { get; set; } = 22f;
    public float ThrowUpwardForceMin { get; set; } = 4.5f;
    public float ThrowUpwardForceMax { get; set; } = 10f;
    public float ThrowSideForce { get; set; } = 5.5f;
    /// <summary>
    /// Default is set by casting an integer to the enum type.
    /// </summary>
    public ProjectileType ProjectileType { get; set; } = (ProjectileType)9;
    public uint ItemId { get; set; } = 136u;
    public uint VisualItemId { get; set; } = 113u;
    /// <summary>
    /// Empty by default.
    /// </summary>
    public string VisualTint { get; set; } = string.Empty;
    /// <summary>
    /// Both default to zero.
    /// </summary>
    public float BurstShotDelay { get; set; }
    public float StaggerDamage { get; set; }
}
