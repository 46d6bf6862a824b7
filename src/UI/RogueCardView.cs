using System;
using QualeTra.Corruption;
using QualeTra.Data;
using QualeTra.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// One card drawn with uGUI: art, rarity stripe and module, name, meta line, description and a
/// footer line. Full cards show the art on the upper half; compact tiles show it faintly behind
/// the text. A card built with a click action carries a Button on its root.
/// </summary>
internal sealed class RogueCardView
{
    private readonly Outline _outline;
    private readonly Image? _glow;
    private readonly Image? _accent;
    private readonly Color _accentColor;
    private readonly float _glowStrength;
    private bool _selected;

    private RogueCardView(
        Transform parent,
        string name,
        string title,
        string description,
        string meta,
        Color accentColor,
        string? rarity,
        Sprite? art,
        bool compact,
        Action? onClick)
    {
        _accentColor = accentColor;
        _glowStrength = rarity == null ? 0f : RogueUiAssetLibrary.RarityGlowStrength(rarity);
        Root = UiFactory.CreateCard(name, parent);
        Rect = Root.GetComponent<RectTransform>();
        _outline = Root.GetComponent<Outline>();

        Image stripe = UiFactory.CreateImage("RarityStripe", Root.transform, accentColor);
        Place(stripe, 1f, 1f, 0f);
        stripe.rectTransform.offsetMin = new Vector2(0f, -6f);

        if (art != null)
        {
            Image artImage = UiFactory.CreateImage("CardArt", Root.transform, new Color(1f, 1f, 1f, compact ? 0.22f : 0.92f));
            artImage.sprite = art;
            Place(artImage, compact ? 0f : 0.5f, 1f, 6f);
            artImage.rectTransform.offsetMax = new Vector2(-6f, -8f);
        }

        if (rarity != null)
        {
            float badge = compact ? 30f : 52f;
            GameObject module = UiFactory.CreateRect("RarityModule", Root.transform, Vector2.one, Vector2.one, new Vector2(badge, badge), new Vector2(-badge * 0.5f - 6f, -badge * 0.5f - 10f));
            RogueUiAssetLibrary.BindRarityModule(module.transform, rarity, out Image baseImage, out Image glowImage, out Image accentImage);
            UiFactory.Stretch(baseImage, 0f, 0f, 0f, 0f);
            UiFactory.Stretch(glowImage, 0f, 0f, 0f, 0f);
            UiFactory.Stretch(accentImage, 0f, 0f, 0f, 0f);
            _glow = glowImage;
            _accent = accentImage;
        }

        // Height fractions from the bottom: footer | description | meta | name. The art takes
        // the upper half of a full card; text-only cards and tiles use the whole height.
        float[] bands = compact
            ? new[] { 0.16f, 0.48f, 0.64f, 0.92f }
            : art != null
                ? new[] { 0.1f, 0.3f, 0.37f, 0.5f }
                : new[] { 0.12f, 0.6f, 0.72f, 0.9f };

        TextMeshProUGUI nameText = UiFactory.CreateTmpText("CardName", Root.transform, title, compact ? 17f : 24f, TextAlignmentOptions.Left, UiFactory.TextColor);
        nameText.fontStyle = FontStyles.Bold;
        Place(nameText, bands[2], bands[3], 10f);

        Text metaText = UiFactory.CreateText("CardMeta", Root.transform, meta, compact ? 11 : 13, TextAnchor.MiddleLeft, accentColor);
        metaText.fontStyle = FontStyle.Bold;
        Place(metaText, bands[1], bands[2], 10f);

        TextMeshProUGUI descriptionText = UiFactory.CreateTmpText("CardDescription", Root.transform, description, compact ? 12f : 17f, TextAlignmentOptions.TopLeft, UiFactory.MutedTextColor);
        Place(descriptionText, bands[0], bands[1], 10f);

        FooterText = UiFactory.CreateText("CardFooter", Root.transform, string.Empty, compact ? 11 : 13, TextAnchor.MiddleCenter, UiFactory.AccentColor);
        FooterText.fontStyle = FontStyle.Bold;
        Place(FooterText, 0f, bands[0], 6f);

        if (onClick != null)
        {
            Button button = Root.AddComponent<Button>();
            button.onClick.AddListener(() => onClick());
        }

        SetSelected(false, false);
    }

    public GameObject Root { get; }
    public RectTransform Rect { get; }
    public Text FooterText { get; }

    /// <summary>Builds a reward card; its art comes from the card-art library.</summary>
    public static RogueCardView Create(Transform parent, RogueCard card, bool compact, Action? onClick)
    {
        string rarity = string.IsNullOrWhiteSpace(card.Rarity) ? "Common" : card.Rarity;
        string meta = RogueLocalization.UpperForCurrentLanguage(RogueLocalization.DisplayRarity(rarity))
            + "  /  " + card.DisplayCompactTags(compact ? 2 : 3);
        return new RogueCardView(
            parent,
            "KRP.Card." + card.PersistentID,
            card.DisplayName(),
            card.DisplayDescription(),
            meta,
            RogueUiAssetLibrary.RarityPrimaryColor(rarity),
            rarity,
            RogueUiAssetLibrary.GetCardBackground(card),
            compact,
            onClick);
    }

    /// <summary>Builds a corruption card: curse colour, tier and threat instead of rarity.</summary>
    public static RogueCardView Create(Transform parent, CorruptionCard card, bool compact, Action? onClick)
    {
        string meta = RogueLocalization.UpperForCurrentLanguage(card.Tier ?? string.Empty)
            + "  /  " + RogueLocalization.Format("THREAT {0}", "威胁 {0}", card.ThreatScore);
        return new RogueCardView(
            parent,
            "KRP.Corruption." + card.Id,
            card.DisplayName(),
            card.DisplayDescription(),
            meta,
            UiFactory.RarityColor("curse"),
            null,
            null,
            compact,
            onClick);
    }

    /// <summary>Selected cards get an accent outline and a full rarity glow.</summary>
    public void SetSelected(bool selected, bool reducedMotion)
    {
        _selected = selected;
        _outline.effectColor = selected ? _accentColor : UiFactory.LineColor;
        _outline.effectDistance = selected ? new Vector2(3f, -3f) : new Vector2(1f, -1f);
        UpdateGlow(reducedMotion);
    }

    /// <summary>Advances the rarity glow pulse; rarer cards pulse brighter.</summary>
    public void Tick(bool reducedMotion)
    {
        UpdateGlow(reducedMotion);
    }

    public void Destroy()
    {
        if (Root != null)
        {
            UnityEngine.Object.Destroy(Root);
        }
    }

    private void UpdateGlow(bool reducedMotion)
    {
        if (_glow == null)
        {
            return;
        }

        RogueUiAssetLibrary.SetRarityModuleState(_glow, _accent, false, _selected, _glowStrength, reducedMotion);
    }

    /// <summary>Spans the card's width (minus inset) between two height fractions.</summary>
    private static void Place(Component component, float yMin, float yMax, float inset)
    {
        RectTransform rect = component.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0f, yMin);
        rect.anchorMax = new Vector2(1f, yMax);
        rect.offsetMin = new Vector2(inset, 0f);
        rect.offsetMax = new Vector2(-inset, 0f);
    }
}

/// <summary>A plain clickable uGUI button: a backing image with a centred label.</summary>
internal static class KrpUiButton
{
    private static readonly Color BackingColor = new Color(0.07f, 0.10f, 0.09f, 0.92f);

    public static Button Create(Transform parent, string name, string label, int fontSize, Vector2 anchor, Vector2 size, Vector2 position, Action onClick, out Text text)
    {
        // The card backing (image that takes clicks, thin outline) in the button colour.
        GameObject backing = UiFactory.CreateCard(name, parent);
        Image image = backing.GetComponent<Image>();
        image.color = BackingColor;
        UiFactory.SetRect(image, anchor, anchor, size, position);
        text = UiFactory.CreateText(name + "Label", backing.transform, label, fontSize, TextAnchor.MiddleCenter, UiFactory.TextColor);
        text.fontStyle = FontStyle.Bold;
        UiFactory.Stretch(text, 6f, 2f, 6f, 2f);
        Button button = backing.AddComponent<Button>();
        button.onClick.AddListener(() => onClick());
        return button;
    }
}
