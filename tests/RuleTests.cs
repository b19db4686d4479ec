/*
 * Checks the safeguards that merging relies on. A game whose settlements disagree must be refused
 * for the rest of the session. A settlement snapshot must compare gameplay totals and report only
 * the first difference.
 */
using System.Reflection;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Settlements;
using Xunit;

namespace COISkylines.Tests;

/// <summary>
/// The rules and error paths that the merge rests on.
/// </summary>
[Collection("Mod")]
public sealed class RuleTests {
    [Theory]
    [InlineData(true, "settlements do not contain identical need prototypes")]
    [InlineData(false, "food module 2 points to a different settlement")]
    public void Merge_OfAnInconsistentGame_IsRefusedForTheSession(bool needsDiffer, string error) {
        using var game = new Game();
        SettlementSquareModule first = game.Block();
        SettlementFoodModule food = game.Module(new SettlementFoodModule(), first);
        Settlement second = game.Block().Settlement.Value;
        if (needsDiffer) {
            // Giving the second settlement only the water need makes the two need lists differ.
            second["AllNeeds"] = new ImmutableArray<PopNeed>(new[] { new PopNeed(game.Water) });
        } else {
            // Otherwise, the food module stays on the first block but is made to belong to the
            // second settlement.
            typeof(SettlementEntity).GetProperty("Owner", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(food, second);
        }
        game.Load();

        game.Update();
        Assert.Equal(2, game.Settlements.Settlements.Count);
        game.Block();
        // After the refusal the mod stops trying, so a new block stays a third settlement and the
        // error is logged only once.
        game.Update();

        Assert.Equal(3, game.Settlements.Settlements.Count);
        Assert.Single(game.Log.Split('\n'), line => line.Contains("Pre-merge validation failed: " + error + "."));
    }

    [Fact]
    public void SnapshotComparison_ReportsTheFirstDifferingTotalAndIgnoresTheSettlementCount() {
        using var game = new Game();
        SettlementSquareModule first = game.Block();
        game.Module(new SettlementHousingModule(10, 5), first);
        SettlementSquareModule second = game.Block();
        game.Module(new SettlementHousingModule(10, 5), second);
        SettlementNetworkSnapshot twoSettlements = SettlementNetworkSnapshot.Capture(game.Settlements.Settlements);
        // Merging by hand turns two settlements into one but must leave every total unchanged.
        first.Settlement.Value.MergeIn(second.Settlement.Value);

        Assert.True(twoSettlements.HasSameGameplayTotalsAs(
            SettlementNetworkSnapshot.Capture(game.Settlements.Settlements), out string noMismatch));
        Assert.Null(noMismatch);

        game.Module(new SettlementHousingModule(4, 0), first);
        game.Module(new Hospital(), first);
        // Housing and the hospital both change the totals, but only the first difference is
        // reported: capacity goes from 10 + 10 = 20 to 24.
        Assert.False(twoSettlements.HasSameGameplayTotalsAs(
            SettlementNetworkSnapshot.Capture(game.Settlements.Settlements), out string mismatch));
        Assert.Equal("HousingCapacity changed from 20 to 24", mismatch);
    }
}
