/*
 * Builds uGUI and TextMeshPro elements in a shared dark palette. Each creator makes a new
 * GameObject, parents it with worldPositionStays false so local values are kept, and adds and
 * styles one main component. Panels, images and texts have raycast targeting turned off so they do
 * not catch pointer events, while cards keep the default. SetRect and Stretch reposition existing
 * elements, and RarityColor maps rarity names to colours.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QualeTra.UI
{
    public static class UiFactory
    {
        /// <summary>
        /// The panel, card and inner backgrounds have alpha below 1, so content behind them shows
        /// through.
        /// </summary>
        public static readonly Color PanelColor = new Color(0.015f, 0.018f, 0.016f, 0.88f);
        public static readonly Color CardColor = new Color(0.035f, 0.052f, 0.048f, 0.94f);
        public static readonly Color CardInnerColor = new Color(0.055f, 0.075f, 0.068f, 0.62f);
        public static readonly Color AccentColor = new Color(0.95f, 0.62f, 0.12f, 1f);
        public static readonly Color DangerColor = new Color(0.82f, 0.08f, 0.05f, 1f);
        public static readonly Color TextColor = new Color(0.86f, 0.94f, 0.88f, 1f);
        public static readonly Color MutedTextColor = new Color(0.46f, 0.62f, 0.57f, 1f);
        public static readonly Color LineColor = new Color(0.75f, 0.92f, 0.82f, 0.22f);

        /// <summary>
        /// A rect from CreateRect with a PanelColor background added on top.
        /// </summary>
        public static GameObject CreatePanel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta, Vector2 anchoredPosition)
        {
            GameObject panel = CreateRect(name, parent, anchorMin, anchorMax, sizeDelta, anchoredPosition);
            Image image = panel.AddComponent<Image>();
            image.color = PanelColor;
            image.raycastTarget = false;
            return panel;
        }

        /// <summary>
        /// Adding RectTransform replaces the plain Transform. With equal anchors, sizeDelta is the
        /// full size; with different anchors, it is added to the size of the anchored region.
        /// </summary>
        public static GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta, Vector2 anchoredPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = anchoredPosition;
            return go;
        }

        /// <summary>
        /// No layout is set here; callers position the result with SetRect or Stretch, which read
        /// the RectTransform that Image requires.
        /// </summary>
        public static Image CreateImage(string name, Transform parent, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Same as the full overload, using the default TextColor.
        /// </summary>
        public static Text CreateText(string name, Transform parent, string value, int fontSize, TextAnchor alignment)
        {
            return CreateText(name, parent, value, fontSize, alignment, TextColor);
        }

        public static Text CreateText(string name, Transform parent, string value, int fontSize, TextAnchor alignment, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Text text = go.AddComponent<Text>();
            text.text = value;
            // Uses Unity's built-in Arial font. Text wraps horizontally, and lines past the box's
            // height are cut off instead of overflowing.
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.supportRichText = true;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// TextMeshPro variant that wraps words and ends overflowing text with an ellipsis; no font
        /// is assigned here.
        /// </summary>
        public static TextMeshProUGUI CreateTmpText(string name, Transform parent, string value, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.text = value;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.richText = true;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// The Outline's (1, -1) offset draws a faint LineColor edge. Unlike the other creators,
        /// the card keeps the Image's default raycast target, so it can receive pointer events.
        /// </summary>
        public static GameObject CreateCard(string name, Transform parent)
        {
            GameObject card = new GameObject(name);
            card.transform.SetParent(parent, false);
            Image image = card.AddComponent<Image>();
            image.color = CardColor;
            Outline outline = card.AddComponent<Outline>();
            outline.effectColor = LineColor;
            outline.effectDistance = new Vector2(1f, -1f);
            return card;
        }

        /// <summary>
        /// The component must be on a RectTransform; otherwise rect is null and the first
        /// assignment throws.
        /// </summary>
        public static void SetRect(Component component, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta, Vector2 anchoredPosition)
        {
            RectTransform rect = component.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = anchoredPosition;
        }

        /// <summary>
        /// Insets from each edge of the parent: for example (10, 5, 10, 5) gives offsetMin (10, 5)
        /// and offsetMax (-10, -5).
        /// </summary>
        public static void Stretch(Component component, float left, float bottom, float right, float top)
        {
            RectTransform rect = component.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Null is treated as empty, and the match ignores case, so "Rare" works. Unknown names,
        /// including empty, get MutedTextColor.
        /// </summary>
        public static Color RarityColor(string rarity)
        {
            switch ((rarity ?? "").ToLowerInvariant())
            {
                case "common": return new Color(0.72f, 0.78f, 0.72f, 1f);
                case "uncommon": return new Color(0.08f, 0.56f, 1.00f, 1f);
                case "rare": return new Color(0.70f, 0.28f, 1.00f, 1f);
                case "epic": return new Color(1.00f, 0.60f, 0.10f, 1f);
                case "legendary": return new Color(1.00f, 0.20f, 0.20f, 1f);
                case "curse": return new Color(0.92f, 0.12f, 0.08f, 1f);
                default: return MutedTextColor;
            }
        }
    }
}
