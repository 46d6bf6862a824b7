// Stand-in for the game: the CellMenu namespace (menu items, scroll windows, lobby bars and the menu pages).
using System.Runtime.CompilerServices;
using SNetwork;
using TMPro;
using UnityEngine;

namespace CellMenu
{
    /// <summary>
    /// The game's IL2CPP interfaces appear as classes. Here they are base classes of the menu items, so an item
    /// can be Cast to them.
    /// </summary>
    public class iCellMenuInputHandler : MonoBehaviour
    {
        public iCellMenuInputHandler() : base()
        {
        }

        public iCellMenuInputHandler(System.IntPtr pointer) : base(pointer)
        {
        }
    }

    public class iScrollWindowContent : iCellMenuInputHandler
    {
        public iScrollWindowContent() : base()
        {
        }

        public iScrollWindowContent(System.IntPtr pointer) : base(pointer)
        {
        }
    }

    /// <summary>
    /// A menu button: an id, an enabled flag, a label (the TMP text below it) and the callback a press calls with
    /// the id. OnBtnPress is what a mouse click does.
    /// </summary>
    public class CM_Item : iScrollWindowContent
    {
        public int m_ID;
        public bool m_buttonEnabled = true;
        public BoxCollider2D m_collider;
        public TMP_Text m_text;
        public Il2CppSystem.Action<int> m_onBtnPress;
        public Il2CppSystem.Action<iCellMenuInputHandler> OnHoverUpdateFromContent;

        public CM_Item() : base()
        {
        }

        public CM_Item(System.IntPtr pointer) : base(pointer)
        {
        }

        public int ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }

        public bool HitByRaycast { get; set; } = true;

        public int HitDepth { get; set; }

        /// <summary>The label shown on the button.</summary>
        public string Text
        {
            get
            {
                TMP_Text label = m_text != null ? m_text : GetComponentInChildren<TMP_Text>(true);
                return label != null ? label.text : string.Empty;
            }
        }

        /// <summary>Finds the label and the click collider below the item.</summary>
        public virtual void Setup()
        {
            if (m_text == null)
            {
                m_text = GetComponentInChildren<TMP_Text>(true);
            }

            if (m_collider == null)
            {
                m_collider = GetComponent<BoxCollider2D>();
            }
        }

        public void SetButtonEnabled(bool enabled)
        {
            m_buttonEnabled = enabled;
        }

        public void SetOnBtnPressCallback(Il2CppSystem.Action<int> callback)
        {
            m_onBtnPress = callback;
        }

        public void SetText(string text)
        {
            TMP_Text label = m_text != null ? m_text : GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.SetText(text, true);
            }
        }

        /// <summary>A click: an enabled, active button calls its callback with its id.</summary>
        public void OnBtnPress()
        {
            if (!m_buttonEnabled || !gameObject.activeInHierarchy || m_onBtnPress == null)
            {
                return;
            }

            m_onBtnPress.Invoke(m_ID);
        }

        /// <summary>A button object: a RectTransform with this item, a click collider and a TMP label child.</summary>
        public static T CreateButton<T>(string name, string label, Transform parent) where T : CM_Item
        {
            GameObject go = CreateRectObject(name, parent);

            go.AddComponent<BoxCollider2D>();
            TextMeshPro text = CreateText(name + " Text", label, go.transform);
            T item = go.AddComponent<T>();
            item.m_text = text;
            item.Setup();
            return item;
        }

        internal static TextMeshPro CreateText(string name, string text, Transform parent)
        {
            GameObject go = CreateRectObject(name, parent);

            TextMeshPro label = go.AddComponent<TextMeshPro>();
            label.SetText(text ?? string.Empty, true);
            return label;
        }

        /// <summary>A new object with a RectTransform, placed under parent (when there is one).</summary>
        internal static GameObject CreateRectObject(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<RectTransform>();
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }

            return go;
        }
    }

    /// <summary>A row of a lobby scroll window (a clothes card, a selector): name, subtitle, description, selection and colours.</summary>
    public class CM_LobbyScrollItem : CM_Item
    {
        public TextMeshPro m_nameText;
        public TextMeshPro m_subTitleText;
        public TextMeshPro m_descText;
        public Color m_colPassive = Color.white;
        public Color m_colHover = Color.white;
        public Color m_colSeleced = Color.white;
        public bool m_isSelected;

        public CM_LobbyScrollItem() : base()
        {
        }

        public CM_LobbyScrollItem(System.IntPtr pointer) : base(pointer)
        {
        }

        public Transform TextMeshRoot { get; set; }

        public bool IsSelected
        {
            get { return m_isSelected; }
            set { m_isSelected = value; }
        }

        public void SetupFromLobby(Transform parent, CM_PlayerLobbyBar lobbyBar, bool isPopup)
        {
            if (parent != null && transform.parent != parent)
            {
                transform.SetParent(parent, true);
            }

            Setup();
        }

        public void ForcePopupLayer(bool popupLayer, Transform layerRoot)
        {
            if (layerRoot != null)
            {
                transform.SetParent(layerRoot, true);
            }
        }

        public void UpdateSizesAndOffsets()
        {
        }

        /// <summary>A card object with the three texts, like the game's card prefab.</summary>
        public static CM_LobbyScrollItem CreateCard(string name, Transform parent)
        {
            CM_LobbyScrollItem card = CreateButton<CM_LobbyScrollItem>(name, string.Empty, parent);
            card.m_nameText = (TextMeshPro)card.m_text;
            card.m_subTitleText = CreateText(name + " SubTitle", string.Empty, card.transform);
            card.m_descText = CreateText(name + " Description", string.Empty, card.transform);
            return card;
        }
    }

    /// <summary>The info panel beside a scroll window: three texts and accept/reject buttons.</summary>
    public class CM_ScrollWindowInfoBox : MonoBehaviour
    {
        public TextMeshPro m_infoMainTitleText;
        public TextMeshPro m_infoSubTitleText;
        public TextMeshPro m_infoDescriptionText;
        public CM_Item m_infoAcceptButton;
        public CM_Item m_infoRejectButton;

        public CM_ScrollWindowInfoBox() : base()
        {
        }

        public CM_ScrollWindowInfoBox(System.IntPtr pointer) : base(pointer)
        {
        }

        public void SetInfoBox(string mainTitle, string subTitle, string description, string acceptText, string rejectText, Sprite icon)
        {
            SetLabel(m_infoMainTitleText, mainTitle);
            SetLabel(m_infoSubTitleText, subTitle);
            SetLabel(m_infoDescriptionText, description);
            if (m_infoAcceptButton != null)
            {
                m_infoAcceptButton.gameObject.SetActive(!string.IsNullOrEmpty(acceptText));
                m_infoAcceptButton.SetText(acceptText);
            }

            if (m_infoRejectButton != null)
            {
                m_infoRejectButton.gameObject.SetActive(!string.IsNullOrEmpty(rejectText));
                m_infoRejectButton.SetText(rejectText);
            }
        }

        private static void SetLabel(TextMeshPro label, string text)
        {
            if (label != null)
            {
                label.SetText(text ?? string.Empty, true);
            }
        }

        /// <summary>An info box object with its texts and buttons, like the game's info box prefab.</summary>
        public static CM_ScrollWindowInfoBox Create(string name, Transform parent)
        {
            GameObject go = CM_Item.CreateRectObject(name, parent);

            CM_ScrollWindowInfoBox box = go.AddComponent<CM_ScrollWindowInfoBox>();
            box.m_infoMainTitleText = CM_Item.CreateText("MainTitle", string.Empty, go.transform);
            box.m_infoSubTitleText = CM_Item.CreateText("SubTitle", string.Empty, go.transform);
            box.m_infoDescriptionText = CM_Item.CreateText("Description", string.Empty, go.transform);
            box.m_infoAcceptButton = CM_Item.CreateButton<CM_Item>("Accept", "ACCEPT", go.transform);
            box.m_infoRejectButton = CM_Item.CreateButton<CM_Item>("Reject", "REJECT", go.transform);
            return box;
        }
    }

    /// <summary>A scroll window: its content rows and info box.</summary>
    public class CM_ScrollWindow : MonoBehaviour
    {
        public float m_infoBoxWidth;
        public CM_ScrollWindowInfoBox m_infoBox;
        public Il2CppSystem.Collections.Generic.List<iScrollWindowContent> m_contentItems = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();

        public CM_ScrollWindow() : base()
        {
        }

        public CM_ScrollWindow(System.IntPtr pointer) : base(pointer)
        {
        }

        public CM_ScrollWindowInfoBox InfoBox
        {
            get { return m_infoBox; }
        }

        public void SetSize(Vector2 size)
        {
        }

        public void SetPosition(Vector2 position)
        {
        }

        public void ResetHeaders()
        {
        }

        /// <summary>Replaces the info box with a copy of prefab (a plain info box without one).</summary>
        public void RespawnInfoBoxFromPrefab(GameObject prefab)
        {
            if (m_infoBox != null)
            {
                Object.Destroy(m_infoBox.gameObject);
                m_infoBox = null;
            }

            if (prefab != null)
            {
                GameObject copy = Object.Instantiate(prefab, transform, false);
                m_infoBox = copy.GetComponent<CM_ScrollWindowInfoBox>();
            }

            if (m_infoBox == null)
            {
                m_infoBox = CM_ScrollWindowInfoBox.Create("InfoBox", transform);
            }
        }

        /// <summary>The rows shown; each is placed under this window and shown.</summary>
        public void SetContentItems(Il2CppSystem.Collections.Generic.List<iScrollWindowContent> contentItems, float offset)
        {
            m_contentItems = contentItems ?? new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            for (int i = 0; i < m_contentItems.Count; i++)
            {
                iScrollWindowContent item = m_contentItems[i];
                if (item != null)
                {
                    item.transform.SetParent(transform, true);
                    item.gameObject.SetActive(true);
                }
            }
        }
    }

    /// <summary>A page of the main menu; SetPageActive shows or hides it.</summary>
    public class CM_PageBase : MonoBehaviour
    {
        public bool m_isActive;

        public CM_PageBase() : base()
        {
        }

        public CM_PageBase(System.IntPtr pointer) : base(pointer)
        {
        }

        public bool IsActive
        {
            get { return m_isActive; }
        }

        public virtual void Setup(MainMenuGuiLayer guiLayer)
        {
        }

        public virtual void SetPageActive(bool active)
        {
            m_isActive = active;
            gameObject.SetActive(active);
        }
    }

    /// <summary>The map page: a header and a "go to objectives" button.</summary>
    public class CM_PageMap : CM_PageBase
    {
        public CM_Item m_btnGotoObjectives;
        public Transform m_headerTrans;
        public RectTransform m_rectTrans;

        public CM_PageMap() : base()
        {
        }

        public CM_PageMap(System.IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>Builds the page's parts when it has none (the game's page comes with them).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Setup(MainMenuGuiLayer guiLayer)
        {
            base.Setup(guiLayer);
            if (m_rectTrans == null)
            {
                m_rectTrans = transform.TryCast<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
            }

            if (m_headerTrans == null)
            {
                m_headerTrans = CM_Item.CreateRectObject("Header", transform).transform;
            }

            if (m_btnGotoObjectives == null)
            {
                m_btnGotoObjectives = CM_Item.CreateButton<CM_Item>("Button Goto Objectives", "OBJECTIVES", m_headerTrans);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetPageActive(bool active)
        {
            base.SetPageActive(active);
        }
    }

    /// <summary>The lobby (loadout) page.</summary>
    public class CM_PageLoadout : CM_PageBase
    {
        public CM_PageLoadout() : base()
        {
        }

        public CM_PageLoadout(System.IntPtr pointer) : base(pointer)
        {
        }
    }

    /// <summary>The page shown after a successful expedition: its header and the expedition's name.</summary>
    public class CM_PageExpeditionSuccess : CM_PageBase
    {
        public TextMeshPro m_header;
        public TextMeshPro m_expeditionName;

        public CM_PageExpeditionSuccess() : base()
        {
        }

        public CM_PageExpeditionSuccess(System.IntPtr pointer) : base(pointer)
        {
        }

        public override void Setup(MainMenuGuiLayer guiLayer)
        {
            base.Setup(guiLayer);
            if (m_header == null)
            {
                m_header = CM_Item.CreateText("Header", "EXPEDITION SUCCESS", transform);
            }

            if (m_expeditionName == null)
            {
                m_expeditionName = CM_Item.CreateText("ExpeditionName", string.Empty, transform);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            m_isActive = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }

    /// <summary>
    /// One player's bar in the lobby: the player, the clothes button, the popup scroll window with its info box,
    /// and the prefabs the popup is filled from.
    /// </summary>
    public class CM_PlayerLobbyBar : MonoBehaviour
    {
        public SNet_Player m_player;
        public CM_PageLoadout m_parentPage;
        public CM_LobbyScrollItem m_clothesButton;
        public CM_ScrollWindow m_popupScrollWindow;
        public GameObject m_popupInfoBoxWeaponPrefab;
        public GameObject m_clothesCardPrefab;
        public bool m_popupVisible;

        public CM_PlayerLobbyBar() : base()
        {
        }

        public CM_PlayerLobbyBar(System.IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>Ties the bar to its page and builds its parts when it has none (the game's bar comes with them).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupFromPage(CM_PageLoadout page, int index)
        {
            m_parentPage = page;
            if (m_clothesButton == null)
            {
                m_clothesButton = CM_LobbyScrollItem.CreateCard("Clothes Button", transform);
                m_clothesButton.SetText("CLOTHES");
            }

            if (m_popupScrollWindow == null)
            {
                GameObject window = CM_Item.CreateRectObject("Popup Scroll Window", transform);
                m_popupScrollWindow = window.AddComponent<CM_ScrollWindow>();
                window.SetActive(false);
            }

            if (m_clothesCardPrefab == null)
            {
                // Like a prefab asset: active itself (so its copies are), but out of the live scene.
                GameObject prefabs = new GameObject("Prefabs");
                prefabs.transform.SetParent(transform, false);
                prefabs.SetActive(false);
                m_clothesCardPrefab = CM_LobbyScrollItem.CreateCard("Clothes Card Prefab", prefabs.transform).gameObject;
            }

            if (m_popupInfoBoxWeaponPrefab == null)
            {
                m_popupInfoBoxWeaponPrefab = CM_ScrollWindowInfoBox.Create("InfoBox Weapon Prefab", null).gameObject;
                m_popupInfoBoxWeaponPrefab.SetActive(false);
            }
        }

        /// <summary>The player this bar shows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPlayerModel(SNet_Player player)
        {
            m_player = player;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HideLoadoutUI(bool hide)
        {
        }

        public void ShowPopup()
        {
            m_popupVisible = true;
            if (m_popupScrollWindow != null)
            {
                m_popupScrollWindow.gameObject.SetActive(true);
                if (m_popupScrollWindow.InfoBox != null)
                {
                    m_popupScrollWindow.InfoBox.gameObject.SetActive(true);
                }
            }
        }

        public void HidePopup()
        {
            m_popupVisible = false;
            if (m_popupScrollWindow != null)
            {
                m_popupScrollWindow.gameObject.SetActive(false);
            }
        }
    }
}

/// <summary>The terminal page. Current is the open terminal page (none when no terminal is in use).</summary>
public class CM_PageTerminal : CellMenu.CM_PageBase
{
    public CM_PageTerminal() : base()
    {
    }

    public CM_PageTerminal(System.IntPtr pointer) : base(pointer)
    {
    }

    public static CM_PageTerminal Current { get; set; }

    public override void SetPageActive(bool active)
    {
        base.SetPageActive(active);
        Current = active ? this : (Current == this ? null : Current);
    }
}
