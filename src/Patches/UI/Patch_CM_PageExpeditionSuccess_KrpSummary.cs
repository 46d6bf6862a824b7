/*
 * Adds a label with the reward card draw count to the expedition success page, using the count
 * from RoguePlugin.TryGetExpeditionSuccessSummary. OnEnable records the page and forces a refresh.
 * The Update postfix refreshes only that recorded page, at most every 0.25 seconds, and rewrites
 * the text only when the count changes. The label is found by name under an anchor transform, or
 * created by cloning the page's name or header text. Three static fields share this state across
 * calls: the visible page, the next refresh time and the last shown count.
 */
using CellMenu;
using HarmonyLib;
using QualeTra.Core;
using QualeTra.UI;
using TMPro;
using UnityEngine;

namespace QualeTra.Patches.UI
{
    [HarmonyPatch(typeof(CM_PageExpeditionSuccess))]
    internal static class Patch_CM_PageExpeditionSuccess_KrpSummary
    {
        private const string RootName = "KRP.ExpeditionSuccessSummary";
        private const string TextName = RootName + ".Text";
        private const float RefreshIntervalSeconds = 0.25f;

        private static readonly Vector3 SuccessTextOffset =
            new Vector3(1240f, 0f, 0f);

        private static readonly Color AccentColor =
            new Color(1f, 0.14f, 0.10f, 1f);

        private static readonly Color TextColor =
            new Color(0.88f, 0.95f, 0.90f, 1f);

        private static CM_PageExpeditionSuccess s_visiblePage;
        private static float s_nextRefreshAt;
        /// <summary>
        /// -1 marks "nothing shown yet", so any real count, including 0, is treated as new.
        /// </summary>
        private static int s_lastShownDrawCount = -1;

        [HarmonyPostfix]
        [HarmonyPatch("OnEnable")]
        private static void OnEnablePostfix(CM_PageExpeditionSuccess __instance)
        {
            s_visiblePage = __instance;
            // Zero makes the next Update refresh at once, because Time.time is never below it.
            s_nextRefreshAt = 0f;
            s_lastShownDrawCount = -1;
            Refresh(__instance, force: true);
        }

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void UpdatePostfix(CM_PageExpeditionSuccess __instance)
        {
            // Update calls from any page other than the one last enabled are ignored.
            if (__instance == null || s_visiblePage != __instance)
                return;

            if (Time.time < s_nextRefreshAt)
                return;

            // For example, a refresh at Time.time 10.0 allows the next one at 10.25.
            s_nextRefreshAt = Time.time + RefreshIntervalSeconds;
            Refresh(__instance, force: false);
        }

        private static void Refresh(CM_PageExpeditionSuccess page, bool force)
        {
            try
            {
                if (page == null)
                    return;

                if (!RoguePlugin.TryGetExpeditionSuccessSummary(
                        out int summaryDrawCount))
                {
                    // When no summary is available, an existing label is hidden; no label is
                    // created.
                    SetVisible(page, visible: false);
                    return;
                }

                // Non-forced refreshes skip the rewrite when the count equals the one already
                // shown.
                if (!force && summaryDrawCount == s_lastShownDrawCount)
                    return;

                TextMeshPro summaryText = EnsureSummaryText(page);
                if (summaryText == null)
                    return;

                // The count is recorded only after a label exists, so a failed lookup is retried
                // on the next tick.
                s_lastShownDrawCount = summaryDrawCount;
                summaryText.gameObject.SetActive(true);
                // The text uses two rich-text colour tags whose hex codes come from the accent and
                // text colours: a "KRP" heading and a line with the draw count.
                summaryText.SetText(
                    "<color=#" + ColorUtility.ToHtmlStringRGBA(AccentColor) + ">KRP</color>\n" +
                    "<color=#" + ColorUtility.ToHtmlStringRGBA(TextColor) +
                    ">本局游戏共计抽卡 " + summaryDrawCount + " 次</color>",
                    true);
                summaryText.ForceMeshUpdate();
                RogueLogger.InfoRateLimited(
                    "KRP:SuccessSummaryShown",
                    "[KRP SuccessSummary] Shown on expedition success page. " +
                    "RewardCardsDrawn=" + summaryDrawCount + ".",
                    5f);
            }
            catch (System.Exception ex)
            {
                RogueLogger.Error(
                    "[KRP SuccessSummary] Failed to attach expedition success summary.",
                    ex);
            }
        }

        private static TextMeshPro EnsureSummaryText(CM_PageExpeditionSuccess page)
        {
            // The anchor is the parent of the expedition name text, then the header's parent, and
            // finally the page itself.
            Transform anchorRoot = page.m_expeditionName?.transform.parent;
            anchorRoot ??= page.m_header?.transform.parent ?? page.transform;

            Transform parent = anchorRoot;
            // Looking up an existing label by name lets repeated enables reuse one label instead
            // of adding duplicates.
            Transform existing = KrpNativeUiBridge.FindChildRecursive(
                parent,
                TextName);
            TextMeshPro existingText = existing?.GetComponent<TextMeshPro>();
            if (existingText != null)
            {
                ConfigureSummaryText(existingText);
                return existingText;
            }

            TextMeshPro templateText =
                page.m_expeditionName ??
                page.m_header;
            TextMeshPro summaryText;
            if (templateText != null)
            {
                // The clone takes the template's text setup; the offset is added to its world
                // position, whereas the fallback below sets it as a local position.
                summaryText = Object.Instantiate(templateText, parent);
                summaryText.name = TextName;
                summaryText.transform.position +=
                    SuccessTextOffset;
            }
            else
            {
                GameObject summaryObject = new GameObject(RootName);
                summaryObject.transform.SetParent(parent, false);
                summaryObject.transform.localPosition = SuccessTextOffset;
                summaryObject.transform.localScale = Vector3.one;
                summaryObject.transform.localRotation = Quaternion.identity;
                summaryText = summaryObject.AddComponent<TextMeshPro>();
                summaryText.name = TextName;
            }

            // Settings are applied to reused labels as well as new ones, so a reused label is
            // reset to the same look.
            ConfigureSummaryText(summaryText);
            RogueLogger.Info(
                "[KRP SuccessSummary] Created native success page summary text under '" +
                parent.name + "'.");
            return summaryText;
        }

        private static void ConfigureSummaryText(TextMeshPro text)
        {
            text.gameObject.name = TextName;
            KrpNativeUiBridge.DisableTmpLocalization(text.gameObject);
            text.alignment = TextAlignmentOptions.Left;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            // Auto-sizing keeps the font between 14 and 22 points, and with wrapping off the text
            // overflows its box instead of breaking lines.
            text.enableAutoSizing = true;
            text.fontSizeMin = 14f;
            text.fontSizeMax = 22f;
            text.color = TextColor;
            // The label is not a raycast target, so it does not take pointer hits meant for the
            // page.
            text.raycastTarget = false;
            text.transform.localScale = Vector3.one;
            text.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Uses the same anchor order as EnsureSummaryText but only toggles a label that already
        /// exists.
        /// </summary>
        private static void SetVisible(CM_PageExpeditionSuccess page, bool visible)
        {
            Transform anchorRoot = page.m_expeditionName?.transform.parent;
            anchorRoot ??= page.m_header?.transform.parent ?? page.transform;

            Transform existing = KrpNativeUiBridge.FindChildRecursive(
                anchorRoot,
                TextName);
            if (existing != null)
                existing.gameObject.SetActive(visible);
        }
    }
}
