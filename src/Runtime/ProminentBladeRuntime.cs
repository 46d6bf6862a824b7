/*
 * Fires a travelling sword wave from the local player's melee weapon after a fully charged heavy
 * swing, and tints that weapon blue. The charge hooks record a per-player ready-until time. The
 * attack-start and damage hooks consume that record, or fall back on the charge ratio or the
 * damage threshold, and then call TryReleaseSwordWave. That method applies a per-player cooldown,
 * plays a sound and adds an ActiveSwordWave to a shared list. Tick must run every frame to advance
 * each wave until a wall, its pierce limit, its range or its owner's death ends it. Arm must run
 * before any hook does work, and Reset clears all per-player state and live waves.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using Gear;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using QualeTra.Core;
using Player;
using UnityEngine;

namespace QualeTra.Runtime
{
    // A full-charge heavy swing releases a travelling blue sword wave. It advances in short steps, and small
    // world-collision checks let it dissipate on walls. Each wave owns its own visual, lifetime, candidate list,
    // and pierce count, so several waves can be in flight at the same time without sharing hits.
    public static class ProminentBladeRuntime
    {
        // Checks for wall/floor/object collision while travelling. Enemy hits are resolved in slices at this
        // interval rather than every frame.
        private const float SwordWaveDamageCheckInterval = 0.05f;
        /// <summary>
        /// Longest forward span, in metres, that one damage slice covers; a larger advance is
        /// split, so travelling from 0 to 5 m gives slices 0–2.25, 2.25–4.5 and 4.5–5.
        /// </summary>
        private const float SwordWaveMaxDamageStepDistance = 2.25f;
        /// <summary>
        /// Per-player Time.time before which TryReleaseSwordWave refuses a new wave; each release
        /// sets it to now plus TriggerCooldown.
        /// </summary>
        private static readonly Dictionary<ulong, float> ReadyAtByPlayer = new Dictionary<ulong, float>();
        /// <summary>
        /// Per-player deadline until which a recorded full charge counts; written by the charge
        /// hooks and removed when OnMeleeHeavyAttackStarted or ConsumeRecentFullCharge uses it.
        /// </summary>
        private static readonly Dictionary<ulong, float> FullChargeReadyUntilByPlayer = new Dictionary<ulong, float>();
        /// <summary>
        /// Instance IDs of weapons that already carry the blue overlay, so TickMeleeWeapon builds
        /// it once per weapon until Reset clears the set.
        /// </summary>
        private static readonly HashSet<int> DecoratedWeapons = new HashSet<int>();
        /// <summary>
        /// Scratch set for a single DamageTargetsInSlice call that keeps one enemy from entering
        /// TargetBuffer twice in a slice; it is cleared at the start and end of each call, so it
        /// holds nothing between calls.
        /// </summary>
        private static readonly HashSet<int> TargetIds = new HashSet<int>();
        /// <summary>
        /// Reused per slice to avoid allocating; its contents are only meaningful while
        /// DamageTargetsInSlice is running.
        /// </summary>
        private static readonly List<SwordWaveTarget> TargetBuffer = new List<SwordWaveTarget>();
        /// <summary>
        /// Every wave in flight; Tick removes a wave once it reports it is finished, and
        /// ClearActiveSwordWaves destroys them all.
        /// </summary>
        private static readonly List<ActiveSwordWave> ActiveSwordWaves = new List<ActiveSwordWave>();
        /// <summary>
        /// Case-insensitive name substrings: any renderer or light under the weapon whose object
        /// name contains one of them is switched off, so "Flame_Core" matches through "flame".
        /// </summary>
        private static readonly string[] FallbackFlameNameTokens =
        {
            "flame",
            "ember",
            "hot",
            "amber",
            "red"
        };
        /// <summary>
        /// Holds the clamped config from Arm, or a default instance before Arm and after Reset.
        /// </summary>
        private static ProminentBladeConfig _config = new ProminentBladeConfig();
        /// <summary>
        /// Cached world layer mask; 0 means not yet resolved, so GetSwordWaveWorldMask repeats the
        /// lookup for as long as it stays 0.
        /// </summary>
        private static int _swordWaveWorldMask;
        /// <summary>
        /// Single material shared by all LineRenderers, created on first use; Reset does not
        /// release it.
        /// </summary>
        private static Material s_sharedLineMaterial;

        public static bool Active { get; private set; }

        public static void Arm(ProminentBladeConfig config)
        {
            // The config is clamped before it is stored, so later code can rely on ranges such as
            // a pierce count of at least 1 and a speed of at least 1 m/s.
            _config = NormalizeConfig(config);
            Active = true;
            RogueLogger.Info($"[ProminentBlade] Armed. Damage={_config.SwordWaveDamage:0.#}, range={_config.SwordWaveRange:0.#}m, width={_config.SwordWaveWidth:0.##}m, speed={_config.SwordWaveSpeed:0.#}m/s, pierce={_config.SwordWavePierceCount}.");
        }

        public static void Reset()
        {
            // Waves still in flight get their visuals destroyed before the list is emptied, so
            // nothing is left in the scene. Zeroing the mask forces a fresh layer lookup after the
            // next Arm.
            Active = false;
            ReadyAtByPlayer.Clear();
            FullChargeReadyUntilByPlayer.Clear();
            DecoratedWeapons.Clear();
            ClearActiveSwordWaves();
            _config = new ProminentBladeConfig();
            _swordWaveWorldMask = 0;
        }

        public static void TrackChargeState(MWS_ChargeUp chargeState)
        {
            // Only the local player's matching melee weapon gets past this check, because
            // IsProminentBladeWeapon rejects non-local owners.
            if (!Active || chargeState?.m_weapon == null || !IsProminentBladeWeapon(chargeState.m_weapon))
            {
                return;
            }

            try
            {
                Player.PlayerAgent player = chargeState.m_weapon.Owner;
                if (player == null)
                {
                    return;
                }

                ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
                // A player id of 0 means no usable player everywhere in this class; players who do
                // not hold the card effect are ignored.
                if (playerId == 0 || !IsProminentBladeOwner(player))
                {
                    return;
                }

                // Only a charge at or past FullChargeElapsedSeconds writes a record; a shorter
                // charge leaves any earlier record untouched. With a threshold of 0.8 s and a
                // window of 0.5 s, elapsed 0.9 s at Time.time 100 gives readyUntil 100.5, and
                // every later call while charging pushes it forward.
                float elapsed = Mathf.Max(0f, chargeState.m_elapsed);
                if (elapsed < _config.FullChargeElapsedSeconds)
                {
                    return;
                }

                FullChargeReadyUntilByPlayer[playerId] = Time.time + _config.FullChargeReadyWindow;
                RogueLogger.InfoRateLimited(
                    $"ProminentBladeCharge:{playerId}",
                    $"[ProminentBlade] Full-charge state recorded. Elapsed={elapsed:0.00}s threshold={_config.FullChargeElapsedSeconds:0.00}s.",
                    1f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[ProminentBlade] Failed to track melee charge state.", ex);
            }
        }

        public static bool IsFullChargeMeleeDamage(float damage)
        {
            // Pure threshold test on a damage value that reads no per-player state; it only
            // returns false while the runtime is disarmed.
            if (!Active || damage < _config.FullChargeDamageThreshold)
            {
                return false;
            }

            RogueLogger.InfoRateLimited(
                "ProminentBladeDamageThreshold",
                $"[ProminentBlade] Accepted melee damage as full-charge fallback. Damage={damage:0.##}, threshold={_config.FullChargeDamageThreshold:0.##}.",
                1f);
            return true;
        }

        public static bool ConsumeRecentFullCharge(ulong playerId)
        {
            // Unlike the other hooks, ownership is checked here by id, because callers may hold
            // only the id.
            if (!Active || playerId == 0 || !RogueGameplayRuntime.IsLocalCardEffectOwner("ProminentBlade", playerId))
            {
                return false;
            }

            if (!FullChargeReadyUntilByPlayer.TryGetValue(playerId, out float readyUntil))
            {
                return false;
            }

            // The record is removed before the time test, so an expired entry is discarded rather
            // than left to linger; the call is one-shot whatever the result.
            FullChargeReadyUntilByPlayer.Remove(playerId);
            // Accepted only while Time.time is at or before the stored deadline, e.g. readyUntil
            // 100.5 accepts at 100.4 and rejects at 100.6.
            bool accepted = Time.time <= readyUntil;
            RogueLogger.InfoRateLimited(
                $"ProminentBladeConsumeCharge:{playerId}",
                $"[ProminentBlade] Melee hit consumed tracked charge. Accepted={accepted} remaining={readyUntil - Time.time:0.00}s.",
                0.5f);
            return accepted;
        }

        public static void TrackChargeRelease(MWS_ChargeUp chargeState)
        {
            if (!Active || chargeState?.m_weapon == null || !IsProminentBladeWeapon(chargeState.m_weapon))
            {
                return;
            }

            // TrackChargeState runs first so that a release at or past the full threshold is
            // recorded by the normal rule before the looser release rule below.
            TrackChargeState(chargeState);

            try
            {
                Player.PlayerAgent player = chargeState.m_weapon.Owner;
                if (player == null)
                {
                    return;
                }

                ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
                if (playerId == 0 || !IsProminentBladeOwner(player))
                {
                    return;
                }

                float elapsed = Mathf.Max(0f, chargeState.m_elapsed);
                // pendingReady is true when the call above has just written a record or when an
                // earlier record is still live.
                bool pendingReady = FullChargeReadyUntilByPlayer.TryGetValue(playerId, out float readyUntil) && Time.time <= readyUntil;
                // A release is also accepted at 85% of the threshold, and never below 0.1 s. With
                // a threshold of 0.8 s the cutoff is 0.68 s, so releasing at 0.7 s still records;
                // a live record is refreshed whatever the elapsed time.
                if (!pendingReady && elapsed < Mathf.Max(0.1f, _config.FullChargeElapsedSeconds * 0.85f))
                {
                    return;
                }

                // Hold-release charge can reach full several frames before AttackState_Enter fires.
                // Track that recent full-charge release so the melee attack-entry hook can consume it.
                FullChargeReadyUntilByPlayer[playerId] = Time.time + _config.FullChargeReadyWindow;
                RogueLogger.InfoRateLimited(
                    $"ProminentBladeRelease:{playerId}",
                    $"[ProminentBlade] Charge release recorded. Elapsed={elapsed:0.00}s tracked={pendingReady} readyWindow={_config.FullChargeReadyWindow:0.00}s.",
                    0.5f);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[ProminentBlade] Failed to track melee charge release.", ex);
            }
        }

        // Fire on attack-entry so the vanilla heavy attack animation plays before the sword wave flies.
        public static void OnMeleeHeavyAttackStarted(MWS_AttackHeavy attackState)
        {
            // This path acts on the attack-entry hook, before any hit, so the wave can fly even
            // when the swing hits nothing.
            if (!Active || attackState?.m_weapon == null || !IsProminentBladeWeapon(attackState.m_weapon))
            {
                return;
            }

            try
            {
                MeleeWeaponFirstPerson weapon = attackState.m_weapon;
                Player.PlayerAgent player = weapon.Owner;
                if (player == null)
                {
                    return;
                }

                ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
                if (playerId == 0 || !IsProminentBladeOwner(player))
                {
                    return;
                }

                // Charge ratio 0..1 from the matching charge-up state, or a 1/0 guess from the
                // damage threshold when that state can't be read.
                float charge = ResolveHeavyAttackCharge(weapon, attackState);
                bool recentFullCharge = FullChargeReadyUntilByPlayer.TryGetValue(playerId, out float readyUntil) && Time.time <= readyUntil;
                // Either a live full-charge record or a charge ratio of at least 0.95 qualifies.
                // For example, elapsed 0.6 s of a 0.8 s maximum gives 0.75, which is rejected
                // unless a record is live.
                if (!recentFullCharge && charge < 0.95f)
                {
                    RogueLogger.InfoRateLimited(
                        $"ProminentBladeHeavyIgnored:{playerId}",
                        $"[ProminentBlade] Heavy swing ignored. charge={charge:0.00}, damage={weapon.m_damageToDeal:0.##}.",
                        1f);
                    return;
                }

                // The record is removed so that the later damage hook cannot consume it for the
                // same swing. That hook can still qualify by damage, but the cooldown in
                // TryReleaseSwordWave blocks a second wave until TriggerCooldown has passed.
                FullChargeReadyUntilByPlayer.Remove(playerId);
                RogueLogger.InfoRateLimited(
                    $"ProminentBladeHeavyRelease:{playerId}",
                    $"[ProminentBlade] Full-charge heavy swing started. charge={charge:0.00}, damage={weapon.m_damageToDeal:0.##}. Releasing travelling sword wave.",
                    0.5f);
                // No enemy has been hit yet, so the primary id is 0; the wave only uses this id in
                // log text.
                TryReleaseSwordWave(player, playerId, 0);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[ProminentBlade] Failed to handle heavy melee swing start.", ex);
            }
        }

        public static void OnMeleeWeaponAttackDamage(MeleeWeaponFirstPerson weapon, MeleeWeaponDamageData data, bool isPush)
        {
            // Pushes never trigger a wave; only real hits of the blade weapon reach the checks
            // below.
            if (!Active || weapon == null || isPush || !IsProminentBladeWeapon(weapon))
            {
                return;
            }

            try
            {
                Player.PlayerAgent player = weapon.Owner;
                if (player == null)
                {
                    return;
                }

                ulong playerId = RogueGameplayRuntime.GetPlayerId(player);
                if (playerId == 0 || !IsProminentBladeOwner(player))
                {
                    return;
                }

                // The tracked charge is consumed first, even when the damage value alone would
                // qualify, so a stale record cannot fire a later swing.
                bool tracked = ConsumeRecentFullCharge(playerId);
                // Fallback for charges the hooks did not see: a pending m_damageToDeal at or above
                // FullChargeDamageThreshold counts as a full charge.
                bool damageIndicatesFullCharge = weapon.m_damageToDeal >= _config.FullChargeDamageThreshold;
                if (!tracked && !damageIndicatesFullCharge)
                {
                    return;
                }

                // The id of the struck enemy, or 0 if none is found; it only appears in the wave's
                // log messages.
                ulong enemyId = ResolveEnemyId(data);
                TryReleaseSwordWave(player, playerId, enemyId);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[ProminentBlade] Failed to handle melee weapon attack damage.", ex);
            }
        }

        public static void TickMeleeWeapon(MeleeWeaponFirstPerson weapon)
        {
            // Runs per frame for the held weapon, so every check here must stay cheap until the
            // one-time decoration happens.
            if (!Active || weapon == null || !IsProminentBladeWeapon(weapon))
            {
                return;
            }

            try
            {
                Player.PlayerAgent player = weapon.Owner;
                ulong playerId = player == null ? 0UL : RogueGameplayRuntime.GetPlayerId(player);
                if (playerId == 0)
                {
                    return;
                }

                if (!IsProminentBladeOwner(player))
                {
                    return;
                }

                // Unity instance IDs identify this particular weapon object, so a re-created
                // weapon object gets a new overlay.
                int instanceId = weapon.GetInstanceID();
                if (DecoratedWeapons.Contains(instanceId))
                {
                    return;
                }

                // The id is recorded before the overlay is built, so an exception while building
                // it is logged once instead of being retried every frame.
                DecoratedWeapons.Add(instanceId);
                ApplyBlueBladeOverlay(weapon);
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[ProminentBlade] Failed to decorate melee weapon visual.", ex);
            }
        }

        public static void Tick(float now)
        {
            // Early exit keeps the per-frame cost near zero when no wave is flying.
            if (ActiveSwordWaves.Count == 0)
            {
                return;
            }

            // Iterating backwards lets RemoveAt drop finished waves without skipping the element
            // that shifts into the freed slot.
            for (int i = ActiveSwordWaves.Count - 1; i >= 0; i--)
            {
                ActiveSwordWave wave = ActiveSwordWaves[i];
                // Each wave compares now against a start time taken from Time.time, so callers
                // must pass a value on that same clock.
                if (wave.Tick(now))
                {
                    continue;
                }

                wave.Destroy();
                ActiveSwordWaves.RemoveAt(i);
            }
        }

        public static void TryReleaseSwordWave(Player.PlayerAgent player, ulong playerId, ulong primaryEnemyId)
        {
            if (!Active || player == null || playerId == 0 || !IsProminentBladeOwner(player))
            {
                return;
            }

            float now = Time.time;
            // Cooldown gate shared by both trigger paths, so an attack-start release and a hit
            // release of one swing yield one wave within TriggerCooldown.
            if (ReadyAtByPlayer.TryGetValue(playerId, out float readyAt) && now < readyAt)
            {
                return;
            }

            // The cooldown is set before anything is spawned, so a release that fails later still
            // uses up the cooldown.
            ReadyAtByPlayer[playerId] = now + _config.TriggerCooldown;
            Vector3 forward = GetPlayerForward(player);
            // GetPlayerForward returns a flat unit vector, so crossing it with up gives a
            // horizontal right vector; the transform fallback only covers a degenerate result.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            if (right.sqrMagnitude < 0.001f)
            {
                right = player.transform.right;
            }

            // The wave starts 1.15 m above the player position and 0.75 m ahead, roughly at the
            // blade in front of the player.
            Vector3 origin = player.Position + (Vector3.up * 1.15f) + (forward * 0.75f);
            TryPlaySwordWaveSound(origin);
            SpawnSwordWave(origin, forward, right, player, playerId, primaryEnemyId);
            RogueLogger.InfoRateLimited(
                $"ProminentBladeWave:{playerId}",
                $"[ProminentBlade] Full-charge travelling sword wave released. PrimaryEnemy={primaryEnemyId}.",
                0.5f);
        }

        private static ProminentBladeConfig NormalizeConfig(ProminentBladeConfig config)
        {
            // Returns a new instance and leaves the caller's config unchanged. Blank colour and
            // audio strings and a zero gear category get built-in defaults; several minimums equal
            // SwordWaveDamageCheckInterval so windows and cooldowns span at least one damage
            // check.
            return new ProminentBladeConfig
            {
                SwordWaveDamage = Mathf.Max(0f, config.SwordWaveDamage),
                SwordWaveRange = Mathf.Clamp(config.SwordWaveRange, 3f, 80f),
                SwordWaveWidth = Mathf.Clamp(config.SwordWaveWidth, 0.2f, 8f),
                SwordWavePierceCount = Mathf.Clamp(config.SwordWavePierceCount, 1, 20),
                SwordWaveVisualSegments = Mathf.Clamp(config.SwordWaveVisualSegments, 4, 96),
                SwordWaveVisualDuration = Mathf.Clamp(config.SwordWaveVisualDuration, SwordWaveDamageCheckInterval, 8f),
                SwordWaveColor = string.IsNullOrWhiteSpace(config.SwordWaveColor) ? "#45B7FF" : config.SwordWaveColor,
                SwordWaveAudioEvent = string.IsNullOrWhiteSpace(config.SwordWaveAudioEvent) ? "Play_YamatoAttackLaunch_3D" : config.SwordWaveAudioEvent.Trim(),
                SwordWaveSpeed = Mathf.Clamp(config.SwordWaveSpeed, 1f, 40f),
                TriggerCooldown = Mathf.Clamp(config.TriggerCooldown, SwordWaveDamageCheckInterval, 30f),
                GearCategoryId = config.GearCategoryId == 0 ? 61451U : config.GearCategoryId,
                FullChargeElapsedSeconds = Mathf.Clamp(config.FullChargeElapsedSeconds, 0.15f, 3f),
                FullChargeReadyWindow = Mathf.Clamp(config.FullChargeReadyWindow, SwordWaveDamageCheckInterval, 3f),
                FullChargeDamageThreshold = Mathf.Clamp(config.FullChargeDamageThreshold, 1f, 40f)
            };
        }

        private static float ResolveHeavyAttackCharge(MeleeWeaponFirstPerson weapon, MWS_AttackHeavy attackState)
        {
            try
            {
                // The heavy attack's side selects which of the two charge-up states held the
                // charge for this swing.
                eMeleeWeaponState chargeStateKey = attackState.m_data.m_side == eMeleeAttackSide.Right
                    ? eMeleeWeaponState.HeavyAttackRight_ChargeUp
                    : eMeleeWeaponState.HeavyAttackLeft_ChargeUp;
                MWS_ChargeUp chargeState = weapon.m_states[(int)chargeStateKey]?.TryCast<MWS_ChargeUp>();
                // Ratio = elapsed / m_maxDamageTime clamped to 0..1; a maximum of 0.01 s or less
                // is ignored to avoid dividing by nearly zero.
                if (chargeState != null && chargeState.m_maxDamageTime > 0.01f)
                {
                    return Mathf.Clamp01(chargeState.m_elapsed / chargeState.m_maxDamageTime);
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[ProminentBlade] Failed to resolve heavy attack charge.", ex);
            }

            // Reached when the state is missing, can't be cast, or throws: a pending damage at or
            // above the threshold reads as fully charged.
            return weapon.m_damageToDeal >= _config.FullChargeDamageThreshold ? 1f : 0f;
        }

        private static ulong ResolveEnemyId(MeleeWeaponDamageData data)
        {
            if (data == null)
            {
                return 0;
            }

            try
            {
                EnemyAgent enemy = null;
                if (data.damageGO != null)
                {
                    // Walks up from the struck collider object to its EnemyAgent, so hits on limbs
                    // or child parts resolve to the enemy.
                    enemy = data.damageGO.GetComponentInParent<EnemyAgent>();
                }

                // The instance id is cast to uint before widening, so a negative id becomes a
                // large positive value rather than sign-extending; any exception yields 0.
                return enemy == null ? 0UL : (uint)enemy.GetInstanceID();
            }
            catch
            {
                return 0;
            }
        }

        private static bool TryDamageEnemy(EnemyAgent enemy, Player.PlayerAgent player, Vector3 origin, Vector3 forward)
        {
            try
            {
                // Enemies without a damage component are skipped and do not use up a pierce.
                Dam_EnemyDamageBase damage = enemy.Damage;
                if (damage == null)
                {
                    return false;
                }

                RogueGameplayRuntime.EnsureEnemyReinforcementsApplied(enemy);
                Vector3 aim = GetEnemyAimPosition(enemy);
                // Health is sampled before the call so the result can be checked afterwards.
                float healthBefore = damage.Health;
                damage.BulletDamage(_config.SwordWaveDamage, player, aim, forward, -forward, false, -1, 1f, 1f, _config.GearCategoryId);
                // If BulletDamage lowered health by no more than 0.01, the damage is pushed
                // through ProcessReceivedDamage directly with a heavy hit reaction, so the wave
                // still lands.
                if (damage.Health >= healthBefore - 0.01f)
                {
                    damage.ProcessReceivedDamage(_config.SwordWaveDamage, player, aim, forward, ES_HitreactType.Heavy, true, -1, Mathf.Max(1f, _config.SwordWaveDamage), DamageNoiseLevel.None, _config.GearCategoryId);
                    RogueLogger.InfoRateLimited("ProminentBladeDamageFallback", "[ProminentBlade] Applied ProcessReceivedDamage fallback for sword wave.", 1f);
                }

                // The stagger is forced with a strength of at least 1, so even a damage setting of
                // 0 still staggers. Any non-throwing path returns true and so uses up a pierce.
                RogueGameplayRuntime.TryForceStaggerEnemy(enemy, player, Mathf.Max(1f, _config.SwordWaveDamage), "ProminentBlade");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[ProminentBlade] Failed to apply sword wave damage.", ex);
                return false;
            }
        }

        private static void TryPlaySwordWaveSound(Vector3 origin)
        {
            if (string.IsNullOrWhiteSpace(_config.SwordWaveAudioEvent))
            {
                return;
            }

            try
            {
                // The shared audio budget may refuse the request; in that case the wave still
                // spawns, just without sound.
                if (KrpSelfBudgetRuntime.TryConsumeAudio("ProminentBladeWave", 0.08f, false))
                {
                    CellSound.Post(_config.SwordWaveAudioEvent, origin);
                }
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"[ProminentBlade] Failed to play sword wave sound '{_config.SwordWaveAudioEvent}'.", ex);
            }
        }

        private static void SpawnSwordWave(Vector3 origin, Vector3 forward, Vector3 right, Player.PlayerAgent player, ulong playerId, ulong primaryEnemyId)
        {
            // An unparseable colour falls back to a fixed light blue, the same fallback that
            // ApplyBlueBladeOverlay uses.
            if (!TryParseColor(_config.SwordWaveColor, out Color color))
            {
                color = new Color(0.27f, 0.72f, 1f, 1f);
            }

            // These minimums repeat the lower bounds from NormalizeConfig, so the wave stays valid
            // even with the default, unclamped config.
            ActiveSwordWave wave = new ActiveSwordWave(
                player,
                playerId,
                primaryEnemyId,
                origin,
                forward,
                right,
                Mathf.Max(3f, _config.SwordWaveRange),
                Mathf.Max(1f, _config.SwordWaveSpeed),
                Mathf.Max(0.2f, _config.SwordWaveWidth),
                Mathf.Max(1, _config.SwordWavePierceCount),
                color,
                Time.time);
            ActiveSwordWaves.Add(wave);
        }

        private static List<EnemyAgent> BuildSwordWaveCandidateList(Player.PlayerAgent player, float range, float width)
        {
            // Built once per wave, so enemies that spawn or come within reach after release can
            // never be hit by that wave.
            List<EnemyAgent> candidates = new List<EnemyAgent>();
            HashSet<int> seen = new HashSet<int>();

            // The search radius covers the full travel plus width and slack. For example, range 30
            // and width 2 give 35 m, and the radius is never below 4 m.
            float radius = Mathf.Max(4f, range + width + 3f);
            foreach (EnemyAgent enemy in RogueGameplayRuntime.GetLivingEnemiesReachableFromPlayer(player, radius))
            {
                TryAddSwordWaveCandidate(enemy, candidates, seen);
            }

            return candidates;
        }

        private static void TryAddSwordWaveCandidate(EnemyAgent enemy, List<EnemyAgent> candidates, HashSet<int> ids)
        {
            if (!IsLivingEnemy(enemy))
            {
                return;
            }

            int id = enemy.GetInstanceID();
            // Duplicate instance IDs are dropped; an id of 0 cannot be deduplicated, so such
            // enemies are always added.
            if (id != 0 && !ids.Add(id))
            {
                return;
            }

            candidates.Add(enemy);
        }

        private static int GetSwordWaveWorldMask()
        {
            // Resolved lazily on first use; if none of the named layers exist the mask stays 0 and
            // the lookup repeats on the next call.
            if (_swordWaveWorldMask != 0)
            {
                return _swordWaveWorldMask;
            }

            _swordWaveWorldMask = LayerMask.GetMask(
                "Default",
                "Default_NoGraph",
                "Default_BlockGraph",
                "ProjectileBlocker");

            return _swordWaveWorldMask;
        }

        private static bool TryGetSwordWaveCenterBlock(Vector3 start, Vector3 end, out RaycastHit hit)
        {
            // A near-zero move, under 1 cm, cannot be blocked, so no cast is made.
            if ((end - start).sqrMagnitude <= 0.0001f)
            {
                hit = default;
                return false;
            }

            int mask = GetSwordWaveWorldMask();
            // With no world layers resolved, walls are never detected and the wave only stops at
            // its range or pierce limit.
            if (mask == 0)
            {
                hit = default;
                return false;
            }

            // A single centre-line cast that ignores triggers; geometry off the centre line does
            // not stop the wave.
            return Physics.Linecast(start, end, out hit, mask, QueryTriggerInteraction.Ignore);
        }

        private static int DamageTargetsInSlice(
            Player.PlayerAgent player,
            IReadOnlyList<EnemyAgent> candidates,
            Vector3 origin,
            Vector3 forward,
            Vector3 right,
            float previousDistance,
            float currentDistance,
            HashSet<int> alreadyHit,
            int remainingHits)
        {
            // Gathers candidates inside the padded slice and within half the configured width,
            // sorts them nearest first, and damages them until remainingHits runs out. Struck ids
            // go into alreadyHit, so later slices and ticks of the same wave skip them. It uses
            // the shared static buffers, so calls must not overlap.
            if (remainingHits <= 0)
            {
                return 0;
            }

            TargetBuffer.Clear();
            TargetIds.Clear();
            for (int i = 0; i < candidates.Count; i++)
            {
                TryAddSwordWaveSliceTarget(candidates[i], origin, forward, right, previousDistance, currentDistance, alreadyHit);
            }

            // The order decides who is hit when pierces run short: by forward distance, then by
            // sideways offset. With one hit left and enemies at 3.0 m and 2.5 m, the 2.5 m one is
            // hit.
            TargetBuffer.Sort((left, rightTarget) =>
            {
                int forwardOrder = left.ForwardDistance.CompareTo(rightTarget.ForwardDistance);
                return forwardOrder != 0 ? forwardOrder : left.SideDistance.CompareTo(rightTarget.SideDistance);
            });

            int hitsThisSlice = 0;
            for (int i = 0; i < TargetBuffer.Count && hitsThisSlice < remainingHits; i++)
            {
                SwordWaveTarget target = TargetBuffer[i];
                int id = target.Enemy.GetInstanceID();
                if (id != 0 && alreadyHit.Contains(id))
                {
                    continue;
                }

                // A failed damage call neither uses up a pierce nor marks the enemy, so it can be
                // tried again in a later slice while it stays inside the window.
                if (!TryDamageEnemy(target.Enemy, player, target.Enemy.Position, forward))
                {
                    continue;
                }

                hitsThisSlice++;
                if (id != 0)
                {
                    alreadyHit.Add(id);
                }
            }

            // Clearing again on exit stops stale enemy references from lingering in the static
            // buffers between calls.
            TargetBuffer.Clear();
            TargetIds.Clear();
            return hitsThisSlice;
        }

        private static void TryAddSwordWaveSliceTarget(
            EnemyAgent enemy,
            Vector3 origin,
            Vector3 forward,
            Vector3 right,
            float previousDistance,
            float currentDistance,
            HashSet<int> alreadyHit)
        {
            // Dead enemies in the captured candidate list are filtered out here, because the list
            // is never refreshed.
            if (!IsLivingEnemy(enemy))
            {
                return;
            }

            int id = enemy.GetInstanceID();
            // Enemies with an instance id of 0 bypass both the already-hit and the per-slice
            // duplicate checks.
            bool trackedByInstance = id != 0;
            if (trackedByInstance)
            {
                if (alreadyHit.Contains(id) || !TargetIds.Add(id))
                {
                    return;
                }
            }

            Vector3 toTarget = GetEnemyAimPosition(enemy) - origin;
            float forwardDistance = Vector3.Dot(toTarget, forward);
            // The window is padded by 0.85 m at each end and the back edge never goes below 0. A
            // 2.25–4.5 m slice accepts aim points 1.4–5.35 m ahead, and anything behind the origin
            // is excluded.
            float sliceFront = currentDistance + 0.85f;
            float sliceBack = Mathf.Max(0f, previousDistance - 0.85f);
            if (forwardDistance < sliceBack || forwardDistance > sliceFront)
            {
                return;
            }

            // The sideways test uses the configured width, not the wave's stored width. With a
            // width of 2 m, an aim point up to 1 m left or right of the path qualifies.
            float sideDistance = Mathf.Abs(Vector3.Dot(toTarget, right));
            if (sideDistance > _config.SwordWaveWidth * 0.5f)
            {
                return;
            }

            TargetBuffer.Add(new SwordWaveTarget(enemy, forwardDistance, sideDistance));
        }

        private static void ClearActiveSwordWaves()
        {
            // Each wave destroys its own visual root before the list is emptied.
            for (int i = 0; i < ActiveSwordWaves.Count; i++)
            {
                ActiveSwordWaves[i].Destroy();
            }

            ActiveSwordWaves.Clear();
        }

        /// <summary>
        /// Per-slice snapshot of an enemy and its distances along and across the wave path, used
        /// only for sorting.
        /// </summary>
        private readonly struct SwordWaveTarget
        {
            public SwordWaveTarget(EnemyAgent enemy, float forwardDistance, float sideDistance)
            {
                Enemy = enemy;
                ForwardDistance = forwardDistance;
                SideDistance = sideDistance;
            }

            public EnemyAgent Enemy { get; }
            public float ForwardDistance { get; }
            public float SideDistance { get; }
        }

        /// <summary>
        /// State of one wave. Its position comes from age × speed rather than being accumulated
        /// each frame, so frame-rate changes do not alter how far it travels.
        /// </summary>
        private sealed class ActiveSwordWave
        {
            private readonly Player.PlayerAgent _player;
            private readonly ulong _playerId;
            private readonly ulong _primaryEnemyId;
            private readonly Vector3 _origin;
            private readonly Vector3 _forward;
            private readonly Vector3 _right;
            private readonly float _range;
            private readonly float _speed;
            private readonly float _width;
            private readonly int _pierceLimit;
            private readonly float _startTime;
            private readonly GameObject _root;
            private readonly Light _light;
            private readonly List<EnemyAgent> _candidates;
            /// <summary>
            /// Hit ids are kept per wave, so overlapping waves can each hit the same enemy once.
            /// </summary>
            private readonly HashSet<int> _hitIds = new HashSet<int>();
            private int _hitCount;
            /// <summary>
            /// Distance reached at the last damage check; the next sweep starts here so no stretch
            /// of the path is skipped.
            /// </summary>
            private float _lastDamageDistance;
            /// <summary>
            /// Time of the next damage and wall check; frames in between only move the visual.
            /// </summary>
            private float _nextDamageCheckAt;

            public ActiveSwordWave(
                Player.PlayerAgent player,
                ulong playerId,
                ulong primaryEnemyId,
                Vector3 origin,
                Vector3 forward,
                Vector3 right,
                float range,
                float speed,
                float width,
                int pierceLimit,
                Color color,
                float startTime)
            {
                _player = player;
                _playerId = playerId;
                _primaryEnemyId = primaryEnemyId;
                _origin = origin;
                // Degenerate direction vectors fall back to world axes, so the travel and slice
                // maths always use unit vectors.
                _forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
                _right = right.sqrMagnitude > 0.001f ? right.normalized : Vector3.right;
                _range = range;
                _speed = speed;
                _width = width;
                _pierceLimit = pierceLimit;
                _startTime = startTime;
                // CreateVisual reads _width, _right and _forward, so it has to run after those
                // fields are assigned.
                _root = CreateVisual(color, out _light);
                _root.transform.position = _origin;
                // Candidates are captured at spawn around the player's position at that moment.
                _candidates = BuildSwordWaveCandidateList(player, range, width);
                _lastDamageDistance = 0f;
                // Setting the first check time to the start time makes the first Tick run a damage
                // check straight away.
                _nextDamageCheckAt = startTime;
            }

            public bool Tick(float now)
            {
                // If the owner is gone or dead, the wave ends; Tick then destroys it.
                if (_player == null || !_player.Alive)
                {
                    return false;
                }

                float age = Mathf.Max(0f, now - _startTime);
                // Distance = age × speed, capped at the range; for example, 20 m/s for 0.3 s gives
                // 6 m.
                float currentDistance = Mathf.Min(_range, age * _speed);
                Vector3 lastDamagePosition = _origin + (_forward * _lastDamageDistance);
                Vector3 currentPosition = _origin + (_forward * currentDistance);
                // Reaching the range forces a check even between intervals, so the final stretch
                // is always swept before the wave ends.
                bool shouldDamageCheck = now >= _nextDamageCheckAt || currentDistance >= _range;

                bool blocked = false;
                // Walls are tested only on check ticks, over the whole stretch since the previous
                // check.
                if (shouldDamageCheck && TryGetSwordWaveCenterBlock(lastDamagePosition, currentPosition, out RaycastHit centerHit))
                {
                    blocked = true;
                    // The hit point is projected onto the travel direction and clamped between the
                    // last checked distance and the range, so the slices below still sweep up to
                    // the wall.
                    currentDistance = Mathf.Clamp(Vector3.Dot(centerHit.point - _origin, _forward), _lastDamageDistance, _range);
                    currentPosition = centerHit.point;
                }

                // The visual moves every frame, even on frames that do no damage check.
                _root.transform.position = currentPosition;

                if (shouldDamageCheck)
                {
                    // Sweeps the stretch in steps of at most 2.25 m and stops early once the
                    // pierce limit is reached.
                    for (float sliceStart = _lastDamageDistance;
                        sliceStart < currentDistance && _hitCount < _pierceLimit;
                        sliceStart += SwordWaveMaxDamageStepDistance)
                    {
                        float sliceEnd = Mathf.Min(currentDistance, sliceStart + SwordWaveMaxDamageStepDistance);
                        int hitsThisSlice = DamageTargetsInSlice(
                            _player,
                            _candidates,
                            _origin,
                            _forward,
                            _right,
                            sliceStart,
                            sliceEnd,
                            _hitIds,
                            _pierceLimit - _hitCount);
                        if (hitsThisSlice <= 0)
                        {
                            continue;
                        }

                        _hitCount += hitsThisSlice;
                        RogueLogger.InfoRateLimited(
                            $"ProminentBladeTravelHit:{_playerId}",
                            $"[ProminentBlade] Travelling sword wave hit {hitsThisSlice} target(s). total={_hitCount}, distance={sliceEnd:0.0}m, primary={_primaryEnemyId}.",
                            0.25f);
                    }

                    // The sweep start advances even when nothing was hit, so the same stretch is
                    // never swept twice.
                    _lastDamageDistance = currentDistance;
                    _nextDamageCheckAt = now + SwordWaveDamageCheckInterval;
                }

                // A blocked wave still deals damage up to the wall on this tick before it ends.
                if (blocked)
                {
                    RogueLogger.InfoRateLimited(
                        $"ProminentBladeWallHit:{_playerId}",
                        $"[ProminentBlade] Travelling sword wave dissipated on world collision at {currentDistance:0.0}m.",
                        0.5f);
                    return false;
                }

                if (_hitCount >= _pierceLimit)
                {
                    return false;
                }

                // The wave ends on the tick it reaches its range; that tick always ran a damage
                // check because of the forced check above.
                return currentDistance < _range;
            }

            public void Destroy()
            {
                // The root may already have been destroyed by Unity, in which case it compares
                // equal to null and is skipped.
                if (_root != null)
                {
                    UnityEngine.Object.Destroy(_root);
                }
            }

            private GameObject CreateVisual(Color color, out Light light)
            {
                GameObject root = new GameObject("KRP_ProminentBlade_TravellingSwordWave");
                light = null;
                // If the visual budget refuses, an empty root is returned and the light stays
                // null; the wave still travels and deals damage without visuals.
                if (!KrpSelfBudgetRuntime.TryConsumeVisualSpawn(2, false))
                {
                    return root;
                }
                // The visual half-width is at least 2.5 m, so it can be wider than the damage
                // band: a 2 m width draws 5 m across but damages only 1 m either side.
                float halfWidth = Mathf.Max(2.5f, _width * 0.5f);

                AddLocalLine(root.transform, "Core_Horizontal_Wave", -_right * halfWidth, _right * halfWidth, color, 0.16f);
                AddLocalLine(root.transform, "Wide_Blue_Haze", -_right * halfWidth + (Vector3.up * 0.04f), _right * halfWidth + (Vector3.up * 0.04f), WithAlpha(color, 0.36f), 0.44f);
                for (int i = 0; i < 6; i++)
                {
                    float t = i / 5f;
                    float distance = Mathf.Lerp(0.15f, 2.2f, t);
                    float width = Mathf.Lerp(0.98f, 0.58f, t);
                    float lift = Mathf.Sin(t * Mathf.PI) * 0.12f;
                    float alpha = Mathf.Lerp(0.74f, 0.16f, t);
                    AddLocalLine(
                        root.transform,
                        $"Trailing_Horizontal_Wave_{i}",
                        (-_right * halfWidth * width) - (_forward * distance) + (Vector3.up * lift),
                        (_right * halfWidth * width) - (_forward * distance) + (Vector3.up * lift),
                        WithAlpha(color, alpha),
                        Mathf.Lerp(0.1f, 0.035f, t));
                }
                // The two edge lines run from the tips of the front line back 2.4 m, narrowing to
                // 55% of the half-width.
                AddLocalLine(root.transform, "Left_Travel_Edge", -_right * halfWidth, (-_right * halfWidth * 0.55f) - (_forward * 2.4f), WithAlpha(color, 0.26f), 0.035f);
                AddLocalLine(root.transform, "Right_Travel_Edge", _right * halfWidth, (_right * halfWidth * 0.55f) - (_forward * 2.4f), WithAlpha(color, 0.26f), 0.035f);

                GameObject lightObject = new GameObject("Blue_SwordWave_Travelling_Light");
                lightObject.transform.SetParent(root.transform, false);
                lightObject.transform.localPosition = Vector3.zero;
                light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                // The light reach scales with width and is clamped to 4–10 m; for example, a 2 m
                // width gives 2.5, which is raised to 4.
                light.range = Mathf.Clamp(_width * 1.25f, 4f, 10f);
                light.intensity = 1.35f;

                // Registering the root puts it under the shared visual budget's tracking.
                KrpVisualBudgetRuntime.RegisterVisualRoot(root, false);
                return root;
            }

        }

        private static void SuppressFallbackFlameVisuals(Transform holder)
        {
            // Inactive children are included, so hidden flame parts stay off if they are enabled
            // later.
            foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && HasFallbackFlameName(renderer.gameObject.name))
                {
                    renderer.enabled = false;
                }
            }

            foreach (Light light in holder.GetComponentsInChildren<Light>(true))
            {
                if (light != null && HasFallbackFlameName(light.gameObject.name))
                {
                    light.enabled = false;
                }
            }
        }

        private static bool HasFallbackFlameName(string name)
        {
            // Empty or null names never match.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            for (int i = 0; i < FallbackFlameNameTokens.Length; i++)
            {
                if (name.IndexOf(FallbackFlameNameTokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void AddLocalBox(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Color color, float alpha)
        {
            // Each box gets its own material instance from CreateBladeMaterial, unlike the lines,
            // which share one material.
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = localPosition;
            box.transform.localRotation = Quaternion.identity;
            box.transform.localScale = localScale;

            // The collider is destroyed so the box does not join physics queries, including the
            // wave's linecast on the default layer.
            Collider col = box.GetComponent<Collider>();
            if (col != null)
            {
                UnityEngine.Object.Destroy(col);
            }

            Renderer renderer = box.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.material = CreateBladeMaterial(WithAlpha(color, alpha));
            }
        }

        /// <summary>
        /// The points are local to the parent, so the line moves with it; the far end fades to 35%
        /// of the start alpha and narrows to 55% of the start width.
        /// </summary>
        private static void AddLocalLine(Transform parent, string name, Vector3 start, Vector3 end, Color color, float width)
        {
            GameObject lineObject = new GameObject(name);
            lineObject.transform.SetParent(parent, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            line.startColor = color;
            line.endColor = WithAlpha(color, color.a * 0.35f);
            line.startWidth = width;
            line.endWidth = width * 0.55f;
            line.useWorldSpace = false;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.sharedMaterial = GetSharedLineMaterial();
        }

        /// <summary>
        /// World-space variant: the points stay fixed in the world while the parent moves, and the
        /// line fades and narrows more, to 18% alpha and 45% width.
        /// </summary>
        private static void AddLine(Transform parent, string name, Vector3 start, Vector3 end, Color color, float width)
        {
            GameObject lineObject = new GameObject(name);
            lineObject.transform.SetParent(parent, true);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            line.startColor = color;
            line.endColor = WithAlpha(color, color.a * 0.18f);
            line.startWidth = width;
            line.endWidth = width * 0.45f;
            line.useWorldSpace = true;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.sharedMaterial = GetSharedLineMaterial();
        }

        private static Material GetSharedLineMaterial()
        {
            if (s_sharedLineMaterial != null)
            {
                return s_sharedLineMaterial;
            }

            // Tries shaders in order, falling back to the next name when one cannot be found; the
            // white base colour lets each line's vertex colours show.
            s_sharedLineMaterial = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"))
            {
                name = "KRP_ProminentBlade_SharedLineMaterial",
                color = Color.white
            };
            return s_sharedLineMaterial;
        }

        private static Material CreateBladeMaterial(Color color)
        {
            // A new material per call; the colour is written to whichever of the common colour
            // properties the shader exposes.
            Material material = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Standard"));
            material.color = color;
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is set to 2.2 times the colour, so the box glows brighter than its base
                // tint.
                material.SetColor("_EmissionColor", color * 2.2f);
            }

            return material;
        }

        private static bool TryParseColor(string text, out Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // A missing leading '#' is added, so "45B7FF" and "#45B7FF" both parse; blank or
            // invalid text returns false and callers use their fallback blue.
            string value = text.Trim();
            if (!value.StartsWith("#", StringComparison.Ordinal))
            {
                value = "#" + value;
            }

            return ColorUtility.TryParseHtmlString(value, out color);
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            // Colour is a struct, so the caller's value is unchanged; the alpha is clamped to
            // 0..1.
            color.a = Mathf.Clamp01(alpha);
            return color;
        }

        private static bool IsProminentBladeWeapon(MeleeWeaponFirstPerson weapon)
        {
            try
            {
                // Remote players' weapons never qualify, so every hook and visual in this class
                // applies only to the local player.
                if (weapon.Owner == null || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
                {
                    return false;
                }

                // The check reads the local backpack's melee slot rather than the weapon passed
                // in, and matches its identifiers case-insensitively against fixed strings.
                Gear.GearIDRange gearIdRange = PlayerBackpackManager.GetLocalItem(InventorySlot.GearMelee)?.GearIDRange;
                return gearIdRange != null
                    && (string.Equals(gearIdRange.PlayfabItemInstanceId, "KRP_ProminentBlade_40163", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(gearIdRange.PlayfabItemInstanceId, "KRP_ProminentBlade_930100201", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(gearIdRange.PlayfabItemInstanceId, "KRP_ProminentBlade_61201", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(gearIdRange.PlayfabItemId, "KRP_ProminentBlade", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        private static bool IsProminentBladeOwner(Player.PlayerAgent player)
        {
            // Same card-effect ownership test as ConsumeRecentFullCharge, but keyed by the player
            // object instead of the id.
            return player != null && RogueGameplayRuntime.IsLocalCardEffectOwner("ProminentBlade", player);
        }

        private static bool IsLivingEnemy(EnemyAgent enemy)
        {
            if (enemy == null || !enemy.Alive)
            {
                return false;
            }

            try
            {
                // If reading the damage component throws, the enemy is treated as living, so it
                // stays a candidate.
                return enemy.Damage != null && enemy.Damage.Health > 0f;
            }
            catch
            {
                return true;
            }
        }

        private static Vector3 GetEnemyAimPosition(EnemyAgent enemy)
        {
            try
            {
                // Prefers the aim target, then the body target, then a point 0.75 m above the
                // enemy's position; errors fall through to that last option.
                if (enemy.AimTarget != null)
                {
                    return enemy.AimTarget.position;
                }

                if (enemy.AimTargetBody != null)
                {
                    return enemy.AimTargetBody.position;
                }
            }
            catch
            {
            }

            return enemy.Position + Vector3.up * 0.75f;
        }

        private static Vector3 GetPlayerForward(Player.PlayerAgent player)
        {
            try
            {
                // The camera forward is flattened so the wave travels level; looking straight down
                // leaves almost no horizontal part, so the player's transform and then world
                // forward are used.
                Camera cam = Camera.main;
                if (cam != null)
                {
                    Vector3 camForward = cam.transform.forward;
                    camForward.y = 0f;
                    if (camForward.sqrMagnitude > 0.001f)
                    {
                        return camForward.normalized;
                    }
                }
            }
            catch
            {
            }

            Vector3 playerForward = player.transform.forward;
            playerForward.y = 0f;
            return playerForward.sqrMagnitude > 0.001f ? playerForward.normalized : Vector3.forward;
        }

        private static void ApplyBlueBladeOverlay(MeleeWeaponFirstPerson weapon)
        {
            // Falls back to the weapon's own transform when no model holder is set.
            Transform holder = weapon.m_itemModelHolder != null ? weapon.m_itemModelHolder : weapon.transform;
            if (!TryParseColor(_config.SwordWaveColor, out Color color))
            {
                color = new Color(0.27f, 0.72f, 1f, 1f);
            }

            // Keep the long blue blade visible, but always kill the inherited red/orange flame cone.
            SuppressFallbackFlameVisuals(holder);

            foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers, including the flame parts switched off just above, are left
                // untinted.
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                // Reading renderer.materials gives this renderer its own material copies, so the
                // tint does not leak to other objects that share the originals.
                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    if (material.HasProperty("_Color"))
                    {
                        // Moves the existing colour 78% of the way toward the wave colour, keeping
                        // a trace of the original tint.
                        material.color = Color.Lerp(material.color, color, 0.78f);
                    }

                    if (material.HasProperty("_TintColor"))
                    {
                        material.SetColor("_TintColor", color);
                    }

                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", color * 1.75f);
                    }
                }
            }

            // Keep this delicate and self-contained: no billboards/anchor markers, and nothing attached to the enemy.
            GameObject blade = new GameObject("KRP_ProminentBlade_BlueOverlay");
            blade.transform.SetParent(holder, false);
            // Placed 0.48 m up and 0.18 m forward in the holder's space, then pitched -90° about X
            // so the overlay's local Z axis, along which all blade parts extend, points up the
            // holder.
            blade.transform.localPosition = new Vector3(0f, 0.48f, 0.18f);
            blade.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            blade.transform.localScale = Vector3.one * 0.82f;

            // Slim containment box plus multiple long blue lines. This creates a depth illusion without
            // replacing or filling the vanilla mosaic-sword texture.
            AddLocalBox(blade.transform, "Blue elongated dagger blade body", new Vector3(0f, 0.012f, 1.02f), new Vector3(0.09f, 0.012f, 2.36f), color, 0.62f);
            AddLocalBox(blade.transform, "White-blue blade inner ridge", new Vector3(0f, 0.025f, 1.06f), new Vector3(0.024f, 0.010f, 2.28f), new Color(0.82f, 0.96f, 1f, 1f), 0.85f);
            AddLocalBox(blade.transform, "Compressed blue kissaki", new Vector3(0f, 0.015f, 2.24f), new Vector3(0.048f, 0.013f, 0.260f), color, 0.82f);
            AddLocalLine(blade.transform, "Blue extended blade core", new Vector3(0f, 0.018f, -0.18f), new Vector3(0f, 0.018f, 2.38f), color, 0.045f);
            AddLocalLine(blade.transform, "Blue blade upper edge", new Vector3(0.052f, 0.025f, -0.10f), new Vector3(0.020f, 0.025f, 2.30f), WithAlpha(color, 0.72f), 0.025f);
            AddLocalLine(blade.transform, "Blue blade lower edge", new Vector3(-0.052f, 0.025f, -0.10f), new Vector3(-0.020f, 0.025f, 2.30f), WithAlpha(color, 0.72f), 0.025f);
            // Sixteen ribs spaced evenly from z = -0.05 to 2.17; their half-width narrows from
            // 0.045 to 0.018 toward the tip, and each rib slants 0.035 forward.
            for (int i = 0; i < 16; i++)
            {
                float t = i / 15f;
                float z = -0.05f + (t * 2.22f);
                float halfWidth = Mathf.Lerp(0.045f, 0.018f, t);
                AddLocalLine(blade.transform, $"Blue blade rib {i}", new Vector3(-halfWidth, 0.035f, z), new Vector3(halfWidth, 0.035f, z + 0.035f), WithAlpha(color, 0.60f), 0.018f);
            }

            GameObject lightObject = new GameObject("Prominent blade blue light");
            lightObject.transform.SetParent(blade.transform, false);
            // The light sits at about the middle of the overlay's length, with a short reach so it
            // only lights the blade area.
            lightObject.transform.localPosition = new Vector3(0f, 0.05f, 1.0f);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 0.95f;
            light.intensity = 0.85f;

            // Track the instantiated overlay root through the shared visual budget.
            KrpVisualBudgetRuntime.RegisterVisualRoot(blade, false);

            // Logged once per weapon instance, because TickMeleeWeapon records the id before
            // calling this method.
            RogueLogger.Info("[ProminentBlade] Applied runtime blue blade overlay to local melee weapon.");
        }
    }
}
