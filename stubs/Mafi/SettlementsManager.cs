// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Entities;

namespace Mafi.Core.Buildings.Settlements;

/// <summary>
/// Keeps the settlements of the game and builds and demolishes their City Blocks and modules.
/// </summary>
public sealed class SettlementsManager {
    private readonly EntitiesManager m_entitiesManager;
    private readonly PopNeedProto[] m_needs;
    private readonly FoodCategoryProto[] m_foodCategories;
    private readonly List<Settlement> m_settlements = new List<Settlement>();

    public SettlementsManager(
        EntitiesManager entitiesManager,
        IEnumerable<PopNeedProto> needs,
        IEnumerable<FoodCategoryProto> foodCategories) {
        m_entitiesManager = entitiesManager;
        m_needs = needs.ToArray();
        m_foodCategories = foodCategories.ToArray();
    }

    public IReadOnlyList<Settlement> Settlements => m_settlements;

    /// <summary>
    /// The withheld workers of all settlements, as of the last UpdateWithheldWorkers.
    /// </summary>
    public int TotalWorkersWithheld { get; private set; }

    /// <summary>
    /// A block built on its own (neighbour null) starts a new settlement; one built next to a block joins its settlement.
    /// </summary>
    public SettlementSquareModule BuildSquare(SettlementSquareModule neighbour) {
        Settlement settlement = neighbour?.Owner;
        if (settlement is null) {
            settlement = new Settlement(this, m_needs, m_foodCategories);
            m_settlements.Add(settlement);
        }

        var square = new SettlementSquareModule();
        settlement.Add(square);
        m_entitiesManager.Add(square);
        return square;
    }

    public T BuildModule<T>(T module, SettlementSquareModule square) where T : SettlementModule {
        module.Square = square;
        square.Owner.Add(module);
        m_entitiesManager.Add(module);
        return module;
    }

    /// <summary>
    /// A settlement whose last block goes is taken out of the game.
    /// </summary>
    public void Demolish(SettlementEntity entity) {
        Settlement settlement = entity.Owner;
        settlement.Remove(entity);
        if (settlement.SquareModules.Count == 0) {
            m_settlements.Remove(settlement);
        }

        m_entitiesManager.Remove(entity);
    }

    public void SimulateDay() {
        foreach (Settlement settlement in m_settlements) {
            settlement.RecordDay();
        }
    }

    public void RecalculateValues() {
        foreach (Settlement settlement in m_settlements) {
            settlement.RecalculateValues();
        }
    }

    public void UpdateWithheldWorkers() {
        TotalWorkersWithheld = m_settlements.Sum(settlement => settlement.NumberOfWorkersWithheld);
    }

    internal void Remove(Settlement settlement) => m_settlements.Remove(settlement);
}
