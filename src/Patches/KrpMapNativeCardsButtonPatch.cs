/*
 * Adds an extra button to the map page by cloning the page's objectives button, and pins it to the
 * top center of a full-size overlay layer. Postfixes on CM_PageMap.Setup and SetPageActive both
 * call EnsureButton and then RefreshButton. EnsureButton builds the clone once per page instance
 * and stores it in ButtonsByPage. RefreshButton shows the button only while the page is active and
 * the run feature gate is on, and each time it reapplies the text, colors, background, layout
 * exclusion, position and collider. Pressing the button asks the plugin to toggle the cards panel,
 * and Safe logs any exception instead of letting it reach the patched game method.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using QualeTra.Core;
using QualeTra.Runtime;
using QualeTra.UI;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.Patches;

[HarmonyPatch]
public static class KrpMapNativeCardsButtonPatch
{
    private static readonly Vector2 PreferredSize = new Vector2(620f, 96f);
    /// <summary>
    /// With a top-edge anchor and a centered pivot, y = -(54 + 96 * 0.5) = -102, so the button's
    /// top edge sits 54 units below the top. Static readonly initializers run in textual order, so
    /// PreferredSize must stay declared above this field or it would read as zero here.
    /// </summary>
    private static readonly Vector2 TopCenterPosition = new Vector2(0f, -(TopMargin + PreferredSize.y * 0.5f));
    /// <summary>
    /// The collider is larger than the 620x96 visual rect, so clicks register anywhere in a
    /// centered 980x240 area.
    /// </summary>
    private static readonly Vector2 ClickAreaSize = new Vector2(980f, 240f);
    private static readonly Vector2 TextBackgroundSize = new Vector2(440f, 74f);
    private static readonly Vector2 TextBackgroundPosition = Vector2.zero;
    private static readonly Color TextBackgroundColor = new Color(0.48f, 0.82f, 1f, 0.38f);
    private const int ButtonId = 970301;
    private const string ButtonLabel = "KRP CARDS";
    private const string FixedLayerName = "KRP Map Cards Fixed Layer";
    private const string TextBackgroundName = "KRP Cards Text Background";
    private const float TopMargin = 54f;
    /// <summary>
    /// Kept in a static field so every clone is handed the same delegate instance.
    /// </summary>
    private static readonly Action<int> OnButtonPressed = HandleButtonPressed;

    private sealed class Entry
    {
        public Entry(CM_PageMap owner, CM_Item button)
        {
            Owner = owner;
            Button = button;
        }

        public CM_PageMap Owner { get; }

        public CM_Item Button { get; }
    }

    /// <summary>
    /// Keyed by the page's Unity instance ID. Entries are added in EnsureButton and are only read
    /// or overwritten afterwards.
    /// </summary>
    private static readonly Dictionary<int, Entry> ButtonsByPage = new Dictionary<int, Entry>();

    [HarmonyPatch(typeof(CM_PageMap), nameof(CM_PageMap.Setup))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void CM_PageMap_Setup_Postfix(CM_PageMap __instance)
    {
        Safe(() =>
        {
            EnsureButton(__instance);
            // Setup passes false, so the new clone stays hidden until SetPageActive reports the
            // page as active.
            RefreshButton(__instance, false);
        });
    }

    [HarmonyPatch(typeof(CM_PageMap), nameof(CM_PageMap.SetPageActive))]
    [HarmonyPostfix]
    private static void CM_PageMap_SetPageActive_Postfix(CM_PageMap __instance, bool active)
    {
        Safe(() =>
        {
            // This call creates nothing when a live clone is already stored. It builds one if
            // Setup found no source button or if the stored clone now compares as null.
            EnsureButton(__instance);
            RefreshButton(__instance, active);
        });
    }

    private static void EnsureButton(CM_PageMap page)
    {
        if (page == null)
        {
            return;
        }

        // An entry whose button compares as null, such as a destroyed Unity object, falls through,
        // and a new clone overwrites that entry.
        if (TryGetEntry(page, out var existing) && existing.Button != null)
        {
            return;
        }

        var source = page.m_btnGotoObjectives;
        if (source == null)
        {
            return;
        }

        var parent = ResolveButtonParent(page, source);
        // worldPositionStays is false, so the clone keeps the source's local transform values
        // relative to the new parent.
        var button = UnityEngine.Object.Instantiate(source, parent, false);
        button.gameObject.name = "KRP Map Cards Button";
        button.Setup();
        button.SetButtonEnabled(true);
        // The callback receives the button ID, but HandleButtonPressed ignores it.
        button.SetOnBtnPressCallback(OnButtonPressed);
        button.ID = ButtonId;
        KrpNativeUiBridge.DisableTmpLocalization(button.gameObject);
        SetButtonText(button);
        SetButtonColors(button);
        EnsureTextBackground(button);
        IgnoreNativeLayout(button);
        PositionButton(page, button);
        ConfigureClickArea(button);
        // The clone starts inactive, and only RefreshButton activates it.
        button.gameObject.SetActive(false);
        ButtonsByPage[page.GetInstanceID()] = new Entry(page, button);
        RogueLogger.Info("[KRP MapUI] Native map cards button attached to CM_PageMap.");
    }

    /// <summary>
    /// Tries the fixed overlay layer first, then the source button's parent, then the header
    /// transform. If all of these fail, or any of them throws, it falls back to the page transform.
    /// </summary>
    private static Transform ResolveButtonParent(CM_PageMap page, CM_Item source)
    {
        try
        {
            var fixedParent = ResolveFixedButtonParent(page);
            if (fixedParent != null)
            {
                return fixedParent;
            }

            var sourceParent = source.transform?.parent;
            if (sourceParent != null)
            {
                return sourceParent;
            }

            if (page.m_headerTrans != null)
            {
                return page.m_headerTrans.transform;
            }
        }
        catch
        {
        }

        return page.transform;
    }

    private static void RefreshButton(CM_PageMap page, bool active)
    {
        if (!TryGetEntry(page, out var entry) || entry.Button == null)
        {
            return;
        }

        // Both the page state and the run gate must be true. Otherwise the button is deactivated
        // and the restyling below is skipped.
        var browseEnabled = active && KrpFeatureGate.IsRunEnabled;
        entry.Button.gameObject.SetActive(browseEnabled);
        if (!browseEnabled)
        {
            return;
        }

        // Every activation reapplies the full styling and placement, so any change made to the
        // clone between activations is overwritten.
        entry.Button.SetButtonEnabled(true);
        SetButtonText(entry.Button);
        SetButtonColors(entry.Button);
        EnsureTextBackground(entry.Button);
        IgnoreNativeLayout(entry.Button);
        PositionButton(page, entry.Button);
        ConfigureClickArea(entry.Button);
    }

    private static void PositionButton(CM_PageMap page, CM_Item item)
    {
        var rect = item.transform.TryCast<RectTransform>();
        if (rect == null)
        {
            return;
        }

        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        rect.sizeDelta = PreferredSize;
        var fixedParent = ResolveFixedButtonParent(page);
        if (fixedParent != null && rect.parent != fixedParent)
        {
            // Passing false keeps the local values, so the anchors and position set below fully
            // decide where the button sits inside the layer.
            rect.SetParent(fixedParent, false);
        }
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = TopCenterPosition;
        // As the last sibling, the button draws after, and therefore above, its siblings.
        rect.SetAsLastSibling();
    }

    /// <summary>
    /// Prefers m_rectTrans and then the page's own RectTransform, wrapping either one in the
    /// overlay layer. Failing both, it uses the objectives button's parent, and returns null when
    /// nothing is found so callers can fall back.
    /// </summary>
    private static Transform ResolveFixedButtonParent(CM_PageMap page)
    {
        try
        {
            var root = page.m_rectTrans;
            if (root != null)
            {
                return EnsureFixedLayer(root);
            }

            var pageRect = page.transform.TryCast<RectTransform>();
            if (pageRect != null)
            {
                return EnsureFixedLayer(pageRect);
            }

            var sourceParent = page.m_btnGotoObjectives?.transform?.parent;
            if (sourceParent != null)
            {
                return sourceParent;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Finds an existing child by exact ordinal name, so repeated calls reuse one layer instead of
    /// adding new ones. It is then stretched over the whole root with zero offsets and moved last
    /// so it renders above the root's other children.
    /// </summary>
    private static RectTransform EnsureFixedLayer(RectTransform root)
    {
        RectTransform layer = null;
        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child != null && string.Equals(child.name, FixedLayerName, StringComparison.Ordinal))
            {
                // If a child with this name has no RectTransform, TryCast yields null and a new
                // layer is created below.
                layer = child.TryCast<RectTransform>();
                break;
            }
        }

        if (layer == null)
        {
            layer = new GameObject(FixedLayerName).AddComponent<RectTransform>();
        }

        if (layer.parent != root)
        {
            layer.SetParent(root, false);
        }

        layer.anchorMin = Vector2.zero;
        layer.anchorMax = Vector2.one;
        layer.pivot = new Vector2(0.5f, 0.5f);
        layer.offsetMin = Vector2.zero;
        layer.offsetMax = Vector2.zero;
        layer.localPosition = Vector3.zero;
        layer.localScale = Vector3.one;
        layer.localRotation = Quaternion.identity;
        layer.SetAsLastSibling();
        return layer;
    }

    private static void ConfigureClickArea(CM_Item item)
    {
        try
        {
            var rect = item.transform.TryCast<RectTransform>();
            if (rect != null)
            {
                // Resets the rect to 620x96, matching PositionButton, before the larger collider
                // is sized.
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, PreferredSize.x);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, PreferredSize.y);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.localScale = Vector3.one;
                rect.localRotation = Quaternion.identity;
            }

            // Reuses m_collider, then any BoxCollider2D already on the object, and adds one only
            // if neither exists. The result is stored back into m_collider.
            var collider = item.m_collider;
            if (collider == null)
            {
                collider = item.gameObject.GetComponent<BoxCollider2D>() ?? item.gameObject.AddComponent<BoxCollider2D>();
                item.m_collider = collider;
            }

            collider.enabled = true;
            collider.isTrigger = true;
            collider.offset = Vector2.zero;
            // The collider stays centered on the button through its zero offset and is sized
            // 980x240.
            collider.size = ClickAreaSize;
            item.HitByRaycast = false;
            item.HitDepth = 0;
        }
        catch (Exception ex)
        {
            RogueLogger.Warning("[KRP MapUI] Failed to resize map cards click area. " + ex.Message);
        }
    }

    private static void IgnoreNativeLayout(CM_Item item)
    {
        try
        {
            var layout = item.gameObject.GetComponent<LayoutElement>() ?? item.gameObject.AddComponent<LayoutElement>();
            // With ignoreLayout set, parent layout groups skip this rect, so the anchors and size
            // from PositionButton are kept.
            layout.ignoreLayout = true;
        }
        catch (Exception ex)
        {
            RogueLogger.Warning("[KRP MapUI] Failed to mark map cards button layout as fixed. " + ex.Message);
        }
    }

    /// <summary>
    /// SetText is attempted first and its failures are swallowed. The bridge then sets the TMP
    /// text, and ApplyButtonTextStyle runs last. Its settings win, so the final overflow mode is
    /// Overflow rather than the Ellipsis passed to the bridge.
    /// </summary>
    private static void SetButtonText(CM_Item item)
    {
        try
        {
            item.SetText(ButtonLabel);
        }
        catch
        {
        }

        KrpNativeUiBridge.SetTmpText(item.gameObject, ButtonLabel, Color.white, 40f, 40f, TMPro.TextOverflowModes.Ellipsis, TMPro.TextAlignmentOptions.Center, true);
        ApplyButtonTextStyle(item);
    }

    private static void ApplyButtonTextStyle(CM_Item item)
    {
        try
        {
            // Passing true includes inactive labels, so hidden labels are rewritten too.
            var labels = item.gameObject.GetComponentsInChildren<TMPro.TMP_Text>(true);
            for (var i = 0; i < labels.Length; i++)
            {
                var label = labels[i];
                if (label == null)
                {
                    continue;
                }

                // Every TMP label under the clone gets the same text and style, including labels
                // copied from the source button.
                label.SetText(ButtonLabel, true);
                label.enableAutoSizing = false;
                label.fontSize = 40f;
                label.fontStyle = TMPro.FontStyles.Bold | TMPro.FontStyles.Italic;
                label.alignment = TMPro.TextAlignmentOptions.Center;
                label.color = Color.white;
                label.overflowMode = TMPro.TextOverflowModes.Overflow;
                var rect = label.rectTransform;
                if (rect != null)
                {
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                    rect.localScale = Vector3.one;
                    rect.localRotation = Quaternion.identity;
                }
            }
        }
        catch (Exception ex)
        {
            RogueLogger.Warning("[KRP MapUI] Failed to style map cards text. " + ex.Message);
        }
    }

    /// <summary>
    /// The background is found by name anywhere under the button, so repeated refreshes reuse a
    /// single 440x74 centered child rather than adding more.
    /// </summary>
    private static void EnsureTextBackground(CM_Item item)
    {
        try
        {
            var existing = KrpNativeUiBridge.FindChildRecursive(item.transform, TextBackgroundName);
            var obj = existing != null ? existing.gameObject : new GameObject(TextBackgroundName);
            var rect = obj.GetComponent<RectTransform>() ?? obj.AddComponent<RectTransform>();
            if (obj.transform.parent != item.transform)
            {
                rect.SetParent(item.transform, false);
            }

            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = TextBackgroundSize;
            rect.anchoredPosition = TextBackgroundPosition;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            // As the first sibling, it draws before the button's other children, which places it
            // behind the label.
            rect.SetAsFirstSibling();

            var image = obj.GetComponent<Image>() ?? obj.AddComponent<Image>();
            image.color = TextBackgroundColor;
            // Because it does not take raycasts, the image never intercepts clicks meant for the
            // button.
            image.raycastTarget = false;

            obj.SetActive(true);
        }
        catch (Exception ex)
        {
            RogueLogger.Warning("[KRP MapUI] Failed to create map cards text background. " + ex.Message);
        }
    }

    private static void SetButtonColors(CM_Item item)
    {
        try
        {
            KrpNativeUiBridge.SetNativeItemColors(item, new Color(0.94f, 0.12f, 0.09f, 1f), Color.white);
        }
        catch
        {
            // If applying the colors throws, only the text is reapplied.
            SetButtonText(item);
        }
    }

    private static bool TryGetEntry(CM_PageMap page, out Entry entry)
    {
        entry = null;
        // A null page returns false, leaving entry null.
        return page != null && ButtonsByPage.TryGetValue(page.GetInstanceID(), out entry);
    }

    private static void HandleButtonPressed(int id)
    {
        // A false return means the toggle did not happen, and it is logged only as a warning.
        if (!RoguePlugin.TryToggleMapCardsPanelFromNativeButton())
        {
            RogueLogger.Warning("[KRP MapUI] Native map cards button pressed before KRP HUD was ready.");
        }
    }

    /// <summary>
    /// Wraps each patch body so an exception is logged with its details and the original game
    /// method finishes normally.
    /// </summary>
    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            RogueLogger.Error("[KRP MapUI] Native map cards button patch failed.", ex);
        }
    }
}
