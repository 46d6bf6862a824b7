/*
 * Holds siphon black hole settings with defaults: duration 8, cooldown 30, range and pull radius
 * 20, and pull speed 12.
 */
using System;
using Agents;
using Enemies;
using QualeTra.Networking;
using UnityEngine;
using UnityEngine.AI;

namespace QualeTra.Runtime.ActiveSkills;

public sealed class RogueSiphonBlackHoleConfig
{
    public float Duration { get; set; } = 8f;

    public float Cooldown { get; set; } = 30f;

    public float Range { get; set; } = 20f;

    public float PullRadius { get; set; } = 20f;

    public float PullSpeed { get; set; } = 12f;
}
