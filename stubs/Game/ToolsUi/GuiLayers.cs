// Stand-in for the game: the GUI manager and its layers (player HUD, crosshair, main menu), the local player's health status and the watermark.
using System.Runtime.CompilerServices;
using CellMenu;
using TMPro;
using UnityEngine;

namespace GuiX
{
    /// <summary>A GUI layer: a canvas (CanvasTrans) and a visible flag.</summary>
    public class GuiLayer : MonoBehaviour
    {
        public RectTransform m_canvasTrans;
        public bool m_visible = true;

        public GuiLayer() : base()
        {
        }

        public GuiLayer(System.IntPtr pointer) : base(pointer)
        {
        }

        public Transform CanvasTrans
        {
            get { return m_canvasTrans; }
        }

        public bool IsVisible
        {
            get { return m_visible && gameObject.activeInHierarchy; }
        }

        /// <summary>Gives the layer its canvas.</summary>
        public virtual void Setup()
        {
            if (m_canvasTrans == null)
            {
                GameObject canvas = new GameObject(name + " Canvas");
                m_canvasTrans = canvas.AddComponent<RectTransform>();
                m_canvasTrans.SetParent(transform, false);
                canvas.AddComponent<Canvas>();
            }
        }

        public virtual void SetVisible(bool visible)
        {
            m_visible = visible;
            gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The GUI: the player HUD, crosshair and main-menu layers. Setup builds them and makes this the current
    /// manager. TextChatInputEnabled is set while the chat input is open.
    /// </summary>
    public class GuiManager : MonoBehaviour
    {
        public PlayerGuiLayer m_playerLayer;
        public CrosshairGuiLayer m_crosshairLayer;
        public MainMenuGuiLayer m_mainMenuLayer;

        public GuiManager() : base()
        {
        }

        public GuiManager(System.IntPtr pointer) : base(pointer)
        {
        }

        public static GuiManager Current { get; set; }

        public static bool TextChatInputEnabled { get; set; }

        public static PlayerGuiLayer PlayerLayer
        {
            get { return Current != null ? Current.m_playerLayer : null; }
        }

        public static CrosshairGuiLayer CrosshairLayer
        {
            get { return Current != null ? Current.m_crosshairLayer : null; }
        }

        public static MainMenuGuiLayer MainMenuLayer
        {
            get { return Current != null ? Current.m_mainMenuLayer : null; }
        }

        public static bool MainMenuLayerVisible
        {
            get { return MainMenuLayer != null && MainMenuLayer.IsVisible; }
        }

        public void Setup()
        {
            m_playerLayer = CreateLayer<PlayerGuiLayer>("PlayerLayer");
            m_crosshairLayer = CreateLayer<CrosshairGuiLayer>("CrosshairLayer");
            m_mainMenuLayer = CreateLayer<MainMenuGuiLayer>("MainMenuLayer");
            Current = this;
        }

        private T CreateLayer<T>(string layerName) where T : GuiLayer
        {
            GameObject go = new GameObject(layerName);
            go.transform.SetParent(transform, false);
            T layer = go.AddComponent<T>();
            layer.Setup();
            return layer;
        }
    }
}

/// <summary>The crosshair layer: hit and kill markers. Each shown hit marker is counted and its position kept.</summary>
public class CrosshairGuiLayer : GuiX.GuiLayer
{
    public int m_hitIndicatorCount;
    public Vector3 m_lastHitPosition;

    public CrosshairGuiLayer() : base()
    {
    }

    public CrosshairGuiLayer(System.IntPtr pointer) : base(pointer)
    {
    }

    public void ShowHitIndicator(Vector3 worldPos, bool critical, bool armor, bool friendly)
    {
        // This stub draws no marker and ignores the critical, armor and friendly flags; it only
        // counts each call and keeps the last position, whereas the game shows a hit marker on the
        // crosshair.
        m_hitIndicatorCount++;
        m_lastHitPosition = worldPos;
    }

    /// <summary>
    /// This stub's body is empty, so no kill marker is shown, whereas the game shows one on the
    /// crosshair.
    /// </summary>
    public void ShowDeathIndicator(Vector3 worldPos)
    {
    }
}

/// <summary>The player HUD layer: the local player's status and the warden intel line.</summary>
public class PlayerGuiLayer : GuiX.GuiLayer
{
    public PUI_LocalPlayerStatus m_playerStatus;
    public string m_wardenIntelText = string.Empty;

    public PlayerGuiLayer() : base()
    {
    }

    public PlayerGuiLayer(System.IntPtr pointer) : base(pointer)
    {
    }

    public override void Setup()
    {
        base.Setup();
        if (m_playerStatus == null)
        {
            GameObject go = CM_Item.CreateRectObject("PUI_LocalPlayerStatus", CanvasTrans);
            m_playerStatus = go.AddComponent<PUI_LocalPlayerStatus>();
            m_playerStatus.Setup();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetVisible(bool visible)
    {
        base.SetVisible(visible);
    }

    /// <summary>Shows text as the warden intel line (after delay seconds, for duration seconds).</summary>
    public void ShowWardenIntel(string text, float delay, float duration)
    {
        // This stub only stores the text; delay and duration are ignored and nothing is drawn,
        // whereas the game's layer puts the warden intel line on the HUD.
        m_wardenIntelText = text ?? string.Empty;
    }
}

/// <summary>The pages of the main menu.</summary>
public enum eCM_MenuPage
{
    CMP_NONE,
    CMP_LOADOUT,
    CMP_MAP,
    CMP_EXPEDITION_SUCCESS
}

/// <summary>
/// The main menu layer and its pages. ChangePage hides the current page and shows the asked one
/// (ChangePage(eCM_MenuPage.CMP_MAP) opens the map).
/// </summary>
public class MainMenuGuiLayer : GuiX.GuiLayer
{
    public CM_PageLoadout PageLoadout;
    public CM_PageMap PageMap;
    public CM_PageExpeditionSuccess PageExpeditionSuccess;
    public eCM_MenuPage m_currentPage = eCM_MenuPage.CMP_NONE;

    public MainMenuGuiLayer() : base()
    {
    }

    public MainMenuGuiLayer(System.IntPtr pointer) : base(pointer)
    {
    }

    public eCM_MenuPage CurrentPage
    {
        get { return m_currentPage; }
    }

    public override void Setup()
    {
        base.Setup();
        PageLoadout = CreatePage<CM_PageLoadout>("CM_PageLoadout");
        PageMap = CreatePage<CM_PageMap>("CM_PageMap");
        PageExpeditionSuccess = CreatePage<CM_PageExpeditionSuccess>("CM_PageExpeditionSuccess");
    }

    public CM_PageBase GetPage(eCM_MenuPage page)
    {
        switch (page)
        {
            case eCM_MenuPage.CMP_LOADOUT:
                return PageLoadout;
            case eCM_MenuPage.CMP_MAP:
                return PageMap;
            case eCM_MenuPage.CMP_EXPEDITION_SUCCESS:
                return PageExpeditionSuccess;
            default:
                return null;
        }
    }

    public void ChangePage(eCM_MenuPage pageEnum)
    {
        CM_PageBase current = GetPage(m_currentPage);
        if (current != null && pageEnum != m_currentPage)
        {
            current.SetPageActive(false);
        }

        m_currentPage = pageEnum;
        CM_PageBase next = GetPage(pageEnum);
        if (next != null)
        {
            next.SetPageActive(true);
        }
    }

    private T CreatePage<T>(string pageName) where T : CM_PageBase
    {
        GameObject go = CM_Item.CreateRectObject(pageName, CanvasTrans);
        go.SetActive(false);
        T page = go.AddComponent<T>();
        page.Setup(this);
        return page;
    }
}

/// <summary>
/// The local player's health on the HUD: two bars (m_health1/m_health2, m_healthWidth wide at full health) and
/// the health text. UpdateHealth sizes the bars and starts the colour fades (the two coroutine classes).
/// </summary>
public class PUI_LocalPlayerStatus : MonoBehaviour
{
    public enum eHealthBarColorStyle
    {
        Normal,
        Warning
    }

    /// <summary>The coroutine that fades the bars toward their colour; __4__this is the status that started it.</summary>
    public sealed class _FadesBarColors_d__111 : Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public PUI_LocalPlayerStatus __4__this;
        public float m_progress;

        public _FadesBarColors_d__111(int state) : base(null)
        {
            __1__state = state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool MoveNext()
        {
            PUI_LocalPlayerStatus status = __4__this;
            if (status == null || status.m_health1 == null || status.m_health2 == null)
            {
                return false;
            }

            m_progress = Mathf.Clamp01(m_progress + Time.deltaTime / Mathf.Max(0.01f, status.m_fadeDuration));
            Color target = status.GetBarColor(status.m_barStyle);
            status.m_health1.color = Color.Lerp(status.m_health1.color, target, m_progress);
            status.m_health2.color = Color.Lerp(status.m_health2.color, target, m_progress);
            __1__state = m_progress < 1f ? 1 : -1;
            return m_progress < 1f;
        }

        public override Il2CppSystem.Object Current
        {
            get { return null; }
        }
    }

    /// <summary>The coroutine that fades the health text to the warning colour and back; __4__this is the status that started it.</summary>
    public sealed class _FadeWarningColors_d__110 : Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public PUI_LocalPlayerStatus __4__this;
        public float m_progress;

        public _FadeWarningColors_d__110(int state) : base(null)
        {
            __1__state = state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool MoveNext()
        {
            PUI_LocalPlayerStatus status = __4__this;
            if (status == null || status.m_healthText == null)
            {
                return false;
            }

            m_progress = Mathf.Clamp01(m_progress + Time.deltaTime / Mathf.Max(0.01f, status.m_fadeDuration));
            float pulse = Mathf.Sin(m_progress * Mathf.PI);
            status.m_healthText.color = Color.Lerp(status.m_normalColor, status.m_warningColor, pulse);
            __1__state = m_progress < 1f ? 1 : -1;
            return m_progress < 1f;
        }

        public override Il2CppSystem.Object Current
        {
            get { return null; }
        }
    }

    public SpriteRenderer m_health1;
    public SpriteRenderer m_health2;
    public TextMeshPro m_healthText;
    public float m_healthWidth = 200f;
    public float m_health = 1f;
    public float m_warningBelow = 0.2f;
    public float m_fadeDuration = 0.5f;
    public bool m_healthVisible = true;
    public eHealthBarColorStyle m_barStyle = eHealthBarColorStyle.Normal;
    public Color m_normalColor = Color.white;
    public Color m_warningColor = new Color(1f, 0f, 0f, 1f);
    public Coroutine m_fadeBars;
    public Coroutine m_fadeWarning;

    public PUI_LocalPlayerStatus() : base()
    {
    }

    public PUI_LocalPlayerStatus(System.IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>Builds the bars and the text when the status has none (the game's HUD comes with them).</summary>
    public void Setup()
    {
        if (m_health1 == null)
        {
            m_health1 = CreateBar("Health1");
        }

        if (m_health2 == null)
        {
            m_health2 = CreateBar("Health2");
        }

        if (m_healthText == null)
        {
            GameObject go = new GameObject("HealthText");
            go.transform.SetParent(transform, false);
            m_healthText = go.AddComponent<TextMeshPro>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Setup();
        SetHealthVisible(m_healthVisible);
        UpdateHealth(m_health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealthVisible(bool vis)
    {
        m_healthVisible = vis;
        SetActive(m_health1, vis);
        SetActive(m_health2, vis);
        SetActive(m_healthText, vis);
    }

    /// <summary>Shows health (0..1): the text, both bars, and the colour fades.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(float health)
    {
        m_health = Mathf.Clamp01(health);
        m_barStyle = m_health < m_warningBelow ? eHealthBarColorStyle.Warning : eHealthBarColorStyle.Normal;
        if (m_healthText != null)
        {
            m_healthText.SetText(Mathf.RoundToInt(m_health * 100f) + "%", true);
        }

        if (m_health1 != null)
        {
            SetHealthbar(m_health1, m_health, m_barStyle);
        }

        if (m_health2 != null)
        {
            SetHealthbar(m_health2, m_health, m_barStyle);
        }

        if (isActiveAndEnabled)
        {
            StopCoroutine(m_fadeBars);
            m_fadeBars = StartCoroutine(new _FadesBarColors_d__111(0) { __4__this = this });
            if (m_barStyle == eHealthBarColorStyle.Warning)
            {
                StopCoroutine(m_fadeWarning);
                m_fadeWarning = StartCoroutine(new _FadeWarningColors_d__110(0) { __4__this = this });
            }
        }
    }

    /// <summary>Sizes bar to fill of the full width and gives it the style's colour.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealthbar(SpriteRenderer bar, float fill, eHealthBarColorStyle style)
    {
        if (bar == null)
        {
            return;
        }

        bar.size = new Vector2(m_healthWidth * Mathf.Clamp01(fill), bar.size.y);
        bar.color = GetBarColor(style);
    }

    public Color GetBarColor(eHealthBarColorStyle style)
    {
        return style == eHealthBarColorStyle.Warning ? m_warningColor : m_normalColor;
    }

    private SpriteRenderer CreateBar(string barName)
    {
        GameObject go = new GameObject(barName);
        go.transform.SetParent(transform, false);
        SpriteRenderer bar = go.AddComponent<SpriteRenderer>();
        bar.size = new Vector2(m_healthWidth, 10f);
        return bar;
    }

    private static void SetActive(Component component, bool active)
    {
        if (component != null)
        {
            component.gameObject.SetActive(active);
        }
    }
}

/// <summary>The build watermark in the corner. UpdateWatermark writes WatermarkText into it (a mod may change it after).</summary>
public class PUI_Watermark : MonoBehaviour
{
    public static string WatermarkText { get; set; } = "BUILD";

    public TextMeshPro m_watermarkText;

    public PUI_Watermark() : base()
    {
    }

    public PUI_Watermark(System.IntPtr pointer) : base(pointer)
    {
    }

    private void Start()
    {
        UpdateWatermark();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWatermark()
    {
        if (m_watermarkText == null)
        {
            GameObject go = new GameObject("WatermarkText");
            go.transform.SetParent(transform, false);
            m_watermarkText = go.AddComponent<TextMeshPro>();
        }

        m_watermarkText.SetText(WatermarkText ?? string.Empty, true);
    }
}
