/*
 * Checks that a RogueSession spends a reward choice only when one has been granted and a non-empty
 * offer exists, and that a selection made after the choice is used up is refused and logged.
 */
using System.IO;
using QualeTra.Core;
using QualeTra.Data;
using QualeTra.Effects;
using QualeTra.Events;
using QualeTra.Modifiers;
using Xunit;

namespace QualeTra.Tests
{
    public class RogueSessionTests
    {
        [Fact]
        public void NoChargeAnEmptyPoolAndNoChoiceLeftSpendNothing()
        {
            TestHost.Fresh();
            // A unique folder that is never created, so this database has no cards to offer.
            string folder = Path.Combine(Path.GetTempPath(), "qualetra-session-" + System.Guid.NewGuid());
            var session = new RogueSession(new RogueState(), new CardEffectDispatcher(new RogueEventDispatcher(), new RogueModifierRegistry()));
            var empty = new RogueCardDatabase(folder, "Cards");
            empty.Load();
            var shipped = new RogueCardDatabase(Path.GetDirectoryName(typeof(RoguePlugin).Assembly.Location), "Custom/QualeTra/Cards");
            shipped.Load();
            var context = new RogueRewardPoolContext();

            Assert.False(session.AddRewardCharge(0, "test", out int completed));
            Assert.Equal(0, completed);
            // No choice has been granted yet, so even the full shipped pool offers nothing.
            Assert.Empty(session.PickRewards(shipped, 3, context));

            Assert.True(session.GrantRewardChoices(1, "test"));
            Assert.Empty(session.PickRewards(empty, 3, context));
            Assert.Empty(session.TryRerollRewards(empty, 3, context));
            // Empty picks and empty rerolls left the granted choice unspent.
            Assert.Equal(1, session.State.RewardChoicesAvailable);

            var offer = session.PickRewards(shipped, 3, context);
            Assert.Equal(3, offer.Length);
            session.SelectReward(offer[0]);
            Assert.Equal(0, session.State.RewardChoicesAvailable);
            Assert.Single(session.State.SelectedCards);

            session.SelectReward(offer[1]);
            // The choice was already spent, so the card count stays at one.
            Assert.Single(session.State.SelectedCards);
            Assert.Contains("no reward choice is available", TestHost.Log);
        }
    }
}
