/*
 * Draws temporary health as up to five coloured layers of cloned native health bars, plus a "+N"
 * value text, on the local player's native status HUD. Attachment happens from Initialize if the
 * GUI already exists, or later through OnNativeStatusStarted. It builds a hidden child root of
 * cloned sprites and text, and adds TempHealthHudLifetime so that enable and destroy events on the
 * native object call back here. Native health, visibility, bar and colour hooks and
 * TempHealthRuntime.Changed all funnel into Refresh. Refresh turns the cached _localHealth into
 * layer values through TempHealthLayerState and redraws bars only when points or native style
 * changed.
 */
using System;
using TMPro;
using UnityEngine;

namespace QualeTra.UI
{
    public static class TempHealthHud
    {
        /// <summary>
        /// Indexed by layer number, so it needs at least MaximumLayers entries; the entry for the
        /// topmost active layer also tints the value text.
        /// </summary>
        private static readonly Color[] LayerColors =
        {
            new Color(0.045f, 0.250f, 0.780f, 1f), // blue
            new Color(0.025f, 0.510f, 0.150f, 1f), // green
            new Color(0.460f, 0.065f, 0.690f, 1f), // purple
            new Color(0.770f, 0.025f, 0.040f, 1f), // red
            new Color(0.770f, 0.460f, 0.015f, 1f)  // gold
        };

        /// <summary>
        /// Slot i holds layer i's clones of m_health1 and m_health2. AttachNativeHud fills these
        /// slots, and they are cleared when the bound status is replaced or destroyed.
        /// </summary>
        private static readonly SpriteRenderer[] FirstBars = new SpriteRenderer[TempHealthLayerState.MaximumLayers];
        private static readonly SpriteRenderer[] SecondBars = new SpriteRenderer[TempHealthLayerState.MaximumLayers];
        private static GameObject _root;
        private static PUI_LocalPlayerStatus _nativeStatus;
        private static TextMeshPro _valueText;
        /// <summary>
        /// Instance ID of the bound status, where 0 means none is bound; the enable and destroy
        /// callbacks ignore owner ID 0.
        /// </summary>
        private static int _nativeStatusId;
        private static bool _initialized;
        /// <summary>
        /// True while Refresh writes to bars, so the bar and colour hooks and Refresh itself ignore
        /// calls that arrive during that time.
        /// </summary>
        private static bool _refreshing;
        /// <summary>
        /// Refresh reads only this cached value; it is set by ReadLocalHealth or zeroed when a
        /// player-0 change arrives.
        /// </summary>
        private static float _localHealth;
        private static bool _nativeHealthVisible = true;
        private static bool _nativeLayerVisible = true;
        /// <summary>
        /// These are the values last applied to the bars. A -1 cannot equal any BarPoints value, so
        /// ResetDisplayCache forces the next Refresh to redraw.
        /// </summary>
        private static float _lastBarPoints = -1f;
        private static float _lastNativeWidth = -1f;
        private static Vector4 _lastNativeBarStyle;
        private static float _lastNativeTextAlpha = -1f;
        private static int _lastValue = -1;

        /// <summary>
        /// The flag is set before subscribing, so repeat calls never add a second Changed handler.
        /// If no status exists yet, attachment waits for OnNativeStatusStarted, and failures are
        /// logged rather than thrown.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            Runtime.TempHealthRuntime.Changed += OnTempHealthChanged;

            try
            {
                var guiManager = GuiManager.Current;
                var playerLayer = guiManager == null ? null : guiManager.m_playerLayer;
                PUI_LocalPlayerStatus status = playerLayer == null ? null : playerLayer.m_playerStatus;
                if (status != null)
                {
                    AttachNativeHud(status);
                }
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        public static void OnNativeStatusStarted(PUI_LocalPlayerStatus status)
        {
            try
            {
                AttachNativeHud(status);
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        /// <summary>
        /// Called from TempHealthHudLifetime.OnEnable; re-reads health and refreshes, but only when
        /// the ID matches the bound status.
        /// </summary>
        public static void OnNativeStatusEnabled(int ownerId)
        {
            if (ownerId == 0 || ownerId != _nativeStatusId)
            {
                return;
            }

            OnNativeHealthUpdated(_nativeStatus);
        }

        /// <summary>
        /// References are dropped rather than destroyed here, since _root sits under the status
        /// transform; the cache reset makes any later attachment redraw.
        /// </summary>
        public static void OnNativeStatusDestroyed(int ownerId)
        {
            if (ownerId == 0 || ownerId != _nativeStatusId)
            {
                return;
            }

            _root = null;
            _nativeStatus = null;
            _valueText = null;
            _nativeStatusId = 0;
            Array.Clear(FirstBars, 0, FirstBars.Length);
            Array.Clear(SecondBars, 0, SecondBars.Length);
            ResetDisplayCache();
        }

        /// <summary>
        /// Both visibility flags must be true for Refresh to show the layers, so either one hides
        /// them.
        /// </summary>
        public static void OnNativeHealthVisibilityChanged(PUI_LocalPlayerStatus status, bool visible)
        {
            if (!IsOwner(status))
            {
                return;
            }

            _nativeHealthVisible = visible;
            RefreshSafely();
        }

        public static void OnNativeLayerVisibilityChanged(PUI_LocalPlayerStatus status, bool visible)
        {
            if (!IsOwner(status))
            {
                return;
            }

            _nativeLayerVisible = visible;
            RefreshSafely();
        }

        public static void OnNativeHealthUpdated(PUI_LocalPlayerStatus status)
        {
            if (!IsOwner(status))
            {
                return;
            }

            try
            {
                ReadLocalHealth();
                Refresh();
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        /// <summary>
        /// Reacts only to the two native health bars of the bound status, and never while Refresh
        /// is running, which avoids recursive refreshes.
        /// </summary>
        public static void OnNativeBarChanged(PUI_LocalPlayerStatus status, SpriteRenderer bar)
        {
            if (_refreshing || !IsOwner(status) || (bar != status.m_health1 && bar != status.m_health2))
            {
                return;
            }

            RefreshSafely();
        }

        public static void OnNativeColorsChanged(PUI_LocalPlayerStatus status)
        {
            if (!_refreshing && IsOwner(status))
            {
                RefreshSafely();
            }
        }

        /// <summary>
        /// Player ID 0 zeroes the cached value no matter who is local. Any other ID re-reads health
        /// only if it matches the local player, and the change is ignored when no local ID is
        /// available.
        /// </summary>
        private static void OnTempHealthChanged(ulong playerId)
        {
            try
            {
                if (playerId == 0UL)
                {
                    _localHealth = 0f;
                }
                else if (!Runtime.RogueGameplayRuntime.TryGetLocalPlayerId(out ulong localId) || playerId != localId)
                {
                    return;
                }
                else
                {
                    ReadLocalHealth();
                }

                Refresh();
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        private static bool IsOwner(PUI_LocalPlayerStatus status)
        {
            return status != null && status == _nativeStatus;
        }

        private static void ReadLocalHealth()
        {
            // Only the current amount is used and the other two outputs are discarded; a failed
            // lookup gives 0, which hides the layers.
            _localHealth = Runtime.TempHealthRuntime.TryGetLocalTempHealth(out float current, out float _, out float _)
                ? current
                : 0f;
        }

        /// <summary>
        /// Needs all three native elements; otherwise attachment is skipped and the HUD stays
        /// unbound.
        /// </summary>
        private static void AttachNativeHud(PUI_LocalPlayerStatus status)
        {
            if (status == null || status.m_health1 == null || status.m_health2 == null || status.m_healthText == null)
            {
                return;
            }

            // If this status is already bound and built, it only refreshes instead of rebuilding
            // the clones.
            if (IsOwner(status) && _root != null && _valueText != null)
            {
                // Native status objects can be enabled and disabled without a new
                // Start call. Rebind visibility after that disabled interval.
                OnNativeHealthUpdated(status);
                return;
            }

            // SetActive(false) hides the old root at once, because Destroy only takes effect at
            // the end of the frame.
            if (_root != null)
            {
                _root.SetActive(false);
                UnityEngine.Object.Destroy(_root);
            }

            _valueText = null;
            Array.Clear(FirstBars, 0, FirstBars.Length);
            Array.Clear(SecondBars, 0, SecondBars.Length);

            _nativeStatus = status;
            _nativeStatusId = status.GetInstanceID();
            _nativeHealthVisible = true;
            _nativeLayerVisible = true;

            // Removes any same-named root left under this status, so only one temp-health root
            // exists per status.
            var oldRoot = status.transform.Find("KRP.TempHealthHud.Native");
            if (oldRoot != null)
            {
                oldRoot.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(oldRoot.gameObject);
            }

            _root = new GameObject("KRP.TempHealthHud.Native")
            {
                layer = status.gameObject.layer
            };
            _root.transform.SetParent(status.transform, false);
            // The root starts hidden; Refresh activates it only once its show conditions hold.
            _root.SetActive(false);

            // Builds a first and second clone pair for every layer, so each layer mirrors both
            // native bars.
            for (int layer = 0; layer < FirstBars.Length; layer++)
            {
                FirstBars[layer] = UI.KrpNativeUiBridge.CloneNativeHudSprite(
                    status.m_health1,
                    _root.transform,
                    $"TempHealthFirst_{layer}",
                    layer + 1);
                SecondBars[layer] = UI.KrpNativeUiBridge.CloneNativeHudSprite(
                    status.m_health2,
                    _root.transform,
                    $"TempHealthSecond_{layer}",
                    layer + 1);
            }

            _valueText = UI.KrpNativeUiBridge.CloneNativeHudText(status.m_healthText, _root.transform, "TempHealthValue");

            _valueText.outlineColor = new Color32(0, 0, 0, 255);
            _valueText.outlineWidth = 0.16f;

            // Shifts the whole root up by 1.5 font sizes along the text's up axis. The offset is
            // converted to world space and then into the status's local space. For example,
            // fontSize 10 moves it 15 text units up.
            Vector3 valueWorldOffset = status.m_healthText.transform.TransformVector(Vector3.up * status.m_healthText.fontSize * 1.5f);
            _root.transform.localPosition = status.transform.InverseTransformVector(valueWorldOffset);

            // Reuses an existing lifetime component so repeated attachments do not stack; Bind
            // points it at the new instance ID.
            var lifetime = status.GetComponent<TempHealthHudLifetime>() ?? status.gameObject.AddComponent<TempHealthHudLifetime>();
            lifetime.Bind(_nativeStatusId);

            // Clearing the cache guarantees that the first Refresh below draws every layer and the
            // value.
            ResetDisplayCache();
            ReadLocalHealth();
            Refresh();
            Core.RogueLogger.Info("[TempHealth UI] Attached to native player status lifecycle.");
        }

        private static void RefreshSafely()
        {
            try
            {
                Refresh();
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        private static void Refresh()
        {
            // Skips re-entry and any call made before a status is bound and built.
            if (_refreshing || _root == null || _nativeStatus == null || _valueText == null)
            {
                return;
            }

            PUI_LocalPlayerStatus status = _nativeStatus;
            var state = new TempHealthLayerState(_localHealth);
            // The layers show only when there is temp health and both native bars and the native
            // text are active and enabled. Otherwise Hide also clears the cache, so the layers
            // fully redraw when they reappear.
            bool shouldShow = state.LayerCount > 0
                              && _nativeHealthVisible
                              && _nativeLayerVisible
                              && status.gameObject.activeInHierarchy
                              && status.m_health1 != null
                              && status.m_health2 != null
                              && status.m_healthText != null
                              && status.m_health1.gameObject.activeInHierarchy
                              && status.m_health1.enabled
                              && status.m_health2.gameObject.activeInHierarchy
                              && status.m_health2.enabled
                              && status.m_healthText.gameObject.activeInHierarchy
                              && status.m_healthText.enabled;
            if (!shouldShow)
            {
                Hide();
                return;
            }

            _refreshing = true;
            try
            {
                // Packs the native bar heights and alphas into one Vector4, so a single comparison
                // detects any style change.
                var barStyle = new Vector4(
                    status.m_health1.size.y,
                    status.m_health2.size.y,
                    status.m_health1.color.a,
                    status.m_health2.color.a);
                float textAlpha = status.m_healthText.color.a;

                // Bars are rewritten only when points, native width, bar style or text alpha
                // changed; the value text is checked separately below.
                if (state.BarPoints != _lastBarPoints ||
                    status.m_healthWidth != _lastNativeWidth ||
                    barStyle != _lastNativeBarStyle ||
                    textAlpha != _lastNativeTextAlpha)
                {
                    for (int layer = 0; layer < FirstBars.Length; layer++)
                    {
                        // With 250 points, LayerCount is 3, so layers 0 to 2 are shown and layers
                        // 3 and 4 are hidden.
                        bool active = layer < state.LayerCount;
                        SpriteRenderer first = FirstBars[layer];
                        SpriteRenderer second = SecondBars[layer];
                        first.gameObject.SetActive(active);
                        second.gameObject.SetActive(active);
                        if (!active)
                        {
                            continue;
                        }

                        // With 250 points, layers 0 and 1 get fill 1 and layer 2 gets 0.5.
                        float fill = state.GetFill(layer);
                        status.SetHealthbar(first, fill, PUI_LocalPlayerStatus.eHealthBarColorStyle.Normal);
                        status.SetHealthbar(second, fill, PUI_LocalPlayerStatus.eHealthBarColorStyle.Normal);

                        // Copies the native bar heights so the clones match the native bars'
                        // thickness after SetHealthbar.
                        first.size = new Vector2(first.size.x, barStyle.x);
                        second.size = new Vector2(second.size.x, barStyle.y);

                        var color = LayerColors[layer];
                        // The native alpha is tripled and clamped: 0.2 gives 0.6, and 0.34 or more
                        // gives full opacity.
                        color.a = Mathf.Clamp01(barStyle.z * 3f);
                        first.color = color;
                        color.a = Mathf.Clamp01(barStyle.w * 3f);
                        second.color = color;
                    }

                    // ActiveLayer is LayerCount - 1, which is valid here because showing requires
                    // LayerCount > 0; the text takes the top layer's colour.
                    var valueColor = LayerColors[state.ActiveLayer];
                    valueColor.a = Mathf.Clamp01(textAlpha * 3f);
                    _valueText.color = valueColor;

                    _lastBarPoints = state.BarPoints;
                    _lastNativeWidth = status.m_healthWidth;
                    _lastNativeBarStyle = barStyle;
                    _lastNativeTextAlpha = textAlpha;
                }

                // The text changes only when the rounded value changes, independent of the bar
                // cache.
                if (state.DisplayValue != _lastValue)
                {
                    _valueText.SetText("+" + state.DisplayValue, true);
                    _lastValue = state.DisplayValue;
                }

                if (!_root.activeSelf)
                {
                    _root.SetActive(true);
                }
            }
            finally
            {
                // The flag is cleared even if a Unity call throws; otherwise every later Refresh
                // would return early.
                _refreshing = false;
            }
        }

        /// <summary>
        /// Clears the cache along with hiding, so the next shown state always redraws.
        /// </summary>
        private static void Hide()
        {
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }

            ResetDisplayCache();
        }

        private static void ResetDisplayCache()
        {
            _lastBarPoints = -1f;
            _lastNativeWidth = -1f;
            _lastNativeTextAlpha = -1f;
            _lastValue = -1;
        }

        /// <summary>
        /// Rate-limited under one key, so repeated failures from per-frame hooks do not flood the
        /// log; only the exception message is kept.
        /// </summary>
        private static void ReportFailure(Exception ex)
        {
            Core.RogueLogger.InfoRateLimited(
                "TempHealthNativeUi",
                "[TempHealth UI] Native HUD update failed: " + ex.Message,
                5f);
        }
    }

    /// <summary>
    /// Component placed on the native status object; it reports enable and destroy back to
    /// TempHealthHud with the instance ID given by Bind.
    /// </summary>
    public sealed class TempHealthHudLifetime : MonoBehaviour
    {
        private int _ownerId;

        public TempHealthHudLifetime(IntPtr pointer)
            : base(pointer)
        {
        }

        public void Bind(int ownerId)
        {
            _ownerId = ownerId;
        }

        /// <summary>
        /// Until Bind runs, _ownerId is 0, and both callbacks are ignored.
        /// </summary>
        public void OnEnable()
        {
            TempHealthHud.OnNativeStatusEnabled(_ownerId);
        }

        public void OnDestroy()
        {
            TempHealthHud.OnNativeStatusDestroyed(_ownerId);
        }
    }

    /// <summary>
    /// Turns raw temp health into display values: 100 points per layer, with bars capped at five
    /// layers (500 points), while the numeric value stays uncapped.
    /// </summary>
    internal readonly struct TempHealthLayerState
    {
        // UI-only presentation constants.
        public const int PointsPerLayer = 100;
        public const int MaximumLayers = 5;
        public const int BarCapacity = PointsPerLayer * MaximumLayers;

        public TempHealthLayerState(float current)
        {
            // NaN, infinite, zero or negative input is treated as 0, which gives no layers.
            bool valid = !float.IsNaN(current) && !float.IsInfinity(current) && current > 0f;
            Current = valid ? current : 0f;
            // For 730, BarPoints is 500, LayerCount is 5, DisplayValue is 730 and IsGolden is
            // true. For 250.4, the values are 250.4, 3 and 251.
            BarPoints = Math.Min(Current, BarCapacity);
            LayerCount = (int)Math.Ceiling(BarPoints / PointsPerLayer);
            // Clamping before the cast saturates huge values at int.MaxValue instead of
            // overflowing.
            DisplayValue = (int)Math.Min(int.MaxValue, Math.Ceiling(Current));
            IsGolden = LayerCount == MaximumLayers;
        }

        public float Current { get; }
        public float BarPoints { get; }
        public int LayerCount { get; }
        public int ActiveLayer => LayerCount - 1;
        public int DisplayValue { get; }
        public bool IsGolden { get; }

        /// <summary>
        /// Computes (BarPoints - layer*100)/100 clamped to 0..1; a layer index out of range gives
        /// 0.
        /// </summary>
        public float GetFill(int layer)
        {
            if (layer < 0 || layer >= MaximumLayers)
            {
                return 0f;
            }

            return Math.Max(0f, Math.Min(1f, (BarPoints - layer * PointsPerLayer) / PointsPerLayer));
        }
    }
}
