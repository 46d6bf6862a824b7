/*
 * Shows a bottom-of-screen panel for one active skill, chosen from several skill runtimes that may
 * each report a status. Tick expects one call per frame, since the fade uses the frame's unscaled
 * delta. At most once per 0.05 s of unscaled time it resolves a status through TryResolveStatus
 * and ShouldReplace, then hands it to UpdateVisuals. UpdateVisuals rewrites the text, colours,
 * radial dial, and either one countdown bar or up to five charge cells. Between polls only the
 * fade-in, flipbook frames and emphasis pulse advance. Cached strings, counts and the current
 * layout are kept in fields, so unchanged values are not rewritten and the bar or cell layout is
 * rebuilt only when the cell count changes.
 */
#pragma warning disable CS8618
using System;
using UnityEngine;
using UnityEngine.UI;

using QualeTra.Localization;

namespace QualeTra.UI
{
    /// <summary>
    /// 底部「主动技能」HUD：左侧圆盘刻度显示冷却 / 生效进度，右侧显示技能名、状态词与数值；
    /// 多充能技能切换为分格显示，右侧键位框显示当前绑定。可用次数上升时播放一次强调动效。
    /// </summary>
    public sealed class ActiveSkillHud
    {
        /// <summary>
        /// Panel size in UI units; Place coordinates below are measured from the panel's
        /// bottom-left corner, so every element must fit inside 252 by 76.
        /// </summary>
        private const float PanelWidth = 252f;
        private const float PanelHeight = 76f;
        /// <summary>
        /// Offset from the parent's bottom-centre anchor; because the constructor centres the
        /// pivot, this moves the panel's centre 198 units left and 170 units up.
        /// </summary>
        private const float AnchorOffsetX = -198f;
        private const float AnchorOffsetY = 170f;

        // 盘的统一居中位置：盘心与按键中心同高，右侧信息栏留给文字。
        private const float DialCenterX = 38f;
        /// <summary>
        /// The dial's centre is half the panel height, so the 58-unit dial spans 9 to 67 vertically
        /// and leaves 76 upward for the info column.
        /// </summary>
        private const float DialCenterY = 38f;
        private const float DialSize = 58f;
        /// <summary>
        /// Left edge of the info column; the bar, cells and texts all start here and span
        /// InfoWidth, ending at 76 + 138 = 214.
        /// </summary>
        private const float InfoLeft = 76f;
        private const float InfoRight = 214f;
        private const float InfoWidth = 138f;
        private const float BarY = 9f;
        private const float BarHeight = 4f;
        private const float PipGap = 5f;
        /// <summary>
        /// Upper bound on charge cells; UpdatePips clamps the skill's MaxCharges into 2..5, so a
        /// six-charge skill still draws five cells.
        /// </summary>
        private const int MaxPips = 5;

        private const float KeySize = 22f;
        /// <summary>
        /// Key box from 222 to 244 horizontally, inside the 252-wide panel, and vertically centred
        /// on the dial (27 + 11 = 38).
        /// </summary>
        private const float KeyX = 222f;
        private const float KeyY = 27f;

        // 状态轮询间隔。
        private const float PollInterval = 0.05f;
        // 翻页动画帧率。
        private const float GlowFps = 18f;
        /// <summary>
        /// Frames per second for the ring sweep and embers; AnimateFlipbooks turns these into frame
        /// indices by multiplying by the unscaled time.
        /// </summary>
        private const float SweepFps = 24f;
        private const float EmberFps = 8f;
        /// <summary>
        /// Length of the emphasis pulse in seconds; AnimateEmphasis treats anything past this as
        /// idle and clears the effect layers once.
        /// </summary>
        private const float EmphasisDuration = 0.9f;

        // --- palette ---
        private static readonly Color GlassColor = new Color(0.055f, 0.070f, 0.085f, 0.36f);
        private static readonly Color GlassEdgeColor = new Color(1f, 1f, 1f, 0.16f);
        private static readonly Color ShadowColor = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color DialColor = new Color(0.30f, 0.36f, 0.42f, 0.70f);
        private static readonly Color TickIdleColor = new Color(1f, 1f, 1f, 0.13f);
        private static readonly Color TrackColor = new Color(1f, 1f, 1f, 0.12f);
        private static readonly Color KeyFillColor = new Color(0.030f, 0.040f, 0.050f, 0.55f);
        private static readonly Color DimTextColor = new Color(0.62f, 0.68f, 0.72f, 0.78f);
        private static readonly Color MidTextColor = new Color(0.78f, 0.82f, 0.84f, 0.92f);
        private static readonly Color BrightTextColor = new Color(0.97f, 0.98f, 0.97f, 1f);
        private static readonly Color LockedColor = new Color(0.86f, 0.28f, 0.18f, 1f);
        /// <summary>
        /// Accent used when a status supplies a fully transparent AccentColor, and also the initial
        /// colour of the lit ring, bar and cells before the first update.
        /// </summary>
        private static readonly Color DefaultAccent = new Color(1f, 0.69f, 0.13f, 1f);

        private readonly GameObject _root;
        private readonly RectTransform _rootRect;
        private readonly CanvasGroup _canvasGroup;
        private readonly bool _reducedMotion;
        /// <summary>
        /// Maps the current status to a key; the result is only formatted for display through
        /// FormatKeyLabel.
        /// </summary>
        private readonly Func<ActiveSkillHudStatus, KeyCode> _activeKeyProvider;

        private readonly Image _glassEdge;
        private readonly Image _flash;
        private readonly Image _dialBase;
        private readonly Image _tickIdle;
        private readonly Image _tickLit;
        private readonly Image _shockwave;

        // 倒计时横条 / 多充能格（多充能时切换显示，不重建 UI）
        private readonly Image _barTrack;
        private readonly Image _barFill;
        private readonly Image _barHead;
        private readonly Image _glint;
        private readonly Image[] _pipTracks = new Image[MaxPips];
        private readonly Image[] _pipFills = new Image[MaxPips];

        // 键位框
        private readonly Image _keyFill;
        private readonly Image _keyEdge;

        // 槽内翻页动画
        private readonly RawImage _coreGlow;
        private readonly RawImage _coreEmbers;
        private readonly RawImage _ringSweep;

        private readonly Text _eyebrow;
        private readonly Text _nameText;
        private readonly Text _stateWord;
        private readonly Text _stateValue;
        private readonly Text _chargeCount;
        private readonly Text _keyText;

        /// <summary>
        /// Unscaled time of the next status poll; it starts at 0, so the first Tick polls
        /// immediately.
        /// </summary>
        private float _nextPollAt;
        /// <summary>
        /// Smoothed fill shown on the dial and bar; _hasDisplayFill false means the next SmoothFill
        /// call snaps to the target instead of easing from a stale value.
        /// </summary>
        private float _displayFill;
        private bool _hasDisplayFill;
        /// <summary>
        /// Whether the shown skill was active at the last poll; AnimateFlipbooks reads it between
        /// polls to speed up the core glow.
        /// </summary>
        private bool _lastActive;
        private bool _visible = true;

        private string _lastSkillId = string.Empty;
        private string _lastKeyLabel = string.Empty;
        private string _lastStateWord = string.Empty;
        private string _lastStateValue = string.Empty;
        private string _lastChargeText = string.Empty;
        /// <summary>
        /// Available uses at the last poll; -1 means none seen yet, so the first real count
        /// compares as a rise only if the skill id is unchanged.
        /// </summary>
        private int _lastAvailable = -1;
        /// <summary>
        /// Current bottom-row layout: 0 is the single bar, 2 to 5 is that many cells, and the
        /// initial -1 matches neither, so the first update always lays out.
        /// </summary>
        private int _layoutPipCount = -1;
        private Color _accent = DefaultAccent;

        /// <summary>
        /// A start far in the past makes elapsed exceed EmphasisDuration, so no pulse plays until
        /// TriggerEmphasis sets a real start.
        /// </summary>
        private float _emphasisStart = -100f;
        private float _emphasisStrength;
        private bool _emphasisRunning;

        public ActiveSkillHud(Transform parent, Func<ActiveSkillHudStatus, KeyCode>? activeKeyProvider = null, bool reducedMotion = false)
        {
            // Without a provider the key is always G, which matches the placeholder text given to
            // the key label below.
            _activeKeyProvider = activeKeyProvider ?? (_ => KeyCode.G);
            _reducedMotion = reducedMotion;

            // Children are created in draw order, since later siblings render over earlier ones:
            // shadow, glass, edge, flash, dial layers, flipbooks, charge count, shockwave, info
            // texts, bar and cells, glint, then the key box.
            _root = UiFactory.CreateRect(
                "KRP.ActiveSkillHud",
                parent,
                new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f),
                new Vector2(PanelWidth, PanelHeight),
                new Vector2(AnchorOffsetX, AnchorOffsetY));
            _rootRect = _root.GetComponent<RectTransform>();
            // A centred pivot makes the emphasis nudge scale the panel about its middle rather
            // than a corner; anchoredPosition is reapplied after the pivot change so the centre
            // lands at the offset.
            _rootRect.pivot = new Vector2(0.5f, 0.5f);
            _rootRect.anchoredPosition = new Vector2(AnchorOffsetX, AnchorOffsetY);
            _canvasGroup = _root.AddComponent<CanvasGroup>();
            // The panel starts transparent and inert to input; TickRootMotion fades the alpha
            // toward 1 once it is shown.
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;

            // The shadow is 32 units larger than the glass and shifted down, so it extends 16
            // units past each side, 19 below and 13 above.
            AddSliced("Shadow", KrpUiSprites.GlassShadow, ShadowColor, -16f, -19f, PanelWidth + 32f, PanelHeight + 32f);
            AddSliced("Glass", KrpUiSprites.GlassFill, GlassColor, 0f, 0f, PanelWidth, PanelHeight);
            _glassEdge = AddSliced("GlassEdge", KrpUiSprites.GlassEdge, GlassEdgeColor, 0f, 0f, PanelWidth, PanelHeight);
            // The flash layer stays fully transparent except during an emphasis pulse, when
            // AnimateEmphasis tints it with the accent.
            _flash = AddSliced("ReadyFlash", KrpUiSprites.GlassFill, Clear, 0f, 0f, PanelWidth, PanelHeight);

            // --- 圆盘：放在按键同高，向右留出信息栏。 ---
            // 盘底：不随状态变色。
            _dialBase = AddDial("DialBase", KrpUiSprites.DialBase, DialColor, DialSize);

            // 外环刻度：灰色底环 + 按进度径向填充的亮环。
            _tickIdle = AddDial("TickIdle", KrpUiSprites.TickRingFine, TickIdleColor, DialSize);
            // Same tick sprite and size as the idle ring, so the lit ring exactly overlays the
            // grey one, showing only the filled fraction.
            _tickLit = AddDial("TickLit", KrpUiSprites.TickRingFine, DefaultAccent, DialSize);
            _tickLit.type = Image.Type.Filled;
            _tickLit.fillMethod = Image.FillMethod.Radial360;
            // For Radial360, origin 2 is the top, so progress sweeps clockwise from twelve
            // o'clock.
            _tickLit.fillOrigin = 2;
            _tickLit.fillClockwise = true;

            // 核心光珠、余烬与扫光环的翻页动画，统一放在盘心。
            _coreGlow = KrpUiFlipbook.Create(_root.transform, "core_pulse_16.png", Color.white, "CoreGlow");
            // The flipbooks are placed at the dial centre at 40, 44 and 60 units, so the sweep
            // ring slightly overhangs the 58-unit dial.
            PlaceDial(_coreGlow, 40f);
            _coreEmbers = KrpUiFlipbook.Create(_root.transform, "ember_drift_16.png", Color.white, "CoreEmbers");
            PlaceDial(_coreEmbers, 44f);
            _ringSweep = KrpUiFlipbook.Create(_root.transform, "ring_sweep_32.png", Color.white, "RingSweep");
            PlaceDial(_ringSweep, 60f);
            // 充能计数：多充能时显示当前可用次数。
            _chargeCount = AddText("ChargeCount", string.Empty, KrpUiFonts.Mono, 21, FontStyle.Bold,
                GlowFps, 25f, 40f, 26f, TextAnchor.MiddleCenter, BrightTextColor);

            // Created after the charge count so the expanding ring draws over the number; it
            // starts clear and scaled to 1.
            _shockwave = AddDial("Shockwave", KrpUiSprites.RingSoft, Clear, DialSize);

            // --- 信息栏。
            _eyebrow = AddText("Eyebrow", RogueLocalization.Pick("ACTIVE SKILL", "主动技能"), KrpUiFonts.Label, 10, FontStyle.Normal,
                InfoLeft, 55f, InfoWidth, 13f, TextAnchor.MiddleLeft, DimTextColor);
            _nameText = AddText("SkillName", string.Empty, KrpUiFonts.Title, 17, FontStyle.Bold,
                InfoLeft, 32f, InfoWidth, 23f, TextAnchor.MiddleLeft, BrightTextColor);
            _stateWord = AddText("StateWord", string.Empty, KrpUiFonts.Label, 12, FontStyle.Bold,
                InfoLeft, 16f, 60f, 15f, TextAnchor.MiddleLeft, DefaultAccent);
            _stateValue = AddText("StateValue", string.Empty, KrpUiFonts.Mono, 11, FontStyle.Normal,
                InfoLeft + 54f, 16f, 84f, 15f, TextAnchor.MiddleRight, MidTextColor);

            // 倒计时横条：底轨 + 填充（Filled/Horizontal），进度头光点。
            _barTrack = AddImage("BarTrack", KrpUiSprites.BarSegments, TrackColor, InfoLeft, BarY, InfoWidth, BarHeight);
            _barFill = AddImage("BarFill", KrpUiSprites.BarSegments, DefaultAccent, InfoLeft, BarY, InfoWidth, BarHeight);
            _barFill.type = Image.Type.Filled;
            _barFill.fillMethod = Image.FillMethod.Horizontal;
            _barFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            // The bar head's pivot is bottom-centre, so UpdateStrip can set its x to the fill edge
            // and the glint sits centred on the progress point.
            _barHead = AddImage("BarHead", KrpUiSprites.Glint, Clear, InfoLeft, 5f, GlowFps, 12f);
            _barHead.rectTransform.pivot = new Vector2(0.5f, 0f);

            // 多充能格：最多 5 格，轨道 + Filled 填充（已充满 / 充能中 = 冷却进度 / 未充能为空）。
            for (var index = 0; index < MaxPips; index++)
            {
                // All five cell pairs are built once at the bar's position and hidden; UpdatePips
                // resizes and shows only as many as it needs.
                _pipTracks[index] = AddImage($"PipTrack{index}", KrpUiSprites.Pill, TrackColor, InfoLeft, BarY, 10f, BarHeight);
                _pipFills[index] = AddImage($"PipFill{index}", KrpUiSprites.Pill, DefaultAccent, InfoLeft, BarY, 10f, BarHeight);
                _pipFills[index].type = Image.Type.Filled;
                _pipFills[index].fillMethod = Image.FillMethod.Horizontal;
                _pipFills[index].fillOrigin = (int)Image.OriginHorizontal.Left;
                _pipTracks[index].gameObject.SetActive(false);
                _pipFills[index].gameObject.SetActive(false);
            }

            // 强调时横扫信息栏的流光。
            _glint = AddImage("Glint", KrpUiSprites.Glint, Clear, InfoLeft, 3f, 40f, 16f);
            _glint.rectTransform.pivot = new Vector2(0.5f, 0f);

            // 键位框：底色 + 边框 + 按键文字。
            _keyFill = AddSliced("KeyFill", KrpUiSprites.KeyFill, KeyFillColor, KeyX, KeyY, KeySize, KeySize);
            _keyEdge = AddSliced("KeyEdge", KrpUiSprites.KeyEdge, GlassEdgeColor, KeyX, KeyY, KeySize, KeySize);
            _keyText = AddText("KeyText", "G", KrpUiFonts.Label, 12, FontStyle.Bold,
                KeyX, KeyY, KeySize, KeySize, TextAnchor.MiddleCenter, BrightTextColor);

            // The root starts inactive; only Tick, through SetRootActive, turns it on after a
            // successful status poll.
            _root.SetActive(false);
        }

        /// <summary>
        /// Returns a new fully transparent colour on each read, used to hide layers without
        /// deactivating them.
        /// </summary>
        private static Color Clear => new Color(0f, 0f, 0f, 0f);

        public void Tick()
        {
            // Polling and every animation use unscaled time, so the HUD keeps updating while the
            // game's time scale is 0 or altered.
            var now = Time.unscaledTime;
            if (now >= _nextPollAt)
            {
                // The next poll is set before the checks, so a failed poll also waits 0.05 s
                // before retrying.
                _nextPollAt = now + PollInterval;

                // The status sources are given scaled Time.time, unlike the unscaled clock used
                // for polling, so skill timers follow game time.
                if (!_visible || !IsExpeditionInLevel() || !TryResolveStatus(Time.time, out var status))
                {
                    SetRootActive(false);
                    return;
                }

                SetRootActive(true);
                UpdateVisuals(status);
            }

            // Between polls the frame-based motion runs only while the root is shown; a hidden
            // panel skips all animation.
            if (!_root.activeSelf)
            {
                return;
            }

            TickRootMotion();
            AnimateFlipbooks(now);
            // AnimateEmphasis runs after UpdateVisuals in the same Tick, so during a pulse its key
            // edge and state word colours override the ones just set.
            AnimateEmphasis(now);
        }

        public void SetVisible(bool visible)
        {
            // Hiding takes effect at once, but showing again waits for the next poll to confirm a
            // status before the root is reactivated.
            _visible = visible;
            if (!visible)
            {
                SetRootActive(false);
            }
        }

        private void UpdateVisuals(ActiveSkillHudStatus status)
        {
            var multiCharge = status.IsMultiCharge;
            // A single-charge skill counts as 1 available when ready and 0 otherwise, so the
            // emphasis check below works the same for both kinds.
            var available = multiCharge ? status.Charges : (status.IsReady ? 1 : 0);
            // A skill that is currently active counts as usable even with no charge left, which
            // keeps its text and ring bright.
            var usable = available > 0 || status.IsActive;

            // A changed skill id resets the name and fill smoothing and suppresses emphasis, so
            // switching between skills never plays the ready pulse.
            if (_lastSkillId != status.SkillId)
            {
                // 换了技能：名字和填充不继承旧技能。
                _lastSkillId = status.SkillId;
                _nameText.text = status.SkillName;
                _lastAvailable = available;
                _hasDisplayFill = false;
            }
            else if (available > _lastAvailable && available > 0)
            {
                // 可用次数上升时播放一次强调。
                TriggerEmphasis(_lastAvailable <= 0 ? 1.0f : 0.6f);
            }
            _lastAvailable = available;
            _lastActive = status.IsActive;

            // Zero alpha on the supplied accent is the signal to use the default amber; a locked
            // status overrides both with the red locked colour.
            var accent = status.AccentColor.a > 0f ? status.AccentColor : DefaultAccent;
            _accent = status.IsLocked ? LockedColor : accent;
            var accentDim = new Color(_accent.r, _accent.g, _accent.b, 0.55f);
            // The provider is asked each poll, so a rebinding shows at the next poll; the label
            // text is only rewritten when the formatted string changes.
            var label = FormatKeyLabel(_activeKeyProvider(status));
            if (_lastKeyLabel != label)
            {
                _lastKeyLabel = label;
                _keyText.text = label;
            }

            FormatState(status, out var word, out var value);
            SetIfChanged(_stateWord, ref _lastStateWord, word);
            SetIfChanged(_stateValue, ref _lastStateValue, value);
            // A locked skill keeps a coloured state word (red, via _accent) even though it is not
            // usable, so the locked notice stands out.
            _stateWord.color = (usable || status.IsLocked) ? _accent : DimTextColor;
            _stateValue.color = usable ? MidTextColor : DimTextColor;
            _nameText.color = usable ? BrightTextColor : MidTextColor;
            _eyebrow.color = DimTextColor;

            // 外环填充经平滑：上升时平滑，下降时直接落位。
            var fill = SmoothFill(ResolveFill(status));
            _tickLit.fillAmount = fill;
            _tickLit.color = usable ? _accent : accentDim;
            _tickIdle.color = status.IsLocked
                ? new Color(LockedColor.r, LockedColor.g, LockedColor.b, 0.16f)
                : TickIdleColor;
            _dialBase.color = DialColor;

            // 槽内：可用时显示核心光珠，锁定时显示余烬，生效时显示扫光环。
            SetActive(_coreGlow, usable);
            if (_coreGlow != null)
            {
                _coreGlow.color = status.IsActive ? Color.Lerp(_accent, Color.white, 0.3f) : _accent;
            }
            SetActive(_coreEmbers, status.IsLocked);
            if (_coreEmbers != null)
            {
                _coreEmbers.color = new Color(LockedColor.r, LockedColor.g, LockedColor.b, 0.8f);
            }
            SetActive(_ringSweep, status.IsActive);
            if (_ringSweep != null)
            {
                _ringSweep.color = Color.Lerp(_accent, Color.white, 0.2f);
            }

            // The count label is shown only for multi-charge skills; its text comes from Charges,
            // not from the clamped cell count.
            _chargeCount.gameObject.SetActive(multiCharge);
            if (multiCharge)
            {
                SetIfChanged(_chargeCount, ref _lastChargeText, status.Charges.ToString());
                _chargeCount.color = available > 0 ? BrightTextColor : DimTextColor;
                // 多充能时核心光珠改为半透明强调色，让出计数数字。
                if (_coreGlow != null)
                {
                    // This replaces the active-tinted glow colour set above, so a multi-charge
                    // skill never gets the whitened active glow.
                    _coreGlow.color = new Color(_accent.r, _accent.g, _accent.b, 0.55f);
                }
            }

            _keyEdge.color = usable ? new Color(_accent.r, _accent.g, _accent.b, 0.75f) : GlassEdgeColor;
            _keyText.color = usable ? BrightTextColor : DimTextColor;
            _glassEdge.color = GlassEdgeColor;

            // Bottom row: multi-charge skills use the cells and ignore the smoothed fill; others
            // use the bar with the smoothed fill.
            if (multiCharge)
            {
                UpdatePips(status);
            }
            else
            {
                UpdateStrip(status, fill, usable);
            }
        }

        private void UpdateStrip(ActiveSkillHudStatus status, float fill, bool usable)
        {
            // Switching back to the bar happens only when the layout is not already 0, so repeated
            // polls do not toggle objects every time.
            if (_layoutPipCount != 0)
            {
                _layoutPipCount = 0;
                _barTrack.gameObject.SetActive(true);
                _barFill.gameObject.SetActive(true);
                for (var index = 0; index < MaxPips; index++)
                {
                    _pipTracks[index].gameObject.SetActive(false);
                    _pipFills[index].gameObject.SetActive(false);
                }
            }

            _barFill.fillAmount = fill;
            _barFill.color = usable ? _accent : new Color(_accent.r, _accent.g, _accent.b, 0.6f);
            _barTrack.color = status.IsLocked ? new Color(LockedColor.r, LockedColor.g, LockedColor.b, 0.14f) : TrackColor;

            // 进度头光点只在「进行中」时显示：进度走到哪，光点跟到哪。
            var inProgress = !status.IsReady && !status.IsLocked && fill > 0.01f && fill < 0.995f;
            _barHead.gameObject.SetActive(inProgress);
            if (inProgress)
            {
                // Example: fill 0.5 puts the head at 76 + 138 × 0.5 = 145 units, the middle of the
                // bar.
                _barHead.rectTransform.anchoredPosition = new Vector2(InfoLeft + InfoWidth * fill, 5f);
                _barHead.color = new Color(_accent.r, _accent.g, _accent.b, status.IsActive ? 0.55f : 0.85f);
            }
        }

        private void UpdatePips(ActiveSkillHudStatus status)
        {
            // A skill reporting fewer than two charges still gets two cells, because IsMultiCharge
            // chose this layout.
            var cellCount = Mathf.Clamp(status.MaxCharges, 2, MaxPips);
            if (_layoutPipCount != cellCount)
            {
                _layoutPipCount = cellCount;
                _barTrack.gameObject.SetActive(false);
                _barFill.gameObject.SetActive(false);
                _barHead.gameObject.SetActive(false);
                // Example with 3 cells: (138 − 5 × 2) / 3 ≈ 42.67 wide, placed at x ≈ 76, 123.67
                // and 171.33, so the last cell ends at 214 like the bar.
                var cellWidth = (InfoWidth - PipGap * (cellCount - 1)) / cellCount;
                for (var index = 0; index < MaxPips; index++)
                {
                    var active = index < cellCount;
                    _pipTracks[index].gameObject.SetActive(active);
                    _pipFills[index].gameObject.SetActive(active);
                    if (active)
                    {
                        var x = InfoLeft + index * (cellWidth + PipGap);
                        Place(_pipTracks[index].rectTransform, x, BarY, cellWidth, BarHeight);
                        Place(_pipFills[index].rectTransform, x, BarY, cellWidth, BarHeight);
                    }
                }
            }

            // Progress of the charge being rebuilt; the 0.1 floor avoids dividing by a zero total.
            // Example: 2 s left of 8 gives 1 − 0.25 = 0.75.
            var refill = Mathf.Clamp01(1f - status.CooldownRemaining / Mathf.Max(0.1f, status.CooldownTotal));
            for (var index = 0; index < cellCount; index++)
            {
                float fill;
                Color color;
                // Cells below Charges are full, the cell at index Charges shows refill progress,
                // and later ones are empty; with Charges at or above the cell count every cell is
                // full.
                if (index < status.Charges)
                {
                    fill = 1f;
                    color = _accent;
                }
                else if (index == status.Charges)
                {
                    // 充能中的格 = 冷却进度（半透明强调色）。
                    fill = refill;
                    color = new Color(_accent.r, _accent.g, _accent.b, 0.5f);
                }
                else
                {
                    fill = 0f;
                    color = _accent;
                }
                _pipFills[index].fillAmount = fill;
                _pipFills[index].color = color;
            }
        }

        // --- 强调动效：可用次数上升时触发一次。减弱动效：不播、不残留。
        private void TriggerEmphasis(float strength)
        {
            // With reduced motion, every layer the pulse could touch is reset and no sound plays,
            // so nothing lingers from an earlier pulse.
            if (_reducedMotion)
            {
                _emphasisStart = -100f;
                _emphasisRunning = false;
                _flash.color = Clear;
                _shockwave.color = Clear;
                _shockwave.rectTransform.localScale = Vector3.one;
                _glint.color = Clear;
                _rootRect.localScale = Vector3.one;
                return;
            }
            _emphasisStart = Time.unscaledTime;
            _emphasisStrength = strength;
            // A pulse from zero availability (strength 1.0) plays the sound at 0.65 volume; the
            // weaker 0.6 pulse plays it at 0.4.
            KrpUiSfx.Play("ui_ready.wav", strength >= 1f ? 0.65f : 0.4f, 0.35f);
        }

        private void AnimateEmphasis(float now)
        {
            if (_reducedMotion)
            {
                return;
            }
            var elapsed = now - _emphasisStart;
            // Outside the 0 to 0.9 s window the layers are reset only on the first idle frame,
            // tracked by _emphasisRunning, to avoid rewriting them every frame.
            if (elapsed < 0f || elapsed > EmphasisDuration)
            {
                if (_emphasisRunning)
                {
                    _emphasisRunning = false;
                    _flash.color = Clear;
                    _shockwave.color = Clear;
                    _shockwave.rectTransform.localScale = Vector3.one;
                    _glint.color = Clear;
                    _rootRect.localScale = Vector3.one;
                }
                return;
            }
            _emphasisRunning = true;
            var amount = _emphasisStrength;

            // 1) 玻璃面：强调色 flash 淡出
            var flashA = amount * 0.28f * (1f - KrpUiMotion.EaseOutCubic(Mathf.Clamp01(elapsed / 0.7f)));
            _flash.color = new Color(_accent.r, _accent.g, _accent.b, flashA);

            // 2) 状态词 / 键位框先白一下再淡回
            var returnT = 1f - Mathf.Clamp01(elapsed / 0.5f);
            _keyEdge.color = Color.Lerp(
                new Color(_accent.r, _accent.g, _accent.b, 0.75f),
                Color.white, returnT * amount);
            _stateWord.color = Color.Lerp(_accent, Color.white, returnT * 0.7f * amount);

            // 3) 冲击环：向外扩散并淡出
            var ringT = Mathf.Clamp01(elapsed / 0.65f);
            // The ring grows from scale 1 to 2.15 over 0.65 s while its alpha drops linearly from
            // 0.85 × strength to 0.
            var scale = 1f + 1.15f * KrpUiMotion.EaseOutCubic(ringT);
            _shockwave.rectTransform.localScale = new Vector3(scale, scale, 1f);
            _shockwave.color = new Color(_accent.r, _accent.g, _accent.b, 0.85f * amount * (1f - ringT));

            // 4) 面板轻微放大（最多 4.5%）后落回 1.0
            var nudge = Mathf.Sin(Mathf.Clamp01(elapsed / 0.32f) * Mathf.PI) * 0.045f * amount;
            _rootRect.localScale = new Vector3(1f + nudge, 1f + nudge, 1f);

            // 5) 流光从信息栏左侧扫到右侧
            var sweepT = Mathf.Clamp01(elapsed / 0.55f);
            // The glint travels from 10 units left of the column (66) to 10 units past its right
            // edge (224), eased so it decelerates.
            var sweepX = Mathf.Lerp(InfoLeft - 10f, InfoLeft + InfoWidth + 10f, KrpUiMotion.EaseOutCubic(sweepT));
            _glint.rectTransform.anchoredPosition = new Vector2(sweepX, 3f);
            _glint.color = new Color(1f, 1f, 1f, EmphasisDuration * amount * Mathf.Sin(sweepT * Mathf.PI));
        }

        // --- 翻页动画按时间推进帧。
        private void AnimateFlipbooks(float now)
        {
            if (_reducedMotion)
            {
                return;
            }
            // 生效时核心光珠加快播放。
            if (_coreGlow != null && _coreGlow.gameObject.activeSelf)
            {
                // The frame index is time multiplied by frames per second, truncated, so playback
                // is tied to the unscaled clock rather than the frame count; an active skill runs
                // the glow at 34.2 instead of 18.
                KrpUiFlipbook.Step(_coreGlow, 4, 4, (int)(now * (_lastActive ? 34.2f : GlowFps)));
            }
            if (_coreEmbers != null && _coreEmbers.gameObject.activeSelf)
            {
                KrpUiFlipbook.Step(_coreEmbers, 4, 4, (int)(now * EmberFps));
            }
            if (_ringSweep != null && _ringSweep.gameObject.activeSelf)
            {
                KrpUiFlipbook.Step(_ringSweep, 8, 4, (int)(now * SweepFps));
            }
        }

        // 填充上升时平滑，下降时直接落位。
        private float SmoothFill(float target)
        {
            target = Mathf.Clamp01(target);
            // Snapping happens on the first value after a reset, under reduced motion, and on any
            // decrease, so an active skill's draining fill and a freshly used skill's reset are
            // never eased.
            if (!_hasDisplayFill || _reducedMotion || target < _displayFill)
            {
                _displayFill = target;
                _hasDisplayFill = true;
                return _displayFill;
            }
            // SmoothFill runs once per poll, so the damping step uses PollInterval rather than the
            // frame delta.
            _displayFill = KrpUiMotion.Damp(_displayFill, target, 16f, PollInterval);
            // The final approach is snapped once within 0.001 so the fill reaches exactly 1, which
            // keeps the bar head's upper bound check reliable.
            if (Mathf.Abs(_displayFill - target) < 0.001f)
            {
                _displayFill = target;
            }
            return _displayFill;
        }

        // 根面板淡入：alpha 指数阻尼。
        private void TickRootMotion()
        {
            if (_reducedMotion)
            {
                _canvasGroup.alpha = 1f;
                return;
            }
            // Once alpha is 1 this does nothing; SetRootActive resets it to 0 on hide, so each
            // reappearance fades in again.
            if (_canvasGroup.alpha < 1f)
            {
                _canvasGroup.alpha = KrpUiMotion.Damp(_canvasGroup.alpha, 1f, 12f, Time.unscaledDeltaTime);
                // The snap to 1 ends the damping, which otherwise only approaches 1 without
                // reaching it.
                if (_canvasGroup.alpha > 0.995f)
                {
                    _canvasGroup.alpha = 1f;
                }
            }
        }

        private void SetRootActive(bool active)
        {
            // No-op when the state already matches, so polling every 0.05 s does not repeatedly
            // toggle the object or reset state.
            if (_root.activeSelf == active)
            {
                return;
            }
            _root.SetActive(active);
            if (!active)
            {
                // On hide, alpha, fill smoothing, pending emphasis and the scale nudge are all
                // reset, so the next show fades in, snaps its fill and starts unscaled.
                _canvasGroup.alpha = 0f;
                _hasDisplayFill = false;
                _emphasisStart = -100f;
                _rootRect.localScale = Vector3.one;
            }
        }

        private static bool IsExpeditionInLevel()
        {
            try
            {
                // Both conditions are needed: the HUD shows only in an expedition while the state
                // is InLevel.
                return GameStateManager.IsInExpedition && GameStateManager.CurrentStateName == eGameStateName.InLevel;
            }
            catch
            {
                // 读取游戏状态失败时统一当「不可见」。
                return false;
            }
        }

        /// <summary>
        /// Creates an image under the root and places it with its bottom-left corner at (x, y).
        /// </summary>
        private Image AddImage(string name, Sprite sprite, Color color, float x, float y, float width, float height)
        {
            var image = UiFactory.CreateImage(name, _root.transform, color);
            image.sprite = sprite;
            Place(image.rectTransform, x, y, width, height);
            return image;
        }

        private Image AddSliced(string name, Sprite sprite, Color color, float x, float y, float width, float height)
        {
            var image = AddImage(name, sprite, color, x, y, width, height);
            // With no sprite the image stays a plain rectangle, because sliced mode needs a
            // sprite's borders.
            if (sprite != null)
            {
                image.type = Image.Type.Sliced;
                image.fillCenter = true;
            }
            return image;
        }

        // 盘装饰：以盘心为中心的方形图层，尺寸按盘径指定。
        private Image AddDial(string name, Sprite sprite, Color color, float size)
        {
            var image = UiFactory.CreateImage(name, _root.transform, color);
            image.sprite = sprite;
            PlaceDial(image, size);
            return image;
        }

        private Text AddText(string name, string value, Font font, int fontSize, FontStyle style,
            float x, float y, float width, float height, TextAnchor alignment, Color color)
        {
            // A null font keeps whatever font CreateText assigned; overflow in both directions
            // lets long strings spill out instead of wrapping or being cut.
            var text = UiFactory.CreateText(name, _root.transform, value, fontSize, alignment, color);
            if (font != null)
            {
                text.font = font;
            }
            text.fontStyle = style;
            text.resizeTextForBestFit = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            Place(text.rectTransform, x, y, width, height);
            // Adds a one-unit drop shadow down and to the right so text stays readable over the
            // translucent glass.
            var shadow = text.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.6f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        // bottom-left 锚点坐标系：origin，y 向上。
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchors and pivot at the parent's bottom-left make (x, y) the element's own
            // bottom-left corner in panel units, with y increasing upward.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, y);
        }

        // 盘/圆装饰：中心轴点放在盘心，统一约定让「盘心位置」单数字可控。
        private static void PlaceDial(Component component, float size)
        {
            // A null component is skipped, because the flipbook fields are checked for null
            // elsewhere too.
            if (component == null)
            {
                return;
            }
            var rect = component.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            // A centred pivot puts the layer's middle on the dial centre (38, 38) whatever its
            // size, and lets the shockwave scale outward evenly.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = new Vector2(DialCenterX, DialCenterY);
        }

        private static void SetActive(Component component, bool active)
        {
            // Null-safe and writes only on change, so the flipbook toggles called every poll cost
            // nothing when the state holds.
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        private static void SetIfChanged(Text text, ref string cache, string value)
        {
            // The comparison is ordinal, and the cache is updated together with the label, so the
            // cache must start equal to the label's initial text.
            if (!string.Equals(cache, value, StringComparison.Ordinal))
            {
                cache = value;
                text.text = value;
            }
        }

        private static bool TryResolveStatus(float now, out ActiveSkillHudStatus status)
        {
            // If no source reports, status stays default and its HasValue decides the result,
            // which makes Tick hide the panel.
            status = default;
            // The dash status is taken unconditionally as the starting candidate; each later
            // source replaces the current one only when ShouldReplace prefers it, so on a full tie
            // the earlier source in this list wins.
            if (QualeTra.Runtime.Dash.RogueDashRuntime.TryGetHudStatus(now, out var dash))
            {
                status = dash;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueTempHealthPulseRuntime.TryGetHudStatus(now, out var temp) && ShouldReplace(status, temp))
            {
                status = temp;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueFireCoverageRuntime.TryGetHudStatus(now, out var fire) && ShouldReplace(status, fire))
            {
                status = fire;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueEscapePlanRuntime.TryGetHudStatus(now, out var escape) && ShouldReplace(status, escape))
            {
                status = escape;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueSilentInfiltrationRuntime.TryGetHudStatus(now, out var silent) && ShouldReplace(status, silent))
            {
                status = silent;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueDimensionalAnchorRuntime.TryGetHudStatus(now, out var dimensional) && ShouldReplace(status, dimensional))
            {
                status = dimensional;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueSiphonBlackHoleRuntime.TryGetHudStatus(now, out var siphon) && ShouldReplace(status, siphon))
            {
                status = siphon;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueElementalActiveSkillRuntime.TryGetHudStatus(now, out var elemental) && ShouldReplace(status, elemental))
            {
                status = elemental;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueDecoyProtocolRuntime.TryGetHudStatus(now, out var decoy) && ShouldReplace(status, decoy))
            {
                status = decoy;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueFocusStanceRuntime.TryGetHudStatus(now, out var stance) && ShouldReplace(status, stance))
            {
                status = stance;
            }
            if (QualeTra.Runtime.ActiveSkills.RogueForbiddenAgitationRuntime.TryGetHudStatus(now, out var forbiddenAgitation) && ShouldReplace(status, forbiddenAgitation))
            {
                status = forbiddenAgitation;
            }
            if (QualeTra.Runtime.ToolCardRuntime.TryGetEngineeringMiracleHudStatus(now, out var engineeringMiracle) && ShouldReplace(status, engineeringMiracle))
            {
                status = engineeringMiracle;
            }
            // Every source is queried on each poll, even after a strong candidate is found, so the
            // choice always reflects all reporting skills.
            return status.HasValue;
        }

        private static bool ShouldReplace(ActiveSkillHudStatus current, ActiveSkillHudStatus candidate)
        {
            if (!current.HasValue)
            {
                return true;
            }
            if (candidate.DisplayPriority != current.DisplayPriority)
            {
                // A higher DisplayPriority always wins, regardless of readiness or cooldown.
                return candidate.DisplayPriority > current.DisplayPriority;
            }
            // 优先级相同时，冷却中的候选以剩余时间更短者占位，相差不大再按技能顺序打平。
            if (!candidate.IsActive && !candidate.IsReady && !candidate.IsLocked)
            {
                var delta = candidate.CooldownRemaining - current.CooldownRemaining;
                if (Mathf.Abs(delta) > PollInterval)
                {
                    return delta < 0f;
                }
            }
            // A lower SkillOrder wins, and an equal order keeps the current status.
            return candidate.SkillOrder < current.SkillOrder;
        }

        // 多充能：当前格的充能进度（满充为 1）；生效中：剩余生效时间；就绪：满；冷却：恢复进度。
        private static float ResolveFill(ActiveSkillHudStatus status)
        {
            if (status.IsMultiCharge)
            {
                // A multi-charge skill at full charges shows a full dial; otherwise it shows
                // progress toward the next charge, using the same formula as the cells.
                return status.Charges < status.MaxCharges
                    ? Mathf.Clamp01(1f - status.CooldownRemaining / Mathf.Max(0.1f, status.CooldownTotal))
                    : 1f;
            }
            if (status.IsActive)
            {
                // An active skill shows its remaining duration, so the dial drains. Example: 3 s
                // left of 10 gives 0.3.
                return Mathf.Clamp01(status.ActiveRemaining / Mathf.Max(0.1f, status.ActiveTotal));
            }
            if (status.IsReady)
            {
                return 1f;
            }
            // The cooldown fill rises from 0 to 1. Example: 6 s left of 8 gives 1 − 0.75 = 0.25.
            return Mathf.Clamp01(1f - status.CooldownRemaining / Mathf.Max(0.1f, status.CooldownTotal));
        }

        // 状态词 + 数值。
        private static void FormatState(ActiveSkillHudStatus status, out string word, out string value)
        {
            if (status.IsMultiCharge)
            {
                // Any remaining charge counts as ready, even while another charge is rebuilding.
                word = status.Charges > 0 ? RogueLocalization.Pick("READY", "就绪") : RogueLocalization.Pick("CHARGING", "充能中");
                // Example: 2 of 3 charges with 4.23 s left gives "2/3  +1 4.2s"; at full charges
                // or with no cooldown time only "3/3".
                value = status.Charges < status.MaxCharges && status.CooldownRemaining > 0f
                    ? $"{status.Charges}/{status.MaxCharges}  +1 {status.CooldownRemaining:0.0}s"
                    : $"{status.Charges}/{status.MaxCharges}";
                return;
            }
            // Locked is checked before active and ready, so a locked skill always reads as locked
            // with an empty value.
            if (status.IsLocked)
            {
                word = RogueLocalization.Pick("LOCKED", "条件未满足");
                value = string.Empty;
                return;
            }
            if (status.IsActive)
            {
                word = RogueLocalization.Pick("ACTIVE", "生效中");
                // A custom StateText replaces the remaining-time fallback, such as "3.4s", after
                // its leading "ACTIVE " or "生效 " prefix is removed.
                value = ResolveStateValue(status.StateText, $"{status.ActiveRemaining:0.0}s");
                return;
            }
            if (status.IsReady)
            {
                word = RogueLocalization.Pick("READY", "就绪");
                value = ResolveReadyStateValue(status.StateText);
                return;
            }
            word = RogueLocalization.Pick("COOLDOWN", "冷却");
            value = ResolveStateValue(status.StateText, $"{status.CooldownRemaining:0.0}s");
        }

        private static string ResolveStateValue(string stateText, string fallback)
        {
            // Null, empty or whitespace-only state text uses the numeric fallback.
            if (string.IsNullOrWhiteSpace(stateText))
            {
                return fallback;
            }

            var trimmed = stateText.Trim();
            // The English prefix is matched case-insensitively and the Chinese one exactly.
            // Example: "  active 2 stacks " becomes "2 stacks", so the value does not repeat the
            // state word.
            if (trimmed.StartsWith("ACTIVE ", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring("ACTIVE ".Length).TrimStart();
            }
            else if (trimmed.StartsWith("生效 ", StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring("生效 ".Length).TrimStart();
            }

            return trimmed.Length > 0 ? trimmed : fallback;
        }

        private static string ResolveReadyStateValue(string stateText)
        {
            if (string.IsNullOrWhiteSpace(stateText))
            {
                return string.Empty;
            }

            var trimmed = stateText.Trim();
            // A state text that just says ready, in either language, is dropped because the state
            // word already says it; any other text is shown trimmed.
            return string.Equals(trimmed, "READY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "就绪", StringComparison.Ordinal)
                ? string.Empty
                : trimmed;
        }

        // A-Z/0-9 直接显示；鼠标键走 M1~M3，修饰键和空格走短码；其余用大写键名。
        private static string FormatKeyLabel(KeyCode key)
        {
            // Letter keys use their enum name directly, giving "A" through "Z".
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                return key.ToString();
            }
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // Top-row digit keys show only the digit. Example: Alpha3 minus Alpha0 is 3, shown
                // as "3".
                return ((int)(key - KeyCode.Alpha0)).ToString();
            }

            return key switch
            {
                KeyCode.Mouse0 => "M1",
                KeyCode.Mouse1 => "M2",
                KeyCode.Mouse2 => "M3",
                KeyCode.LeftShift => "LSH",
                KeyCode.RightShift => "RSH",
                KeyCode.LeftControl => "LCTL",
                KeyCode.RightControl => "RCTL",
                KeyCode.LeftAlt => "LALT",
                KeyCode.RightAlt => "RALT",
                KeyCode.Space => "SPC",
                _ => key.ToString().ToUpperInvariant()
            };
        }
    }
}
