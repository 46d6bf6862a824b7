/*
 * Holds tunable settings for three active skills as mutable property bags with defaults, plus one
 * state object per skill that records the owning player, the config in use and the timing values
 * driven by a caller's clock. Each state starts with a default config and with HasSkill false.
 * Configure records the owner, swaps in the given config and turns HasSkill on, and that is the
 * only way to turn it on, because its setter is private. The soulfire and orbital laser states
 * judge whether they are running by comparing a caller-supplied time against ActiveUntil, so every
 * time value must come from one clock.
 */
using System;
using Agents;
using Enemies;
using GameData;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using Player;
using UnityEngine;
using Random = UnityEngine.Random;

namespace QualeTra.Runtime.ActiveSkills;

// Soulfire active-skill configuration and runtime state helpers.
public sealed class RogueSoulfireConfig
{
    public string SkillId { get; set; } = "soulfire";
    public float Cooldown { get; set; } = 10f;
    public float Duration { get; set; } = 10f;
    public float Radius { get; set; } = 15f;
    public float AngleDegrees { get; set; } = 60f;
    public float DamagePerSecond { get; set; } = 10f;
    public float TickInterval { get; set; } = 1f;
    public uint VisualItemId { get; set; } = 113u;
    public float VisualSpacing { get; set; } = 3f;
    public bool UseCameraOrigin { get; set; }
    public float CameraForwardOffset { get; set; }

    public string TitleEn { get; set; } = "SOULFIRE";
    public string TitleZh { get; set; } = "灵魂炙焰";
}

public sealed class RogueOrbitalLaserConfig
{
    public float Cooldown { get; set; } = 10f;
    public float Duration { get; set; } = 20f;
    public float SearchRadius { get; set; } = 80f;
    public float BeamRadius { get; set; } = 1.1f;
    public float DamagePerSecond { get; set; } = 20f;
    public float TickInterval { get; set; } = 1f;
    public float RetargetInterval { get; set; } = 0.25f;
    public float MoveSpeed { get; set; } = 5f;
}

public sealed class RoguePunishmentConfig
{
    public float Cooldown { get; set; } = 10f;
    public float SearchRadius { get; set; } = 60f;
    public float JumpRadius { get; set; } = 18f;
    public int MaxJumps { get; set; } = 10;
    public float Damage { get; set; } = 15f;
    public float StaggerDamage { get; set; } = 9999f;
    public float ChainSpeed { get; set; } = 10f;
    public float ArcLifetime { get; set; } = 0.28f;
}

public sealed class RogueSoulfireState
{
    public ulong PlayerId { get; set; }
    /// <summary>
    /// Starts as a default instance, so reads made before Configure get the default values rather
    /// than null.
    /// </summary>
    public RogueSoulfireConfig Config { get; private set; } = new RogueSoulfireConfig();
    /// <summary>
    /// The setter is private: only Configure sets this, and nothing in this class ever turns it
    /// back off.
    /// </summary>
    public bool HasSkill { get; private set; }
    public float ReadyAt { get; set; }
    public float ActiveUntil { get; set; }
    public float NextTickAt { get; set; }
    public float NextSoundAt { get; set; }

    public void Configure(ulong playerId, RogueSoulfireConfig config)
    {
        PlayerId = playerId;
        Config = config;
        HasSkill = true;
    }

    /// <summary>
    /// The check is strict and needs both parts. With ActiveUntil = 20, a time of 19.9 is active
    /// and 20 is not. A fresh state has ActiveUntil 0, so it reads inactive for any non-negative
    /// time even after Configure.
    /// </summary>
    public bool IsActive(float now) => HasSkill && now < ActiveUntil;
}

public sealed class RogueOrbitalLaserState
{
    public ulong PlayerId { get; set; }
    public RogueOrbitalLaserConfig Config { get; private set; } = new RogueOrbitalLaserConfig();
    public bool HasSkill { get; private set; }
    public float ReadyAt { get; set; }
    public float ActiveUntil { get; set; }
    public float NextTickAt { get; set; }
    public float NextRetargetAt { get; set; }
    public ulong TargetKey { get; set; }
    /// <summary>
    /// Holds Unity objects for the beam. Nothing in this class creates or destroys them, and they
    /// stay null until set from outside.
    /// </summary>
    public GameObject? BeamVisual { get; set; }
    public LineRenderer? BeamLine { get; set; }
    public Vector3 BeamCenter { get; set; }
    /// <summary>
    /// A Vector3 cannot be null, so this flag is kept beside BeamCenter to tell an unset centre
    /// apart from a real position at the origin.
    /// </summary>
    public bool HasBeamCenter { get; set; }
    public float LastBeamUpdateAt { get; set; }

    public void Configure(ulong playerId, RogueOrbitalLaserConfig config)
    {
        PlayerId = playerId;
        Config = config;
        HasSkill = true;
    }

    public bool IsActive(float now) => HasSkill && now < ActiveUntil;
}

/// <summary>
/// Unlike the other two states, this one tracks only a cooldown timestamp and has no active window
/// or IsActive check.
/// </summary>
public sealed class RoguePunishmentState
{
    public ulong PlayerId { get; set; }
    public RoguePunishmentConfig Config { get; private set; } = new RoguePunishmentConfig();
    public bool HasSkill { get; private set; }
    public float ReadyAt { get; set; }

    public void Configure(ulong playerId, RoguePunishmentConfig config)
    {
        PlayerId = playerId;
        Config = config;
        HasSkill = true;
    }
}
