/*
 * Drives the mod through a Game the way the host does. Each test builds blocks and modules, calls
 * Load, then raises updates, month starts or removal checks, and asserts on the settlements, the
 * Harmony patch and the captured log. Load reads whether any settlement already exists. Blocks
 * built before it therefore stand for a saved game, and blocks built after it stand for play. Each
 * test disposes its Game, which disposes the mod and restores the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Products;
using Mafi.Core.Simulation;
using Xunit;

namespace COISkylines.Tests;

/// <summary>
/// One test a job of the mod, loaded and driven as the game does it.
/// </summary>
[Collection("Mod")]
public sealed class ModJobTests {
    [Fact]
    public void Initialize_PatchesTheRemovalValidator() {
        using var game = new Game();

        // With no services given, the resolver serves the four defaults, so initialization is
        // expected to succeed and leave a prefix on CanRemove.
        game.Load();

        Assert.True(Game.RemovalPatched);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Initialize_Failure_IsLoggedLeavesNoPatchAndIsRethrown(bool calendarEventIsNotMafiEvent) {
        using var game = new Game();
        var services = new List<object> { game.Settlements, game.Entities, game.SimLoopEvents };
        // With false, ICalendar is absent from the resolver. With true, a calendar is served whose
        // NewMonth is a PlainEvent rather than a Mafi.Event. Both cases must fail with the same
        // exception type and log line prefix.
        if (calendarEventIsNotMafiEvent) {
            services.Add(new PlainCalendar());
        }

        Assert.Throws<InvalidOperationException>(() => game.Load(services.ToArray()));

        Assert.Contains("[Exception] [COI Skylines - Linked Cities] Initialization failed. InvalidOperationException: "
            + (calendarEventIsNotMafiEvent ? "NewMonth is not backed by Mafi.Event." : "No dependency is registered for ICalendar."),
            game.Log);
        // A failure partway through initialization must not leave the removal prefix installed.
        Assert.False(Game.RemovalPatched);
    }

    [Fact]
    public void Update_AfterABlockIsBuilt_MergesEverySettlementIntoTheOneWithTheLowestBlockId() {
        using var game = new Game();
        game.Load();
        // This first update runs before any block exists, so the merge checked below comes from
        // blocks built while the mod is running.
        game.Update();
        SettlementSquareModule lowest = game.Block();
        SettlementSquareModule second = game.Block();
        Settlement survivor = lowest.Settlement.Value;
        game.Module(new SettlementHousingModule(100, 80), lowest);
        game.Module(new SettlementServiceModule(game.Water), lowest);
        game.Module(new SettlementFoodModule(), lowest);
        game.Module(new SettlementHousingModule(60, 50), second);
        SettlementIspModule isp = game.Module(new SettlementIspModule(game.Power), second);
        Hospital hospital = game.Module(new Hospital(), second);
        game.Module(new SettlementLandfillModule(), second);
        // The third block and its neighbour form one settlement, which gives three settlements and
        // four squares in all.
        SettlementSquareModule third = game.Block();
        game.Module(new SettlementTransformer(game.Power), game.Block(third));
        game.Module(new SettlementBioWasteModule(), third);
        game.Module(new SettlementRecyclablesModule(), third);

        game.Update();

        Assert.Same(survivor, Assert.Single(game.Settlements.Settlements));
        // The totals show that housing modules take capacity, then population: population 80 + 50
        // = 130 and capacity 100 + 60 = 160.
        Assert.Equal(
            (130, 160, 4, 2, 1, 1, 1, 1, 1),
            (survivor.Population, survivor.TotalHousingCapacity, survivor.SquareModules.Count, survivor.HousingModules.Count,
                survivor.AllFoodModules.Count(), survivor.AllHospitals.Count(), survivor.AllLandfillModules.Count(),
                survivor.BioWasteModules.Count(), survivor.RecyclablesModules.Count()));
        var providers = new List<int>();
        foreach (PopNeed need in survivor.AllNeeds) {
            providers.Add(need.ModulesProvidingTheNeed.Count);
        }
        // Expected in the order water, power, as given to the manager: water is provided by the
        // service module alone, and power by the ISP module and the transformer.
        Assert.Equal(new[] { 1, 2 }, providers);
        Assert.All(survivor.SquareModules, square => Assert.Same(survivor, square.Settlement.Value));
        Assert.Same(survivor, isp.Settlement);
        Assert.Same(survivor, hospital.Settlement.Value);
    }

    [Fact]
    public void Update_AfterLoadingAGame_MergesWithoutABuildingChange() {
        using var game = new Game();
        SettlementSquareModule demolished = game.Block();
        Settlement survivor = game.Block().Settlement.Value;
        game.Block(demolished);
        // The demolished block had the lowest id, and its neighbour keeps that settlement alive.
        // The second block now has the lowest remaining id, so its settlement must survive.
        game.Settlements.Demolish(demolished);

        // Load runs after the settlements exist, so the first update must merge them with no block
        // built or removed.
        game.Load();
        game.Update();

        Assert.Same(survivor, Assert.Single(game.Settlements.Settlements));
    }

    [Fact]
    public void Merge_CarriesTheAccountingOfEverySettlementOver() {
        using var game = new Game();
        var glass = new ProductProto("glass");
        var iron = new ProductProto("iron");
        Settlement survivor = Settle(game, 3, 10, 2, 5, 10m, (glass, 1m));
        Settle(game, 7, 20, 4, 2, 20m, (glass, 2m), (iron, 5m));
        game.Load();

        game.Update();

        Assert.Same(survivor, Assert.Single(game.Settlements.Settlements));
        // Expected: the longer food debt of 3 and 7 days, debt pop-days 10 + 20, workers withheld
        // 2 + 4, and the smaller months of food of 5 and 2. Each health accumulator is summed: 10
        // + 20, 20 + 40 and 30 + 60.
        Assert.Equal(
            (7, 30, 6, 2, 30m, 60m, 90m),
            (((Duration)survivor["FoodDebtDuration"]).Days, survivor.NonSatisfiedFoodDebtDaysPops, survivor.NumberOfWorkersWithheld,
                survivor.MonthsOfFood, ((Percent)survivor["m_foodCategoriesSatisfactionSumPerMonth"]).Value,
                ((Percent)survivor["m_healthcareSumLastMonth"]).Value, ((Percent)survivor["m_healthPenaltySumThisMonth"]).Value));
        // Buffers add per product, so glass gives 1 + 2. Sorting by id makes the comparison
        // independent of dictionary order.
        Assert.Equal(
            new[] { (glass, 3m), (iron, 5m) },
            Buffers(survivor).Select(pair => (pair.Key, pair.Value.Value)).OrderBy(pair => pair.Key.Id));
        // The manager's total must agree with the survivor's withheld count after the merge.
        Assert.Equal(6, game.Settlements.TotalWorkersWithheld);
    }

    [Fact]
    public void Merge_WhenASecondarySettlementHasHistory_WaitsForTheNextMonth() {
        using var game = new Game();
        SettlementSquareModule first = game.Block();
        game.Block();
        // One simulated day gives the settlements history, so the mod must not merge them straight
        // away.
        game.Settlements.SimulateDay();
        game.Load();

        game.Update();
        game.Block(first);
        game.Update();
        Assert.Equal(2, game.Settlements.Settlements.Count);
        // Across both updates, the warning must appear exactly once.
        Assert.Single(game.Log.Split('\n'), line => line.StartsWith("[Warning] [COI Skylines - Linked Cities] Found 2 mature settlement networks"));

        // A new month lets the deferred merge go ahead on the next update.
        game.Calendar.StartNewMonth();
        game.Update();
        Assert.Single(game.Settlements.Settlements);
    }

    [Fact]
    public void RemovalPatch_AllowsOnlyABlockWithNoModuleAttached() {
        using var game = new Game();
        SettlementSquareModule withModule = game.Block();
        game.Module(new SettlementFoodModule(), withModule);
        SettlementSquareModule empty = game.Block(withModule);
        game.Load();

        // A block that carries a module is refused with the module-attached error.
        Assert.Equal(
            Tr.RemovalError__HousingHasModuleAttached.Text,
            game.Validator.CanRemove(withModule, EntityRemoveReason.Remove).ErrorMessage.Value);
        // The empty block may be removed.
        Assert.True(game.Validator.CanRemove(empty, EntityRemoveReason.Remove).IsSuccess);
        // With a validator other than game.Validator, the patch must log that it cannot find the
        // target block and let the game's not-contiguous error through.
        var validatorWithoutTheBlock = new SettlementSquareSlotBasedValidator(game.Entities);
        Assert.Equal(
            Tr.RemovalError__NotContiguous.Text,
            validatorWithoutTheBlock.CanRemove(empty, EntityRemoveReason.Remove).ErrorMessage.Value);
        Assert.Contains("[Error] [COI Skylines - Linked Cities] Removal validator could not find the target City Block", game.Log);
    }

    [Fact]
    public void Dispose_StopsMergingAndHandsRemovalBackToTheGame() {
        using var game = new Game();
        SettlementSquareModule empty = game.Block(game.Block());
        game.Load();

        game.Mod.Dispose();
        // A second Dispose must be harmless, and Game.Dispose calls it once more at the end of the
        // test.
        game.Mod.Dispose();
        game.Block();
        // The new block stays its own settlement because updates no longer merge.
        game.Update();

        Assert.Equal(2, game.Settlements.Settlements.Count);
        // With the prefix gone, the game's own check answers again.
        Assert.Equal(
            Tr.RemovalError__NotContiguous.Text,
            game.Validator.CanRemove(empty, EntityRemoveReason.Remove).ErrorMessage.Value);
    }

    /// <summary>
    /// A new settlement with its accounting set as a saved game holds it; the three health accumulators are percent,
    /// twice and three times it.
    /// </summary>
    private static Settlement Settle(
        Game game, int debtDays, int debtPopDays, int withheld, int monthsOfFood, decimal percent,
        params (ProductProto Product, decimal Quantity)[] buffers) {
        // Block with no neighbour starts a new settlement. The indexer sets that settlement's
        // state by member name, as a saved game would hold it.
        Settlement settlement = game.Block().Settlement.Value;
        settlement["FoodDebtDuration"] = new Duration(debtDays);
        settlement["NonSatisfiedFoodDebtDaysPops"] = debtPopDays;
        settlement["NumberOfWorkersWithheld"] = withheld;
        settlement["MonthsOfFood"] = monthsOfFood;
        settlement["m_foodCategoriesSatisfactionSumPerMonth"] = new Percent(percent);
        settlement["m_healthcareSumLastMonth"] = new Percent(percent * 2);
        settlement["m_healthPenaltySumThisMonth"] = new Percent(percent * 3);
        foreach ((ProductProto product, decimal quantity) in buffers) {
            Buffers(settlement)[product] = new PartialQuantityLarge(quantity);
        }

        return settlement;
    }

    private static Dict<ProductProto, PartialQuantityLarge> Buffers(Settlement settlement)
        => (Dict<ProductProto, PartialQuantityLarge>)settlement["m_recyclingBuffers"];

    /// <summary>
    /// Served as ICalendar so that initialization fails on a NewMonth event that is not a
    /// Mafi.Event.
    /// </summary>
    private sealed class PlainCalendar : ICalendar {
        public IEvent NewMonth { get; } = new PlainEvent();
    }

    private sealed class PlainEvent : IEvent {
    }
}
