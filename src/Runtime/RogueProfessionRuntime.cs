/*
 * Holds the profession each player has chosen and applies the local player's profession to card
 * offers, loadout, healing, reloads, damage and ammo use. Picks are stored per runtime player id.
 * SelectLocal records a local choice and hands it to RogueProfessionNetworkSync, while
 * SetForPlayer stores picks from the network and updates LocalProfession when the id is the local
 * player's. Marksman progress is two counters, large-enemy kills and distinct broken weakpoints;
 * OnEnemyKilled and OnWeakpointBroken feed them and the stage properties read them. ResetRuntime
 * clears everything, while ResetExpeditionState clears only per-expedition progress and the
 * loadout flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameData;
using Il2CppInterop.Runtime.Injection;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Effects;
using QualeTra.Runtime;
using UnityEngine;

namespace QualeTra.Runtime;

/// <summary>
/// The numeric values travel over the network as ints, so they must stay stable; None (0) means no
/// pick and is never stored as a pick.
/// </summary>
public enum RogueProfessionId { None = 0, Frontline = 1, Marksman = 2, Engineer = 3, ToolEngineer = 4 }

/// <summary>
/// Immutable display record for one profession.
/// </summary>
public sealed class ProfessionDefinition
{
    public ProfessionDefinition(RogueProfessionId id, string name, string description, string englishName)
    {
        Id = id;
        Name = name;
        Description = description;
        EnglishName = englishName;
    }

    public RogueProfessionId Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string EnglishName { get; }
}

public static class RogueProfessionRuntime
{
    /// <summary>
    /// Integer mirrors of the enum values.
    /// </summary>
    public const int FrontlineProfessionId = 1;
    public const int MarksmanProfessionId = 2;
    public const int EngineerProfessionId = 3;
    public const int ToolEngineerProfessionId = 4;

    /// <summary>
    /// Picks keyed by runtime player id, the value RogueGameplayRuntime.GetPlayerId returns, for
    /// local and remote players alike.
    /// </summary>
    private static readonly Dictionary<ulong, RogueProfessionId> ProfessionsByPlayer = new();
    /// <summary>
    /// Enemy-and-limb pairs already counted, so one weakpoint adds progress only once until the
    /// next reset.
    /// </summary>
    private static readonly HashSet<long> BrokenWeakpointKeys = new();
    /// <summary>
    /// Set once PrepareExpeditionLoadout has run; both resets and SelectLocal clear it so a new
    /// pick gets its own loadout.
    /// </summary>
    private static bool s_loadoutPrepared;

    /// <summary>
    /// Display entries for the four selectable professions, in enum order; None has no entry.
    /// </summary>
    public static IReadOnlyList<ProfessionDefinition> Definitions { get; } = new[]
    {
        new ProfessionDefinition(RogueProfessionId.Frontline, "擎霄镇岳之锋", "在开局时你将携带一把传说级近战武器。\n使用近战武器击杀会使你获得5%过量生命值。\n生命自动恢复上限+300%\n生命自动恢复速度+300%", "Frontline Vanguard"),
        new ProfessionDefinition(RogueProfessionId.Marksman, "落羽穿穹之瞳", "获得一条任务线，随着你的任务进度逐步解锁强力增益\n击杀15/45只大型敌人：获得30%的装填速度加成/降低30%弹药消耗\n击破弱点部位30/60次：获得50%弱点伤害加成/启用自动瞄准。", "Skypiercing Eye"),
        new ProfessionDefinition(RogueProfessionId.Engineer, "万落轰营之雹", "从Kain重工的武器库中选择一个重型未来武器，你获得一个随你一同攻击的可以升级的无人机。", "Arsenal Engineer"),
        new ProfessionDefinition(RogueProfessionId.ToolEngineer, "千机定轨之枢", "你将同时装备生物扫描仪、结沫发射器与绊雷部署器（在手持工具的情况下再次按下工具键即可切换）\n你的工具弹药容量提升至原本的4倍\n在落地时你拥有三次免费的抽卡，这三次抽卡只会抽到工具类强化。\n每次获得抽卡次数时均会额外获得一次工具定向抽卡。", "Tool Rotation Engineer")
    };

    /// <summary>
    /// Set through SelectLocal, or by SetForPlayer when a network pick matches the local id.
    /// </summary>
    public static RogueProfessionId LocalProfession { get; private set; } = RogueProfessionId.None;
    public static int LargeEnemyKills { get; private set; }
    public static int PrecisionKills { get; private set; }
    /// <summary>
    /// Raised after each local change, including changes that arrive over the network.
    /// </summary>
    public static event Action<RogueProfessionId>? LocalProfessionChanged;

    /// <summary>
    /// Full reset: also forgets every player's pick and the cached local id.
    /// </summary>
    public static void ResetRuntime()
    {
        RogueToolProfessionRuntime.Reset();
        ProfessionsByPlayer.Clear();
        LocalProfession = RogueProfessionId.None;
        s_localPlayerId = 0;
        s_loadoutPrepared = false;
        LargeEnemyKills = 0;
        PrecisionKills = 0;
        BrokenWeakpointKeys.Clear();
    }

    /// <summary>
    /// Keeps every pick but clears progress, weakpoint history and the loadout flag so
    /// PrepareExpeditionLoadout runs again.
    /// </summary>
    public static void ResetExpeditionState()
    {
        s_loadoutPrepared = false;
        LargeEnemyKills = 0;
        PrecisionKills = 0;
        BrokenWeakpointKeys.Clear();
        RogueToolProfessionRuntime.Reset();
    }

    /// <summary>
    /// Returns false for None or an undefined value, or when playerId is 0 and no local id can be
    /// resolved. On success it stores the pick, caches the id, restarts Marksman progress and the
    /// loadout flag, raises LocalProfessionChanged and sends the pick.
    /// </summary>
    public static bool SelectLocal(RogueProfessionId profession, ulong playerId = 0)
    {
        if (!IsValidProfession(profession))
            return false;

        if (playerId == 0)
            playerId = ResolveLocalPlayerId();
        if (playerId == 0)
            return false;

        s_localPlayerId = playerId;
        ProfessionsByPlayer[playerId] = profession;
        // The tool capacity override is disarmed only when leaving ToolEngineer and armed on
        // entering or reselecting it, so it follows LocalProfession.
        if (LocalProfession == RogueProfessionId.ToolEngineer && profession != RogueProfessionId.ToolEngineer)
            RogueToolProfessionRuntime.SetPlayerDbCapacityOverrideArmed(false);
        LocalProfession = profession;
        if (profession == RogueProfessionId.ToolEngineer)
            RogueToolProfessionRuntime.SetPlayerDbCapacityOverrideArmed(true);
        s_loadoutPrepared = false;
        LargeEnemyKills = 0;
        PrecisionKills = 0;
        RogueLogger.Info($"[Profession] Selected {profession} for player {playerId}.");
        LocalProfessionChanged?.Invoke(profession);
        RogueProfessionNetworkSync.SendLocalSelection();
        return true;
    }

    /// <summary>
    /// Ignores id 0, which ToPlayerId returns for an unmapped lookup. Unlike SelectLocal it leaves
    /// the progress counters alone and sends nothing.
    /// </summary>
    public static void SetForPlayer(ulong playerId, RogueProfessionId profession)
    {
        if (playerId == 0 || !IsValidProfession(profession))
            return;

        ProfessionsByPlayer[playerId] = profession;
        // A host echo of the local player's own pick also lands here and is applied again as the
        // local profession.
        if (playerId == ResolveLocalPlayerId())
        {
            s_localPlayerId = playerId;
            if (LocalProfession == RogueProfessionId.ToolEngineer && profession != RogueProfessionId.ToolEngineer)
                RogueToolProfessionRuntime.SetPlayerDbCapacityOverrideArmed(false);
            LocalProfession = profession;
            if (profession == RogueProfessionId.ToolEngineer)
                RogueToolProfessionRuntime.SetPlayerDbCapacityOverrideArmed(true);
            LocalProfessionChanged?.Invoke(profession);
        }
    }

    /// <summary>
    /// Unknown ids, including 0, read as None.
    /// </summary>
    public static RogueProfessionId GetForPlayer(ulong playerId)
    {
        return ProfessionsByPlayer.TryGetValue(playerId, out var profession)
            ? profession
            : RogueProfessionId.None;
    }

    /// <summary>
    /// With no agent passed, these checks use the local player.
    /// </summary>
    public static bool IsFrontline(Player.PlayerAgent? player = null)
    {
        return GetForPlayer(ResolvePlayerId(player)) == RogueProfessionId.Frontline;
    }

    public static bool IsMarksman(Player.PlayerAgent? player = null)
    {
        return GetForPlayer(ResolvePlayerId(player)) == RogueProfessionId.Marksman;
    }

    public static bool IsEngineer(Player.PlayerAgent? player = null)
    {
        return GetForPlayer(ResolvePlayerId(player)) == RogueProfessionId.Engineer;
    }

    public static bool IsToolEngineer(Player.PlayerAgent? player = null)
    {
        return GetForPlayer(ResolvePlayerId(player)) == RogueProfessionId.ToolEngineer;
    }

    /// <summary>
    /// Filters by PersistentID: 100322 and 100330 never pass, the 100338 to 100342 block passes
    /// only for Engineer, and 100338 is excluded even then, which leaves 100339 to 100342. Any
    /// other card passes for every profession.
    /// </summary>
    public static bool CanSelectCard(RogueCard card)
    {
        if (card == null)
            return false;
        if (card.PersistentID == 100322 || card.PersistentID == 100330)
            return false;
        if (card.PersistentID >= 100338 && card.PersistentID <= 100342 &&
            LocalProfession != RogueProfessionId.Engineer)
            return false;
        if (card.PersistentID == 100338 && LocalProfession == RogueProfessionId.Engineer)
            return false;

        switch (LocalProfession)
        {
            case RogueProfessionId.None:
                return true;
            case RogueProfessionId.Engineer:
                return true;
            default:
                return !(card.PersistentID >= 100338 && card.PersistentID <= 100342);
        }
    }

    /// <summary>
    /// Weight 0 removes a card the profession cannot take. Otherwise the base is 1, doubled for
    /// Frontline on a Melee or Survival tag and multiplied by 1.5 for Marksman on a Weapon, Ammo or
    /// Damage tag. Tags match case-insensitively.
    /// </summary>
    public static float ModifyCardWeight(RogueCard card)
    {
        if (!CanSelectCard(card))
            return 0;
        var weight = 1f;
        if (LocalProfession == RogueProfessionId.Frontline &&
            HasAnyTag(card, "Melee", "Survival"))
            weight *= 2f;
        if (LocalProfession == RogueProfessionId.Marksman &&
            HasAnyTag(card, "Weapon", "Ammo", "Damage"))
            weight *= 1.5f;
        return weight;
    }

    /// <summary>
    /// Runs at most once until a reset or a new pick clears s_loadoutPrepared, and does nothing
    /// while no profession is chosen. Marksman has no loadout step here beyond restarting its
    /// counters.
    /// </summary>
    public static void PrepareExpeditionLoadout()
    {
        if (LocalProfession == RogueProfessionId.None)
            return;
        if (s_loadoutPrepared)
            return;
        s_loadoutPrepared = true;
        LargeEnemyKills = 0;
        PrecisionKills = 0;

        switch (LocalProfession)
        {
            case RogueProfessionId.Frontline:
                // Hands the listed weapon ids and the two labels to VelmeliaHeavyWeaponEffect for
                // the profession weapon choice.
                VelmeliaHeavyWeaponEffect.PrepareProfessionWeaponChoice(
                    new[] { 61204, 61203, 61202 },
                    "FrontlineMelee",
                    "GearMelee");
                break;
            case RogueProfessionId.Engineer:
                // Engineer also arms ToolCardRuntime's desperate sentry before its weapon choice.
                ToolCardRuntime.ArmDesperateSentry(5f, 1f, 200, 60f);
                VelmeliaHeavyWeaponEffect.PrepareProfessionWeaponChoice(
                    new[] { 61107, 61102, 61103, 61104 },
                    "EngineerArsenal",
                    "GearClass");
                break;
            case RogueProfessionId.ToolEngineer:
                RogueToolProfessionRuntime.Prepare();
                break;
        }
    }

    /// <summary>
    /// Null cards are ignored; every other pick goes to the tool-profession runtime whatever the
    /// profession.
    /// </summary>
    public static void NotifyCardSelected(RogueCard card)
    {
        if (card == null)
            return;
        RogueToolProfessionRuntime.NotifyCardSelected(card);
    }

    /// <summary>
    /// Only kills by the local player count. A melee kill notifies the backup-melee runtime for any
    /// profession, a Frontline melee kill grants temp health, and a Marksman kill of an enemy with
    /// at least 40 max health counts as large.
    /// </summary>
    public static void OnEnemyKilled(
        Player.PlayerAgent killer,
        float enemyMaxHealth,
        bool lastHitWasMelee,
        bool lastHitWasWeakspot)
    {
        if (killer == null || !IsLocalPlayer(killer))
            return;

        if (lastHitWasMelee)
            VelmeliaBackupMeleeRuntime.OnMeleeKill(killer);

        if (LocalProfession == RogueProfessionId.Frontline && lastHitWasMelee)
        {
            // The amount is 5% of max health, at least 1, and the next argument is three times max
            // health, at least 100: a 1000-health enemy gives 50 and 3000, while a 10-health enemy
            // gives 1 and 100.
            var flatTempHealth = Mathf.Max(1f, enemyMaxHealth * 0.05f);
            TempHealthRuntime.AddTempHealth(killer, flatTempHealth, Mathf.Max(100f, enemyMaxHealth * 3f), 0f, -1f, true);
        }

        if (LocalProfession != RogueProfessionId.Marksman)
            return;
        // An enemy at 39.9 max health does not count; one at 40 does.
        if (enemyMaxHealth >= 40f)
            LargeEnemyKills++;
    }

    /// <summary>
    /// Thresholds are 15 large kills for reload, 45 for ammo, 30 weakpoints for damage and 60 for
    /// auto-aim; all read false while the local profession is not Marksman.
    /// </summary>
    public static bool ReloadStageReached => LocalProfession == RogueProfessionId.Marksman && LargeEnemyKills >= 15;
    public static bool AmmoStageReached => LocalProfession == RogueProfessionId.Marksman && LargeEnemyKills >= 45;
    public static bool WeakspotStageReached => LocalProfession == RogueProfessionId.Marksman && PrecisionKills >= 30;
    public static bool AutoAimStageReached => LocalProfession == RogueProfessionId.Marksman && PrecisionKills >= 60;

    /// <summary>
    /// Counts each enemy-limb pair once, for the local Marksman only; an instance id of 0 is
    /// ignored and never stored.
    /// </summary>
    public static void OnWeakpointBroken(Player.PlayerAgent? player, int enemyInstanceId, int limbId)
    {
        if (LocalProfession != RogueProfessionId.Marksman || player == null || !IsLocalPlayer(player))
            return;
        // Packs the enemy id into the high 32 bits and the limb into the low ones: enemy 5 with
        // limb 3 gives (5 << 32) ^ 3 = 21474836483.
        var key = ((long)enemyInstanceId << 32) ^ (uint)limbId;
        if (enemyInstanceId == 0 || !BrokenWeakpointKeys.Add(key))
            return;
        PrecisionKills++;
        // Logging is rate limited per enemy-limb key.
        RogueLogger.InfoRateLimited(
            $"ProfessionWeakpointBreak:{enemyInstanceId}:{limbId}",
            $"[Profession] Weakpoint broken. Progress={PrecisionKills}/60.",
            0.25f);
    }

    /// <summary>
    /// Frontline returns a factor of 4; every other profession returns 1.
    /// </summary>
    public static float GetHealthRegenMultiplier()
    {
        return LocalProfession switch
        {
            RogueProfessionId.Frontline => 4f,
            _ => 1f
        };
    }

    /// <summary>
    /// After 15 large kills, reload time is divided by 1.3: 2.6 s becomes 2.0 s.
    /// </summary>
    public static float ModifyReloadTime(Player.PlayerAgent player, float reloadTime)
    {
        if (!IsMarksman(player) || !ReloadStageReached)
            return reloadTime;
        return reloadTime / 1.3f;
    }

    /// <summary>
    /// After 30 weakpoints, weakspot hits deal 50% more: 100 becomes 150.
    /// </summary>
    public static float ModifyOutgoingDamage(Player.PlayerAgent player, float damage, bool weakspot)
    {
        if (!IsMarksman(player) || !weakspot || !WeakspotStageReached)
            return damage;
        return damage * 1.5f;
    }

    /// <summary>
    /// True only at the ammo stage, for Standard or Special ammo, and when the storage's Pointer
    /// equals the local backpack storage's Pointer; any exception gives false.
    /// </summary>
    public static bool ShouldDiscountAmmo(Player.PlayerAmmoStorage? storage, Player.AmmoType ammoType)
    {
        if (!AmmoStageReached || storage == null || ammoType is not Player.AmmoType.Standard and not Player.AmmoType.Special)
            return false;
        try
        {
            var localStorage = Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            return localStorage != null && localStorage.Pointer == storage.Pointer;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shown in level for a Marksman until both tracks are finished (45 large kills and 60
    /// weakpoints), and only while KrpFeatureGate is enabled.
    /// </summary>
    public static bool ShouldShowMissionStatus =>
        KrpFeatureGate.IsEnabled &&
        LocalProfession == RogueProfessionId.Marksman &&
        (LargeEnemyKills < 45 || PrecisionKills < 60) &&
        GameStateManager.CurrentStateName == eGameStateName.InLevel;

    public static string GetStatusText()
    {
        // Counts are clamped to their final targets, so further kills still show 45 and 60.
        return $"大型 {Math.Min(LargeEnemyKills, 45)}/45（15/45）  弱点部位 {Math.Min(PrecisionKills, 60)}/60（30/60）";
    }

    private static bool HasAnyTag(RogueCard card, params string[] tags)
    {
        return card.Tags.Any(cardTag => tags.Any(tag =>
            string.Equals(cardTag, tag, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Only the four real professions are valid; None and undefined casts are not.
    /// </summary>
    private static bool IsValidProfession(RogueProfessionId profession)
    {
        return profession is RogueProfessionId.Frontline or RogueProfessionId.Marksman or RogueProfessionId.Engineer or RogueProfessionId.ToolEngineer;
    }

    private static ulong ResolvePlayerId(Player.PlayerAgent? player)
    {
        return player != null
            ? RogueGameplayRuntime.GetPlayerId(player)
            : ResolveLocalPlayerId();
    }

    /// <summary>
    /// Last local id seen by SelectLocal or SetForPlayer, used when no local agent can be found.
    /// </summary>
    private static ulong s_localPlayerId;

    /// <summary>
    /// Prefers the live local agent and falls back to the cached id when there is none or the
    /// lookup throws; before any local pick the fallback is 0.
    /// </summary>
    private static ulong ResolveLocalPlayerId()
    {
        try
        {
            var local = RogueGameplayRuntime.TryGetLocalPlayer();
            return local != null ? RogueGameplayRuntime.GetPlayerId(local) : s_localPlayerId;
        }
        catch
        {
            return s_localPlayerId;
        }
    }

    /// <summary>
    /// False when no local agent exists, so kills and weakpoints are ignored until one does.
    /// </summary>
    private static bool IsLocalPlayer(Player.PlayerAgent player)
    {
        var local = RogueGameplayRuntime.TryGetLocalPlayer();
        return local != null && RogueGameplayRuntime.GetPlayerId(local) == RogueGameplayRuntime.GetPlayerId(player);
    }
}
