/*
 * Speeds up revive progress and, when a revive finishes, gives a timed incoming-damage reduction
 * to both the revived player and the rescuer. This happens only while Active is set and the local
 * player owns the FieldMedic card. The revive target is cached by interaction instance id, first
 * at setup and then on each speed-modified step, and is consumed when the revive completes. Tick
 * sweeps timed slow entries keyed by player id, clearing their modifier source and normalizing
 * move speed. Reset restores the default tuning and empties all cached state.
 */
using System.Collections.Generic;
using QualeTra.Modifiers;
using UnityEngine;

namespace QualeTra.Runtime
{
	public static class FieldMedicRuntime
	{
		/// <summary>
		/// Keyed by the Unity instance id of the revive interaction, so setup, progress and
		/// completion calls for the same interaction find one entry.
		/// </summary>
		private static readonly Dictionary<int, Player.PlayerAgent> ReviveTargetsByInteraction = new Dictionary<int, Player.PlayerAgent>();
		/// <summary>
		/// Player id mapped to the time value after which that player's revived_slow entry is
		/// dropped by RemoveExpiredForcedSlows.
		/// </summary>
		private static readonly Dictionary<ulong, float> ForcedSlowUntil = new Dictionary<ulong, float>();
		/// <summary>
		/// Scratch list reused by RemoveExpiredForcedSlows so the dictionary is never modified
		/// while it is being enumerated.
		/// </summary>
		private static readonly List<ulong> ExpiredPlayers = new List<ulong>();

		public static bool Active { get; set; }
		/// <summary>
		/// Added on top of normal revive speed: 1 means double speed, 0 means unchanged.
		/// </summary>
		public static float ReviveSpeedPercent { get; set; } = 1f;
		public static float RevivedMoveSpeedPercent { get; set; } = 0f;
		public static float DebuffSeconds { get; set; } = 0f;
		/// <summary>
		/// Treated as a fraction and clamped to 0..1 in ApplyProtection; 0.5 halves incoming
		/// damage.
		/// </summary>
		public static float DamageReductionPercent { get; set; } = 0.5f;
		public static float ProtectionSeconds { get; set; } = 20f;
		public static int StateCount => ForcedSlowUntil.Count;
		public static bool HasPendingForcedSlow => ForcedSlowUntil.Count > 0;

		public static void Reset()
		{
			Active = false;
			ReviveSpeedPercent = 1f;
			RevivedMoveSpeedPercent = 0f;
			DebuffSeconds = 0f;
			DamageReductionPercent = 0.5f;
			ProtectionSeconds = 20f;
			ClearRuntime();
		}

		public static void ClearRuntime()
		{
			ReviveTargetsByInteraction.Clear();
			ForcedSlowUntil.Clear();
			ExpiredPlayers.Clear();
		}

		public static void Tick(float now)
		{
			RemoveExpiredForcedSlows(now);
		}

		/// <summary>
		/// Records the setup owner as this interaction's target; a later CacheReviveTarget call for
		/// the same interaction overwrites it.
		/// </summary>
		public static void OnReviveSetup(Interact_Revive interaction, Player.PlayerAgent owner)
		{
			if (interaction == null || owner == null) return;
			RogueGameplayRuntime.RegisterPlayer(owner);
			ReviveTargetsByInteraction[interaction.GetInstanceID()] = owner;
			Core.RogueLogger.Info($"[FieldMedic] Cached revive target from setup: player {RogueGameplayRuntime.GetPlayerId(owner)}.");
		}

		/// <summary>
		/// Returns the scaled progress step for the card owner, e.g. deltaTime 0.02 with
		/// ReviveSpeedPercent 1 gives 0.02 * 2 = 0.04. A negative percent clamps to 0, so speed
		/// never drops below normal, and other players get deltaTime unchanged.
		/// </summary>
		public static float ModifyReviveSpeed(Interact_Revive interaction, Player.PlayerAgent source, float deltaTime)
		{
			if (!Active || source == null || !RogueGameplayRuntime.IsLocalCardEffectOwner("FieldMedic", source)) return deltaTime;
			CacheReviveTarget(interaction, source);
			return deltaTime * (1f + Mathf.Max(0f, ReviveSpeedPercent));
		}

		public static void OnReviveCompleted(Interact_Revive interaction, Player.PlayerAgent source)
		{
			if (!Active || interaction == null || source == null || !RogueGameplayRuntime.IsLocalCardEffectOwner("FieldMedic", source)) return;
			Player.PlayerAgent target = ResolveReviveTarget(interaction, source);
			// With no distinct target, only the rescuer's move speed is reset and no protection is
			// granted.
			if (target == null)
			{
				RestoreRescuerMoveSpeed(source);
				return;
			}
			RogueGameplayRuntime.RegisterPlayer(target);
			ulong targetId = RogueGameplayRuntime.GetPlayerId(target);
			// Each player's modifier uses a source id that contains that player's id, so the two
			// calls do not share an entry.
			ApplyProtection(target);
			ApplyProtection(source);
			RestoreRescuerMoveSpeed(source);
			Core.RogueLogger.Info($"[FieldMedic] Player {targetId} revived by {FormatPlayerDebug(source)}. Both players take {DamageReductionPercent:P0} less damage for {ProtectionSeconds:0.#}s.");
		}

		private static void ApplyProtection(Player.PlayerAgent player)
		{
			// Example: DamageReductionPercent 0.5 and ProtectionSeconds 20 give Percent -0.5
			// expiring at Time.time + 20; a zero or negative setting skips the modifier entirely.
			if (player == null || DamageReductionPercent <= 0f || ProtectionSeconds <= 0f) return;
			RogueGameplayRuntime.RegisterPlayer(player);
			ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
			RogueGameplayRuntime.Modifiers?.AddOrReplace(new RogueModifier
			{
				SourceId = $"card:FieldMedic:{playerId}:protection",
				Kind = RogueModifierKind.IncomingDamage,
				Percent = -Mathf.Clamp01(DamageReductionPercent),
				Stacks = 1,
				ExpiresAt = Time.time + ProtectionSeconds
			});
		}

		/// <summary>
		/// Skips caching when the interaction target is the rescuer, so the rescuer is never stored
		/// as its own revive target.
		/// </summary>
		private static void CacheReviveTarget(Interact_Revive interaction, Player.PlayerAgent source)
		{
			if (interaction == null) return;
			Player.PlayerAgent target = interaction.m_interactTargetAgent;
			if (target == null) return;
			if (source != null && IsSamePlayer(target, source)) return;
			ReviveTargetsByInteraction[interaction.GetInstanceID()] = target;
		}

		/// <summary>
		/// Prefers the cached target, removing it once used so it cannot carry into a later revive,
		/// then falls back to the live interaction target. Returns null when both are missing or
		/// resolve to the source player.
		/// </summary>
		private static Player.PlayerAgent ResolveReviveTarget(Interact_Revive interaction, Player.PlayerAgent source)
		{
			int interactionId = interaction.GetInstanceID();
			if (ReviveTargetsByInteraction.TryGetValue(interactionId, out Player.PlayerAgent cached))
			{
				if (cached != null && (source == null || !IsSamePlayer(cached, source)))
				{
					ReviveTargetsByInteraction.Remove(interactionId);
					return cached;
				}
			}
			Player.PlayerAgent interactTarget = interaction.m_interactTargetAgent;
			if (interactTarget != null && (source == null || !IsSamePlayer(interactTarget, source)))
			{
				return interactTarget;
			}
			Core.RogueLogger.Info("[FieldMedic] Revive target resolved to source or null; skipped revived-player slow to avoid slowing the rescuer.");
			return null;
		}

		/// <summary>
		/// Clears the revived_slow modifier source and any pending expiry for this player, then
		/// forces normal move speed at once.
		/// </summary>
		private static void RestoreRescuerMoveSpeed(Player.PlayerAgent player)
		{
			if (player == null) return;
			ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
			RogueGameplayRuntime.Modifiers?.ClearSource($"card:FieldMedic:{playerId}:revived_slow");
			ForcedSlowUntil.Remove(playerId);
			RogueGameplayRuntime.ForceNormalizePlayerMoveSpeed(playerId, player);
			Core.RogueLogger.Info($"[FieldMedic] Restored rescuer/source player {playerId} move speed to normal for {DebuffSeconds:0.#}s.");
		}

		/// <summary>
		/// Works in two passes, collecting expired ids and then removing them. The strict
		/// comparison keeps an entry whose time equals now until the next tick. Move speed is only
		/// normalized for players RogueGameplayRuntime still knows.
		/// </summary>
		private static void RemoveExpiredForcedSlows(float now)
		{
			if (ForcedSlowUntil.Count == 0) return;
			ExpiredPlayers.Clear();
			foreach (KeyValuePair<ulong, float> pair in ForcedSlowUntil)
			{
				if (now > pair.Value)
				{
					ExpiredPlayers.Add(pair.Key);
				}
			}
			foreach (ulong playerId in ExpiredPlayers)
			{
				ForcedSlowUntil.Remove(playerId);
				RogueGameplayRuntime.Modifiers?.ClearSource($"card:FieldMedic:{playerId}:revived_slow");
				if (RogueGameplayRuntime.TryGetKnownPlayer(playerId, out Player.PlayerAgent player) && player != null)
				{
					RogueGameplayRuntime.ForceNormalizePlayerMoveSpeed(playerId, player);
				}
				Core.RogueLogger.Info($"[FieldMedic] Revived-player slow expired for player {playerId}.");
			}
			ExpiredPlayers.Clear();
		}

		/// <summary>
		/// Compares by the player id from RogueGameplayRuntime, not by object reference.
		/// </summary>
		private static bool IsSamePlayer(Player.PlayerAgent left, Player.PlayerAgent right)
		{
			return RogueGameplayRuntime.GetPlayerId(left) == RogueGameplayRuntime.GetPlayerId(right);
		}

		private static string FormatPlayerDebug(Player.PlayerAgent player)
		{
			if (player == null) return "null";
			return $"{RogueGameplayRuntime.GetPlayerId(player)}(slot={player.PlayerSlotIndex}, agent={player.GameObjectID}, unity={player.GetInstanceID()})";
		}
	}
}
