/*
 * Grants a Velmelia heavy weapon, taken from a fixed allow-list of offline gear blocks, into a
 * local inventory slot, and keeps the static runtime state that grant needs. Apply and
 * PrepareProfessionWeaponChoice resolve the candidates, then either equip one at once through
 * TryEquipWeapon or park them in a pending choice that TrySelectPendingWeapon later consumes.
 * Before a gun is equipped, the slot's original gear and the ammo totals of three slots are
 * snapshotted and a swap window opens; the equip callback and OnBulletWeaponWield restore ammo
 * once the new instance is wielded. The public hook methods adjust behaviour per archetype, such
 * as the Prairie Fire fire-rate ramp and recoil scaling. RestoreOriginalGear clears this state and
 * re-equips the snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gear;
using GameData;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Localization;
using QualeTra.Runtime;
using Player;
using UnityEngine;

namespace QualeTra.Effects
{
    public sealed class VelmeliaHeavyWeaponEffect : IRogueEffect
    {
        /// <summary>
        /// Used when the effect supplies no ids, and as the fallback in Apply when filtering leaves
        /// nothing.
        /// </summary>
        private static readonly int[] DefaultPlayerOfflineGearIds = new[] { 61107, 61102, 61103, 61104, 61106 };

        /// <summary>
        /// FilterAllowedIds drops any configured id outside this set with a warning. 61105 is the
        /// Prairie Fire gear id, and 61202 to 61204 are equipped as backup melee.
        /// </summary>
        private static readonly HashSet<int> AllowedPlayerOfflineGearIds = new()
        {
            61101,
            61102,
            61103,
            61104,
            61106,
            61107,
            61202,
            61203,
            61204,
            61105
        };

        /// <summary>
        /// TryBuildGearIdRange writes this prefix plus the block id into PlayfabItemInstanceId.
        /// IsVelmeliaGrant tests for it to tell granted gear from the player's own.
        /// </summary>
        private const string VelmeliaGrantInstancePrefix = "KRP_VelmeliaHeavy_";
        private const int PrairieFirePlayerOfflineGearId = 61105;
        /// <summary>
        /// TryEquipWeapon derives archetype ids from gear ids with an offset of 400, so gear 61105
        /// maps to archetype 61505, this value.
        /// </summary>
        private const uint PrairieFireArchetypeId = 61505;
        private const uint PrairieFireRecoilDataId = 61905;
        private const uint PurifierArchetypeId = 61501;
        private const uint ThunderArchetypeId = 61503;
        /// <summary>
        /// 0.2 s between shots is 5 shots/s, which is the start value of the ramp's Lerp in
        /// OnBulletWeaponFire.
        /// </summary>
        private const float PrairieFireBaseShotDelay = 0.2f;
        private const float PrairieFireEndFireRate = 50f;
        /// <summary>
        /// Charge rises by elapsed/8 per closely spaced shot, so about 8 seconds of continuous fire
        /// take the ramp from 0 to full.
        /// </summary>
        private const float PrairieFireAccelerationTime = 8f;
        /// <summary>
        /// Gaps longer than this many seconds drain charge at 1 per PrairieFireDecelerationTime
        /// seconds.
        /// </summary>
        private const float PrairieFireDecelerationDelay = 2f;
        private const float PrairieFireDecelerationTime = 2f;
        /// <summary>
        /// The three slots whose ammo is snapshotted before a runtime swap and written back after
        /// it.
        /// </summary>
        private static readonly Player.InventorySlot[] AmmoSnapshotSlots =
        {
            Player.InventorySlot.GearStandard,
            Player.InventorySlot.GearSpecial,
            Player.InventorySlot.GearClass
        };

        /// <summary>
        /// Holds the first snapshot per slot. It is consumed and cleared by RestoreOriginalGear.
        /// </summary>
        private static readonly Dictionary<Player.InventorySlot, Gear.GearIDRange> OriginalGearBySlot = new();
        /// <summary>
        /// Total ammo per slot, in pack units: clip rounds times cost per bullet, plus the pack.
        /// </summary>
        private static readonly Dictionary<Player.InventorySlot, float> PendingAmmoBySlot = new();
        private static readonly System.Random Random = new();
        /// <summary>
        /// Keyed by Unity instance id, so each weapon instance has its own charge.
        /// </summary>
        private static readonly Dictionary<int, PrairieFireRampState> PrairieFireRamps = new();
        /// <summary>
        /// Gates the first-fire log to once per archetype until RestoreOriginalGear clears it.
        /// </summary>
        private static readonly HashSet<uint> LoggedProjectileFireArchetypes = new();
        /// <summary>
        /// Maps a weapon instance id to a Time.time deadline, set 1 s after its latest shot, during
        /// which ModifyRecoilOffset scales recoil.
        /// </summary>
        private static readonly Dictionary<int, float> RecoilReductionUntil = new();
        /// <summary>
        /// The source block and its scaled clone are cached together. The clone is rebuilt only
        /// when the source's native pointer changes.
        /// </summary>
        private static GameData.RecoilDataBlock? PrairieFireNativeRecoilSource;
        private static GameData.RecoilDataBlock? PrairieFireNativeRecoilScaled;
        /// <summary>
        /// The swap window: BeginRuntimeSwap sets the slot and archetype with an 8 s deadline.
        /// PendingGearCreated turns true only in the equip callback.
        /// </summary>
        private static Player.InventorySlot? PendingRuntimeSwapSlot;
        private static uint PendingRuntimeSwapArchetypeId;
        private static float PendingRuntimeSwapUntil;
        private static bool PendingAmmoRestore;
        private static bool PendingGearCreated;
        private static PendingWeaponChoice? s_pendingWeaponChoice;

        public string Type => "GrantVelmeliaHeavyWeapon";

        /// <summary>
        /// Registers the built-in data first, so that the gear blocks looked up by
        /// ResolveCandidates are present.
        /// </summary>
        public void Apply(RogueCardEffect effect, RogueCard sourceCard, Core.RogueState state)
        {
            VelmeliaHeavyWeaponDataRegistry.RegisterBuiltInData();
            IReadOnlyList<int> ids = FilterAllowedIds(EffectParameters.GetIntArray(effect, "PlayerOfflineGearIds", DefaultPlayerOfflineGearIds));
            // If every configured id is filtered out, for example a list of only [99999], the
            // defaults are used instead of granting nothing.
            if (ids.Count == 0)
            {
                ids = DefaultPlayerOfflineGearIds;
                RogueLogger.Warning("[VelmeliaHeavyWeapon] Configured PlayerOfflineGearIds contained no remaining built-in Velmelia heavy weapons. Falling back to defaults.");
            }

            List<GameData.PlayerOfflineGearDataBlock> candidates = ResolveCandidates(ids);
            if (candidates.Count == 0)
            {
                RogueLogger.Warning("[VelmeliaHeavyWeapon] No valid Velmelia heavy weapon PlayerOfflineGearDataBlock entries were found.");
                return;
            }

            // Only this one source card, with more than one candidate, defers to the player. A new
            // pending choice replaces any earlier unchosen one. All other cases equip a uniformly
            // random candidate at once.
            if (sourceCard.PersistentID == 100330 && candidates.Count > 1)
            {
                s_pendingWeaponChoice = new PendingWeaponChoice(effect, sourceCard, candidates);
                RogueLogger.Info($"[VelmeliaHeavyWeapon] Waiting for player to choose one of {candidates.Count} Velmelia heavy weapons.");
                return;
            }

            TryEquipWeapon(effect, sourceCard, candidates[Random.Next(candidates.Count)]);
        }

        /// <summary>
        /// Returns the offered ids in candidate order. It returns false with an empty array when no
        /// choice is pending.
        /// </summary>
        public static bool TryGetPendingWeaponIds(out int[] ids)
        {
            ids = Array.Empty<int>();
            PendingWeaponChoice? pending = s_pendingWeaponChoice;
            if (pending == null) return false;
            ids = new int[pending.Candidates.Count];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = (int)pending.Candidates[i].persistentID;
            return ids.Length > 0;
        }

        /// <summary>
        /// Builds a synthetic effect and card, so that a later TrySelectPendingWeapon equips
        /// through the same path as a card. The stored Parameters keep the unfiltered id list. The
        /// "Slot" entry decides the slot through ResolveEquipSlot.
        /// </summary>
        public static bool PrepareProfessionWeaponChoice(IReadOnlyList<int> playerOfflineGearIds, string sourceName, string slot)
        {
            VelmeliaHeavyWeaponDataRegistry.RegisterBuiltInData();
            List<GameData.PlayerOfflineGearDataBlock> candidates = ResolveCandidates(FilterAllowedIds(playerOfflineGearIds));
            if (candidates.Count == 0)
            {
                RogueLogger.Warning("[VelmeliaHeavyWeapon] Profession " + sourceName + " has no valid weapon candidates.");
                return false;
            }

            RogueCardEffect effect = new RogueCardEffect
            {
                Type = "GrantVelmeliaHeavyWeapon",
                Parameters = new Dictionary<string, object?>
                {
                    ["Slot"] = slot,
                    ["PlayerOfflineGearIds"] = playerOfflineGearIds.Cast<object?>().ToList()
                }
            };
            // The id comes from the name's string hash, which may differ between process runs. It
            // is never positive, so it cannot match the card id tested in Apply.
            RogueCard sourceCard = new RogueCard
            {
                PersistentID = -Math.Abs(sourceName.GetHashCode()),
                Name = sourceName,
                Name_zh = sourceName,
                Name_en = sourceName
            };
            s_pendingWeaponChoice = new PendingWeaponChoice(effect, sourceCard, candidates);
            RogueLogger.Info($"[VelmeliaHeavyWeapon] Profession {sourceName} is waiting for one of {candidates.Count} weapon choices.");
            return true;
        }

        /// <summary>
        /// Equips the offered candidate whose persistentID matches. If equipping fails, or the id
        /// was not offered, the pending choice is kept, so the player can pick again.
        /// </summary>
        public static bool TrySelectPendingWeapon(int playerOfflineGearId)
        {
            PendingWeaponChoice? pending = s_pendingWeaponChoice;
            if (pending == null) return false;
            foreach (GameData.PlayerOfflineGearDataBlock candidate in pending.Candidates)
            {
                if (candidate.persistentID != playerOfflineGearId) continue;
                if (!TryEquipWeapon(pending.Effect, pending.SourceCard, candidate)) return false;
                s_pendingWeaponChoice = null;
                return true;
            }
            RogueLogger.Warning($"[VelmeliaHeavyWeapon] Ignored weapon choice {playerOfflineGearId}; it was not offered.");
            return false;
        }

        /// <summary>
        /// Melee backups are equipped directly, with no ammo work. Guns first snapshot ammo and
        /// open the swap window, then queue an async equip whose callback drives the ammo restore.
        /// CaptureOriginalGear runs before either equip, so it records the player's gear rather
        /// than the grant.
        /// </summary>
        private static bool TryEquipWeapon(RogueCardEffect effect, RogueCard sourceCard, GameData.PlayerOfflineGearDataBlock picked)
        {
            if (!TryBuildGearIdRange(picked, out Gear.GearIDRange? gearIdRange) || gearIdRange == null)
                return false;
            Player.InventorySlot slot = ResolveEquipSlot(effect, picked);

            try
            {
                RogueLogger.Info($"[VelmeliaHeavyWeapon] Preparing to equip {picked.name} ({picked.persistentID}) to slot {slot}. " +
                                 $"OfflineGearType={gearIdRange.OfflineGearType} GearJSON={SummarizeGearJson(picked.GearJSON)}");

                CaptureOriginalGear(slot);
                if (picked.persistentID == 61202 || picked.persistentID == 61203 || picked.persistentID == 61204)
                {
                    PlayerBackpackManager.EquipLocalGearAsync(slot, gearIdRange, null);
                    RogueLogger.Info($"[VelmeliaHeavyWeapon] Granted backup melee {picked.name} ({picked.persistentID}) to slot {slot} from card {sourceCard.PersistentID}:{RogueLocalization.DisplayName(sourceCard)}.");
                    return true;
                }

                SaveAmmoBeforeRuntimeSwap();
                // Derives the archetype id from the gear id. For example, 61107 gives 61500 +
                // 61107 - 61100 = 61507.
                BeginRuntimeSwap(slot, 61500u + picked.persistentID - 61100u);
                PlayerBackpackManager.EquipLocalGearAsync(slot, gearIdRange, ToBackpackItemCallback(backpackItem =>
                {
                    // PendingGearCreated must be true before the wield hook runs, or
                    // OnBulletWeaponWield returns early without restoring ammo. A non-bullet item
                    // casts to null and is ignored.
                    MarkPendingAmmoRestore();
                    PendingGearCreated = true;
                    OnBulletWeaponWield(backpackItem?.Instance?.TryCast<Gear.BulletWeapon>());
                    RogueLogger.Info($"[VelmeliaHeavyWeapon] Granted {picked.name} ({picked.persistentID}) to slot {slot} from card {sourceCard.PersistentID}:{RogueLocalization.DisplayName(sourceCard)}.");
                }));
                RogueLogger.Info($"[VelmeliaHeavyWeapon] Queued {picked.name} ({picked.persistentID}) for slot {slot} from card {sourceCard.PersistentID}:{RogueLocalization.DisplayName(sourceCard)}.");
                return true;
            }
            catch (Exception ex)
            {
                // Closes the swap window, so that ShouldBlockLocalAmmoStorageReset stops blocking
                // ammo resets after a failed equip.
                EndRuntimeSwap();
                RogueLogger.Error($"[VelmeliaHeavyWeapon] Failed to equip {picked.name} ({picked.persistentID}) to slot {slot}.", ex);
                return false;
            }
        }

        /// <summary>
        /// Clears the pending choice, the helper runtimes, the ramp, the recoil and log state, and
        /// the recoil cache. It then re-equips each snapshot whose slot still holds a grant. The
        /// whole snapshot map is cleared at the end, including slots that were skipped or whose
        /// restore threw.
        /// </summary>
        public static void RestoreOriginalGear()
        {
            s_pendingWeaponChoice = null;
            ProminentBladeRuntime.Reset();
            VelmeliaBackupMeleeRuntime.Reset();
            VelmeliaHeavyWeaponSfx.ClearSources();
            // The ramp writes ShotDelay into the shared archetype data. If any ramp entry exists,
            // the delay is put back to the 5 shots/s base before the entries are dropped.
            if (PrairieFireRamps.Count > 0)
            {
                ArchetypeDataBlock? data = GameData.GameDataBlockBase<ArchetypeDataBlock>.GetBlock(PrairieFireArchetypeId);
                if (data != null) data.ShotDelay = PrairieFireBaseShotDelay;
            }
            PrairieFireRamps.Clear();
            LoggedProjectileFireArchetypes.Clear();
            RecoilReductionUntil.Clear();
            PrairieFireNativeRecoilSource = null;
            PrairieFireNativeRecoilScaled = null;

            if (OriginalGearBySlot.Count == 0)
                return;

            foreach (KeyValuePair<Player.InventorySlot, Gear.GearIDRange> original in OriginalGearBySlot)
            {
                try
                {
                    Player.InventorySlot slot = original.Key;
                    // A slot is only restored if it still holds a Velmelia grant. Gear the player
                    // changed in the meantime is left alone.
                    if (!IsCurrentVelmeliaGrant(slot))
                    {
                        continue;
                    }

                    // The callback only marks an ammo restore, and only when an ammo snapshot
                    // still exists.
                    PlayerBackpackManager.EquipLocalGearAsync(slot, original.Value, ToBackpackItemCallback(backpackItem =>
                    {
                        MarkPendingAmmoRestore();
                        RogueLogger.Info($"[VelmeliaHeavyWeapon] Restored original gear for slot {slot} after expedition cleanup; ammo restore pending until wield sync.");
                    }));
                }
                catch (Exception ex)
                {
                    RogueLogger.Error($"[VelmeliaHeavyWeapon] Failed to restore original gear for slot {original.Key}.", ex);
                }
            }

            OriginalGearBySlot.Clear();
        }

        private static void CaptureOriginalGear(Player.InventorySlot slot)
        {
            // Only the first snapshot per slot is kept. A second grant to the same slot must not
            // record the Velmelia weapon as the "original".
            if (OriginalGearBySlot.ContainsKey(slot))
            {
                return;
            }

            // If no snapshot is recorded, RestoreOriginalGear has nothing to put back for this
            // slot.
            if (!TryCloneLocalGear(slot, out Gear.GearIDRange? gear))
            {
                RogueLogger.Warning($"[VelmeliaHeavyWeapon] Could not snapshot original gear for slot {slot}; temporary gear may need manual cleanup if carried out.");
                return;
            }

            // This happens when a slot still holds a grant after its snapshot has already been
            // cleared.
            if (IsVelmeliaGrant(gear))
            {
                RogueLogger.Warning($"[VelmeliaHeavyWeapon] Slot {slot} already contains a KRP Velmelia weapon, so no original gear snapshot was recorded.");
                return;
            }

            OriginalGearBySlot[slot] = gear;
        }

        /// <summary>
        /// Tries two sources. First it clones the backpack item's range; errors there are
        /// swallowed. Then it reads the current manager's local gear range. It returns false only
        /// when there is no manager or the second read throws.
        /// </summary>
        private static bool TryCloneLocalGear(Player.InventorySlot slot, out Gear.GearIDRange? gear)
        {
            gear = null;
            try
            {
                BackpackItem? backpackItem = PlayerBackpackManager.GetLocalItem(slot);
                if (backpackItem?.GearIDRange != null)
                {
                    gear = CloneGearRange(backpackItem.GearIDRange);
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (PlayerBackpackManager.Current == null)
                {
                    return false;
                }

                gear = new Gear.GearIDRange(PlayerBackpackManager.Current.GetLocalGearRange(slot));
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"[VelmeliaHeavyWeapon] Failed to read local gear range for slot {slot}.", ex);
                return false;
            }
        }

        private static Gear.GearIDRange CloneGearRange(Gear.GearIDRange source)
        {
            // The PlayFab ids and gear type are copied across explicitly, so that IsVelmeliaGrant
            // and the restore still see them on the copy.
            return new Gear.GearIDRange(source.GetPacketStruct())
            {
                PlayfabItemId = source.PlayfabItemId,
                PlayfabItemInstanceId = source.PlayfabItemInstanceId,
                OfflineGearType = source.OfflineGearType
            };
        }

        /// <summary>
        /// Returns false when the slot is empty, has no range, or the read throws. In those cases
        /// the restore skips the slot.
        /// </summary>
        private static bool IsCurrentVelmeliaGrant(Player.InventorySlot slot)
        {
            try
            {
                BackpackItem? backpackItem = PlayerBackpackManager.GetLocalItem(slot);
                return backpackItem?.GearIDRange != null && IsVelmeliaGrant(backpackItem.GearIDRange);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The match ignores case, so "krp_velmeliaheavy_61107" also counts as a grant.
        /// </summary>
        private static bool IsVelmeliaGrant(Gear.GearIDRange gear)
        {
            return !string.IsNullOrEmpty(gear.PlayfabItemInstanceId) &&
                   gear.PlayfabItemInstanceId.StartsWith(VelmeliaGrantInstancePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The requested slot defaults to GearClass. Backup melee ids always go to GearMelee.
        /// Prairie Fire is forced to GearSpecial, so a "Slot" of GearStandard with gear 61105
        /// resolves to GearSpecial.
        /// </summary>
        private static Player.InventorySlot ResolveEquipSlot(RogueCardEffect effect, GameData.PlayerOfflineGearDataBlock picked)
        {
            Player.InventorySlot requested = EffectParameters.GetEnum(effect, "Slot", Player.InventorySlot.GearClass);
            if (picked.persistentID == 61202 || picked.persistentID == 61203 || picked.persistentID == 61204)
            {
                return Player.InventorySlot.GearMelee;
            }

            if (picked.persistentID == (uint)PrairieFirePlayerOfflineGearId && requested != Player.InventorySlot.GearSpecial)
            {
                RogueLogger.Warning($"[VelmeliaHeavyWeapon] 火神 ({PrairieFirePlayerOfflineGearId}) is a GearSpecial weapon; overriding requested slot {requested} to GearSpecial.");
                return Player.InventorySlot.GearSpecial;
            }

            return requested;
        }

        /// <summary>
        /// Relies on an implicit conversion from Action&lt;BackpackItem?&gt; to the game's callback
        /// delegate type.
        /// </summary>
        private static Player.PlayerBackpack.delBackpackItemCallback? ToBackpackItemCallback(Action<BackpackItem?> callback)
        {
            return callback;
        }

        /// <summary>
        /// A weapon that does not match the pending swap archetype only gets a reserve reload. The
        /// swapped weapon restores ammo only when three things hold: the equip callback has run,
        /// the slot's item is this exact native instance, and its clip size is positive. Only a
        /// successful restore ends the swap, so a later wield call can retry.
        /// </summary>
        public static void OnBulletWeaponWield(Gear.BulletWeapon? weapon)
        {
            if (weapon == null)
                return;

            if (!PendingRuntimeSwapSlot.HasValue || weapon.ArchetypeID != PendingRuntimeSwapArchetypeId)
            {
                ReloadReserveClip(weapon);
                return;
            }

            if (!PendingGearCreated || Player.PlayerBackpackManager.GetLocalItem(PendingRuntimeSwapSlot.Value)?.Instance?.Pointer != weapon.Pointer || weapon.GetMaxClip() <= 0)
                return;

            if (RestoreAmmoAfterRuntimeSwap(weapon))
            {
                EndRuntimeSwap();
                ReloadReserveClip(weapon);
            }
        }

        /// <summary>
        /// Logs the first shot of archetypes 61501 to 61506 and opens a 1 s recoil window for
        /// Thunder and Prairie Fire. It also plays the per-archetype sound. Only Prairie Fire fired
        /// by the local player goes on to the ramp.
        /// </summary>
        public static void OnBulletWeaponFire(Gear.BulletWeapon? weapon)
        {
            if (weapon == null) return;
            uint archetype = weapon.ArchetypeID;
            if (archetype >= PurifierArchetypeId && archetype <= 61506 && LoggedProjectileFireArchetypes.Add(archetype))
                RogueLogger.Info($"[VelmeliaHeavyWeapon] First fire reached BulletWeapon.Fire for archetype {archetype}.");
            if (archetype == ThunderArchetypeId || archetype == PrairieFireArchetypeId)
                RecoilReductionUntil[weapon.GetInstanceID()] = Time.time + 1f;
            if (archetype == ThunderArchetypeId)
                VelmeliaHeavyWeaponSfx.PlayThunderShot(weapon);
            else if (archetype == 61502 || archetype == 61506)
                VelmeliaHeavyWeaponSfx.PlayDragonLaunch(weapon);
            if (archetype != PrairieFireArchetypeId || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
                return;

            int id = weapon.GetInstanceID();
            float now = Time.time;
            if (!PrairieFireRamps.TryGetValue(id, out PrairieFireRampState state))
            {
                // A first shot starts at charge 0, which gives the base 5 shots/s.
                state = new PrairieFireRampState { LastShotAt = now, LoggedStep = -1 };
                PrairieFireRamps[id] = state;
            }
            else
            {
                // Shots 0.2 s apart add 0.2/8 = 0.025 each, so 40 shots reach full charge. Gaps
                // between 0.35 s and 2 s leave charge unchanged. A 3 s gap removes (3 - 2)/2 =
                // 0.5.
                float elapsed = Mathf.Max(0f, now - state.LastShotAt);
                if (elapsed <= 0.35f)
                    state.Charge = Mathf.Clamp01(state.Charge + elapsed / PrairieFireAccelerationTime);
                else if (elapsed > PrairieFireDecelerationDelay)
                    state.Charge = Mathf.Max(0f, state.Charge - (elapsed - PrairieFireDecelerationDelay) / PrairieFireDecelerationTime);
            }
            state.LastShotAt = now;

            ArchetypeDataBlock? data = weapon.m_archeType?.m_archetypeData;
            if (data == null) return;
            // Charge 0 gives 5 shots/s, a delay of 0.2. Charge 0.5 gives 27.5 shots/s, a delay of
            // about 0.036. Charge 1 gives 50 shots/s, a delay of 0.02.
            data.ShotDelay = 1f / Mathf.Lerp(5f, PrairieFireEndFireRate, state.Charge);
            // The step runs from 0 to 4, so the log fires at most once per quarter of charge
            // crossed.
            int step = Mathf.FloorToInt(state.Charge * 4f);
            if (step != state.LoggedStep)
            {
                state.LoggedStep = step;
                RogueLogger.Info($"[VelmeliaHeavyWeapon] Prairie Fire ramp: {1f / data.ShotDelay:0.#} shots/s.");
            }
        }

        /// <summary>
        /// After each shot, Purifier and Prairie Fire refill from reserve through
        /// ReloadReserveClip's archetype filter.
        /// </summary>
        public static void OnBulletWeaponFired(Gear.BulletWeapon? weapon)
        {
            if (weapon != null)
                ReloadReserveClip(weapon);
        }

        /// <summary>
        /// Reacts only to positive deltas on the local backpack's storage, compared by native
        /// pointer. It reloads the wielded gun only if that gun uses the added ammo type.
        /// </summary>
        public static void OnAmmoAdded(PlayerAmmoStorage? storage, AmmoType ammoType, float delta)
        {
            if (delta <= 0f || storage == null || storage.Pointer != PlayerBackpackManager.LocalBackpack?.AmmoStorage?.Pointer)
                return;
            Gear.BulletWeapon? weapon = PlayerBackpackManager.Current?.m_localPlayer?.FPItemHolder?.WieldedItem?.TryCast<Gear.BulletWeapon>();
            if (weapon != null && weapon.AmmoType == ammoType)
                ReloadReserveClip(weapon);
        }

        /// <summary>
        /// Resets the shared ShotDelay and drops the ramp and recoil entries, so the next wield
        /// starts again at charge 0 and normal recoil.
        /// </summary>
        public static void OnBulletWeaponUnwield(Gear.BulletWeapon? weapon)
        {
            if (weapon != null)
            {
                VelmeliaHeavyWeaponSfx.Release(weapon);
                if (weapon.ArchetypeID == PrairieFireArchetypeId)
                {
                    if (weapon.m_archeType?.m_archetypeData != null) weapon.m_archeType.m_archetypeData.ShotDelay = PrairieFireBaseShotDelay;
                }
                PrairieFireRamps.Remove(weapon.GetInstanceID());
                RecoilReductionUntil.Remove(weapon.GetInstanceID());
            }
        }

        /// <summary>
        /// Purifier and archetype 61507 always get zero recoil. Other weapons get the unchanged
        /// offset unless their 1 s window is still open. In the window Thunder is scaled by 0.15,
        /// and Prairie Fire by 2.5e-06 times its ramp factor, which is 0 at full charge.
        /// </summary>
        public static UnityEngine.Vector3 ModifyRecoilOffset(Weapon weapon, UnityEngine.Vector3 offset)
        {
            Gear.BulletWeapon? b = weapon?.TryCast<Gear.BulletWeapon>();
            if (b != null && (b.ArchetypeID == PurifierArchetypeId || b.ArchetypeID == 61507))
                return UnityEngine.Vector3.zero;
            return RecoilReductionUntil.Count == 0
                || b == null || !RecoilReductionUntil.TryGetValue(b.GetInstanceID(), out float until) || Time.time > until ? offset
                : b.ArchetypeID == ThunderArchetypeId ? offset * 0.15f
                : b.ArchetypeID == PrairieFireArchetypeId ? offset * (2.5e-06f * PrairieFireRecoilFactor(b)) : offset;
        }

        /// <summary>
        /// Blocks 61901 and 61907 get a fresh clone each call, with every listed recoil field
        /// zeroed. Fresh MinMaxValue objects are assigned rather than edited, so the clone does not
        /// write into ranges it may share with the original.
        /// </summary>
        public static GameData.RecoilDataBlock ModifyNativeRecoil(GameData.RecoilDataBlock recoilData)
        {
            if (recoilData.persistentID == 61901 || recoilData.persistentID == 61907)
            {
                GameData.RecoilDataBlock z = recoilData.MemberwiseClone().Cast<GameData.RecoilDataBlock>();
                z.power = new GameData.MinMaxValue { Min = 0f, Max = 0f };
                z.horizontalScale = new GameData.MinMaxValue { Min = 0f, Max = 0f };
                z.verticalScale = new GameData.MinMaxValue { Min = 0f, Max = 0f };
                z.recoilPosImpulse = UnityEngine.Vector3.zero;
                z.recoilPosShift = UnityEngine.Vector3.zero;
                z.recoilPosImpulseWeight = 0f;
                z.recoilPosShiftWeight = 0f;
                z.recoilCameraPosWeight = 0f;
                z.recoilAimingWeight = 0f;
                z.recoilRotImpulse = UnityEngine.Vector3.zero;
                z.recoilRotImpulseWeight = 0f;
                z.recoilCameraRotWeight = 0f;
                z.hipFireCrosshairRecoilPop = 0f;
                z.concussionIntensity = 0f;
                z.concussionDuration = 0f;
                return z;
            }

            // Only the Prairie Fire block, while the local player wields Prairie Fire, gets the
            // scaled copy. Every other block is returned untouched.
            if (recoilData.persistentID != PrairieFireRecoilDataId)
                return recoilData;
            Gear.BulletWeapon? weapon = PlayerBackpackManager.Current?.m_localPlayer?.FPItemHolder?.WieldedItem?.TryCast<Gear.BulletWeapon>();
            if (weapon == null || weapon.ArchetypeID != PrairieFireArchetypeId || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
                return recoilData;
            GameData.RecoilDataBlock? source = GameData.GameDataBlockBase<GameData.RecoilDataBlock>.GetBlock(PrairieFireRecoilDataId);
            if (source?.power == null)
                return recoilData;
            // The clone gets its own power range, so that the scaling below writes to the clone,
            // not the source.
            if (PrairieFireNativeRecoilSource?.Pointer != source.Pointer || PrairieFireNativeRecoilScaled == null)
            {
                PrairieFireNativeRecoilSource = source;
                PrairieFireNativeRecoilScaled = source.MemberwiseClone().Cast<GameData.RecoilDataBlock>();
                PrairieFireNativeRecoilScaled.power = new GameData.MinMaxValue { Min = source.power.Min, Max = source.power.Max };
                RogueLogger.Info("[VelmeliaHeavyWeapon] Prairie Fire native FPS recoil is using the firing-rate ramp.");
            }

            // Each call scales from the source's values, so multipliers never compound. For
            // example, charge 0.25 gives a multiplier of 0.75 on power, crosshair pop and
            // concussion.
            float multiplier = PrairieFireRecoilFactor(weapon);
            PrairieFireNativeRecoilScaled.power.Min = source.power.Min * multiplier;
            PrairieFireNativeRecoilScaled.power.Max = source.power.Max * multiplier;
            PrairieFireNativeRecoilScaled.hipFireCrosshairRecoilPop = source.hipFireCrosshairRecoilPop * multiplier;
            PrairieFireNativeRecoilScaled.concussionIntensity = source.concussionIntensity * multiplier;
            return PrairieFireNativeRecoilScaled;
        }

        /// <summary>
        /// Returns 1 for a weapon with no ramp entry yet, and falls linearly to 0 at full charge.
        /// </summary>
        private static float PrairieFireRecoilFactor(Gear.BulletWeapon weapon)
        {
            if (!PrairieFireRamps.TryGetValue(weapon.GetInstanceID(), out PrairieFireRampState state))
                return 1f;
            return 1f - Mathf.Clamp01(state.Charge);
        }

        /// <summary>
        /// Reloads from reserve only for Purifier and Prairie Fire held by the local player.
        /// </summary>
        private static void ReloadReserveClip(Gear.BulletWeapon? weapon)
        {
            if ((weapon?.ArchetypeID != PurifierArchetypeId && weapon?.ArchetypeID != PrairieFireArchetypeId) || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
                return;
            weapon.Owner.Inventory?.DoReload();
        }

        /// <summary>
        /// A kill with the local player's Prairie Fire adds 10 to the pack for its ammo type. It
        /// then refreshes the GearSpecial UI, which is the slot ResolveEquipSlot forces for it, and
        /// syncs.
        /// </summary>
        public static void OnEnemyKilled(Gear.BulletWeapon? weapon)
        {
            if (weapon?.ArchetypeID != PrairieFireArchetypeId || !RogueGameplayRuntime.IsLocalPlayer(weapon.Owner))
                return;

            PlayerAmmoStorage? ammo = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            if (ammo == null)
                return;

            ammo.UpdateBulletsInPack(weapon.AmmoType, 10);
            ammo.UpdateSlotAmmoUI(Player.InventorySlot.GearSpecial);
            ammo.NeedsSync = true;
            PlayerBackpackManager.SendLocalAmmoData();
        }

        /// <summary>
        /// Blocks ammo resets only while the swap window is open and not expired. The log is
        /// rate-limited to once per second.
        /// </summary>
        public static bool ShouldBlockLocalAmmoStorageReset(bool full)
        {
            if (!IsRuntimeSwapPending())
                return false;

            RogueLogger.InfoRateLimited("VelmeliaHeavyWeaponBlockAmmoReset", $"[VelmeliaHeavyWeapon] Blocked PlayerBackpackManager.ResetLocalAmmoStorage(full={full}) during runtime gear swap.", 1f);
            return true;
        }

        /// <summary>
        /// PendingGearCreated is reset, so that only this equip's callback lets the wield hook
        /// restore ammo.
        /// </summary>
        private static void BeginRuntimeSwap(Player.InventorySlot slot, uint archetypeId)
        {
            PendingRuntimeSwapSlot = slot;
            PendingRuntimeSwapArchetypeId = archetypeId;
            PendingRuntimeSwapUntil = UnityEngine.Time.time + 8f;
            PendingGearCreated = false;
        }

        private static void EndRuntimeSwap()
        {
            PendingRuntimeSwapSlot = null;
            PendingRuntimeSwapArchetypeId = 0;
            PendingRuntimeSwapUntil = 0f;
            PendingGearCreated = false;
        }

        /// <summary>
        /// An expired window is closed here, when it is checked.
        /// </summary>
        private static bool IsRuntimeSwapPending()
        {
            if (!PendingRuntimeSwapSlot.HasValue)
                return false;

            if (UnityEngine.Time.time <= PendingRuntimeSwapUntil)
                return true;

            EndRuntimeSwap();
            return false;
        }

        /// <summary>
        /// The map is cleared first, so that slots from an earlier swap cannot linger. A restore is
        /// flagged only when at least one slot was recorded.
        /// </summary>
        private static void SaveAmmoBeforeRuntimeSwap()
        {
            try
            {
                PlayerAmmoStorage? ammo = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
                if (ammo == null)
                {
                    PendingAmmoBySlot.Clear();
                    PendingAmmoRestore = false;
                    return;
                }

                PendingAmmoBySlot.Clear();
                foreach (Player.InventorySlot slot in AmmoSnapshotSlots)
                {
                    InventorySlotAmmo? slotAmmo = ammo.GetInventorySlotAmmo(slot);
                    if (slotAmmo == null)
                    {
                        continue;
                    }

                    // For example, a clip of 20 at cost 1.5 with 60 in pack gives 20 * 1.5 + 60 =
                    // 90.
                    float total = ammo.GetClipAmmoFromSlot(slot) * slotAmmo.CostOfBullet + slotAmmo.AmmoInPack;
                    PendingAmmoBySlot[slot] = Math.Max(0f, total);
                }

                PendingAmmoRestore = PendingAmmoBySlot.Count > 0;
            }
            catch (Exception ex)
            {
                PendingAmmoBySlot.Clear();
                PendingAmmoRestore = false;
                RogueLogger.Error("[VelmeliaHeavyWeapon] Failed to snapshot ammo before runtime gear swap.", ex);
            }
        }

        /// <summary>
        /// The flag is re-derived from the snapshot, so a callback after an empty or failed
        /// snapshot does not trigger a restore.
        /// </summary>
        private static void MarkPendingAmmoRestore()
        {
            PendingAmmoRestore = PendingAmmoBySlot.Count > 0;
        }

        /// <summary>
        /// Returns true when there is nothing to restore, so the caller ends the swap. A missing
        /// storage, a missing archetype or an exception returns false, and the snapshot is left in
        /// place for a retry.
        /// </summary>
        private static bool RestoreAmmoAfterRuntimeSwap(Gear.BulletWeapon? weapon)
        {
            if (!PendingAmmoRestore || PendingAmmoBySlot.Count == 0)
                return true;

            try
            {
                PlayerAmmoStorage? ammo = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
                if (ammo == null)
                {
                    return false;
                }

                foreach (Player.InventorySlot slot in AmmoSnapshotSlots)
                {
                    if (!PendingAmmoBySlot.TryGetValue(slot, out float totalAmmo))
                    {
                        continue;
                    }

                    InventorySlotAmmo? slotAmmo = ammo.GetInventorySlotAmmo(slot);
                    if (slotAmmo == null)
                    {
                        continue;
                    }

                    if (slot == PendingRuntimeSwapSlot)
                    {
                        // The swapped slot is set up again with the new archetype's bullet cost
                        // and clip size, keeping its max cap. Its slot ammo is then re-read.
                        ArchetypeDataBlock? archetype = GameData.GameDataBlockBase<ArchetypeDataBlock>.GetBlock(PendingRuntimeSwapArchetypeId);
                        if (archetype == null)
                        {
                            RogueLogger.Warning($"[VelmeliaHeavyWeapon] Archetype {PendingRuntimeSwapArchetypeId} is missing during ammo setup.");
                            return false;
                        }

                        ammo.SetupAmmoType(weapon.AmmoType, archetype.CostOfBullet, archetype.DefaultClipSize, slotAmmo.AmmoMaxCap);
                        slotAmmo = ammo.GetInventorySlotAmmo(slot);
                        if (slotAmmo == null)
                        {
                            return false;
                        }
                    }

                    float clipAmmo = slot == PendingRuntimeSwapSlot ? weapon.GetCurrentClip() : ammo.GetClipAmmoFromSlot(slot);
                    // The pack is the snapshot total minus what sits in the clip. For example, a
                    // total of 90 with a clip of 10 at cost 3 leaves 60.
                    slotAmmo.AmmoInPack = Math.Max(0f, totalAmmo - clipAmmo * slotAmmo.CostOfBullet);

                    if (slot == PendingRuntimeSwapSlot && clipAmmo == 0f)
                    {
                        // An empty new clip is filled from the pack. For example, with a max clip
                        // of 30 and 25 bullets in pack, 25 move into the clip.
                        int clipRefill = Math.Min(weapon.GetMaxClip(), ammo.GetBulletsInPack(weapon.AmmoType));
                        if (clipRefill > 0)
                        {
                            ammo.UpdateBulletsInPack(weapon.AmmoType, -clipRefill);
                            weapon.SetCurrentClip(clipRefill);
                            weapon.UpdateAmmoStatus();
                        }
                    }

                    ammo.SetClipAmmoInSlot(slot);
                    ammo.UpdateSlotAmmoUI(slot);
                    ammo.NeedsSync = true;
                    if (slot == PendingRuntimeSwapSlot)
                        RogueLogger.Info($"[VelmeliaHeavyWeapon] Equipped ammo: slot={slot} archetype={PendingRuntimeSwapArchetypeId} " +
                                         $"clip={ammo.GetClipAmmoFromSlot(slot)} pack={slotAmmo.AmmoInPack:0.##} " +
                                         $"costPerShot={slotAmmo.CostOfBullet:0.##}.");
                }

                PlayerBackpackManager.SendLocalAmmoData();
                PendingAmmoBySlot.Clear();
                PendingAmmoRestore = false;
                RogueLogger.Info($"[VelmeliaHeavyWeapon] Restored ammo after runtime gear swap for archetype {weapon.ArchetypeID}.");
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error("[VelmeliaHeavyWeapon] Failed to restore ammo after runtime gear swap.", ex);
                return false;
            }
        }

        /// <summary>
        /// Skips non-positive ids, missing blocks and blocks with empty GearJSON. A lookup error is
        /// logged and skips only that id. The input order is kept.
        /// </summary>
        private static List<GameData.PlayerOfflineGearDataBlock> ResolveCandidates(IReadOnlyList<int> ids)
        {
            List<GameData.PlayerOfflineGearDataBlock> candidates = new List<GameData.PlayerOfflineGearDataBlock>();
            foreach (int rawId in ids)
            {
                if (rawId <= 0)
                {
                    continue;
                }

                try
                {
                    GameData.PlayerOfflineGearDataBlock? block = GameData.GameDataBlockBase<GameData.PlayerOfflineGearDataBlock>.GetBlock((uint)rawId);
                    if (block == null)
                    {
                        RogueLogger.Warning($"[VelmeliaHeavyWeapon] PlayerOfflineGearDataBlock {rawId} was not found.");
                        continue;
                    }

                    if (string.IsNullOrEmpty(block.GearJSON))
                    {
                        RogueLogger.Warning($"[VelmeliaHeavyWeapon] PlayerOfflineGearDataBlock {rawId} has empty GearJSON.");
                        continue;
                    }

                    candidates.Add(block);
                }
                catch (Exception ex)
                {
                    RogueLogger.Error($"[VelmeliaHeavyWeapon] Failed to resolve PlayerOfflineGearDataBlock {rawId}.", ex);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Drops ids that are not allowed, with a warning, and removes duplicates, keeping the
        /// first. For example, [61107, 99, 61107, 61102] becomes [61107, 61102].
        /// </summary>
        private static IReadOnlyList<int> FilterAllowedIds(IReadOnlyList<int> ids)
        {
            List<int> filtered = new List<int>(ids.Count);
            HashSet<int> seen = new HashSet<int>();
            foreach (int id in ids)
            {
                if (!AllowedPlayerOfflineGearIds.Contains(id))
                {
                    RogueLogger.Warning($"[VelmeliaHeavyWeapon] Ignoring non-built-in or removed PlayerOfflineGearDataBlock {id}.");
                    continue;
                }

                if (seen.Add(id))
                    filtered.Add(id);
            }

            return filtered;
        }

        /// <summary>
        /// Parses GearJSON and stamps the instance id with the prefix plus persistentID, for
        /// example ending in 61105, which IsVelmeliaGrant later recognises.
        /// </summary>
        private static bool TryBuildGearIdRange(GameData.PlayerOfflineGearDataBlock block, out Gear.GearIDRange? gearIdRange)
        {
            gearIdRange = null;

            try
            {
                gearIdRange = new Gear.GearIDRange(block.GearJSON)
                {
                    PlayfabItemId = block.name,
                    PlayfabItemInstanceId = $"{VelmeliaGrantInstancePrefix}{block.persistentID}",
                    OfflineGearType = block.Type
                };
                return true;
            }
            catch (Exception ex)
            {
                RogueLogger.Error($"[VelmeliaHeavyWeapon] Failed to build GearIDRange from PlayerOfflineGearDataBlock {block.persistentID}:{block.name}.", ex);
                return false;
            }
        }

        /// <summary>
        /// Log-only summary: longer JSON is cut to its first 360 characters plus "...".
        /// </summary>
        private static string SummarizeGearJson(string? gearJson)
        {
            if (string.IsNullOrEmpty(gearJson))
            {
                return "<empty>";
            }

            if (gearJson.Length <= 360)
            {
                return gearJson;
            }

            return gearJson.Substring(0, 360) + "...";
        }

        /// <summary>
        /// LoggedStep starts at -1, so the first shot's step 0 is always logged.
        /// </summary>
        private sealed class PrairieFireRampState
        {
            public float LastShotAt;
            public float Charge;
            public int LoggedStep;
        }

        /// <summary>
        /// Holds the effect, the source card and the candidates, so that a later selection can
        /// finish the equip.
        /// </summary>
        private sealed class PendingWeaponChoice
        {
            public PendingWeaponChoice(RogueCardEffect effect, RogueCard sourceCard, List<GameData.PlayerOfflineGearDataBlock> candidates)
            {
                Effect = effect;
                SourceCard = sourceCard;
                Candidates = candidates;
            }

            public RogueCardEffect Effect { get; }
            public RogueCard SourceCard { get; }
            public List<GameData.PlayerOfflineGearDataBlock> Candidates { get; }
        }
    }
}
