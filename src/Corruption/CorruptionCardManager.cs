/*
 * Owns the run's corruption card pool and moves the shared RogueRunState through its phases. A
 * lobby roll or manual selection fills the active cards, and ApplyPreGeneration turns them into
 * enemy replacement rules and armed effects. Reward draws can add bonus cards mid-run, and
 * TryReveal hands the cards to the intro UI once. Effects are looked up by card id in a table
 * built at construction, and cards without a registered effect only contribute replacement maps.
 * Snapshots carry card ids and flags, so a manager can rebuild the state against its own pool.
 * Every clearing path resets replacement rules, "corruption:"-prefixed modifiers and runtime flags
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualeTra.Core;
using QualeTra.Events;
using QualeTra.Modifiers;

namespace QualeTra.Corruption;

public sealed class CorruptionCardManager
{
    /// <summary>
    /// Caps cards added by reward draws; it also clamps the slot count derived from the draw count.
    /// </summary>
    public const int MaxRuntimeBonusCorruptions = 5;
    /// <summary>
    /// Caps all active cards, rolled plus bonus; TryAddRandomRuntimeCorruption refuses once this is
    /// reached.
    /// </summary>
    public const int MaxTotalCorruptionsPerRun = 6;

    /// <summary>
    /// Keyed by CorruptionId ignoring case, so card ids match whatever their casing; registering
    /// the same id twice keeps the later effect.
    /// </summary>
    private readonly Dictionary<string, ICorruptionEffect> _effects = new(StringComparer.OrdinalIgnoreCase);
    private readonly RogueRunState _state;
    private readonly CorruptionEnemyReplacementSystem _enemyReplacements;
    private readonly RogueModifierRegistry _modifiers;
    private readonly RogueEventDispatcher _events;
    /// <summary>
    /// Fixed after construction; rolls, manual selections, bonus draws and snapshot restores only
    /// pick cards from this list.
    /// </summary>
    private readonly List<CorruptionCard> _cardPool;

    public CorruptionCardManager(
        string pluginDirectory,
        RogueRunState state,
        CorruptionEnemyReplacementSystem enemyReplacements,
        RogueModifierRegistry modifiers,
        RogueEventDispatcher events)
    {
        _state = state;
        _enemyReplacements = enemyReplacements;
        _modifiers = modifiers;
        _events = events;
        // Falls back to the built-in pool when the database can't be loaded, then drops removed
        // and disabled cards from whichever source was used.
        _cardPool = (CorruptionCardDatabase.TryLoad(pluginDirectory, out List<CorruptionCard> loadedCards)
            ? loadedCards
            : CreateDefaultPool().ToList())
            .Where(card => !IsRemovedCorruption(card.Id))
            .Where(card => !card.Disabled)
            .ToList();
        // Runs after the pool is built; effects that also listen for events are hooked into the
        // dispatcher here, once per manager.
        RegisterDefaultEffects();
    }

    public RogueRunState State => _state;

    public IReadOnlyList<CorruptionCard> CardPool => _cardPool;

    /// <summary>
    /// Draws up to count distinct cards from a seeded shuffle, so the same seed and pool order
    /// reproduce the same cards. A count above the pool size takes the whole pool, and zero or a
    /// negative count rolls none. Unlike SetLobbySelection, it does not run ApplyPreGeneration, so
    /// effects stay unarmed until that is called.
    /// </summary>
    public void RollForLobby(string expeditionId, string difficulty, int? seed = null, int count = 1)
    {
        // Without an explicit seed the tick count is used; the resolved seed is handed to the
        // state and logged, and bonus draws later read it back.
        int resolvedSeed = seed ?? Environment.TickCount;
        _state.BeginLobbySelection(expeditionId, difficulty, resolvedSeed);

        Random random = new(resolvedSeed);
        // Each card gets one random sort key, so Take yields a random subset without repeats.
        CorruptionCard[] rolled = _cardPool
            .OrderBy(_ => random.Next())
            .Take(Math.Min(count, _cardPool.Count))
            .ToArray();

        _state.SetRolled(rolled);
        RogueLogger.Info($"Rolled {_state.ActiveCorruptions.Count} corruption cards for {expeditionId}. Seed={resolvedSeed}");
    }

    /// <summary>
    /// Builds the active set from chosen ids and applies PreGeneration at once. Unknown ids are
    /// skipped and case-insensitive repeats keep their first occurrence, so ["a", "A", "x"] with
    /// only "a" pooled yields one card. Returns false when nothing matched, yet the lobby is still
    /// restarted with an empty set and PreGeneration still runs, clearing earlier effects.
    /// </summary>
    public bool SetLobbySelection(string expeditionId, string difficulty, IEnumerable<string> selectedIds, int? seed = null)
    {
        // Seed precedence is the argument, then the state's existing nonzero seed, then the tick
        // count; it is read before BeginLobbySelection, so a reselection keeps the earlier seed.
        int resolvedSeed = seed ?? (_state.Seed != 0 ? _state.Seed : Environment.TickCount);
        CorruptionCard[] selected = selectedIds
            .Select(FindById)
            .Where(card => card != null)
            .Cast<CorruptionCard>()
            .GroupBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        _state.BeginLobbySelection(expeditionId, difficulty, resolvedSeed);
        _state.SetRolled(selected);
        ApplyPreGeneration();
        RogueLogger.Info($"Manually selected {_state.ActiveCorruptions.Count} corruption card(s) for {expeditionId}. Seed={resolvedSeed}");
        return selected.Length > 0;
    }

    /// <summary>
    /// Earns one bonus slot per three reward cards drawn, up to five bonus and six active cards in
    /// total. Example: 7 draws give 7 / 3 = 2 slots, so with two bonus cards already earned nothing
    /// is added; 20 draws still give only 5 slots. Returns true only when a new card was stored.
    /// </summary>
    public bool TryAddRandomRuntimeCorruption(int rewardCardsDrawn, out CorruptionCard? added)
    {
        added = null;
        if (_state.ActiveCorruptions.Count >= MaxTotalCorruptionsPerRun)
        {
            return false;
        }

        int eligibleRuntimeSlots = Math.Min(MaxRuntimeBonusCorruptions, Math.Max(0, rewardCardsDrawn / 3));
        if (eligibleRuntimeSlots <= _state.BonusCorruptionsEarned)
        {
            return false;
        }

        CorruptionCard[] candidates = _cardPool
            .Where(card => !_state.HasCorruption(card.Id))
            .ToArray();
        if (candidates.Length == 0)
        {
            // With every pool card already active, the slots are recorded as earned so the same
            // draw count doesn't keep retrying.
            _state.SetBonusCorruptionsEarned(eligibleRuntimeSlots);
            return false;
        }

        // The seed mixes the run seed with draw and slot counts, so each slot level draws
        // reproducibly: seed 100, 6 draws and 2 slots give 100 + 6618 + 18352 = 25070. Without a
        // run seed, the tick count makes the draw unrepeatable.
        Random random = new((_state.Seed != 0 ? _state.Seed : Environment.TickCount) + rewardCardsDrawn * 1103 + eligibleRuntimeSlots * 9176);
        added = candidates[random.Next(candidates.Length)];
        // If the state rejects the card, the method returns false while added still holds the
        // drawn card.
        if (!_state.AddRuntimeCorruption(added, eligibleRuntimeSlots))
        {
            return false;
        }

        // After PreGeneration the new card would not be activated otherwise, so every active
        // effect is activated again, earlier ones included; before that point, ApplyPreGeneration
        // activates it with the rest.
        if (_state.PreGenerationReady)
        {
            ReapplyRuntimeEffects();
        }

        RogueLogger.Info($"[Corruption] Reward draw {rewardCardsDrawn} added runtime corruption {added.Id}. Bonus={_state.BonusCorruptionsEarned}/{MaxRuntimeBonusCorruptions}, Active={_state.ActiveCorruptions.Count}/{MaxTotalCorruptionsPerRun}.");
        return true;
    }

    /// <summary>
    /// Rebuilds every corruption effect from the active cards. A phase other than Rolled or
    /// LobbySelected only logs a warning, and the apply still goes ahead.
    /// </summary>
    public void ApplyPreGeneration()
    {
        if (_state.Phase != CorruptionRunPhase.Rolled && _state.Phase != CorruptionRunPhase.LobbySelected)
        {
            RogueLogger.Warning($"PreGeneration apply requested from unexpected phase: {_state.Phase}");
        }

        // Clearing replacement rules, corruption-sourced modifiers and runtime flags first lets
        // this run repeatedly without stacking effects from an earlier apply.
        _enemyReplacements.Clear();
        _modifiers.ClearSourcePrefix("corruption:");
        QualeTra.Runtime.RogueGameplayRuntime.ResetCorruptionRuntimeFlags();

        foreach (CorruptionCard card in _state.ActiveCorruptions)
        {
            // Replacement rules come only from cards that list the PreGeneration phase and have a
            // nonempty map.
            if (card.HasPhase(CorruptionApplyPhase.PreGeneration) && card.EnemyReplacementMap.Count > 0)
            {
                _enemyReplacements.Register(new StaticEnemyReplacementRule(card.Id, card.EnemyReplacementMap, null));
            }

            // Cards with no registered effect are skipped here without a log line.
            if (_effects.TryGetValue(card.Id, out ICorruptionEffect? effect))
            {
                effect.Activate(card, _state, _events, _modifiers);
            }
        }

        _state.MarkPreGenerationApplied();
        RogueLogger.Info("Applied corruption PreGeneration skeleton.");
    }

    /// <summary>
    /// Activates every active card's effect again, without the clearing ApplyPreGeneration does,
    /// and leaves replacement rules untouched. Returns how many cards had a registered effect, and
    /// zero for an empty set.
    /// </summary>
    public int ReapplyRuntimeEffects()
    {
        if (_state.ActiveCorruptions.Count == 0)
        {
            return 0;
        }

        int applied = 0;
        foreach (CorruptionCard card in _state.ActiveCorruptions)
        {
            if (!_effects.TryGetValue(card.Id, out ICorruptionEffect? effect))
            {
                continue;
            }

            effect.Activate(card, _state, _events, _modifiers);
            applied++;
        }

        RogueLogger.Info($"Reapplied {applied} runtime corruption effect(s).");
        return applied;
    }

    public void MarkLevelLoading()
    {
        _state.MarkLevelLoading();
    }

    public void MarkExpeditionStarted()
    {
        _state.MarkExpeditionStarted();
    }

    /// <summary>
    /// Hands the active cards to the intro UI at most once per run. It fails after a reveal, with
    /// no cards, or outside the ExpeditionStarted and PreGenerationApplied phases. The out array is
    /// a copy, and it is empty on failure.
    /// </summary>
    public bool TryReveal(out CorruptionCard[] cards)
    {
        cards = Array.Empty<CorruptionCard>();
        if (_state.HasShownIntroUi || _state.ActiveCorruptions.Count == 0)
        {
            return false;
        }

        if (_state.Phase != CorruptionRunPhase.ExpeditionStarted && _state.Phase != CorruptionRunPhase.PreGenerationApplied)
        {
            return false;
        }

        cards = _state.ActiveCorruptions.ToArray();
        _state.MarkRevealed();
        return true;
    }

    /// <summary>
    /// Captures card ids rather than card objects, plus the seed, bonus count and two progress
    /// flags; no other phase is recorded.
    /// </summary>
    public CorruptionRunSnapshot CreateSnapshot()
    {
        return new CorruptionRunSnapshot
        {
            Seed = _state.Seed,
            ExpeditionId = _state.ExpeditionId,
            Difficulty = _state.Difficulty,
            ActiveCorruptionIds = _state.ActiveCorruptions.Select(card => card.Id).ToList(),
            BonusCorruptionsEarned = _state.BonusCorruptionsEarned,
            PreGenerationReady = _state.PreGenerationReady,
            HasShownIntroUi = _state.HasShownIntroUi
        };
    }

    /// <summary>
    /// Restores without arming effects; see the two-argument overload.
    /// </summary>
    public void ApplySnapshot(CorruptionRunSnapshot snapshot)
    {
        ApplySnapshot(snapshot, applyPreGenerationEffects: false);
    }

    /// <summary>
    /// Rebuilds the state in order: restart the lobby with the snapshot seed, restore the cards,
    /// then the bonus count, then the flags. Ids missing from this manager's pool are dropped. When
    /// PreGenerationReady is set, false only marks the state as applied, without effects or
    /// replacement rules, while true runs ApplyPreGeneration.
    /// </summary>
    public void ApplySnapshot(CorruptionRunSnapshot snapshot, bool applyPreGenerationEffects)
    {
        _state.BeginLobbySelection(snapshot.ExpeditionId, snapshot.Difficulty, snapshot.Seed);
        _state.SetRolled(snapshot.ActiveCorruptionIds
            .Select(FindById)
            .OfType<CorruptionCard>());
        _state.SetBonusCorruptionsEarned(snapshot.BonusCorruptionsEarned);

        if (snapshot.PreGenerationReady)
        {
            if (applyPreGenerationEffects)
            {
                ApplyPreGeneration();
            }
            else
            {
                _state.MarkPreGenerationApplied();
            }
        }

        // The reveal flag is restored last, so TryReveal won't show the intro again after a
        // restore.
        if (snapshot.HasShownIntroUi)
        {
            _state.MarkRevealed();
        }
    }

    /// <summary>
    /// Clears the run state and the same three runtime layers ApplyPreGeneration clears; the card
    /// pool and registered effects remain.
    /// </summary>
    public void Reset()
    {
        _state.Reset();
        _enemyReplacements.Clear();
        _modifiers.ClearSourcePrefix("corruption:");
        QualeTra.Runtime.RogueGameplayRuntime.ResetCorruptionRuntimeFlags();
    }

    /// <summary>
    /// Does a linear, case-insensitive search of the filtered pool, so removed, disabled or unknown
    /// ids give null.
    /// </summary>
    private CorruptionCard? FindById(string id)
    {
        return _cardPool.FirstOrDefault(card => string.Equals(card.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private void RegisterDefaultEffects()
    {
        Register(new BloodDebtCorruptionEffect());
        Register(new BrattyRegenerationCorruptionEffect());
        Register(new ToxicMutationCorruptionEffect());
        Register(new SluggishNervesCorruptionEffect());
        Register(new MaliciousFermentationCorruptionEffect());
        Register(new ToxicProjectionCorruptionEffect());
        Register(new IsolatedCorruptionEffect());
        Register(new TotalBlackoutCorruptionEffect());
        Register(new ParanoiaPatrolsCorruptionEffect());
        Register(new FleshCravingCorruptionEffect());
        Register(new RottenInfrastructureCorruptionEffect());
        Register(new FromShadowsCorruptionEffect());
        Register(new AntColonyCorruptionEffect());
        Register(new SedimentCarapaceCorruptionEffect());
        Register(new HatredCorruptionEffect());
        Register(new ColossalOppressionCorruptionEffect());
    }

    /// <summary>
    /// These ids are excluded from the pool whether it was loaded or built in.
    /// </summary>
    private static bool IsRemovedCorruption(string id)
    {
        return string.Equals(id, "corruption_explosive_head", StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, "corruption_giant_regeneration", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A later effect with the same id replaces the table entry, but a listener registered earlier
    /// stays with the dispatcher.
    /// </summary>
    private void Register(ICorruptionEffect effect)
    {
        _effects[effect.CorruptionId] = effect;
        if (effect is IRogueEventListener listener)
        {
            _events.Register(listener);
        }
    }

    /// <summary>
    /// Serves as the built-in fallback when no card database loads; entries whose ids
    /// IsRemovedCorruption matches are yielded here but dropped by the constructor.
    /// </summary>
    private static IEnumerable<CorruptionCard> CreateDefaultPool()
    {
        yield return new CorruptionCard
        {
            Id = "corruption_blood_debt",
            Name = "Blood Debt Cycle",
            Name_zh = "血债循环",
            Name_en = "Blood Debt Cycle",
            Description = "所有玩家持续流失生命，参与击杀可恢复生命。",
            Description_zh = "所有玩家持续流失生命，参与击杀可恢复生命。",
            Description_en = "All players continuously lose health. Participating in kills restores health.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_explosive_head",
            Name = "Explosive Head Cysts",
            Name_zh = "爆颅孢囊",
            Name_en = "Explosive Head Cysts",
            Description = "普通小型敌人替换为头部膨胀变体，死亡后延迟爆炸。",
            Description_zh = "普通小型敌人替换为头部膨胀变体，死亡后延迟爆炸。",
            Description_en = "Standard small enemies are replaced with swollen-head variants that explode after death.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.PreGeneration,
                CorruptionApplyPhase.Event
            },
            EnemyReplacementMap = new List<EnemyReplacementEntry>
            {
                new() { FromEnemyId = 24, ToEnemyId = 1024, Category = "SmallStriker" },
                new() { FromEnemyId = 26, ToEnemyId = 1026, Category = "SmallShooter" },
                new() { FromEnemyId = 28, ToEnemyId = 1028, Category = "SmallCharger" },
                new() { FromEnemyId = 30, ToEnemyId = 1030, Category = "SmallShadow" }
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_giant_regeneration",
            Name = "Giant Regeneration",
            Name_zh = "巨物再生",
            Name_en = "Giant Regeneration",
            Description = "普通大型敌人脱战后恢复生命，弱点伤害会暂停再生。",
            Description_zh = "普通大型敌人脱战后恢复生命，弱点伤害会暂停再生。",
            Description_en = "Enemies in combat regenerate 10 health per second and enemy limb health is multiplied by 5.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_malicious_fermentation",
            Name = "Malicious Fermentation",
            Name_zh = "恶意发酵",
            Name_en = "Malicious Fermentation",
            Description = "非近战击杀有概率留下感染毒云。",
            Description_zh = "非近战击杀有概率留下感染毒云。",
            Description_en = "Non-melee kills can leave infectious poison clouds.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_toxic_projection",
            Name = "Toxic Projection",
            Name_zh = "毒素投射",
            Name_en = "Toxic Projection",
            Description = "当远程敌人的投射物对玩家造成伤害时，会造成小范围毒雾。",
            Description_zh = "当远程敌人的投射物对玩家造成伤害时，会造成小范围毒雾。",
            Description_en = "When a ranged enemy projectile damages a player, it creates a small poison fog cloud.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_isolated",
            Name = "Isolated",
            Name_zh = "孤立无援",
            Name_en = "Isolated",
            Description = "远离所有队友时，玩家造成与受到的伤害提高。",
            Description_zh = "远离所有队友时，玩家造成与受到的伤害提高。",
            Description_en = "Players far from every teammate deal and take increased damage.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_total_blackout",
            Name = "Total Blackout",
            Name_zh = "全面瘫痪",
            Name_en = "Total Blackout",
            Description = "落地后关闭全局灯光，并抑制后续亮灯事件。",
            Description_zh = "落地后关闭全局灯光，并抑制后续亮灯事件。",
            Description_en = "Turns all lights off after landing and suppresses later lights-on events.",
            Tier = "Major",
            ThreatScore = 3,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_paranoia_patrols",
            Name = "Paranoia Patrols",
            Name_zh = "草木皆兵",
            Name_en = "Paranoia Patrols",
            Description = "部分远程沉睡敌人会被推入巡逻状态。",
            Description_zh = "部分远程沉睡敌人会被推入巡逻状态。",
            Description_en = "Some ranged sleepers are pushed into patrol movement.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_flesh_craving",
            Name = "Flesh Craving",
            Name_zh = "血肉渴望",
            Name_en = "Flesh Craving",
            Description = "敌人近战或远程攻击命中玩家时，会以约每秒 2 米的速度将玩家向攻击者拉近，最多拉近 2.5 米；远程攻击至少拉近 0.5 米。",
            Description_zh = "敌人近战或远程攻击命中玩家时，会以约每秒 2 米的速度将玩家向攻击者拉近，最多拉近 2.5 米；远程攻击至少拉近 0.5 米。",
            Description_en = "Enemy melee or ranged hits pull the player toward the attacker at about 2 meters per second, up to 2.5 meters; ranged hits pull at least 0.5 meters.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_rotten_infrastructure",
            Name = "Rotten Infrastructure",
            Name_zh = "腐坏基建",
            Name_en = "Rotten Infrastructure",
            Description = "非安全弱门耐久降低。",
            Description_zh = "非安全弱门耐久降低。",
            Description_en = "Non-security weak doors have reduced durability.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_from_shadows",
            Name = "From Shadows",
            Name_zh = "来自阴影",
            Name_en = "From Shadows",
            Description = "敌人在攻击前只显示阴影轮廓。",
            Description_zh = "敌人在攻击前只显示阴影轮廓。",
            Description_en = "Enemies remain shadow-only until attacking.",
            Tier = "Major",
            ThreatScore = 3,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_ant_colony",
            Name = "Ant Colony",
            Name_zh = "蚁群",
            Name_en = "Ant Colony",
            Description = "部分敌人成为绿光特殊个体，并为周围普通敌人减伤。",
            Description_zh = "部分敌人成为绿光特殊个体，并为周围普通敌人减伤。",
            Description_en = "Some enemies become green-glow specials that protect nearby non-special enemies.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };

        yield return new CorruptionCard
        {
            Id = "corruption_sediment_carapace",
            Name = "Sediment Carapace",
            Name_zh = "沉积矿壳",
            Name_en = "Sediment Carapace",
            Description = "满生命值的敌人具有75%的伤害减免。",
            Description_zh = "满生命值的敌人具有75%的伤害减免。",
            Description_en = "Full-health enemies take 75% less damage.",
            Tier = "Major",
            ThreatScore = 2,
            ApplyPhases = new List<CorruptionApplyPhase>
            {
                CorruptionApplyPhase.Runtime,
                CorruptionApplyPhase.Event
            }
        };
    }
}
