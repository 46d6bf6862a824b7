/*
 * Draws one screen marker per tagged enemy from the infrared thermal snapshots, over a UI root
 * that stretches to fill its parent. Tick runs at most every 0.05 unscaled seconds. It refills a
 * reused snapshot list and needs a local view camera. For each tagged snapshot it projects an
 * eight-corner box to get a clamped, centered position and a size. Markers are created lazily per
 * enemy id, kept in a dictionary and hidden, not destroyed, when an id is not refreshed. Each
 * MarkerView fades with the remaining hold time and a sine pulse, then lays out its parts from the
 * marker size.
 */
using System;
using System.Collections.Generic;
using QualeTra.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

/// <summary>
/// IR goggles only: enemy thermal tracks, readable distance, and colored heat memory.
/// </summary>
public sealed class EnemyThermalVisionOverlay
{
    /// <summary>
    /// Divisor that turns the time left before ExpiresAt into a 0..1 fade; for example, 3.75 s left
    /// gives 0.5, and anything above 7.5 s clamps to 1.
    /// </summary>
    private const float HoldSeconds = 7.5f;
    /// <summary>
    /// Bounds in reference-resolution units that the projected marker size is clamped into.
    /// </summary>
    private const float MinMarkerWidth = 36f;
    private const float MinMarkerHeight = 46f;
    private const float MaxMarkerWidth = 260f;
    private const float MaxMarkerHeight = 330f;
    /// <summary>
    /// Used twice: it lets the projected center sit slightly off-screen and still count, and it
    /// keeps the clamped marker edge away from the screen border.
    /// </summary>
    private const float ScreenMargin = 18f;

    private static readonly Color BodyColor = new Color(1.00f, 0.20f, 0.03f, 0.24f);
    private static readonly Color CoreColor = new Color(1.00f, 0.72f, 0.14f, 1.00f);
    private static readonly Color LineColor = new Color(1.00f, 0.35f, 0.04f, 0.92f);
    private static readonly Color TextColor = new Color(1.00f, 0.78f, 0.42f, 0.98f);
    private static readonly Color TaggedTextColor = new Color(1.00f, 0.96f, 0.78f, 1.00f);

    /// <summary>
    /// Width of each of the nine heat bands as a fraction of marker width; Layout indexes this by
    /// band index, so it needs at least as many entries as the bands created in MarkerView.Create.
    /// </summary>
    private static readonly float[] HeatBandProfiles =
    {
        0.22f, 0.36f, 0.58f, 0.72f, 0.66f, 0.54f, 0.42f, 0.30f, 0.18f,
    };

    private readonly GameObject _root;
    /// <summary>
    /// Compared against unscaled time, so the throttle keeps running when the time scale is
    /// changed.
    /// </summary>
    private float _nextUpdateAt;
    private readonly List<InfraredThermalSnapshot> _snapshots = new List<InfraredThermalSnapshot>();
    /// <summary>
    /// Entries are added per enemy id and never removed; markers for ids that stop appearing are
    /// only hidden.
    /// </summary>
    private readonly Dictionary<ulong, MarkerView> _markers = new Dictionary<ulong, MarkerView>();
    /// <summary>
    /// Scratch set, refilled and cleared within each Tick.
    /// </summary>
    private readonly HashSet<ulong> _visibleIds = new HashSet<ulong>();

    public EnemyThermalVisionOverlay(Transform parent)
    {
        // Anchors 0..1 with zero offsets make the root cover the whole parent, so the centered
        // anchored positions computed below map onto the full reference screen.
        _root = UiFactory.CreateRect("KRP.EnemyThermalVisionOverlay", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        RectTransform rect = _root.GetComponent<RectTransform>();
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        _root.SetActive(false);
    }

    public void Tick()
    {
        if (Time.unscaledTime < _nextUpdateAt)
        {
            return;
        }

        _nextUpdateAt = Time.unscaledTime + 0.05f;
        // Scaled game time is used here, and the same value is handed to the query and to each
        // marker's Update, so the fade compares against ExpiresAt on one clock.
        float now = Time.time;
        RogueGameplayRuntime.GetInfraredThermalSnapshots(_snapshots, now);
        if (_snapshots.Count == 0)
        {
            HideAll();
            return;
        }

        Camera? camera = RogueGameplayRuntime.TryGetLocalViewCamera();
        if (camera == null)
        {
            HideAll();
            return;
        }

        _visibleIds.Clear();
        int shown = 0;
        // The cap counts only snapshots that were tagged and projected successfully; once 24 are
        // shown, the rest of the list is skipped for this tick.
        const int maxMarkers = 24;
        for (int i = 0; i < _snapshots.Count && shown < maxMarkers; i++)
        {
            InfraredThermalSnapshot snapshot = _snapshots[i];
            if (!snapshot.IsTagged)
            {
                continue;
            }

            if (!TryProjectMarker(camera, snapshot, out Vector2 anchoredPosition, out Vector2 markerSize, out float distanceMeters))
            {
                continue;
            }

            MarkerView marker = GetOrCreateMarker(snapshot.EnemyId);
            marker.SetVisible(true);
            // Position and size are applied before Update because Update's Layout sizes the child
            // images from this same markerSize.
            marker.Rect.anchoredPosition = anchoredPosition;
            marker.Rect.sizeDelta = markerSize;
            marker.Update(snapshot, now, distanceMeters, markerSize);
            _visibleIds.Add(snapshot.EnemyId);
            shown++;
        }

        // Any marker not refreshed in this tick is hidden, which covers enemies that left the
        // snapshot list, fell off-screen or went past the cap.
        foreach (KeyValuePair<ulong, MarkerView> pair in _markers)
        {
            if (!_visibleIds.Contains(pair.Key))
            {
                pair.Value.SetVisible(false);
            }
        }

        // The root stays active only while at least one marker was shown in this pass.
        _root.SetActive(shown > 0);
        _visibleIds.Clear();
    }

    private MarkerView GetOrCreateMarker(ulong enemyId)
    {
        if (_markers.TryGetValue(enemyId, out MarkerView? marker))
        {
            return marker;
        }

        marker = MarkerView.Create(enemyId, _root.transform);
        _markers[enemyId] = marker;
        return marker;
    }

    private void HideAll()
    {
        foreach (MarkerView marker in _markers.Values)
        {
            marker.SetVisible(false);
        }

        _root.SetActive(false);
    }

    /// <summary>
    /// Returns false when the center is behind or too close to the camera plane (depth at or below
    /// 0.05) or outside the reference screen plus margin. Otherwise it derives the size from the
    /// projected box and clamps the position so the whole marker stays on screen.
    /// </summary>
    private static bool TryProjectMarker(
        Camera camera,
        InfraredThermalSnapshot snapshot,
        out Vector2 anchoredPosition,
        out Vector2 markerSize,
        out float distanceMeters)
    {
        anchoredPosition = Vector2.zero;
        markerSize = Vector2.zero;
        distanceMeters = 0f;

        Vector3 centerScreen = camera.WorldToScreenPoint(snapshot.Center);
        if (centerScreen.z <= 0.05f)
        {
            return false;
        }

        Vector2 centerReference = KrpNativeUiBridge.ScreenToReferencePosition(centerScreen);
        if (!IsOnReferenceScreen(centerReference, ScreenMargin))
        {
            return false;
        }

        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        // Half-extents are clamped so that tiny or huge sizes still give a usable box; a height of
        // 0.8 gives a half-extent of 0.4, which is raised to 0.70.
        Vector3 extents = new Vector3(
            Mathf.Clamp(snapshot.Size.x * 0.5f, 0.35f, 2.50f),
            Mathf.Clamp(snapshot.Size.y * 0.5f, 0.70f, 3.20f),
            Mathf.Clamp(snapshot.Size.z * 0.5f, 0.35f, 2.50f));
        int projected = 0;
        for (int xSign = -1; xSign <= 1; xSign += 2)
        {
            for (int ySign = -1; ySign <= 1; ySign += 2)
            {
                for (int zSign = -1; zSign <= 1; zSign += 2)
                {
                    Vector3 point = snapshot.Center + new Vector3(extents.x * xSign, extents.y * ySign, extents.z * zSign);
                    Vector3 screen = camera.WorldToScreenPoint(point);
                    // Corners behind the camera are skipped, so a box cut by the near plane is
                    // measured only from its visible corners.
                    if (screen.z <= 0.05f)
                    {
                        continue;
                    }

                    Vector2 reference = KrpNativeUiBridge.ScreenToReferencePosition(screen);
                    min.x = Mathf.Min(min.x, reference.x);
                    min.y = Mathf.Min(min.y, reference.y);
                    max.x = Mathf.Max(max.x, reference.x);
                    max.y = Mathf.Max(max.y, reference.y);
                    projected++;
                }
            }
        }

        distanceMeters = Vector3.Distance(camera.transform.position, snapshot.Center);
        // With fewer than two corners projected there is no box, so the size shrinks with depth;
        // at depth 10 this gives 16 by 22, which the minimum clamps then raise to 36 by 46.
        float width = projected >= 2 ? max.x - min.x : 160f / Mathf.Max(1f, centerScreen.z);
        float height = projected >= 2 ? max.y - min.y : 220f / Mathf.Max(1f, centerScreen.z);
        // Keeps the marker from getting too narrow: a 40 by 200 box becomes 76 wide, and after
        // padding the size is about 85 by 216.
        width = Mathf.Max(width, height * 0.38f);
        markerSize = new Vector2(
            Mathf.Clamp(width * 1.12f, MinMarkerWidth, MaxMarkerWidth),
            Mathf.Clamp(height * 1.08f, MinMarkerHeight, MaxMarkerHeight));

        anchoredPosition = ReferenceToCenteredAnchor(centerReference);
        // The clamp keeps the marker's full width and height inside the screen minus the margin.
        anchoredPosition.x = Mathf.Clamp(
            anchoredPosition.x,
            -KrpNativeUiBridge.ReferenceResolution.x * 0.5f + markerSize.x * 0.5f + ScreenMargin,
            KrpNativeUiBridge.ReferenceResolution.x * 0.5f - markerSize.x * 0.5f - ScreenMargin);
        // The bottom bound is 22 units higher because the distance label reaches exactly 22 units
        // below the marker's bottom edge (its center is 13 below, with a half-height of 9).
        anchoredPosition.y = Mathf.Clamp(
            anchoredPosition.y,
            -KrpNativeUiBridge.ReferenceResolution.y * 0.5f + markerSize.y * 0.5f + ScreenMargin + 22f,
            KrpNativeUiBridge.ReferenceResolution.y * 0.5f - markerSize.y * 0.5f - ScreenMargin);
        return true;
    }

    /// <summary>
    /// Treats reference positions as running from zero to ReferenceResolution on each axis, with
    /// the margin allowed past every edge and the bounds inclusive.
    /// </summary>
    private static bool IsOnReferenceScreen(Vector2 position, float margin)
    {
        return position.x >= -margin
            && position.x <= KrpNativeUiBridge.ReferenceResolution.x + margin
            && position.y >= -margin
            && position.y <= KrpNativeUiBridge.ReferenceResolution.y + margin;
    }

    /// <summary>
    /// Moves the origin from the corner to the screen center, matching the root's anchored
    /// coordinates.
    /// </summary>
    private static Vector2 ReferenceToCenteredAnchor(Vector2 referencePosition)
    {
        return referencePosition - KrpNativeUiBridge.ReferenceResolution * 0.5f;
    }

    /// <summary>
    /// Scales the color's own alpha and clamps the factor to 0..1, so factors such as alpha times
    /// 1.35 can never raise a color above its base alpha; 0.9 times 1.35 gives 1.215, which clamps
    /// to 1.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
    {
        color.a *= Mathf.Clamp01(alpha);
        return color;
    }

    private sealed class MarkerView
    {
        private readonly GameObject _root;
        private readonly Image _body;
        private readonly Image _core;
        private readonly Image _axisVertical;
        private readonly Image _axisHorizontal;
        private readonly Image _heatBar;
        private readonly Image[] _heatBands;
        private readonly Text _distanceText;
        /// <summary>
        /// Starts at -1 so the first Update always writes the label.
        /// </summary>
        private int _lastDistanceMeters = -1;

        private MarkerView(
            GameObject root,
            RectTransform rect,
            Image body,
            Image core,
            Image axisVertical,
            Image axisHorizontal,
            Image heatBar,
            Image[] heatBands,
            Text distanceText)
        {
            _root = root;
            Rect = rect;
            _body = body;
            _core = core;
            _axisVertical = axisVertical;
            _axisHorizontal = axisHorizontal;
            _heatBar = heatBar;
            _heatBands = heatBands;
            _distanceText = distanceText;
        }

        public RectTransform Rect { get; }

        public static MarkerView Create(ulong enemyId, Transform parent)
        {
            // The initial 80 by 110 size is replaced by the projected size on each Tick.
            GameObject root = UiFactory.CreateRect($"ThermalEnemy_{enemyId:X}", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(80f, 110f), Vector2.zero);
            RectTransform rect = root.GetComponent<RectTransform>();
            rect.pivot = new Vector2(0.5f, 0.5f);

            // These anchors are overwritten by Layout, which re-centers every part.
            Image body = UiFactory.CreateImage("BodyHeat", root.transform, BodyColor);
            body.rectTransform.anchorMin = new Vector2(0.22f, 0.12f);
            body.rectTransform.anchorMax = new Vector2(0.78f, 0.88f);
            body.rectTransform.offsetMin = Vector2.zero;
            body.rectTransform.offsetMax = Vector2.zero;

            // Sibling order sets draw order: later children draw on top, so the bands cover the
            // core, and the label, created last, is drawn above everything.
            Image axisVertical = UiFactory.CreateImage("ThermalSpine", root.transform, LineColor);
            Image axisHorizontal = UiFactory.CreateImage("ThermalSweep", root.transform, LineColor);
            Image core = UiFactory.CreateImage("ThermalCore", root.transform, CoreColor);
            Image heatBar = UiFactory.CreateImage("HeatMemory", root.transform, LineColor);
            Image[] bands = new Image[9];
            for (int i = 0; i < bands.Length; i++)
            {
                bands[i] = UiFactory.CreateImage($"HeatBand_{i:00}", root.transform, LineColor);
            }

            Text distance = UiFactory.CreateText("Distance", root.transform, string.Empty, 12, TextAnchor.MiddleCenter, TextColor);
            distance.resizeTextForBestFit = true;
            distance.resizeTextMinSize = 8;
            distance.resizeTextMaxSize = 12;
            distance.horizontalOverflow = HorizontalWrapMode.Overflow;
            Shadow shadow = distance.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.82f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);

            // Starts hidden until Tick shows it.
            root.SetActive(false);
            return new MarkerView(root, rect, body, core, axisVertical, axisHorizontal, heatBar, bands, distance);
        }

        public void SetVisible(bool visible)
        {
            // Calls SetActive only when the state actually changes.
            if (_root.activeSelf != visible)
            {
                _root.SetActive(visible);
            }
        }

        public void Update(InfraredThermalSnapshot snapshot, float now, float distanceMeters, Vector2 markerSize)
        {
            float remaining01 = Mathf.Clamp01((snapshot.ExpiresAt - now) / HoldSeconds);
            // The pulse swings between 0.8 and 1.0 about every 0.66 s of unscaled time, so the
            // overall alpha ranges from about 0.34 for a nearly expired track up to 1.
            float pulse = 0.90f + Mathf.Sin(Time.unscaledTime * 9.5f) * 0.10f;
            float alpha = Mathf.Lerp(0.42f, 1.00f, remaining01) * pulse;

            _body.color = WithAlpha(BodyColor, alpha * 0.78f * 1.35f);
            _core.color = WithAlpha(CoreColor, alpha * 1.35f);
            _axisVertical.color = WithAlpha(LineColor, alpha * 0.38f);
            _axisHorizontal.color = WithAlpha(LineColor, alpha * 0.28f);
            // The heat bar fades with remaining time only, without the pulse.
            _heatBar.color = WithAlpha(LineColor, Mathf.Lerp(0.34f, 1.00f, remaining01));
            for (int i = 0; i < _heatBands.Length; i++)
            {
                // Despite its name, this value is closeness to the middle band: with nine bands
                // the middle index 4 gives 1, and index 0 gives 1 minus 4/4.5, about 0.11, so
                // middle bands are the most core-colored and the most opaque.
                float distanceFromCenter = 1f - Mathf.Abs(i - (_heatBands.Length - 1) * 0.5f) / Mathf.Max(1f, _heatBands.Length * 0.5f);
                Color color = Color.Lerp(LineColor, CoreColor, distanceFromCenter * 0.72f);
                _heatBands[i].color = WithAlpha(color, alpha * Mathf.Lerp(0.48f, 1.00f, distanceFromCenter) * 1.35f);
            }

            // The label keeps at least 0.55 of its base alpha so the distance stays readable as
            // the track fades.
            _distanceText.color = WithAlpha(TaggedTextColor, Mathf.Max(0.55f, alpha));
            int roundedDistance = Mathf.RoundToInt(distanceMeters);
            // The text string is rebuilt only when the rounded meter value changes.
            if (_lastDistanceMeters != roundedDistance)
            {
                _lastDistanceMeters = roundedDistance;
                _distanceText.text = roundedDistance + "m";
            }

            Layout(markerSize, remaining01);
        }

        private void Layout(Vector2 markerSize, float remaining01)
        {
            float width = markerSize.x;
            float height = markerSize.y;
            // Line thickness is 2.6 percent of the smaller side, held between 2 and 4; a 100-unit
            // side gives 2.6.
            float lineWidth = Mathf.Clamp(Mathf.Min(width, height) * 0.026f, 2f, 4f);

            SetCenterRect(_body, Vector2.zero, new Vector2(width * 0.46f, height * 0.72f));
            SetCenterRect(_axisVertical, Vector2.zero, new Vector2(lineWidth, height * 0.64f));
            SetCenterRect(_axisHorizontal, Vector2.zero, new Vector2(width * 0.50f, lineWidth));
            SetCenterRect(_core, Vector2.zero, new Vector2(Mathf.Clamp(width * 0.18f, 10f, 34f), Mathf.Clamp(height * 0.16f, 12f, 42f)));
            // The bar sits 6 units outside the marker's left edge. Its center is offset by half
            // its height, so its bottom edge stays at the marker's bottom while it shrinks with
            // remaining time, down to a minimum of lineWidth.
            SetCenterRect(_heatBar, new Vector2(-width * 0.5f - 6f, -height * 0.5f + height * remaining01 * 0.5f), new Vector2(lineWidth, Mathf.Max(lineWidth, height * remaining01)));

            float bandBottom = -height * 0.5f;
            float bandHeight = Mathf.Clamp(height * 0.085f, 4f, 18f);
            // Band centers step down from +0.32h by 0.08h each, so with nine bands the last one
            // sits at -0.32h, symmetric around the marker center.
            float halfFan = height * 0.32f;
            float bandOffset = height * 0.08f;
            for (int i = 0; i < _heatBands.Length; i++)
            {
                SetCenterRect(
                    _heatBands[i],
                    new Vector2(0f, halfFan - i * bandOffset),
                    new Vector2(Mathf.Max(lineWidth, width * HeatBandProfiles[i]), bandHeight));
            }

            SetCenterRect(_distanceText, new Vector2(0f, bandBottom - 13f), new Vector2(78f, 18f));
        }

        /// <summary>
        /// Resets anchors and pivot to the center on every call, so each position is measured from
        /// the marker's center regardless of how the part was first created.
        /// </summary>
        private static void SetCenterRect(Component component, Vector2 position, Vector2 size)
        {
            RectTransform rect = component.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
