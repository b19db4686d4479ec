// Example host: plays the game's part for the mod on the stand-in (stubs/Mafi), one command a line, from the file
// named on the command line or from standard input. The commands are listed in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using COISkylines;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;

// Reads commands one line at a time and echoes each one. Run then dispatches it: it can drive the
// mod's load sequence or unload it, build City Blocks and modules, write saved accounting on a
// settlement, advance days, months and updates, demolish a building after the validator's check,
// or print every settlement. All commands share one set of entities, settlements, calendar and
// loop events, created once before the loop. One resolver serves these to the mod, while the mod
// itself is created anew on each load. Bad input surfaces as a FormatException, which is reported
// without ending the loop.
const string RecyclingBuffers = "m_recyclingBuffers";
// The saved names that State may write and Show prints, read through the settlement's indexer,
// which takes either a field or an auto-property's backing field.
string[] accounting = {
    "FoodDebtDuration", "NonSatisfiedFoodDebtDaysPops", "NumberOfWorkersWithheld", "MonthsOfFood",
    "m_foodCategoriesSatisfactionSumPerMonth", "m_healthcareSumLastMonth", "m_healthPenaltySumThisMonth",
};
// Prototypes are compared by reference, so the settlements are built from these same instances,
// and NeedOf then finds the one that Need returns.
Dictionary<string, PopNeedProto> needs = new[] { "water", "electricity", "internet", "school", "culture" }
    .ToDictionary(id => id, id => new PopNeedProto(id));
Dictionary<string, ProductProto> products = new[] { "glass", "iron", "copper", "plastic" }
    .ToDictionary(id => id, id => new ProductProto(id));
var entities = new EntitiesManager();
var settlements = new SettlementsManager(
    entities, needs.Values, new[] { "carbs", "protein", "vitamins", "treats" }.Select(id => new FoodCategoryProto(id)));
var calendar = new Calendar();
var simLoopEvents = new SimLoopEvents();
var validator = new SettlementSquareSlotBasedValidator(entities);
// Resolve returns the first instance assignable to the requested type, so these four are searched
// in this order.
var resolver = new DependencyResolver(settlements, entities, calendar, simLoopEvents);
// Each factory gets the whole command: word 1 is the block, read later by Block, so a module's own
// arguments start at word 2; "housing 1 50 30" builds capacity 50 and population 30 on block 1.
var modules = new Dictionary<string, Func<string[], SettlementModule>> {
    ["housing"] = words => new SettlementHousingModule(Number(words, 2), Number(words, 3)),
    ["service"] = words => new SettlementServiceModule(Need(words, 2)),
    ["isp"] = words => new SettlementIspModule(Need(words, 2)),
    ["transformer"] = words => new SettlementTransformer(Need(words, 2)),
    ["food"] = words => new SettlementFoodModule(),
    ["hospital"] = words => new Hospital(),
    ["landfill"] = words => new SettlementLandfillModule(),
    ["biowaste"] = words => new SettlementBioWasteModule(),
    ["recyclables"] = words => new SettlementRecyclablesModule(),
};
// Stays null until the first load, and again after unload.
COISkylinesMod mod = null;

TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
string line;
while ((line = input.ReadLine()) != null) {
    line = line.Trim();
    // Blank lines and lines starting with # are skipped without being echoed.
    if (line.Length == 0 || line.StartsWith('#')) {
        continue;
    }

    Console.WriteLine("> " + line);
    try {
        // RemoveEmptyEntries keeps repeated spaces from making empty words; the trimmed line is
        // not empty, so words[0] exists.
        Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    } catch (FormatException exception) {
        Console.WriteLine("cannot read that: " + exception.Message);
    }
}

void Run(string[] words) {
    switch (words[0]) {
        case "load":
            // The mod is told a game was loaded whenever any settlement already exists when load
            // runs.
            bool gameWasLoaded = settlements.Settlements.Count > 0;
            mod = new COISkylinesMod(new ModManifest());
            // The four calls follow the order that IMod gives; if one throws, the rest are
            // skipped, and mod stays set to the partly initialized instance.
            try {
                mod.RegisterPrototypes(new ProtoRegistrator());
                mod.RegisterDependencies(new DependencyResolverBuilder(), new ProtosDb(), gameWasLoaded);
                mod.EarlyInit(resolver);
                mod.Initialize(resolver, gameWasLoaded);
                Console.WriteLine("mod loaded");
            } catch (Exception exception) {
                Console.WriteLine("loading failed: " + exception.Message);
            }
            break;
        case "unload":
            // Unload without a loaded mod only prints the message.
            mod?.Dispose();
            mod = null;
            Console.WriteLine("mod unloaded");
            break;
        case "block":
            // With no argument the block starts a new settlement; with a block id it joins that
            // block's settlement.
            SettlementSquareModule block = settlements.BuildSquare(words.Length > 1 ? Block(words, 1) : null);
            Console.WriteLine($"block {block.Id.Value} in settlement {Name(block.Settlement.Value)}");
            break;
        case "state":
            State(Block(words, 1).Settlement.Value, words.Skip(2));
            Console.WriteLine("state set");
            break;
        case "day":
            settlements.SimulateDay();
            Console.WriteLine("one day recorded");
            break;
        case "month":
            calendar.StartNewMonth();
            Console.WriteLine("new month");
            break;
        case "update":
            simLoopEvents.EndUpdate();
            Console.WriteLine($"settlements: {settlements.Settlements.Count}");
            break;
        case "demolish":
            Demolish(Number(words, 1));
            break;
        case "show":
            Show();
            break;
        default:
            if (!modules.TryGetValue(words[0], out Func<string[], SettlementModule> create)) {
                throw new FormatException("unknown command " + words[0]);
            }

            // The factory runs before Block checks the id, so a bad id drops the new module
            // unbuilt.
            SettlementModule module = settlements.BuildModule(create(words), Block(words, 1));
            Console.WriteLine($"{words[0]} {module.Id.Value} on block {module.Square.Id.Value}");
            break;
    }
}

void State(Settlement settlement, IEnumerable<string> assignments) {
    foreach (string assignment in assignments) {
        string[] parts = assignment.Split('=');
        string[] names = parts[0].Split('.');
        // Rejects both a word with no = and one with more than one.
        if (parts.Length != 2) {
            throw new FormatException("expected <name>=<value>, not " + assignment);
        } else if (names.Length == 2 && names[0] == RecyclingBuffers && products.TryGetValue(names[1], out ProductProto product)) {
            ((Dict<ProductProto, PartialQuantityLarge>)settlement[RecyclingBuffers])[product] = new PartialQuantityLarge(decimal.Parse(parts[1]));
        } else if (accounting.Contains(parts[0])) {
            // The current value's type picks the parse, so "FoodDebtDuration=3" stores a Duration
            // of 3 days, a Percent name takes a decimal, and the rest take an int.
            settlement[parts[0]] = settlement[parts[0]] switch {
                Duration => new Duration(int.Parse(parts[1])),
                Percent => new Percent(decimal.Parse(parts[1])),
                _ => int.Parse(parts[1]),
            };
        } else {
            throw new FormatException($"no such state {parts[0]}; expected one of {string.Join(", ", accounting)}, or {RecyclingBuffers}.<{string.Join("|", products.Keys)}>");
        }
    }
}

void Demolish(int id) {
    // Demolished entities leave the manager's map, so a second demolish of the same id is refused
    // here.
    if (!entities.TryGetEntity(id, out StaticEntity entity)) {
        throw new FormatException("no building " + id);
    }

    // Only blocks are checked; the validator refuses one with modules attached or one sharing its
    // settlement, so a block goes only when it is alone and bare.
    if (entity is SettlementSquareModule square) {
        EntityValidationResult result = validator.CanRemove(square, EntityRemoveReason.Remove);
        if (!result.IsSuccess) {
            Console.WriteLine("refused: " + result.ErrorMessage);
            return;
        }
    }

    // Drops the settlement once its last block goes, then raises the removed event that lowers the
    // validator's module count.
    settlements.Demolish((SettlementEntity)entity);
    Console.WriteLine($"removed {id}");
}

void Show() {
    // Ordered by Name, the smallest block id, which is also how settlements are named in every
    // output.
    foreach (Settlement settlement in settlements.Settlements.OrderBy(Name)) {
        Console.WriteLine($"settlement {Name(settlement)}: blocks {Ids(settlement.SquareModules)}, "
            + $"population {settlement.Population} / {settlement.TotalHousingCapacity}, housing {Ids(settlement.HousingModules)}");
        foreach (PopNeed need in settlement.AllNeeds) {
            Console.WriteLine($"  need {need.Proto}: providers {Ids(need.ModulesProvidingTheNeed)}, daily records {need.DailyRecords.Count}");
        }

        Console.WriteLine($"  food {Ids(settlement.AllFoodModules)}, hospitals {Ids(settlement.AllHospitals)}, "
            + $"landfill {Ids(settlement.AllLandfillModules)}, biowaste {Ids(settlement.BioWasteModules)}, "
            + $"recyclables {Ids(settlement.RecyclablesModules)}");
        Console.WriteLine("  food daily records: "
            + string.Join(", ", settlement.FoodTypesMap.Select(pair => $"{pair.Key} {pair.Value.DailyRecords.Count}")));
        // Each value prints through its own ToString, so a Duration reads "N days" and a Percent
        // ends in %.
        Console.WriteLine("  " + string.Join(", ", accounting.Select(name => $"{name}={settlement[name]}")));
        Console.WriteLine("  recycling buffers: " + string.Join(", ",
            ((Dict<ProductProto, PartialQuantityLarge>)settlement[RecyclingBuffers]).Select(pair => $"{pair.Key}={pair.Value}")));
    }

    // Reflects the last UpdateWithheldWorkers call, which nothing in this host makes itself.
    Console.WriteLine($"withheld workers in all settlements: {settlements.TotalWorkersWithheld}");
}

int Number(string[] words, int index)
    => index < words.Length && int.TryParse(words[index], out int number)
        ? number
        : throw new FormatException($"argument {index} of {words[0]} must be a whole number");

PopNeedProto Need(string[] words, int index)
    => index < words.Length && needs.TryGetValue(words[index], out PopNeedProto need)
        ? need
        : throw new FormatException($"argument {index} of {words[0]} must be a need: {string.Join(", ", needs.Keys)}");

// Number throws first when the word is missing, so words[index] in the error always exists.
SettlementSquareModule Block(string[] words, int index)
    => entities.TryGetEntity(Number(words, index), out StaticEntity entity) && entity is SettlementSquareModule block
        ? block
        : throw new FormatException("no City Block " + words[index]);

int Name(Settlement settlement) => settlement.SquareModules.Min(square => ((IEntity)square).Id.Value);

// Takes plain objects and casts each one to IEntity to print its id.
string Ids(IEnumerable<object> items) => "[" + string.Join(" ", items.Select(item => ((IEntity)item).Id.Value)) + "]";
