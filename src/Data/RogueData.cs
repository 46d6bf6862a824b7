/*
 * Scores how likely a rogue reward card is to be offered, given the cards already owned. It also
 * supplies the card-rule helpers, two small result types and a minimal JSON reader.
 * RogueCardWeightCalculator is built over an owned-card list, and Calculate multiplies a base
 * weight from rarity and selection weight by a chain of factors: profession, tool role, archetype
 * affinity, specific synergy, power budget, and a rarity swing tied to one owned card. It records
 * the base and each factor that changes the weight in a reason string. RogueRewardCardRules holds
 * the static archetype, role, tag and rarity normalization those factors rely on, and archetype
 * strings are compared only after NormalizeArchetype. SimpleJson turns JSON text into
 * dictionaries, lists, strings, longs, doubles, booleans and null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualeTra.Data
{
    /// <summary>
    /// Every factor method rescans _ownedCards on each call, so the cost of scoring grows with the
    /// number of owned cards times the number of offered cards.
    /// </summary>
    internal sealed class RogueCardWeightCalculator
    {
        private readonly IReadOnlyList<RogueCard> _ownedCards;
        /// <summary>
        /// Maps a core card ID to the IDs that synergize with it. IsSynergyPair is checked in both
        /// directions, so a pair needs listing under only one side, though some pairs such as
        /// 100302 and 100367 appear under both.
        /// </summary>
        private static readonly Dictionary<int, int[]> SynergyMap = new()
        {
            [100301] = new[] { 100310, 100312, 100323, 100359, 100334 },
            [100321] = new[] { 100309, 100314, 100326, 100335, 100336, 100337 },
            [100338] = new[] { 100339, 100340, 100341, 100342 },
            [100346] = new[] { 100347, 100348, 100349 },
            [100348] = new[] { 100347, 100346, 100349 },
            [100345] = new[] { 100307, 100308, 100344, 100343 },
            [100324] = new[] { 100353, 100313, 100350, 100333 },
            [100351] = new[] { 100353, 100350, 100328, 100333 },
            [100322] = new[] { 100324, 100313, 100333, 100360 },
            [100316] = new[] { 100354, 100327, 100364, 100361 },
            [100302] = new[] { 100303, 100367, 100329, 100311 },
            [100317] = new[] { 100311, 100320, 100343, 100360 },
            [100367] = new[] { 100302, 100303, 100329, 100311 }
        };

        public RogueCardWeightCalculator(IReadOnlyList<RogueCard> ownedCards)
        {
            _ownedCards = ownedCards;
        }

        /// <summary>
        /// Returns the offer weight, never below zero, and sets reason to the factor labels joined
        /// with '+' in call order. Example: a Rare Sentry card with role Branch and PowerCost below
        /// 3, with no synergy partner, offered while a Sentry Foundation card is owned. Its base is
        /// 0.6, the role multiplier is 1 and SameToolFoundation adds x1.6, so it returns 0.96 with
        /// reason "RarityWeight=0.6+SameToolFoundation".
        /// </summary>
        public float Calculate(RogueCard card, RogueRewardPoolContext context, out string reason)
        {
            List<string> factors = new(8);
            // A multiplier of zero or below blocks the card before any other factor is computed,
            // and reason then holds only ProfessionBlocked.
            float professionMultiplier = QualeTra.Runtime.RogueProfessionRuntime.ModifyCardWeight(card);
            if (professionMultiplier <= 0f)
            {
                reason = "ProfessionBlocked";
                return 0f;
            }

            float baseWeight = GetBaseWeight(card, factors);
            // A neutral profession multiplier of exactly 1 is left out of the reason string.
            if (professionMultiplier != 1f)
            {
                factors.Add($"Profession={professionMultiplier:0.##}");
                baseWeight *= professionMultiplier;
            }

            float cardRoleMultiplier = GetCardRoleMultiplier(card, context, factors);
            baseWeight *= cardRoleMultiplier;

            float affinityMultiplier = GetArchetypeAffinityMultiplier(card, factors);
            baseWeight *= affinityMultiplier;

            float synergyMultiplier = GetSpecificSynergyMultiplier(card, factors);
            baseWeight *= synergyMultiplier;

            float powerBudgetMultiplier = GetPowerBudgetMultiplier(card, factors);
            baseWeight *= powerBudgetMultiplier;

            float vipMultiplier = GetVipRarityMultiplier(card, factors);
            baseWeight *= vipMultiplier;

            reason = string.Join("+", factors);
            return Math.Max(0f, baseWeight);
        }

        /// <summary>
        /// Special equipment (VelmeliaArsenal exclusive group or EquipmentTransform role) ignores
        /// rarity. It uses its selection weight capped at 0.08, or 0.08 when none is set, then
        /// floored at 0.001. A selection weight of 0.5 becomes 0.08, and 0 becomes 0.001 even
        /// though the factor label shows 0.
        /// </summary>
        private static float GetBaseWeight(RogueCard card, List<string> factors)
        {
            if (RogueRewardCardRules.HasExclusiveGroup(card, "VelmeliaArsenal") ||
                RogueRewardCardRules.HasRole(card, "EquipmentTransform"))
            {
                float specialWeight = card.HasSelectionWeight ? Math.Min(card.SelectionWeight, 0.08f) : 0.08f;
                factors.Add($"SpecialEquipment={specialWeight:0.###}");
                return Math.Max(0.001f, specialWeight);
            }

            // Blank or unrecognized rarities weigh like Common, because NormalizeRarity maps blank
            // to Common and the default arm returns 1.
            float rarityWeight = RogueRewardCardRules.NormalizeRarity(card.Rarity) switch
            {
                "Common" => 1f,
                "Uncommon" => 0.85f,
                "Rare" => 0.6f,
                "Epic" => 0.35f,
                "Legendary" => 0.16f,
                _ => 1f
            };

            float weight = rarityWeight;
            if (card.HasSelectionWeight)
            {
                // The floor of 0.001 keeps a zero or negative selection weight from erasing the
                // card. For example, Epic 0.35 with SelectionWeight 2 gives 0.7.
                weight *= Math.Max(0.001f, card.SelectionWeight);
                factors.Add($"RarityWeight*SelectionWeight={weight:0.###}");
            }
            else
            {
                factors.Add($"RarityWeight={weight:0.###}");
            }

            return weight;
        }

        /// <summary>
        /// Applies only to tool archetypes. Until a Foundation card of that archetype is owned,
        /// Foundation cards are doubled and every other card except UltimateUpgrade is cut to a
        /// quarter. Once one is owned the multiplier is 1.
        /// </summary>
        private float GetCardRoleMultiplier(RogueCard card, RogueRewardPoolContext context, List<string> factors)
        {
            string archetype = RogueRewardCardRules.NormalizeArchetype(RogueRewardCardRules.GetEffectiveArchetype(card));
            if (!RogueRewardCardRules.IsToolArchetype(archetype))
            {
                return 1f;
            }

            bool hasFoundation = RogueRewardCardRules.HasOwnedFoundation(_ownedCards, archetype);
            if (RogueRewardCardRules.HasRole(card, "Foundation") && !hasFoundation)
            {
                factors.Add("ToolFoundationPriority");
                return 2f;
            }

            if (!hasFoundation && !RogueRewardCardRules.HasRole(card, "Foundation") && !RogueRewardCardRules.HasRole(card, "UltimateUpgrade"))
            {
                factors.Add("ToolBeforeFoundationPenalty");
                return 0.25f;
            }

            return 1f;
        }

        /// <summary>
        /// Returns 1 for blank archetypes and general offer cards, so only tool cards and
        /// EquipmentTransform cards are affected. The first rule that matches wins: a
        /// non-Foundation card with an owned Foundation of its tool archetype 1.6; a Branch or
        /// BasicSupport card with two or more owned in its archetype 1.4; any owned in its
        /// archetype 1.2; otherwise 0.75 when some other archetype has two or more owned cards.
        /// </summary>
        private float GetArchetypeAffinityMultiplier(RogueCard card, List<string> factors)
        {
            string archetype = RogueRewardCardRules.NormalizeArchetype(RogueRewardCardRules.GetEffectiveArchetype(card));
            if (string.IsNullOrWhiteSpace(archetype) || RogueRewardCardRules.IsGeneralOfferCard(card))
            {
                return 1f;
            }

            // The count covers owned cards of any role whose normalized effective archetype
            // matches.
            int ownedSameArchetype = RogueRewardCardRules.CountOwnedCardsInArchetype(_ownedCards, archetype);
            if (RogueRewardCardRules.IsToolArchetype(archetype) &&
                RogueRewardCardRules.HasOwnedFoundation(_ownedCards, archetype) &&
                !RogueRewardCardRules.HasRole(card, "Foundation"))
            {
                factors.Add("SameToolFoundation");
                return 1.6f;
            }

            if (ownedSameArchetype >= 2 &&
                (RogueRewardCardRules.HasRole(card, "Branch") || RogueRewardCardRules.HasRole(card, "BasicSupport")))
            {
                factors.Add("SameArchetypeBranch");
                return 1.4f;
            }

            if (ownedSameArchetype > 0)
            {
                factors.Add("SameArchetype");
                return 1.2f;
            }

            // Groups owned archetypes case-insensitively, dropping blanks, General and the
            // candidate's own archetype. For example, owning two Foam cards makes a Sentry
            // candidate with no Sentry cards owned score 0.75 here.
            bool hasOwnedArchetype = _ownedCards
                .Select(RogueRewardCardRules.GetEffectiveArchetype)
                .Select(RogueRewardCardRules.NormalizeArchetype)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Where(value => !string.Equals(value, "General", StringComparison.OrdinalIgnoreCase))
                .Where(value => !string.Equals(value, archetype, StringComparison.OrdinalIgnoreCase))
                .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .Any(group => group.Count() >= 2);
            if (hasOwnedArchetype)
            {
                factors.Add("UnrelatedArchetypePenalty");
                return 0.75f;
            }

            return 1f;
        }

        /// <summary>
        /// One matching owned card is enough and further matches add nothing, so the bonus is a
        /// flat 1.25.
        /// </summary>
        private float GetSpecificSynergyMultiplier(RogueCard card, List<string> factors)
        {
            foreach (RogueCard owned in _ownedCards)
            {
                if (IsSynergyPair(owned.PersistentID, card.PersistentID) ||
                    IsSynergyPair(card.PersistentID, owned.PersistentID))
                {
                    factors.Add("SpecificSynergy");
                    return 1.25f;
                }
            }

            return 1f;
        }

        /// <summary>
        /// Only cards with PowerCost 3 or more are throttled, and each owned card counts as at
        /// least 1 toward the budget. Example: owned costs 0, 2 and 3 sum to 1+2+3 = 6, giving 0.5;
        /// a total of 8 or more gives 0.25.
        /// </summary>
        private float GetPowerBudgetMultiplier(RogueCard card, List<string> factors)
        {
            if (card.PowerCost < 3)
            {
                return 1f;
            }

            int currentPowerCost = _ownedCards.Sum(owned => Math.Max(1, owned.PowerCost));
            if (currentPowerCost >= 10)
            {
                factors.Add("PowerBudget>=10");
                return 0.25f;
            }

            if (currentPowerCost >= 8)
            {
                factors.Add("PowerBudget>=8");
                return 0.25f;
            }

            if (currentPowerCost >= 6)
            {
                factors.Add("PowerBudget>=6");
                return 0.5f;
            }

            return 1f;
        }

        /// <summary>
        /// Applies only while a card with persistent ID 100374 is owned. Common and Uncommon
        /// weights are then halved, Epic and Legendary doubled, and Rare or any other rarity left
        /// at 1.
        /// </summary>
        private float GetVipRarityMultiplier(RogueCard card, List<string> factors)
        {
            if (!_ownedCards.Any(owned => owned.PersistentID == 100374))
            {
                return 1f;
            }

            float multiplier = RogueRewardCardRules.NormalizeRarity(card.Rarity) switch
            {
                "Common" => 0.5f,
                "Uncommon" => 0.5f,
                "Epic" => 2f,
                "Legendary" => 2f,
                _ => 1f
            };

            // The tolerance keeps the unchanged case out of the reason string.
            if (Math.Abs(multiplier - 1f) > 0.001f)
            {
                factors.Add($"VIPRarity={multiplier:0.##}");
            }

            return multiplier;
        }

        /// <summary>
        /// Checks one direction only, so callers test both orders; a core ID missing from the map
        /// returns false.
        /// </summary>
        private static bool IsSynergyPair(int coreId, int candidateId)
        {
            return SynergyMap.TryGetValue(coreId, out int[]? synergySet) && synergySet.Contains(candidateId);
        }
    }

    /// <summary>
    /// Comparisons here ignore case, and archetype inputs are normalized first, so an alias such as
    /// "turret" matches "Sentry".
    /// </summary>
    internal static class RogueRewardCardRules
    {
        /// <summary>
        /// Holds canonical names only, because IsToolArchetype normalizes its input before the
        /// lookup; VelmeliaArsenal and General are not tool archetypes.
        /// </summary>
        private static readonly HashSet<string> ToolArchetypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "BioTracker",
            "Sentry",
            "Foam",
            "MineDeployer"
        };

        public static bool HasTag(RogueCard card, string tag)
        {
            return card.Tags.Any(value => string.Equals(value, tag, StringComparison.OrdinalIgnoreCase));
        }

        public static bool HasRole(RogueCard card, string role)
        {
            return string.Equals(card.CardRole, role, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasExclusiveGroup(RogueCard card, string group)
        {
            return card.ExclusiveGroups.Any(value => string.Equals(value, group, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A card counts as a tool card when it names any required tool or when its effective
        /// archetype normalizes to one of the four tool archetypes.
        /// </summary>
        public static bool IsToolCard(RogueCard card)
        {
            string archetype = GetEffectiveArchetype(card);
            return !string.IsNullOrWhiteSpace(card.RequiredTool) ||
                   IsToolArchetype(archetype) ||
                   (HasTag(card, "Tool") && IsToolArchetype(archetype));
        }

        /// <summary>
        /// Narrows IsToolCard to the BioTracker, Foam and MineDeployer archetypes, so Sentry cards
        /// and cards whose required tool maps to no tool archetype return false.
        /// </summary>
        public static bool IsToolProfessionCard(RogueCard card)
        {
            if (!IsToolCard(card)) return false;
            string archetype = NormalizeArchetype(GetEffectiveArchetype(card));
            return string.Equals(archetype, "BioTracker", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(archetype, "Foam", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(archetype, "MineDeployer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// General offer cards are those that are neither tool cards nor EquipmentTransform;
        /// GetArchetypeAffinityMultiplier leaves them at 1.
        /// </summary>
        public static bool IsGeneralOfferCard(RogueCard card)
        {
            return !IsToolCard(card) && !HasRole(card, "EquipmentTransform");
        }

        /// <summary>
        /// Any one of the role, the tag or the exclusive group is enough.
        /// </summary>
        public static bool IsActiveSkill(RogueCard card)
        {
            return HasRole(card, "ActiveSkill") || HasTag(card, "Active") || HasExclusiveGroup(card, "ActiveSlot");
        }

        public static bool IsLegendary(RogueCard card)
        {
            return string.Equals(NormalizeRarity(card.Rarity), "Legendary", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Title-cases the trimmed text so the rarity switches match whatever the input case: "
        /// EPIC " becomes "Epic", and blank becomes "Common".
        /// </summary>
        public static string NormalizeRarity(string rarity)
        {
            if (string.IsNullOrWhiteSpace(rarity))
            {
                return "Common";
            }

            string trimmed = rarity.Trim();
            return char.ToUpperInvariant(trimmed[0]) + trimmed[1..].ToLowerInvariant();
        }

        /// <summary>
        /// Falls back in order: the explicit Archetype, returned as written and not normalized;
        /// then RequiredTool, normalized; then the first tag that normalizes to a tool archetype;
        /// otherwise "General". Callers normalize the result before comparing.
        /// </summary>
        public static string GetEffectiveArchetype(RogueCard card)
        {
            if (!string.IsNullOrWhiteSpace(card.Archetype))
            {
                return card.Archetype;
            }

            if (!string.IsNullOrWhiteSpace(card.RequiredTool))
            {
                return NormalizeArchetype(card.RequiredTool);
            }

            foreach (string tag in card.Tags)
            {
                string normalized = NormalizeArchetype(tag);
                if (IsToolArchetype(normalized))
                {
                    return normalized;
                }
            }

            return "General";
        }

        /// <summary>
        /// Removes hyphens, underscores and spaces and lower-cases the text before matching
        /// aliases, so "Trip_Mine" and "trip mine" both become "MineDeployer". Unmatched names come
        /// back trimmed with their original case, and blank input becomes empty.
        /// </summary>
        public static string NormalizeArchetype(string archetype)
        {
            if (string.IsNullOrWhiteSpace(archetype))
            {
                return string.Empty;
            }

            return archetype.Trim().Replace("-", string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty).ToLowerInvariant() switch
            {
                "bio" or "biotracker" or "enemyscanner" or "scanner" => "BioTracker",
                "sentry" or "turret" or "sentrygun" => "Sentry",
                "gluegun" or "foam" or "glue" or "cfoam" => "Foam",
                "minedeployer" or "mine" or "tripmine" => "MineDeployer",
                "velmelia" or "kainarsenal" => "VelmeliaArsenal",
                "general" => "General",
                _ => archetype.Trim()
            };
        }

        public static bool IsToolArchetype(string archetype)
        {
            return ToolArchetypes.Contains(NormalizeArchetype(archetype));
        }

        /// <summary>
        /// False for a blank archetype; otherwise true when any owned card has the Foundation role
        /// and the same normalized effective archetype.
        /// </summary>
        public static bool HasOwnedFoundation(IReadOnlyList<RogueCard> ownedCards, string archetype)
        {
            string normalized = NormalizeArchetype(archetype);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            return ownedCards.Any(card => HasRole(card, "Foundation") &&
                                          string.Equals(NormalizeArchetype(GetEffectiveArchetype(card)), normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns 0 for archetypes that are not tools; otherwise it counts owned tool cards of the
        /// same normalized archetype, whatever their role.
        /// </summary>
        public static int CountOwnedToolEnhancementCards(IReadOnlyList<RogueCard> ownedCards, string archetype)
        {
            string normalized = NormalizeArchetype(archetype);
            if (!IsToolArchetype(normalized))
            {
                return 0;
            }

            return ownedCards.Count(card => IsToolCard(card) &&
                                            string.Equals(NormalizeArchetype(GetEffectiveArchetype(card)), normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns 0 for a blank archetype; otherwise it counts owned cards whose normalized
        /// effective archetype matches.
        /// </summary>
        public static int CountOwnedCardsInArchetype(IReadOnlyList<RogueCard> ownedCards, string archetype)
        {
            string normalized = NormalizeArchetype(archetype);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return 0;
            }

            return ownedCards.Count(card => string.Equals(NormalizeArchetype(GetEffectiveArchetype(card)), normalized, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Holds either an eligible result with an empty reason or a rejection with its reason, and is
    /// created only through Eligible or Rejected.
    /// </summary>
    internal readonly struct RogueCardEligibilityResult
    {
        private RogueCardEligibilityResult(bool isEligible, string reason)
        {
            IsEligible = isEligible;
            Reason = reason;
        }

        public bool IsEligible { get; }
        public string Reason { get; }

        public static RogueCardEligibilityResult Eligible()
        {
            return new RogueCardEligibilityResult(true, string.Empty);
        }

        public static RogueCardEligibilityResult Rejected(string reason)
        {
            return new RogueCardEligibilityResult(false, reason);
        }
    }

    /// <summary>
    /// Pairs a card with a weight and a reason string of the same kinds that Calculate returns.
    /// </summary>
    internal readonly struct WeightedCard
    {
        public WeightedCard(RogueCard card, float weight, string reason)
        {
            Card = card;
            Weight = weight;
            Reason = reason;
        }

        public RogueCard Card { get; }
        public float Weight { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// Single-use recursive-descent reader in which _index is the cursor every parse method
    /// advances. Objects become Dictionary&lt;string, object?&gt; with case-insensitive keys, where
    /// a repeated key keeps its last value. Arrays become List&lt;object?&gt;, integers become long
    /// and other numbers become double.
    /// </summary>
    internal sealed class SimpleJson
    {
        private readonly string _json;
        private int _index;

        private SimpleJson(string json)
        {
            _json = json;
        }

        public static object Parse(string json)
        {
            SimpleJson parser = new(json);
            object value = parser.ParseValue();
            parser.SkipWhitespace();
            return value;
        }

        private object ParseValue()
        {
            SkipWhitespace();
            if (_index >= _json.Length)
            {
                throw new FormatException("Unexpected end of JSON.");
            }

            // Dispatches on the first character. Anything that does not start an object, array,
            // string or literal goes to ParseNumber, which throws if no number characters follow.
            return _json[_index] switch
            {
                '{' => ParseObject(),
                '[' => ParseArray(),
                '"' => ParseString(),
                't' => ParseLiteral("true", true),
                'f' => ParseLiteral("false", false),
                'n' => ParseLiteral("null", null),
                _ => ParseNumber()
            };
        }

        private Dictionary<string, object?> ParseObject()
        {
            Dictionary<string, object?> result = new(StringComparer.OrdinalIgnoreCase);
            Expect('{');
            SkipWhitespace();

            if (TryConsume('}'))
            {
                return result;
            }

            while (true)
            {
                // Keys must be quoted strings, because ParseString begins with Expect('"').
                string key = ParseString();
                SkipWhitespace();
                Expect(':');
                result[key] = ParseValue();
                SkipWhitespace();

                if (TryConsume('}'))
                {
                    return result;
                }

                // A trailing comma before '}' is rejected on the next pass, when ParseString
                // expects a quote.
                Expect(',');
            }
        }

        private List<object?> ParseArray()
        {
            List<object?> result = new();
            Expect('[');
            SkipWhitespace();

            if (TryConsume(']'))
            {
                return result;
            }

            while (true)
            {
                result.Add(ParseValue());
                SkipWhitespace();

                if (TryConsume(']'))
                {
                    return result;
                }

                // A trailing comma before ']' reaches ParseValue, which routes ']' to ParseNumber;
                // the empty token then throws.
                Expect(',');
            }
        }

        /// <summary>
        /// Starts at the opening quote and collects characters up to the first unescaped quote,
        /// translating the standard escapes. It throws if the text ends first.
        /// </summary>
        private string ParseString()
        {
            Expect('"');
            List<char> chars = new();
            while (_index < _json.Length)
            {
                char current = _json[_index++];
                if (current == '"')
                {
                    return new string(chars.ToArray());
                }

                if (current != '\\')
                {
                    chars.Add(current);
                    continue;
                }

                if (_index >= _json.Length)
                {
                    throw new FormatException("Unexpected end of JSON escape sequence.");
                }

                char escaped = _json[_index++];
                chars.Add(escaped switch
                {
                    '"' => '"',
                    '\\' => '\\',
                    '/' => '/',
                    'b' => '\b',
                    'f' => '\f',
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    'u' => ParseUnicodeEscape(),
                    _ => throw new FormatException($"Unsupported JSON escape: \\{escaped}")
                });
            }

            throw new FormatException("Unterminated JSON string.");
        }

        /// <summary>
        /// Reads exactly four hex digits and returns one UTF-16 code unit, so a surrogate pair
        /// arrives as two escapes that each add one half.
        /// </summary>
        private char ParseUnicodeEscape()
        {
            if (_index + 4 > _json.Length)
            {
                throw new FormatException("Incomplete unicode escape.");
            }

            string hex = _json.Substring(_index, 4);
            _index += 4;
            return (char)int.Parse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Consumes the longest run of sign, digit, dot and exponent characters. A token without
        /// '.', 'e' or 'E' that fits in a long returns long, so "42" gives 42L. "1.5", "1e3" and
        /// integers too large for long return double.
        /// </summary>
        private object? ParseNumber()
        {
            int start = _index;
            while (_index < _json.Length && "-+0123456789.eE".IndexOf(_json[_index]) >= 0)
            {
                _index++;
            }

            string token = _json.Substring(start, _index - start);
            if (token.IndexOf('.') < 0 && token.IndexOf('e') < 0 && token.IndexOf('E') < 0 &&
                long.TryParse(token, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long intValue))
            {
                return intValue;
            }

            if (double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double doubleValue))
            {
                return doubleValue;
            }

            throw new FormatException("Invalid JSON number: " + token);
        }

        /// <summary>
        /// Requires an exact, case-sensitive match of the whole literal starting at the current
        /// position.
        /// </summary>
        private object? ParseLiteral(string literal, object? value)
        {
            if (_index + literal.Length > _json.Length || string.CompareOrdinal(_json, _index, literal, 0, literal.Length) != 0)
            {
                throw new FormatException($"Invalid JSON literal near index {_index}.");
            }

            _index += literal.Length;
            return value;
        }

        /// <summary>
        /// Unlike Expect, a mismatch leaves the cursor on the unexpected character and returns
        /// false instead of throwing.
        /// </summary>
        private bool TryConsume(char expected)
        {
            SkipWhitespace();
            if (_index < _json.Length && _json[_index] == expected)
            {
                _index++;
                return true;
            }

            return false;
        }

        private void Expect(char expected)
        {
            SkipWhitespace();
            if (_index >= _json.Length || _json[_index] != expected)
            {
                throw new FormatException($"Expected '{expected}' near index {_index}.");
            }

            _index++;
        }

        private void SkipWhitespace()
        {
            while (_index < _json.Length && char.IsWhiteSpace(_json[_index]))
            {
                _index++;
            }
        }
    }
}
