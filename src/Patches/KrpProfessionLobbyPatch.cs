/*
 * Adds a profession selector button to each player lobby bar by cloning the bar's clothes button,
 * and opens a popup list of profession definitions when it is pressed. SetupFromPage creates the
 * button once per bar and stores it in a static dictionary keyed by the bar's Unity instance ID.
 * SpawnPlayerModel and HideLoadoutUI look the button up there to refresh or toggle it. Pressing a
 * row asks RogueProfessionRuntime to select that profession, then updates the row highlights, the
 * button label and the info box. Every postfix body runs through Safe, so an exception is logged
 * instead of reaching the game's method.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using QualeTra.Runtime;
using QualeTra.UI;

namespace QualeTra.Patches;

[HarmonyPatch(typeof(CellMenu.CM_PlayerLobbyBar))]
public static class KrpProfessionLobbyPatch
{
    /// <summary>
    /// Nothing in this class removes entries, so each lobby bar keeps the one button first created
    /// for it, and the ContainsKey check in SetupFromPage depends on that.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, CellMenu.CM_LobbyScrollItem> ButtonsByLobbyBar = new();
    /// <summary>
    /// Shared tint for the selector button, the row subtitles and the info-box titles.
    /// </summary>
    private static readonly Color ProfessionBlue = new(0.270f, 0.720f, 1.000f, 1.000f);

    [HarmonyPatch(nameof(CellMenu.CM_PlayerLobbyBar.SetupFromPage))]
    [HarmonyPostfix]
    private static void SetupFromPagePostfix(CellMenu.CM_PlayerLobbyBar __instance)
    {
        Safe(() =>
        {
            // Skipping a bar that is already registered keeps repeated SetupFromPage calls from
            // stacking duplicate buttons.
            if (__instance == null || __instance.m_clothesButton == null || ButtonsByLobbyBar.ContainsKey(__instance.GetInstanceID()))
            {
                return;
            }

            // Cloning under the same parent with world position kept puts the copy on top of the
            // clothes button, and PositionButton then moves it 70 units down.
            var button = UnityEngine.Object.Instantiate(__instance.m_clothesButton, __instance.m_clothesButton.transform.parent, true);
            button.Setup();
            button.gameObject.name = "KRP Profession Selector";
            KrpNativeUiBridge.DisableTmpLocalization(button.gameObject);
            // The callback captures this lobby bar, so each button opens the selector for its own
            // bar, and the int argument is ignored.
            button.SetOnBtnPressCallback((Il2CppSystem.Action<int>)(_ => ShowSelector(__instance)));
            PositionButton(button);
            ButtonsByLobbyBar[__instance.GetInstanceID()] = button;
            // RefreshButton hides the new button unless this bar belongs to the local player.
            RefreshButton(__instance, button);
        });
    }

    [HarmonyPatch(nameof(CellMenu.CM_PlayerLobbyBar.SpawnPlayerModel))]
    [HarmonyPostfix]
    private static void SpawnPlayerModelPostfix(CellMenu.CM_PlayerLobbyBar __instance)
    {
        Safe(() =>
        {
            if (ButtonsByLobbyBar.TryGetValue(__instance.GetInstanceID(), out var button))
            {
                RefreshButton(__instance, button);
            }
        });
    }

    [HarmonyPatch(nameof(CellMenu.CM_PlayerLobbyBar.HideLoadoutUI))]
    [HarmonyPostfix]
    private static void HideLoadoutUiPostfix(CellMenu.CM_PlayerLobbyBar __instance, bool hide)
    {
        Safe(() =>
        {
            if (ButtonsByLobbyBar.TryGetValue(__instance.GetInstanceID(), out var button))
            {
                // The button is shown only when hide is false and the player is local, so showing
                // the loadout UI cannot reveal it on other players' bars.
                button.gameObject.SetActive(!hide && __instance.m_player != null && __instance.m_player.IsLocal);
            }
        });
    }

    private static void ShowSelector(CellMenu.CM_PlayerLobbyBar lobbyBar)
    {
        // Only the local player's own bar opens the selector, and bars with no player return
        // before the popup is touched.
        if (lobbyBar?.m_player == null || !lobbyBar.m_player.IsLocal)
        {
            return;
        }

        lobbyBar.HidePopup();
        lobbyBar.m_popupVisible = true;
        lobbyBar.m_popupScrollWindow.m_infoBoxWidth = 700f;
        lobbyBar.m_popupScrollWindow.SetSize(new Vector2(1600f, 700f));
        lobbyBar.m_popupScrollWindow.ResetHeaders();
        lobbyBar.m_popupScrollWindow.SetPosition(new Vector2(0f, 350f));
        lobbyBar.m_popupScrollWindow.RespawnInfoBoxFromPrefab(lobbyBar.m_popupInfoBoxWeaponPrefab);
        var content = new Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent>();
        var rows = new System.Collections.Generic.List<(CellMenu.CM_LobbyScrollItem Item, ProfessionDefinition Definition)>();
        var infoBox = lobbyBar.m_popupScrollWindow.InfoBox;
        KrpNativeUiBridge.DisableTmpLocalization(infoBox.gameObject);
        // Records which definition the info box currently shows and starts at None, so ShowInfo
        // can skip rebuilding the same profession.
        var displayedProfession = RogueProfessionId.None;

        // Repeated hover updates or presses on the row already shown return early instead of
        // refilling the info box.
        void ShowInfo(CellMenu.CM_LobbyScrollItem item, ProfessionDefinition shown)
        {
            if (displayedProfession == shown.Id)
            {
                return;
            }

            ShowProfessionInfo(infoBox, item, shown);
            displayedProfession = shown.Id;
        }

        foreach (var definition in RogueProfessionRuntime.Definitions)
        {
            var cardObject = UnityEngine.Object.Instantiate(lobbyBar.m_clothesCardPrefab, lobbyBar.transform, true);
            var entry = cardObject.GetComponent<CellMenu.CM_LobbyScrollItem>();
            if (entry == null)
            {
                // A clone without a CM_LobbyScrollItem gets no row and does not appear in the
                // window.
                continue;
            }

            entry.TextMeshRoot = lobbyBar.m_parentPage.transform;
            entry.SetupFromLobby(lobbyBar.transform, lobbyBar, true);
            KrpNativeUiBridge.DisableTmpLocalization(entry.gameObject);
            entry.ForcePopupLayer(true, null);
            // Text is bound here and again after SetContentItems and UpdateSizesAndOffsets, so the
            // labels are reapplied after the window lays out the items.
            BindRow(entry, definition);
            entry.IsSelected = RogueProfessionRuntime.LocalProfession == definition.Id;
            entry.OnHoverUpdateFromContent += (Il2CppSystem.Action<CellMenu.iCellMenuInputHandler>)(_ =>
                ShowInfo(entry, definition));
            entry.SetOnBtnPressCallback((Il2CppSystem.Action<int>)(_ =>
            {
                // When SelectLocal returns false, the highlights, button label and info box stay
                // as they were.
                if (!RogueProfessionRuntime.SelectLocal(definition.Id))
                {
                    return;
                }

                // Presses can only happen after the loop has filled rows, so every row is visited
                // and only the pressed one stays selected.
                foreach (var row in rows)
                {
                    row.Item.IsSelected = row.Definition.Id == definition.Id;
                }

                if (ButtonsByLobbyBar.TryGetValue(lobbyBar.GetInstanceID(), out var button))
                {
                    SetButtonText(button);
                }

                ShowInfo(entry, definition);
            }));
            content.Add(entry.Cast<CellMenu.iScrollWindowContent>());
            rows.Add((entry, definition));
        }

        lobbyBar.m_popupScrollWindow.SetContentItems(content, 0f);
        foreach (var row in rows)
        {
            row.Item.UpdateSizesAndOffsets();
            BindRow(row.Item, row.Definition);
        }
        lobbyBar.ShowPopup();
        // FirstOrDefault on this tuple list yields (null, null) when no row matches; for example,
        // with rows A and B and no match, the fallback shows A's info but leaves A unselected, and
        // with no rows nothing is shown.
        var selection = rows.FirstOrDefault(row => row.Definition.Id == RogueProfessionRuntime.LocalProfession);
        if (selection.Item == null && rows.Count > 0)
        {
            selection = rows[0];
        }

        if (selection.Item != null)
        {
            ShowInfo(selection.Item, selection.Definition);
        }
    }

    /// <summary>
    /// Shows the name in white and the English name in the profession blue, and hides the row's
    /// description text, which is shown in the info box instead.
    /// </summary>
    private static void BindRow(CellMenu.CM_LobbyScrollItem content, ProfessionDefinition definition)
    {
        if (content.m_nameText != null)
        {
            KrpNativeUiBridge.SetTmpText(content.m_nameText.gameObject, definition.Name, Color.white, 28f, 32f);
        }

        if (content.m_subTitleText != null)
        {
            KrpNativeUiBridge.SetTmpText(content.m_subTitleText.gameObject, definition.EnglishName, ProfessionBlue, 18f, 22f);
        }

        if (content.m_descText != null)
        {
            content.m_descText.gameObject.SetActive(false);
        }
    }

    private static void ShowProfessionInfo(
        CellMenu.CM_ScrollWindowInfoBox infoBox,
        CellMenu.CM_LobbyScrollItem content,
        ProfessionDefinition definition)
    {
        // SetInfoBox fills the native fields first, then the three texts are rewritten below with
        // the row's font and fixed sizes.
        infoBox.SetInfoBox(
            definition.Name,
            definition.EnglishName,
            definition.Description,
            null,
            null,
            null);
        KrpNativeUiBridge.DisableTmpLocalization(infoBox.gameObject);
        // The font is null when the row has no name text.
        var font = content.m_nameText?.font;
        KrpNativeUiBridge.SetNativeInfoText(infoBox.m_infoMainTitleText, definition.Name, font, 28f, ProfessionBlue);
        KrpNativeUiBridge.SetNativeInfoText(infoBox.m_infoSubTitleText, definition.EnglishName, font, 19f, ProfessionBlue);
        KrpNativeUiBridge.SetNativeInfoText(infoBox.m_infoDescriptionText, definition.Description, font, 24f, Color.white);
        // Accept and reject are hidden because pressing a row performs the selection.
        infoBox.m_infoAcceptButton?.gameObject.SetActive(false);
        infoBox.m_infoRejectButton?.gameObject.SetActive(false);
    }

    private static void PositionButton(CellMenu.CM_LobbyScrollItem button)
    {
        var rect = button.transform.TryCast<RectTransform>();
        if (rect == null)
        {
            return;
        }

        // The offset is added to the cloned position, so the button ends up 70 units below the
        // clothes button, and its scale is reset to one.
        rect.anchoredPosition += new Vector2(0f, -70f);
        rect.localScale = Vector3.one;
    }

    private static void RefreshButton(CellMenu.CM_PlayerLobbyBar lobbyBar, CellMenu.CM_LobbyScrollItem button)
    {
        button.gameObject.SetActive(lobbyBar.m_player != null && lobbyBar.m_player.IsLocal);
        SetButtonText(button);
    }

    private static void SetButtonText(CellMenu.CM_LobbyScrollItem button)
    {
        if (button == null)
        {
            return;
        }

        KrpNativeUiBridge.DisableTmpLocalization(button.gameObject);
        // Passive, hover and selected colours are all the same blue, so the button keeps one tint
        // in every state.
        button.m_colPassive = ProfessionBlue;
        button.m_colHover = ProfessionBlue;
        button.m_colSeleced = ProfessionBlue;
        KrpNativeUiBridge.SetNativeItemColors(button, ProfessionBlue, ProfessionBlue);
        KrpNativeUiBridge.TintLobbyScrollItemFrame(button, ProfessionBlue, new Color(0.015f, 0.080f, 0.160f, 0.800f));
        // The label is fixed text, sized between 24 and 40, centred, with ellipsis overflow.
        KrpNativeUiBridge.SetTmpText(button.gameObject, "职业", ProfessionBlue, 24f, 40f, TMPro.TextOverflowModes.Ellipsis, TMPro.TextAlignmentOptions.Center);
    }

    private static void Safe(System.Action action)
    {
        try
        {
            action();
        }
        catch (System.Exception exception)
        {
            QualeTra.Core.RogueLogger.Error("[Profession] Lobby selector patch failed.", exception);
        }
    }
}
