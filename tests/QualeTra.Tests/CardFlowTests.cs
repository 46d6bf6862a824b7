using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Enemies;
using GameData;
using Player;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Host;
using QualeTra.Localization;
using QualeTra.Runtime;
using QualeTra.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QualeTra.Tests
{
    /// <summary>Card database, reward flow and effect dispatch, as RoguePlugin joins them.</summary>
    public class CardFlowTests
    {
        [Fact]
        public void LandingChoiceIsPickedThroughTheF7PanelAfterOneReroll()
        {
            var game = TestHost.Fresh();
            try
            {
                CardPlay.Land(game, 1);
                Assert.True(State.LandingRewardChoicesGranted);
                game.Frames(60);
                Assert.Equal(1, State.RewardChoicesAvailable);

                game.Press(KeyCode.F7);
                Assert.True(Hud.RewardPanelVisible);
                // The offer is read before any key changes it, so it can be compared with the
                // rerolled offer below.
                RogueCard[] first = State.RewardOffer.ToArray();
                Assert.Equal(3, first.Length);
                // Three distinct PersistentIDs among three cards means the offer holds no card
                // twice.
                Assert.Equal(3, first.Select(card => card.PersistentID).Distinct().Count());

                game.Press(KeyCode.R);
                RogueCard[] second = State.RewardOffer.ToArray();
                Assert.Equal(3, second.Length);
                // An empty intersection means the reroll replaced every card and brought none of
                // the first three back.
                Assert.Empty(second.Select(card => card.PersistentID).Intersect(first.Select(card => card.PersistentID)));
                game.Press(KeyCode.R);
                // The second R is refused: the offer stays exactly as it was, so only one reroll
                // is allowed on this panel.
                Assert.Equal(second, State.RewardOffer);

                RogueCard picked = second[1];
                // The log is cleared first, so the checks below see only what this pick writes.
                TestHost.ClearLog();
                // Alpha2 picks the second card shown, which is index 1 of the offer.
                game.Press(KeyCode.Alpha2);
                Assert.False(Hud.RewardPanelVisible);
                Assert.Equal(new[] { picked }, State.SelectedCards);
                Assert.Equal(0, State.RewardChoicesAvailable);
                // The pick uses up the one choice and counts one drawn reward card.
                Assert.Equal(1, State.RewardCardsDrawn);
                Assert.Contains($"Selected card {picked.PersistentID}:", TestHost.Log);
                Assert.DoesNotContain("failed to apply", TestHost.Log);

                game.Press(KeyCode.F7);
                Assert.False(Hud.RewardPanelVisible);
                // With zero choices F7 opens no panel and writes this line to the log instead.
                Assert.Contains("Reward hotkey ignored because no reward choices are available.", TestHost.Log);

                // With no choice waiting, the charge ring shows the charge a kill brings.
                game.Kill(game.Enemies[0]);
                // The label reads charge/required: 2 for this kill and 30 for the first
                // requirement, the same value the next test checks.
                Assert.Equal("2/30", VisibleText("RewardChargeLabel"));
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void KillChargeFollowsTheEnemyHealthClassAndTheHudShowsIt()
        {
            var game = TestHost.Fresh();
            try
            {
                CardPlay.Land(game, 0);
                var node = game.LocalPlayer.CourseNode;
                // Without the landing choice's escalation stack the enemies keep the health they spawn with.
                RogueGameplayRuntime.SetRewardEscalationStacks(0, "Test");
                // Each pair is (spawn health, charge gained): below 10 gives 1, 10 up to 99.9
                // gives 2, 100 through 300 gives 5, and above 300 gives 10. The boundaries show
                // that 10 and 100 belong to the higher class and 300 still to the lower. The
                // running total goes 1, 3, 5, 10, 15, 25.
                var expected = new[] { (9.9f, 1), (10f, 2), (99.9f, 2), (100f, 5), (300f, 5), (300.1f, 10) };
                int charge = 0;
                foreach (var (health, gain) in expected)
                {
                    game.Kill(game.SpawnEnemy(node, new Vector3(4f, 0f, 4f), health));
                    charge += gain;
                    Assert.Equal(charge, State.RewardCharge);
                }

                // An enemy that dies to no player earns nothing.
                EnemyAgent unowned = game.SpawnEnemy(node, new Vector3(4f, 0f, 4f), 50f);
                // A null source agent is what leaves this kill without a player; 50 damage on 50
                // health kills it.
                unowned.Damage.BulletDamage(50f, null, unowned.Position, Vector3.forward, Vector3.back, false, -1, 1f, 1f, 0u);
                game.Frames(5);
                Assert.False(unowned.Alive);
                // Still 25, the sum of the table above, so the unowned kill added nothing.
                Assert.Equal(25, State.RewardCharge);

                // 25 + 10 passes the first requirement of 30: one choice more, the next needs 40.
                GuiX.GuiManager.PlayerLayer.m_wardenIntelText = string.Empty;
                game.Kill(game.SpawnEnemy(node, new Vector3(4f, 0f, 4f), 400f));
                // 25 + 10 = 35 and 35 - 30 = 5: the charge past the requirement carries over.
                Assert.Equal(5, State.RewardCharge);
                Assert.Equal(40, State.RewardChargeRequired);
                // 2 counts the choice that was already waiting plus the one this kill earns.
                Assert.Equal(2, State.RewardChoicesAvailable);
                game.Frames(10);
                // While choices wait, the ring shows READY with their count and the F7 key in
                // place of charge/required.
                Assert.Equal("READY x2", VisibleText("RewardChargeLabel"));
                Assert.Equal("F7", VisibleText("RewardChargeCenter"));
                Assert.Contains(RogueLocalization.RewardIntelMessage(), GuiX.GuiManager.PlayerLayer.m_wardenIntelText);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void AChoiceIsEarnedFromTheStartByKillingTheEnemiesAskedFor()
        {
            var game = TestHost.Fresh();
            try
            {
                Program.Type(game, "lobby");
                CardPlay.Corrupt("corruption_rotten_infrastructure");
                Program.Type(game, "level 15");
                Program.Type(game, "wait 30");
                // The count is taken after the wait, so only the 15 kills below account for the
                // one extra choice.
                int choices = State.RewardChoicesAvailable;
                for (int i = 0; i < 15; i++)
                {
                    Program.Type(game, "kill");
                }

                Assert.Equal(choices + 1, State.RewardChoicesAvailable);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void AClickOnACardsNamePicksThatCardRatherThanOneWhoseDescriptionNamesIt()
        {
            var game = TestHost.Fresh();
            try
            {
                CardPlay.Land(game, 0);
                CardPlay.OpenCardPool(game);
                // The second page shows Charge after cards whose names or descriptions hold the word.
                Assert.True(game.Click(">"));
                Assert.True(game.Click("Charge"));
                // Single also proves that exactly one card was picked by the click.
                Assert.Equal("Charge", State.SelectedCards.Single().Name);
            }
            finally
            {
                // Escape closes the card pool panel before the level is left.
                game.Press(KeyCode.Escape);
                game.LeaveLevel();
            }
        }

        [Fact]
        public void TheKrpWardenEventGrantsChoicesAndOtherEventsRunAsBefore()
        {
            var game = TestHost.Fresh();
            try
            {
                CardPlay.Land(game, 0);
                int before = State.RewardChoicesAvailable;
                var grant = new WardenObjectiveEventData { Type = eWardenObjectiveEventType.Donotabuse_ExplosiveGoo, AchievementKey = "krp.grantrewardchoices", Count = 2 };
                var otherKey = new WardenObjectiveEventData { Type = eWardenObjectiveEventType.Donotabuse_ExplosiveGoo, AchievementKey = "Other", Count = 2 };
                // Only the event type differs from the grant event here, so the type is part of
                // the match.
                var otherType = new WardenObjectiveEventData { Type = eWardenObjectiveEventType.None, AchievementKey = RoguePlugin.GrantRewardChoicesEventKey, Count = 2 };
                // This event leaves Count at its default.
                var noCount = new WardenObjectiveEventData { Type = eWardenObjectiveEventType.Donotabuse_ExplosiveGoo, AchievementKey = RoguePlugin.GrantRewardChoicesEventKey };
                foreach (var eventData in new[] { grant, otherKey, otherType, noCount })
                {
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, eWardenObjectiveEventTrigger.None, true, 0f);
                }

                game.Frames(5);
                // 3 = 2 from the grant event's Count plus 1 from noCount, so an event with no
                // Count still grants one; otherKey and otherType grant nothing.
                Assert.Equal(before + 3, State.RewardChoicesAvailable);
                Assert.DoesNotContain(grant, WorldEventManager.ExecutedEvents);
                // Grant events are taken in by the plug-in and never reach the world event
                // manager.
                Assert.DoesNotContain(noCount, WorldEventManager.ExecutedEvents);
                Assert.Contains(otherKey, WorldEventManager.ExecutedEvents);
                // Events that miss either the key or the type run as they would without the
                // plug-in.
                Assert.Contains(otherType, WorldEventManager.ExecutedEvents);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void TheHeldToolDecidesTheToolSlotOfTheDraw()
        {
            var game = TestHost.Fresh();
            try
            {
                CardPlay.Land(game, 0);
                BackpackItem tracker = PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass);
                // With the GearClass slot emptied, the draw offers no card that requires a tool.
                PlayerBackpackManager.LocalBackpack.SetBackpackItem(InventorySlot.GearClass, null);
                game.Press(KeyCode.F7);
                Assert.DoesNotContain(State.RewardOffer, card => !string.IsNullOrEmpty(card.RequiredTool));
                // Picking the first card closes the panel before the tool is handed back.
                game.Press(KeyCode.Alpha1);

                PlayerBackpackManager.LocalBackpack.SetBackpackItem(InventorySlot.GearClass, tracker);
                CardPlay.GrantChoices(1);
                TestHost.ClearLog();
                game.Press(KeyCode.F7);
                RogueCard[] offer = State.RewardOffer.ToArray();
                Assert.Equal(3, offer.Length);
                // This log line shows that the draw saw the tracker held in the GearClass slot.
                Assert.Contains("[CardDraw] Draw=2 Tool=BioTracker", TestHost.Log);
                Assert.Equal("BioTracker", offer[0].RequiredTool);
                Assert.Equal("Foundation", offer[0].CardRole);
                // Only the first card of the three is tied to the held tool; the other two need
                // none.
                Assert.All(offer.Skip(1), card => Assert.True(string.IsNullOrEmpty(card.RequiredTool)));
                game.Press(KeyCode.Alpha1);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void AToolEngineerLandsWithToolOnlyFreeDrawsThatF7ServesFirst()
        {
            var game = TestHost.Fresh();
            try
            {
                game.EnterLobby();
                // The profession has to be picked in the lobby, before landing, for the landing to
                // give its free draws.
                Assert.True(RogueProfessionRuntime.SelectLocal(RogueProfessionId.ToolEngineer, SNetwork.SNet.LocalPlayer.Lookup));
                CardPlay.Land(game, 0);
                // Three free draws at landing and one more for the landing choice; the first opens by itself.
                Assert.Equal(4, RogueToolProfessionRuntime.FreeDrawsRemainingCount);
                Assert.True(Hud.RewardPanelVisible);
                // The cards are read back from the names shown on the panel.
                RogueCard[] free = OfferedOnPanel();
                Assert.Equal(3, free.Length);
                Assert.All(free, card => Assert.Contains(card.RequiredTool, new[] { "BioTracker", "Foam", "MineDeployer" }));
                // Alpha3 takes the third shown card, free[2].
                game.Press(KeyCode.Alpha3);
                Assert.Equal(3, RogueToolProfessionRuntime.FreeDrawsRemainingCount);
                Assert.Equal(new[] { free[2] }, State.SelectedCards);
                // The free draw leaves RewardCardsDrawn at 0 and the landing choice still waiting.
                Assert.Equal(0, State.RewardCardsDrawn);
                Assert.Equal(1, State.RewardChoicesAvailable);

                game.Press(KeyCode.F7);
                // F7 serves a free draw before the waiting choice: this offer is again tool-only.
                Assert.All(OfferedOnPanel(), card => Assert.False(string.IsNullOrEmpty(card.RequiredTool)));
                game.Press(KeyCode.Alpha1);
                Assert.Equal(2, RogueToolProfessionRuntime.FreeDrawsRemainingCount);
                // One more free draw is used (3 to 2) and the ordinary choice stays at 1.
                Assert.Equal(1, State.RewardChoicesAvailable);

                // The Shrink Ray joins the tool rotation once all four tool ultimates are held, not three.
                foreach (int ultimate in new[] { 100337, 100345, 100349 })
                {
                    CardPlay.Pick(ultimate);
                }

                // Three of the four ultimates are not enough to turn the Shrink Ray on.
                Assert.False(RogueToolProfessionRuntime.IncludeShrinkRayInCycle);
                CardPlay.Pick(100342);
                Assert.True(RogueToolProfessionRuntime.IncludeShrinkRayInCycle);
            }
            finally
            {
                game.LeaveLevel();
                // Resets the profession picked at the start, so later tests begin without it.
                RogueProfessionRuntime.ResetRuntime();
            }
        }

        [Fact]
        public void AHeavyWeaponCardIsFollowedByTheWeaponChoiceAndItsRemovalGivesTheToolBack()
        {
            var game = TestHost.Fresh();
            try
            {
                // The player lands with a tool, which the heavy weapon replaces until the level ends or the card goes.
                CardPlay.Land(game, 0);
                CardPlay.OpenCardPool(game);

                Assert.True(game.Click("Velmelia Heavy Industries"));
                // Clicking the card's name in the pool selects it by its PersistentID, 100330.
                Assert.Equal(100330, State.SelectedCards.Single().PersistentID);
                Assert.True(Hud.RewardPanelVisible);
                Assert.Equal(
                    new[] { "Quantum Kinetic Convergence Device", "Dragon's Roar", "Thunder", "Rift", "Grenade Launcher" },
                    PanelTexts("CardName"));
                TestHost.ClearLog();
                // A click on text from a weapon's description picks that weapon.
                Assert.True(game.Click("Fires chaining arcs"));
                Assert.False(Hud.RewardPanelVisible);
                // The log shows the chosen weapon placed in the GearClass slot, where the tool
                // was.
                Assert.Contains("(61103) to slot GearClass", TestHost.Log);
                Assert.IsType<Gear.BulletWeapon>(PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass).Instance);
                game.Press(KeyCode.Escape);
                // Escape closes the card pool, and no modal UI stays open.
                Assert.False(Hud.ModalUiVisible);

                CardPlay.OpenCardPool(game);
                Assert.True(game.Click("Velmelia Heavy Industries"));
                // A second click on the same card in the pool removes it: no card is selected any
                // more.
                Assert.Empty(State.SelectedCards);
                BackpackItem tool = PlayerBackpackManager.GetLocalItem(InventorySlot.GearClass);
                // The tool returns under its own name, both as the backpack item and as the
                // instance.
                Assert.Equal(new[] { "Bio Tracker", "Bio Tracker" }, new[] { tool.Name, tool.Instance.name });
                Assert.IsNotType<Gear.BulletWeapon>(tool.Instance);
                game.Press(KeyCode.Escape);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void EveryShippedEffectAppliesThroughTheDispatcherToTheRunningState()
        {
            var game = TestHost.Fresh();
            // All cards the database holds, so each effect type in the shipped files is applied
            // once.
            var cards = CardPlay.Field<RogueCardDatabase>("_cards").Cards;
            var session = CardPlay.Session;
            try
            {
                CardPlay.Land(game, 2);
                TestHost.ClearLog();
                // A baseline, since exceptions logged earlier must not count against this test.
                int exceptions = StandIn.LoggedExceptions.Count;
                foreach (RogueCard card in cards)
                {
                    // Each card goes through the same SelectReward path as a picked reward.
                    session.SelectReward(card, includeDraw: false);
                }

                // Frames run after all picks, so errors raised while effects act over time also
                // reach the log and the exception count.
                game.Frames(120);
                // Every card was accepted: none was dropped as unknown or refused.
                Assert.Equal(cards.Count, State.SelectedCards.Count);
                Assert.DoesNotContain("No card effect handler registered", TestHost.Log);
                Assert.DoesNotContain("failed to apply", TestHost.Log);
                Assert.DoesNotContain("[Error", TestHost.Log);
                Assert.Equal(exceptions, StandIn.LoggedExceptions.Count);
            }
            finally
            {
                game.LeaveLevel();
            }
        }

        [Fact]
        public void TheShippedCardFolderLoadsWholeAndF11ReloadsIt()
        {
            var game = TestHost.Fresh();
            var database = CardPlay.Field<RogueCardDatabase>("_cards");
            // Counts the array entries in every top-level JSON file, so the database must keep
            // each shipped entry and skip none.
            int shipped = Directory.GetFiles(ShippedCardFolder, "*.json")
                .Sum(file => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetArrayLength());
            Assert.Equal(shipped, database.Count);

            RogueCard before = database.Cards[0];
            TestHost.ClearLog();
            game.Press(KeyCode.F11);
            // F11 reloads the whole folder and reports the same count in the log.
            Assert.Contains($"Reloaded card database. Cards={shipped}", TestHost.Log);
            Assert.DoesNotContain("Skipping", TestHost.Log);
            // The card with the same ID is a new object, so the reload rebuilt the cards instead
            // of keeping the old ones.
            Assert.NotSame(before, database.Cards.Single(card => card.PersistentID == before.PersistentID));
        }

        [Fact]
        public void BrokenCardsAndFilesAreRejectedAndAFolderWithoutAValidCardGivesTheFallbacks()
        {
            _ = TestHost.Game;
            string root = Path.Combine(Path.GetTempPath(), "qualetra-cards-" + Guid.NewGuid());
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "mixed", "sub"));
                // Five entries: a valid card 7, ID 0, card 8 with only blank names, a second card
                // 7, and the number 42, which is not an object.
                File.WriteAllText(Path.Combine(root, "mixed", "a.json"),
                    "[{\"PersistentID\":7,\"Name\":\"Good\",\"Effects\":[{\"Type\":\"LogOnly\"}]}," +
                    "{\"PersistentID\":0,\"Name\":\"No id\"}," +
                    "{\"PersistentID\":8,\"Name\":\" \",\"Name_en\":\"\"}," +
                    "{\"PersistentID\":7,\"Name\":\"Same id\"}," +
                    "42]");
                // A lone object in a subfolder; the "did not contain an array" log below shows
                // that subfolders are read.
                File.WriteAllText(Path.Combine(root, "mixed", "sub", "b.json"), "{\"PersistentID\":9,\"Name\":\"Not in an array\"}");
                // JSON cut off mid-object, which fails to parse as a whole file.
                File.WriteAllText(Path.Combine(root, "mixed", "c.json"), "[{\"PersistentID\":10,\"Name\":\"Cut off\"");
                Directory.CreateDirectory(Path.Combine(root, "bad"));
                // A folder whose only card has a negative ID and so holds no valid card.
                File.WriteAllText(Path.Combine(root, "bad", "a.json"), "[{\"PersistentID\":-1,\"Name\":\"Bad\"}]");

                TestHost.ClearLog();
                var mixed = new RogueCardDatabase(root, "mixed");
                mixed.Load();
                // Only the first card 7 survives; the later duplicate is skipped, not merged.
                Assert.Equal(new[] { 7 }, mixed.Cards.Select(card => card.PersistentID));
                // The plain Name is stored as Name_zh.
                Assert.Equal("Good", mixed.Cards[0].Name_zh);
                string log = TestHost.Log;
                Assert.Contains("Skipping card with invalid PersistentID", log);
                Assert.Contains("Skipping card 8 because all name fields are empty.", log);
                Assert.Contains("Skipping duplicate card PersistentID 7", log);
                Assert.Contains("Skipping non-object card entry", log);
                Assert.Contains("Card JSON did not contain an array", log);
                Assert.Contains("Failed to load card JSON", log);

                var bad = new RogueCardDatabase(root, "bad");
                bad.Load();
                // With no valid card loaded, three fallback cards with fixed IDs take their place.
                Assert.Equal(new[] { 900001, 900002, 900003 }, bad.Cards.Select(card => card.PersistentID));

                var missing = new RogueCardDatabase(root, "missing");
                missing.Load();
                // A folder that does not exist gives no cards at all, not the fallbacks, and logs
                // that it is missing.
                Assert.Empty(missing.Cards);
                Assert.Contains("Card directory does not exist", TestHost.Log);
            }
            finally
            {
                // Removes the temporary folders even when an assertion fails.
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The shipped cards lie beside the plug-in's assembly, under Custom/QualeTra/Cards.
        /// </summary>
        private static string ShippedCardFolder =>
            Path.Combine(Path.GetDirectoryName(typeof(RoguePlugin).Assembly.Location), "Custom", "QualeTra", "Cards");

        private static RogueState State => CardPlay.Session.State;

        /// <summary>
        /// The HUD is read from the plug-in's private _hud field.
        /// </summary>
        private static RogueHudRoot Hud => CardPlay.Field<RogueHudRoot>("_hud");

        /// <summary>The cards the open reward panel shows, by their shown names.</summary>
        private static RogueCard[] OfferedOnPanel()
        {
            var cards = CardPlay.Field<RogueCardDatabase>("_cards").Cards;
            // Single throws when a shown name matches no card or more than one, so each name must
            // map to exactly one card.
            return PanelTexts("CardName").Select(name => cards.Single(card => RogueLocalization.DisplayName(card) == name)).ToArray();
        }

        private static string[] PanelTexts(string name)
        {
            // Only active TMP texts with this object name under the reward choice panel count, in
            // the order FindObjectsOfType returns them.
            return UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>()
                .Where(text => text.gameObject.name == name && text.gameObject.activeInHierarchy && IsUnder(text.transform, "KRP.RewardChoicePanel"))
                .Select(text => text.text)
                .ToArray();
        }

        private static bool IsUnder(Transform transform, string name)
        {
            // Checks the transform itself first, then each parent up to the root.
            for (; transform != null; transform = transform.parent)
            {
                if (transform.name == name)
                {
                    return true;
                }
            }

            return false;
        }

        private static string VisibleText(string name)
        {
            // Reads a legacy UI Text, unlike the panel's TMP texts; Single throws unless exactly
            // one active object has this name.
            return UnityEngine.Object.FindObjectsOfType<Text>()
                .Single(text => text.gameObject.name == name && text.gameObject.activeInHierarchy).text;
        }
    }
}
