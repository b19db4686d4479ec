using System;
using System.IO;
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;
using Xunit;

namespace COISkylines.Tests;

/// <summary>
/// The game's side of one test: the stand-in's services, the log captured, and the mod loaded as the game loads it.
/// Harmony patches and the console are process-wide, so every test that uses it runs in the one collection.
/// </summary>
internal sealed class Game : IDisposable {
    private readonly TextWriter m_console = Console.Out;
    private readonly StringWriter m_log = new StringWriter();

    public Game() {
        Settlements = new SettlementsManager(Entities, new[] { Water, Power }, new[] { new FoodCategoryProto("carbs") });
        Validator = new SettlementSquareSlotBasedValidator(Entities);
        Console.SetOut(m_log);
    }

    public static bool RemovalPatched
        => Harmony.GetPatchInfo(typeof(SettlementSquareSlotBasedValidator).GetMethod("CanRemove"))?.Prefixes.Count > 0;

    public PopNeedProto Water { get; } = new PopNeedProto("water");

    public PopNeedProto Power { get; } = new PopNeedProto("power");

    public EntitiesManager Entities { get; } = new EntitiesManager();

    public SettlementsManager Settlements { get; }

    public Calendar Calendar { get; } = new Calendar();

    public SimLoopEvents SimLoopEvents { get; } = new SimLoopEvents();

    public SettlementSquareSlotBasedValidator Validator { get; }

    public COISkylinesMod Mod { get; private set; }

    public string Log => m_log.ToString();

    /// <summary>
    /// The resolver serves the given services, or without any the game's four.
    /// </summary>
    public void Load(params object[] services) {
        bool gameWasLoaded = Settlements.Settlements.Count > 0;
        var resolver = new DependencyResolver(
            services.Length > 0 ? services : new object[] { Settlements, Entities, Calendar, SimLoopEvents });
        Mod = new COISkylinesMod(new ModManifest());
        Mod.RegisterPrototypes(new ProtoRegistrator());
        Mod.RegisterDependencies(new DependencyResolverBuilder(), new ProtosDb(), gameWasLoaded);
        Mod.EarlyInit(resolver);
        Mod.Initialize(resolver, gameWasLoaded);
    }

    public SettlementSquareModule Block(SettlementSquareModule neighbour = null) => Settlements.BuildSquare(neighbour);

    public T Module<T>(T module, SettlementSquareModule square) where T : SettlementModule
        => Settlements.BuildModule(module, square);

    public void Update() => SimLoopEvents.EndUpdate();

    public void Dispose() {
        Mod?.Dispose();
        Console.SetOut(m_console);
    }
}

[CollectionDefinition("Mod", DisableParallelization = true)]
public sealed class ModCollection {
}
