// The start: does what BepInEx's chainloader and the game do for the plug-in, on the stand-ins, and no more.
// It lays out the plug-in folder, creates RoguePlugin and calls Load(), loads the game data through MTFO's
// event and lists the gear, raises "startup assets loaded", and runs the frame loop. Tests use it the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Agents;
using BepInEx;
using Enemies;
using GameData;
using Gear;
using GTFO.API;
using Player;
using QualeTra.Core;
using SNetwork;
using UnityEngine;

namespace QualeTra.Host
{
    public sealed class HostGame
    {
        public const float FrameTime = 1f / 60f;

        private static readonly JsonSerializerOptions BlockJson = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        };

        /// <summary>
        /// The game's own datablock files, as far as the plug-in reads them: player data block 1 (class ammo,
        /// health regeneration limit, move speeds), with plain values; the class ammo matches the stand-in's 500-unit pack.
        /// The gear the players pick from: a rifle, a special rifle, a knife and three class tools, each a gear category
        /// (1-6); the guns' and the knife's categories name their archetypes.
        /// </summary>
        private static readonly Dictionary<Type, string> ShippedBlocks = new Dictionary<Type, string>
        {
            [typeof(PlayerDataBlock)] = "{\"Blocks\":[{\"persistentID\":1,\"name\":\"PlayerData\","
                + "\"AmmoClassMaxCap\":500,\"AmmoClassInitial\":500,\"AmmoClassInitialOnDropin\":500,\"AmmoClassResourcePackMaxCap\":500,"
                + "\"healthRegenRelMax\":0.2,\"walkMoveSpeed\":2,\"runMoveSpeed\":4,\"crouchMoveSpeed\":1.5,\"airMoveSpeed\":2}]}",
            [typeof(ArchetypeDataBlock)] = "{\"Blocks\":[{\"persistentID\":1,\"name\":\"Stand-in rifle\",\"Damage\":4,\"DefaultClipSize\":30},"
                + "{\"persistentID\":2,\"name\":\"Stand-in special rifle\",\"Damage\":10,\"DefaultClipSize\":10}]}",
            [typeof(MeleeArchetypeDataBlock)] = "{\"Blocks\":[{\"persistentID\":1,\"name\":\"Stand-in knife\"}]}",
            [typeof(GearCategoryDataBlock)] = "{\"Blocks\":[{\"persistentID\":1,\"name\":\"Rifle\",\"Archetype\":1},"
                + "{\"persistentID\":2,\"name\":\"Special Rifle\",\"Archetype\":2},{\"persistentID\":3,\"name\":\"Knife\",\"MeleeArchetype\":1},"
                + "{\"persistentID\":4,\"name\":\"Bio Tracker\"},{\"persistentID\":5,\"name\":\"C-Foam Launcher\"},{\"persistentID\":6,\"name\":\"Mine Deployer\"}]}",
        };

        /// <summary>The gear of each slot, as the game lists it from its gear files; the first of each is the loadout.</summary>
        private static readonly (InventorySlot Slot, uint Category, string Name)[] ShippedGear =
        {
            (InventorySlot.GearStandard, 1, "Rifle"), (InventorySlot.GearSpecial, 2, "Special Rifle"), (InventorySlot.GearMelee, 3, "Knife"),
            (InventorySlot.GearClass, 4, "Bio Tracker"), (InventorySlot.GearClass, 5, "C-Foam Launcher"), (InventorySlot.GearClass, 6, "Mine Deployer"),
        };

        private static bool s_shippedLoaded;

        private HostGame(RoguePlugin plugin)
        {
            Plugin = plugin;
        }

        public RoguePlugin Plugin { get; }

        /// <summary>The session's own player, the master of an offline game.</summary>
        public SNet_Player HostPlayer { get; private set; }

        /// <summary>The local player's agent: in the lobby, and spawned anew at the drop into a level.</summary>
        public PlayerAgent LocalPlayer { get; private set; }

        /// <summary>The local player's bar on the lobby's loadout page, which the game sets up from the page.</summary>
        public CellMenu.CM_PlayerLobbyBar LobbyBar { get; private set; }

        public List<EnemyAgent> Enemies { get; } = new List<EnemyAgent>();

        /// <summary>
        /// BepInEx's part: the plug-in folder is where QualeTra.dll and its data files sit, the config file goes to
        /// BepInEx/config below it; then the plug-in is created and loaded. Then the game's part: game data, assets.
        /// </summary>
        public static HostGame Start()
        {
            string pluginFolder = Path.GetDirectoryName(typeof(RoguePlugin).Assembly.Location);
            Paths.PluginPath = pluginFolder;
            Paths.ConfigPath = Path.Combine(pluginFolder, "BepInEx", "config");
            LocalSession();

            var plugin = (RoguePlugin)Activator.CreateInstance(typeof(RoguePlugin));
            plugin.Load();
            var host = new HostGame(plugin) { HostPlayer = SNet.LocalPlayer };
            LoadGameData();
            ListGear();
            AssetAPI.InvokeStartupAssetsLoaded();
            new GameObject("GuiManager").AddComponent<GuiX.GuiManager>().Setup();
            host.Frames(2);
            return host;
        }

        /// <summary>The game reads each datablock file; MTFO hands it to its listeners and the added items are stored.</summary>
        public static void LoadGameData()
        {
            foreach (Type type in typeof(ArchetypeDataBlock).Assembly.GetTypes())
            {
                Type baseType = type.BaseType;
                if (type.IsAbstract || baseType == null || !baseType.IsGenericType
                    || baseType.GetGenericTypeDefinition() != typeof(GameDataBlockBase<>))
                {
                    continue;
                }

                var addBlock = baseType.GetMethod("AddBlock");
                string content = ShippedBlocks.TryGetValue(type, out string shipped) ? shipped : "{\"Blocks\":[]}";
                // The game's own blocks are read once; a later load only raises MTFO's event again, so the
                // block objects the plug-in holds stay the game's.
                if (!s_shippedLoaded)
                {
                    foreach (JsonElement block in JsonDocument.Parse(content).RootElement.GetProperty("Blocks").EnumerateArray())
                    {
                        addBlock.Invoke(null, new[] { block.Deserialize(type, BlockJson) });
                    }
                }

                foreach (string json in MTFO.API.MTFOGameDataAPI.InvokeGameDataContentLoad("GameData_" + type.Name + "_bin", content))
                {
                    addBlock.Invoke(null, new[] { JsonSerializer.Deserialize(json, type, BlockJson) });
                }
            }

            s_shippedLoaded = true;
        }

        /// <summary>The game lists the gear of each slot once its data is loaded.</summary>
        private static void ListGear()
        {
            foreach (var gear in ShippedGear)
            {
                if (!GearManager.GearBySlot.TryGetValue(gear.Slot, out List<GearIDRange> list))
                {
                    GearManager.GearBySlot[gear.Slot] = list = new List<GearIDRange>();
                }

                list.Add(new GearIDRange("{\"Name\":\"" + gear.Name + "\",\"Packet\":{\"Comps\":{\"a\":{\"c\":2,\"v\":" + gear.Category + "}}}}"));
            }
        }

        private static void LocalSession()
        {
            var me = new SNet_Player();
            SNet.LocalPlayer = me;
            SNet.Master = me;
            GameStateManager.CurrentStateName = eGameStateName.NoLobby;
        }

        public void Frames(int count = 1)
        {
            StandIn.Step(FrameTime, count);
        }

        /// <summary>A key pressed for one frame.</summary>
        public void Press(KeyCode key)
        {
            StandIn.PressKey(key);
            Frames(1);
        }

        public void EnterLobby()
        {
            SNet.IsOnline = true;
            SNet.IsInLobby = true;
            if (!SNet.LobbyPlayers.Contains(SNet.LocalPlayer))
            {
                SNet.LobbyPlayers.Add(SNet.LocalPlayer);
            }

            GameStateManager.CurrentStateName = eGameStateName.Lobby;
            ShowMainMenu(eCM_MenuPage.CMP_LOADOUT);
            ShowLobbyBar();
            if (LocalPlayer == null)
            {
                SpawnLocalPlayer();
            }

            Frames(40);
        }

        /// <summary>
        /// The loadout page's bar of the local player: set up from the page once, showing the local player, with its
        /// loadout UI shown.
        /// </summary>
        private void ShowLobbyBar()
        {
            if (LobbyBar == null)
            {
                CellMenu.CM_PageLoadout page = GuiX.GuiManager.MainMenuLayer.PageLoadout;
                LobbyBar = new GameObject("PlayerLobbyBar").AddComponent<CellMenu.CM_PlayerLobbyBar>();
                LobbyBar.transform.SetParent(page.transform, false);
                LobbyBar.SetupFromPage(page, 0);
            }

            LobbyBar.SpawnPlayerModel(SNet.LocalPlayer);
            LobbyBar.HideLoadoutUI(false);
        }

        /// <summary>A new agent of the local player, in place of the one it had.</summary>
        private void SpawnLocalPlayer()
        {
            if (LocalPlayer != null)
            {
                PlayerManager.PlayerAgentsInLevel.Remove(LocalPlayer);
                UnityEngine.Object.Destroy(LocalPlayer.gameObject);
            }

            LocalPlayer = new GameObject("LocalPlayer").AddComponent<PlayerAgent>();
            LocalPlayer.Setup(SNet.LocalPlayer, 0);
        }

        /// <summary>The drop into a level: the local player with its four slots filled, and enemies in one course node.</summary>
        public void EnterLevel(int enemies = 3)
        {
            if (GameStateManager.CurrentStateName != eGameStateName.Lobby)
            {
                EnterLobby();
            }

            SNet.IsInLobby = false;
            SpawnLocalPlayer();
            var node = new AIGraph.AIG_CourseNode { m_bounds = new Bounds(Vector3.zero, new Vector3(60f, 10f, 60f)) };
            LocalPlayer.CourseNode = node;
            GiveGear();
            for (int i = 0; i < enemies; i++)
            {
                SpawnEnemy(node, new Vector3(5f + 3f * i, 0f, 10f), 20f);
            }

            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            ShowMainMenu(eCM_MenuPage.CMP_NONE);
            FocusStateManager.ChangeState(eFocusState.FPS);
            // The plug-in counts the level as entered 1.5 s after landing and checks about twice a second.
            Frames(180);
        }

        /// <summary>
        /// The game builds each slot's first gear for the level: the guns and the knife from their archetypes, the
        /// bio tracker as its scanner. The packs are full and the rifle is held.
        /// </summary>
        private void GiveGear()
        {
            foreach (InventorySlot slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearMelee })
            {
                PlayerBackpackManager.EquipLocalGearAsync(slot, GearManager.GetAllGearForSlot(slot)[0]);
            }

            GearIDRange tool = GearManager.GetAllGearForSlot(InventorySlot.GearClass)[0];
            var scanner = new GameObject(tool.PublicGearName).AddComponent<EnemyScanner>();
            PlayerBackpackManager.LocalBackpack.SetBackpackItem(InventorySlot.GearClass, new BackpackItem { GearIDRange = tool, Instance = scanner, Name = tool.PublicGearName, IsLoaded = true });
            PlayerBackpackManager.ResetLocalAmmoStorage(true);
            LocalPlayer.Sync.WantsToWieldSlot(InventorySlot.GearStandard);
        }

        public EnemyAgent SpawnEnemy(AIGraph.AIG_CourseNode node, Vector3 position, float health)
        {
            var enemy = new GameObject("Enemy" + Enemies.Count).AddComponent<EnemyAgent>();
            enemy.EnemyDataID = 1;
            enemy.Damage.HealthMax = health;
            enemy.Position = position;
            enemy.CourseNode = node;
            enemy.Sync.OnSpawn(new pEnemySpawnData { mode = AgentMode.Agressive });
            Enemies.Add(enemy);
            return enemy;
        }

        /// <summary>The local player shoots the enemy until it dies.</summary>
        public void Kill(EnemyAgent enemy)
        {
            while (enemy.Alive)
            {
                enemy.Damage.BulletDamage(enemy.Damage.HealthMax, LocalPlayer, enemy.Position, Vector3.forward, Vector3.back, false, -1, 1f, 1f, 0u);
            }

            Frames(5);
        }

        /// <summary>Tab in a level: the map page of the main menu opens, or closes again.</summary>
        public void ToggleMap()
        {
            bool open = GuiX.GuiManager.MainMenuLayerVisible && GuiX.GuiManager.MainMenuLayer.CurrentPage == eCM_MenuPage.CMP_MAP;
            ShowMainMenu(open ? eCM_MenuPage.CMP_NONE : eCM_MenuPage.CMP_MAP);
            FocusStateManager.ChangeState(open ? eFocusState.FPS : eFocusState.Map);
            Frames(5);
        }

        private static void ShowMainMenu(eCM_MenuPage page)
        {
            MainMenuGuiLayer layer = GuiX.GuiManager.MainMenuLayer;
            layer.ChangePage(page);
            layer.SetVisible(page != eCM_MenuPage.CMP_NONE);
        }

        public void LeaveLevel()
        {
            GameStateManager.CurrentStateName = eGameStateName.Lobby;
            SNet.IsInLobby = true;
            PlayerManager.PlayerAgentsInLevel.Clear();
            PlayerManager.LocalPlayerAgent = null;
            foreach (EnemyAgent enemy in Enemies)
            {
                UnityEngine.Object.Destroy(enemy.gameObject);
            }

            Enemies.Clear();
            if (LocalPlayer != null)
            {
                UnityEngine.Object.Destroy(LocalPlayer.gameObject);
                LocalPlayer = null;
            }

            // The level's scene unloads: the tools placed in it (sentries, mines, barriers) and its course nodes go with it.
            foreach (ItemInstance placed in UnityEngine.Object.FindObjectsOfType<ItemInstance>())
            {
                UnityEngine.Object.Destroy(placed.gameObject);
            }

            AIGraph.AIG_CourseNode.s_allNodes.Clear();

            Frames(40);
        }

        /// <summary>
        /// A mouse click on a visible button showing the given words: one of whose texts is the words if there is
        /// one, else the first whose texts hold them (a card's description may name another card).
        /// </summary>
        public bool Click(string text)
        {
            foreach (bool whole in new[] { true, false })
            {
                foreach (var button in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>())
                {
                    if (button != null && button.gameObject.activeInHierarchy && Shows(button.gameObject, text, whole))
                    {
                        button.onClick.Invoke();
                        Frames(2);
                        return true;
                    }
                }

                foreach (var item in UnityEngine.Object.FindObjectsOfType<CellMenu.CM_Item>())
                {
                    if (item != null && item.gameObject.activeInHierarchy && Shows(item.gameObject, text, whole))
                    {
                        item.OnBtnPress();
                        Frames(2);
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool Shows(GameObject button, string text, bool whole)
        {
            return whole
                ? Texts(button).Any(t => string.Equals(t.Trim(), text, StringComparison.OrdinalIgnoreCase))
                : ButtonText(button).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static IEnumerable<string> Texts(GameObject root)
        {
            return root.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text)
                .Concat(root.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text))
                .Where(t => !string.IsNullOrEmpty(t));
        }

        /// <summary>Every text shown under the object, joined.</summary>
        public static string ButtonText(GameObject root)
        {
            return string.Join(" ", Texts(root));
        }
    }
}
