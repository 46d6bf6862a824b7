/*
 * Chooses between English and Chinese text for the mod's UI. The current language is found by
 * reflection into the game's localization types, with Unity's system language as the fallback. The
 * result is cached for half a second, so frequent UI calls don't repeat the reflection. Pick
 * returns the string for the current language and falls back to the other language when that one
 * is blank. The card, tag, rarity and prompt helpers all build on Pick or UseChinese. Card helpers
 * prefer the language-specific field and fall back to the shared one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualeTra.Corruption;
using QualeTra.Data;

namespace QualeTra.Localization
{
    public static class RogueLocalization
    {
        /// <summary>
        /// MinValue makes the first access run detection.
        /// </summary>
        private static DateTime s_nextRefreshAtUtc = DateTime.MinValue;
        private static RogueTextLanguage s_cachedLanguage = RogueTextLanguage.English;
        /// <summary>
        /// Written through the out parameter in RefreshIfNeeded, together with s_cachedLanguage.
        /// </summary>
        private static string s_cachedGameLanguageName = string.Empty;

        /// <summary>
        /// Keys match without regard to case, so "melee" and "Melee" give the same label. Tags that
        /// are not listed are shown unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> ChineseTags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Ammo"] = "弹药",
            ["AutoAim"] = "自动瞄准",
            ["BioTracker"] = "生物追踪器",
            ["Control"] = "控制",
            ["Crouch"] = "蹲伏",
            ["Damage"] = "伤害",
            ["Door"] = "门",
            ["Economy"] = "经济",
            ["Foam"] = "泡沫",
            ["Healing"] = "治疗",
            ["Health"] = "生命",
            ["Interaction"] = "交互",
            ["KillReward"] = "击杀奖励",
            ["KillStreak"] = "连杀",
            ["Mark"] = "标记",
            ["Melee"] = "近战",
            ["Mobility"] = "机动",
            ["OnHit"] = "受击",
            ["Pierce"] = "穿透",
            ["Positioning"] = "站位",
            ["Precision"] = "精准",
            ["Regen"] = "恢复",
            ["Resource"] = "资源",
            ["Revive"] = "救援",
            ["RiskReward"] = "风险收益",
            ["Scan"] = "扫描",
            ["Speed"] = "速度",
            ["Stack"] = "叠层",
            ["Stealth"] = "潜行",
            ["Support"] = "支援",
            ["Survival"] = "生存",
            ["Team"] = "团队",
            ["Terminal"] = "终端",
            ["Tracking"] = "追踪",
            ["Turret"] = "炮台",
            ["Weakspot"] = "弱点",
            ["Weapon"] = "武器",
        };

        public static RogueTextLanguage CurrentLanguage
        {
            get
            {
                RefreshIfNeeded();
                return s_cachedLanguage;
            }
        }

        /// <summary>
        /// Every read goes through CurrentLanguage, so it may trigger a refresh.
        /// </summary>
        public static bool UseChinese => CurrentLanguage == RogueTextLanguage.Chinese;

        public static string CurrentGameLanguageName
        {
            get
            {
                RefreshIfNeeded();
                return s_cachedGameLanguageName;
            }
        }

        /// <summary>
        /// Example: Chinese is active and chinese is blank, so english is returned. If both are
        /// null or whitespace, the result is the second string, or an empty string when the second
        /// is null.
        /// </summary>
        public static string Pick(string english, string chinese)
        {
            var chineseFirst = UseChinese;
            var first = chineseFirst ? chinese : english;
            var second = chineseFirst ? english : chinese;
            return string.IsNullOrWhiteSpace(first) ? second ?? string.Empty : first;
        }

        /// <summary>
        /// Both templates take the same argument positions. string.Format throws if the chosen
        /// template refers to an index that args lacks.
        /// </summary>
        public static string Format(string english, string chinese, params object[] args)
        {
            return string.Format(Pick(english, chinese), args);
        }

        /// <summary>
        /// The English side uses Name_en, else Name, and the Chinese side uses Name_zh, else Name.
        /// A card with only Name set shows that name in both languages.
        /// </summary>
        public static string DisplayName(this RogueCard card)
        {
            return Pick(
                FirstNonEmpty(card.Name_en, card.Name),
                FirstNonEmpty(card.Name_zh, card.Name));
        }

        public static string DisplayDescription(this RogueCard card)
        {
            return Pick(
                FirstNonEmpty(card.Description_en, card.Description),
                FirstNonEmpty(card.Description_zh, card.Description));
        }

        public static string DisplayName(this CorruptionCard card)
        {
            return Pick(
                FirstNonEmpty(card.Name_en, card.Name),
                FirstNonEmpty(card.Name_zh, card.Name));
        }

        public static string DisplayDescription(this CorruptionCard card)
        {
            return Pick(
                FirstNonEmpty(card.Description_en, card.Description),
                FirstNonEmpty(card.Description_zh, card.Description));
        }

        /// <summary>
        /// Only the first maxTags tags are shown. A maxTags of zero or less gives an empty string,
        /// because Take yields nothing.
        /// </summary>
        public static string DisplayTags(this RogueCard card, int maxTags)
        {
            if (card.Tags.Count == 0)
            {
                return Pick("Uncategorized", "未分类");
            }

            return string.Join("  /  ", card.Tags.Take(maxTags).Select(DisplayTag));
        }

        /// <summary>
        /// Same as DisplayTags, but with a narrower separator and a different placeholder.
        /// </summary>
        public static string DisplayCompactTags(this RogueCard card, int maxTags)
        {
            if (card.Tags.Count == 0)
            {
                return Pick("No tags", "无标签");
            }

            return string.Join(" / ", card.Tags.Take(maxTags).Select(DisplayTag));
        }

        public static string DisplayTag(string tag)
        {
            if (!UseChinese)
            {
                return tag;
            }

            return ChineseTags.TryGetValue(tag, out var translated) ? translated : tag;
        }

        public static string DisplayRarity(string rarity)
        {
            if (!UseChinese)
            {
                return rarity;
            }

            // The comparison is case-insensitive through ToLowerInvariant. "curse" and "corrupted"
            // share one label, and unknown rarities pass through unchanged.
            return rarity.ToLowerInvariant() switch
            {
                "common" => "普通",
                "uncommon" => "优秀",
                "rare" => "稀有",
                "epic" => "史诗",
                "legendary" => "传说",
                "curse" => "腐化",
                "corrupted" => "腐化",
                _ => rarity,
            };
        }

        /// <summary>
        /// A count of zero or less selects the no-cards text instead of a number.
        /// </summary>
        public static string ActiveCardsStatus(int count)
        {
            return count > 0
                ? Format("KRP / ACTIVE CARDS {0}", "KRP / 已激活卡牌 {0}", count)
                : Pick("KRP / NO ACTIVE CARDS", "KRP / 无已激活卡牌");
        }

        public static string RewardFooterPrompt(int index)
        {
            return Format("PRESS [{0}] TO SELECT", "按 [{0}] 选择", index);
        }

        public static string RewardBottomPrompt(bool rerollAvailable)
        {
            return rerollAvailable
                ? Pick("1-3 / mouse to select reward    R reroll once", "数字键 1-3 / 鼠标选择奖励    R 刷新一次")
                : Pick("1-3 / mouse to select reward", "数字键 1-3 / 鼠标选择奖励");
        }

        public static string RewardSelectionRequired()
        {
            return Pick("REWARD SELECTION REQUIRED", "请选择一项协议奖励");
        }

        public static string RerollUnavailable()
        {
            return Pick("REROLL UNAVAILABLE  /  PRESS [1-3] TO SELECT", "刷新不可用 / 按 [1-3] 选择");
        }

        public static string RerollFailed()
        {
            return Pick("REROLL FAILED  /  PRESS [1-3] TO SELECT", "刷新失败 / 按 [1-3] 选择");
        }

        public static string RerollUsed()
        {
            return Pick("REROLL USED  /  PRESS [1-3] TO SELECT", "已使用刷新 / 按 [1-3] 选择");
        }

        /// <summary>
        /// With one choice or fewer the bare prompt is returned. With 3 it becomes the prompt
        /// followed by "  x3".
        /// </summary>
        public static string RewardOpportunityPrompt(int availableChoices)
        {
            var prompt = Pick("Press F7 to choose an upgrade", "按下 F7 选择强化");
            return availableChoices <= 1 ? prompt : $"{prompt}  x{availableChoices}";
        }

        public static string RewardIntelMessage()
        {
            return Pick(
                "Kill threshold reached. Enhancement protocol ready.",
                "已达到杀戮临界点，强化协议已就绪");
        }

        public static string ConditionalCardStatus(int persistentId, float now)
        {
            // Ids not listed here get the generic conditional-effect text.
            return persistentId switch
            {
                100301 => Pick("Melee condition: sleeping kill primes the next charge", "近战条件: 睡眠击杀触发额外蓄力"),
                100306 => Pick("Magazine kills: next reload is boosted after target count", "弹匣击杀: 达标后强化下次换弹"),
                100313 => Pick("Weakspot hit: returns 1 round during cooldown", "弱点命中: 冷却内返还当前弹匣 1 发"),
                100314 => Pick("Tagged kill: chance to refund ammo / tool", "标记击杀: 概率回流弹药 / 工具"),
                100315 => Pick("Crossfire window: multiple players hit one target", "集火窗口: 多人命中同一目标触发"),
                100318 => Pick("Counter on hit: melee damage staggers nearby enemies", "受击反制: 近战伤害触发范围踉跄"),
                _ => Pick("Conditional effect active", "条件效果已启用"),
            };
        }

        /// <summary>
        /// Both templates have the same three placeholders in the same order, so only the labels
        /// change.
        /// </summary>
        public static string DebugOverlayStatus(int seed, int version, int cardCount)
        {
            return Format(
                "QUALETRA / P1\nSEED      {0}\nVERSION   {1}\nCARDS     {2}",
                "QUALETRA / P1\n种子      {0}\n版本      {1}\n卡牌      {2}",
                seed,
                version,
                cardCount);
        }

        /// <summary>
        /// English text is upper-cased with the invariant culture, and Chinese text is returned
        /// unchanged.
        /// </summary>
        public static string UpperForCurrentLanguage(string text)
        {
            return UseChinese ? text : text.ToUpperInvariant();
        }

        /// <summary>
        /// Detection runs at most once per half second of UTC wall-clock time. A read at t=0
        /// detects, a read at t=0.3 uses the cache, and a read at t=0.6 detects again.
        /// </summary>
        private static void RefreshIfNeeded()
        {
            var now = DateTime.UtcNow;
            if (now < s_nextRefreshAtUtc)
            {
                return;
            }

            s_nextRefreshAtUtc = now.AddSeconds(0.5);
            s_cachedLanguage = DetectLanguage(out s_cachedGameLanguageName);
        }

        /// <summary>
        /// The game's own language setting comes first, then Unity's systemLanguage. If the
        /// fallback throws, the result is English and the name becomes "Unknown".
        /// </summary>
        private static RogueTextLanguage DetectLanguage(out string languageName)
        {
            if (TryReadGameLanguageName(out languageName))
            {
                return IsChineseLanguageName(languageName) ? RogueTextLanguage.Chinese : RogueTextLanguage.English;
            }

            try
            {
                languageName = UnityEngine.Application.systemLanguage.ToString();
                return IsChineseLanguageName(languageName) ? RogueTextLanguage.Chinese : RogueTextLanguage.English;
            }
            catch
            {
                languageName = "Unknown";
                return RogueTextLanguage.English;
            }
        }

        /// <summary>
        /// Probes in this order: the CurrentLanguage of the static TextLocalizationService held on
        /// Localization.Text, then static members of Localization.Text, then the CurrentLanguage of
        /// GameDataTextLocalizationService.Instance, then static members of that type. Any
        /// exception gives false with an empty name.
        /// </summary>
        private static bool TryReadGameLanguageName(out string languageName)
        {
            languageName = string.Empty;
            try
            {
                var textType = FindType("Localization.Text");
                if (textType != null)
                {
                    var serviceValue = ReadStaticMember(textType, "TextLocalizationService");
                    if (TryReadCurrentLanguageName(serviceValue, out languageName))
                    {
                        return true;
                    }

                    if (TryReadCurrentLanguageName(textType, out languageName))
                    {
                        return true;
                    }
                }

                var serviceType = FindType("Localization.GameDataTextLocalizationService");
                var serviceInstance = serviceType == null ? null : ReadStaticMember(serviceType, "Instance");
                if (TryReadCurrentLanguageName(serviceInstance, out languageName))
                {
                    return true;
                }

                return serviceType != null && TryReadCurrentLanguageName(serviceType, out languageName);
            }
            catch
            {
                languageName = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// This overload reads only an instance member named CurrentLanguage. A null value or blank
        /// text gives false.
        /// </summary>
        private static bool TryReadCurrentLanguageName(object service, out string languageName)
        {
            languageName = string.Empty;
            if (service == null)
            {
                return false;
            }

            var value = ReadInstanceMember(service.GetType(), service, "CurrentLanguage");
            if (value == null)
            {
                return false;
            }

            languageName = value.ToString() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(languageName);
        }

        /// <summary>
        /// Tries four static member names in order, and the first one whose text is not blank wins.
        /// </summary>
        private static bool TryReadCurrentLanguageName(Type type, out string languageName)
        {
            foreach (var name in new[] { "CurrentLanguage", "SelectedLanguage", "CurrentLanguageName", "Language" })
            {
                var value = ReadStaticMember(type, name);
                languageName = value?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(languageName))
                {
                    return true;
                }
            }

            languageName = string.Empty;
            return false;
        }

        /// <summary>
        /// Looks for a property first, then a getter method named "get_" plus the name, then a
        /// field, including non-public members. A property or getter that returns null falls
        /// through to the next lookup, and the result is null when nothing yields a value.
        /// </summary>
        private static object ReadStaticMember(Type type, string name)
        {
            var value = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
            if (value != null)
            {
                return value;
            }

            value = type.GetMethod("get_" + name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.Invoke(null, null);
            if (value != null)
            {
                return value;
            }

            var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            return field?.GetValue(null);
        }

        /// <summary>
        /// The instance counterpart of ReadStaticMember, with the same lookup order and null
        /// fall-through.
        /// </summary>
        private static object ReadInstanceMember(Type type, object instance, string name)
        {
            var value = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(instance);
            if (value != null)
            {
                return value;
            }

            value = type.GetMethod("get_" + name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(instance, null);
            if (value != null)
            {
                return value;
            }

            var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return field?.GetValue(instance);
        }

        /// <summary>
        /// Type.GetType without an assembly-qualified name only searches the calling assembly and
        /// the core library, so every loaded assembly is scanned after that, and the first match in
        /// load order wins.
        /// </summary>
        private static Type FindType(string fullName)
        {
            var type = Type.GetType(fullName, throwOnError: false);
            if (type != null)
            {
                return type;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    type = assembly.GetType(fullName, throwOnError: false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                    // Some game/plugin assemblies can be dynamic or inaccessible to reflection.
                }
            }

            return null;
        }

        private static bool IsChineseLanguageName(string languageName)
        {
            // Each check is a case-insensitive substring test: "ChineseSimplified" or "zh-CN"
            // gives true, and "English" gives false.
            return languageName.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0
                || languageName.IndexOf("Simplified", StringComparison.OrdinalIgnoreCase) >= 0
                || languageName.IndexOf("Traditional", StringComparison.OrdinalIgnoreCase) >= 0
                || languageName.IndexOf("zh", StringComparison.OrdinalIgnoreCase) >= 0
                || languageName.IndexOf("China", StringComparison.OrdinalIgnoreCase) >= 0
                || languageName.IndexOf("Taiwan", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Whitespace-only strings count as empty. The result is an empty string when every value
        /// is blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }
    }
}
