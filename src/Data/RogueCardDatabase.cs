/*
 * Loads reward cards from every .json file under a card directory and serves random picks from
 * them. Until Load runs, Cards is empty, and each Load rebuilds the list from scratch. Each file
 * must hold a JSON array of card objects. LoadFile turns each object into a RogueCard through
 * ToCard and the Get readers, and drops it if IsValid rejects it or its PersistentID was already
 * seen in any file. The three built-in cards are used only when the directory exists but nothing
 * valid loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QualeTra.Core;
using QualeTra.Localization;

namespace QualeTra.Data;

public sealed class RogueCardDatabase
{
    private readonly string _pluginDirectory;
    private readonly string _relativeCardDirectory;
    /// <summary>
    /// Only Load and LoadFile add to this list. Cards exposes this same list read-only, without
    /// copying, so a later Load changes what earlier callers see.
    /// </summary>
    private readonly List<RogueCard> _cards = new();

    public RogueCardDatabase(string pluginDirectory, string relativeCardDirectory)
    {
        _pluginDirectory = pluginDirectory;
        _relativeCardDirectory = relativeCardDirectory;
    }

    public IReadOnlyList<RogueCard> Cards => _cards;
    public int Count => _cards.Count;

    /// <summary>
    /// A missing directory logs a warning and leaves the list empty, without the fallback cards.
    /// Those are added only when the directory exists but no file produced a valid card.
    /// </summary>
    public void Load()
    {
        _cards.Clear();

        string cardDirectory = ResolveCardDirectory();
        if (!Directory.Exists(cardDirectory))
        {
            RogueLogger.Warning($"Card directory does not exist: {cardDirectory}");
            return;
        }

        // This set is shared across all files, so a PersistentID repeated in a later file is also
        // skipped. The first card seen wins, and EnumerateFiles gives no guaranteed order, so
        // which file wins is not fixed.
        HashSet<int> loadedIds = new();
        // AllDirectories also picks up .json files in nested subfolders.
        foreach (string file in Directory.EnumerateFiles(cardDirectory, "*.json", SearchOption.AllDirectories))
        {
            LoadFile(file, loadedIds);
        }

        if (_cards.Count == 0)
        {
            RogueLogger.Warning("No valid JSON cards were loaded. Adding built-in P1 fallback cards.");
            _cards.AddRange(CreateFallbackCards());
        }

        RogueLogger.Info($"Loaded {_cards.Count} rogue cards from {cardDirectory}");
    }

    /// <summary>
    /// Draws with no owned cards, no availability predicate and no exclusions.
    /// </summary>
    public RogueCard[] PickRandom(int count, Random random)
    {
        return PickRandom(count, random, Array.Empty<RogueCard>());
    }

    /// <summary>
    /// Hands the whole loaded list to RogueRewardPool unfiltered. Disabled and the other card
    /// fields are not checked here.
    /// </summary>
    public RogueCard[] PickRandom(
        int count,
        Random random,
        IReadOnlyList<RogueCard> ownedCards,
        Func<RogueCard, IReadOnlyList<RogueCard>, bool>? availabilityPredicate = null,
        IEnumerable<int>? excludedPersistentIds = null)
    {
        return RogueRewardPool.PickRandom(
            _cards,
            count,
            random,
            ownedCards,
            availabilityPredicate,
            excludedPersistentIds);
    }

    /// <summary>
    /// Same as the predicate overload, but the availability rules come from a
    /// RogueRewardPoolContext.
    /// </summary>
    public RogueCard[] PickRandom(
        int count,
        Random random,
        IReadOnlyList<RogueCard> ownedCards,
        RogueRewardPoolContext context,
        IEnumerable<int>? excludedPersistentIds = null)
    {
        return RogueRewardPool.PickRandom(_cards, count, random, ownedCards, context, excludedPersistentIds);
    }

    /// <summary>
    /// A rooted path is used as given. A relative one has '/' turned into the platform separator,
    /// is joined to the plugin directory and is then normalized. For example, "/game/plugins" with
    /// "Cards/Base" gives "/game/plugins/Cards/Base".
    /// </summary>
    private string ResolveCardDirectory()
    {
        if (Path.IsPathRooted(_relativeCardDirectory))
        {
            return _relativeCardDirectory;
        }

        return Path.GetFullPath(Path.Combine(_pluginDirectory, _relativeCardDirectory.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// Reads one file, whose top-level value must be an array. Any exception is logged and ends
    /// only this file, and cards already added from it stay loaded.
    /// </summary>
    private void LoadFile(string file, HashSet<int> loadedIds)
    {
        try
        {
            string json = File.ReadAllText(file);
            if (SimpleJson.Parse(json) is not List<object?> raw)
            {
                RogueLogger.Warning($"Card JSON did not contain an array: {file}");
                return;
            }

            foreach (object? item in raw)
            {
                if (item is not Dictionary<string, object?> dict)
                {
                    RogueLogger.Warning($"Skipping non-object card entry in {file}");
                    continue;
                }

                RogueCard card = ToCard(dict);
                if (!IsValid(card))
                {
                    continue;
                }

                // HashSet.Add returns false for an ID already taken by an earlier card in this
                // file or a previous one.
                if (!loadedIds.Add(card.PersistentID))
                {
                    RogueLogger.Warning($"Skipping duplicate card PersistentID {card.PersistentID}: {RogueLocalization.DisplayName(card)}");
                    continue;
                }

                _cards.Add(card);
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Error($"Failed to load card JSON: {file}", ex);
        }
    }

    /// <summary>
    /// A missing PersistentID reads as 0 through GetInt and is rejected here, as is any negative
    /// value. One non-blank name among Name, Name_zh and Name_en is enough to pass.
    /// </summary>
    private static bool IsValid(RogueCard card)
    {
        if (card.PersistentID <= 0)
        {
            RogueLogger.Warning($"Skipping card with invalid PersistentID: {RogueLocalization.DisplayName(card)}");
            return false;
        }

        if (string.IsNullOrWhiteSpace(card.Name) && string.IsNullOrWhiteSpace(card.Name_zh) && string.IsNullOrWhiteSpace(card.Name_en))
        {
            RogueLogger.Warning($"Skipping card {card.PersistentID} because all name fields are empty.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps one parsed JSON object onto a RogueCard. Every field is read through the Get helpers,
    /// so wrong-typed or missing values fall back instead of throwing.
    /// </summary>
    private static RogueCard ToCard(Dictionary<string, object?> raw)
    {
        // Name_zh and Description_zh fall back to Name and Description when absent. PowerCost is
        // clamped to at least 1 (0 or -2 become 1), and SelectionWeight to at least 0.001 (0
        // becomes 0.001). HasSelectionWeight tracks only whether the key is present, so a
        // non-numeric SelectionWeight still sets it true while the weight stays 1. MaxStacks and
        // RequiredOwnedTagCount are not clamped.
        return new RogueCard
        {
            PersistentID = GetInt(raw, "PersistentID"),
            Name = GetString(raw, "Name"),
            Name_zh = GetString(raw, "Name_zh", GetString(raw, "Name")),
            Name_en = GetString(raw, "Name_en"),
            Description = GetString(raw, "Description"),
            Description_zh = GetString(raw, "Description_zh", GetString(raw, "Description")),
            Description_en = GetString(raw, "Description_en"),
            Rarity = GetString(raw, "Rarity", "Common"),
            CardRole = GetString(raw, "CardRole"),
            Archetype = GetString(raw, "Archetype"),
            PowerCost = Math.Max(1, GetInt(raw, "PowerCost", 1)),
            ExclusiveGroups = GetExclusiveGroups(raw),
            MaxStacks = GetInt(raw, "MaxStacks", 1),
            Disabled = GetBool(raw, "Disabled"),
            SelectionWeight = Math.Max(0.001f, GetFloat(raw, "SelectionWeight", 1f)),
            HasSelectionWeight = raw.ContainsKey("SelectionWeight"),
            RequiredTool = GetString(raw, "RequiredTool"),
            RequiredOwnedTag = GetString(raw, "RequiredOwnedTag"),
            RequiredOwnedTagCount = GetInt(raw, "RequiredOwnedTagCount"),
            Tags = GetStringList(raw, "Tags"),
            Effects = GetEffects(raw, "Effects")
        };
    }

    /// <summary>
    /// Merges the singular ExclusiveGroup and plural ExclusiveGroups keys, drops blank names and
    /// removes case-insensitive duplicates while keeping the first spelling. For example, "Fire"
    /// plus ["fire","Ice"," "] gives ["Fire","Ice"].
    /// </summary>
    private static List<string> GetExclusiveGroups(Dictionary<string, object?> raw)
    {
        List<string> groups = new();
        AddStringOrList(raw, "ExclusiveGroup", groups);
        AddStringOrList(raw, "ExclusiveGroups", groups);
        return groups
            .Where(group => !string.IsNullOrWhiteSpace(group))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Accepts either a single string or an array. Non-string array items, and values of any other
    /// type, are ignored.
    /// </summary>
    private static void AddStringOrList(Dictionary<string, object?> raw, string key, List<string> target)
    {
        if (!raw.TryGetValue(key, out object? value) || value == null)
        {
            return;
        }

        if (value is string single)
        {
            target.Add(single);
            return;
        }

        if (value is not List<object?> values)
        {
            return;
        }

        foreach (object? item in values)
        {
            if (item is string text)
            {
                target.Add(text);
            }
        }
    }

    /// <summary>
    /// Non-object entries are skipped. Type defaults to LogOnly when it is missing or not a string.
    /// A Parameters object is attached as the parsed dictionary itself; otherwise the effect keeps
    /// its empty dictionary.
    /// </summary>
    private static List<RogueCardEffect> GetEffects(Dictionary<string, object?> raw, string key)
    {
        List<RogueCardEffect> effects = new();
        if (!raw.TryGetValue(key, out object? value) || value is not List<object?> list)
        {
            return effects;
        }

        foreach (object? item in list)
        {
            if (item is not Dictionary<string, object?> dict)
            {
                continue;
            }

            RogueCardEffect effect = new()
            {
                Type = GetString(dict, "Type", "LogOnly")
            };

            if (dict.TryGetValue("Parameters", out object? parameters) && parameters is Dictionary<string, object?> parameterDict)
            {
                effect.Parameters = parameterDict;
            }

            effects.Add(effect);
        }

        return effects;
    }

    /// <summary>
    /// Keeps only the string items. A missing key or a non-array value gives an empty list.
    /// </summary>
    private static List<string> GetStringList(Dictionary<string, object?> raw, string key)
    {
        List<string> list = new();
        if (!raw.TryGetValue(key, out object? value) || value is not List<object?> values)
        {
            return list;
        }

        foreach (object? item in values)
        {
            if (item is string text)
            {
                list.Add(text);
            }
        }

        return list;
    }

    /// <summary>
    /// Returns the fallback for a missing key, a null, or any non-string value such as a number.
    /// </summary>
    private static string GetString(Dictionary<string, object?> raw, string key, string fallback = "")
    {
        return raw.TryGetValue(key, out object? value) && value is string text ? text : fallback;
    }

    /// <summary>
    /// Handles long, double and int values. A double is truncated toward zero (2.9 gives 2, -1.5
    /// gives -1), and a long outside int range is narrowed by the cast. Strings, null and booleans
    /// give the fallback.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> raw, string key, int fallback = 0)
    {
        if (!raw.TryGetValue(key, out object? value))
        {
            return fallback;
        }

        return value switch
        {
            long l => (int)l,
            double d => (int)d,
            int i => i,
            _ => fallback
        };
    }

    /// <summary>
    /// Numbers count as true when nonzero. Strings go through bool.TryParse, which ignores case, so
    /// "TRUE" works but "yes" gives the fallback.
    /// </summary>
    private static bool GetBool(Dictionary<string, object?> raw, string key, bool fallback = false)
    {
        if (!raw.TryGetValue(key, out object? value))
        {
            return fallback;
        }

        return value switch
        {
            bool boolValue => boolValue,
            long longValue => longValue != 0,
            int intValue => intValue != 0,
            double doubleValue => Math.Abs(doubleValue) > double.Epsilon,
            string text when bool.TryParse(text, out bool parsed) => parsed,
            _ => fallback
        };
    }

    /// <summary>
    /// Numeric types convert to float. Anything else, including numeric strings, gives the
    /// fallback.
    /// </summary>
    private static float GetFloat(Dictionary<string, object?> raw, string key, float fallback = 0f)
    {
        if (!raw.TryGetValue(key, out object? value))
        {
            return fallback;
        }

        return value switch
        {
            double d => (float)d,
            long l => l,
            int i => i,
            float f => f,
            _ => fallback
        };
    }

    /// <summary>
    /// Lazily yields three debug cards (IDs 900001 to 900003, rarities Common, Rare and Epic) whose
    /// only effect is LogOnly. Load materializes them with AddRange.
    /// </summary>
    private static IEnumerable<RogueCard> CreateFallbackCards()
    {
        yield return new RogueCard
        {
            PersistentID = 900001,
            Name = "Fallback Protocol Alpha",
            Name_zh = "备用协议 Alpha",
            Name_en = "Fallback Protocol Alpha",
            Description = "内置 P1 备用词条。JSON 读取失败时用于继续测试 UI。",
            Description_zh = "内置 P1 备用词条。JSON 读取失败时用于继续测试 UI。",
            Description_en = "Built-in P1 fallback card used to keep UI tests running when JSON loading fails.",
            Rarity = "Common",
            Tags = new List<string> { "Debug" },
            MaxStacks = 1,
            Effects = new List<RogueCardEffect>
            {
                new() { Type = "LogOnly" }
            }
        };
        yield return new RogueCard
        {
            PersistentID = 900002,
            Name = "Fallback Protocol Beta",
            Name_zh = "备用协议 Beta",
            Name_en = "Fallback Protocol Beta",
            Description = "内置 P1 备用词条。",
            Description_zh = "内置 P1 备用词条。",
            Description_en = "Built-in P1 fallback card.",
            Rarity = "Rare",
            Tags = new List<string> { "Debug" },
            MaxStacks = 1,
            Effects = new List<RogueCardEffect>
            {
                new() { Type = "LogOnly" }
            }
        };
        yield return new RogueCard
        {
            PersistentID = 900003,
            Name = "Fallback Protocol Gamma",
            Name_zh = "备用协议 Gamma",
            Name_en = "Fallback Protocol Gamma",
            Description = "内置 P1 备用词条。",
            Description_zh = "内置 P1 备用词条。",
            Description_en = "Built-in P1 fallback card.",
            Rarity = "Epic",
            Tags = new List<string> { "Debug" },
            MaxStacks = 1,
            Effects = new List<RogueCardEffect>
            {
                new() { Type = "LogOnly" }
            }
        };
    }
}
