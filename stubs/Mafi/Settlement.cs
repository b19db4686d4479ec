// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Products;

namespace Mafi.Core.Buildings.Settlements;

/// <summary>
/// A settlement network: its City Blocks, the modules attached to them, its needs and food, and its accounting.
/// </summary>
public sealed class Settlement {
    private const BindingFlags SavedFieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private readonly SettlementsManager m_manager;
    private readonly List<SettlementSquareModule> m_squares = new List<SettlementSquareModule>();
    private readonly List<SettlementModule> m_modules = new List<SettlementModule>();
    private readonly Dict<ProductProto, PartialQuantityLarge> m_recyclingBuffers = new Dict<ProductProto, PartialQuantityLarge>();
    private readonly Dict<ProductProto, PartialQuantityLarge> m_recyclingBuffersCache = new Dict<ProductProto, PartialQuantityLarge>();
    private Percent m_foodCategoriesSatisfactionSumPerMonth;
    private Percent m_healthcareSumLastMonth;
    private Percent m_healthPenaltySumThisMonth;

    internal Settlement(SettlementsManager manager, IEnumerable<PopNeedProto> needs, IEnumerable<FoodCategoryProto> foodCategories) {
        m_manager = manager;
        AllNeeds = new ImmutableArray<PopNeed>(needs.Select(proto => new PopNeed(proto)));
        foreach (FoodCategoryProto category in foodCategories) {
            FoodTypesMap.Add(category, new SettlementFoodGroup());
        }
    }

    public IReadOnlyList<ISettlementSquareModule> SquareModules => m_squares;

    public IReadOnlyList<SettlementHousingModule> HousingModules => ModulesOf<SettlementHousingModule>();

    public IEnumerable<SettlementFoodModule> AllFoodModules => ModulesOf<SettlementFoodModule>();

    public IEnumerable<Hospital> AllHospitals => ModulesOf<Hospital>();

    public IEnumerable<SettlementLandfillModule> AllLandfillModules => ModulesOf<SettlementLandfillModule>();

    public IEnumerable<SettlementBioWasteModule> BioWasteModules => ModulesOf<SettlementBioWasteModule>();

    public IEnumerable<SettlementRecyclablesModule> RecyclablesModules => ModulesOf<SettlementRecyclablesModule>();

    public ImmutableArray<PopNeed> AllNeeds { get; }

    public Dict<FoodCategoryProto, SettlementFoodGroup> FoodTypesMap { get; } = new Dict<FoodCategoryProto, SettlementFoodGroup>();

    public int Population => HousingModules.Sum(housing => housing.Population);

    public int TotalHousingCapacity => HousingModules.Sum(housing => housing.Capacity);

    public Duration FoodDebtDuration { get; private set; }

    public int NonSatisfiedFoodDebtDaysPops { get; private set; }

    public int NumberOfWorkersWithheld { get; private set; }

    public int MonthsOfFood { get; private set; }

    /// <summary>
    /// A member by the name that a saved game stores it under: a field, or the backing field of an auto-property.
    /// </summary>
    public object this[string savedName] {
        get => SavedField(savedName).GetValue(this);
        set => SavedField(savedName).SetValue(this, value);
    }

    /// <summary>
    /// Moves every block and module of other here, providers to the need of the same prototype, and takes other out
    /// of the game. Other's daily history is dropped; this settlement's carried accounting and caches start over, as
    /// on any transfer of buildings.
    /// </summary>
    public void MergeIn(Settlement other) {
        foreach (SettlementEntity entity in other.m_squares.Concat<SettlementEntity>(other.m_modules)) {
            Add(entity);
        }

        other.m_squares.Clear();
        other.m_modules.Clear();
        FoodDebtDuration = Duration.Zero;
        NonSatisfiedFoodDebtDaysPops = 0;
        NumberOfWorkersWithheld = 0;
        MonthsOfFood = 0;
        m_foodCategoriesSatisfactionSumPerMonth = Percent.Zero;
        m_healthcareSumLastMonth = Percent.Zero;
        m_healthPenaltySumThisMonth = Percent.Zero;
        m_recyclingBuffers.Clear();
        m_recyclingBuffersCache.Clear();
        m_manager.Remove(other);
    }

    internal void Add(SettlementEntity entity) {
        entity.Owner = this;
        if (entity is SettlementSquareModule square) {
            m_squares.Add(square);
            return;
        }

        m_modules.Add((SettlementModule)entity);
        if (entity is SettlementNeedProvider provider) {
            NeedOf(provider.Need).ModulesProvidingTheNeed.Add(provider);
        }
    }

    internal void Remove(SettlementEntity entity) {
        if (entity is SettlementSquareModule square) {
            m_squares.Remove(square);
            return;
        }

        m_modules.Remove((SettlementModule)entity);
        if (entity is SettlementNeedProvider provider) {
            NeedOf(provider.Need).ModulesProvidingTheNeed.Remove(provider);
        }
    }

    /// <summary>
    /// Records the people that each need and each food category served today.
    /// </summary>
    internal void RecordDay() {
        int population = Population;
        foreach (PopNeed need in AllNeeds) {
            need.DailyRecords.Add(need.ModulesProvidingTheNeed.Count > 0 ? population : 0);
        }

        bool fed = m_modules.OfType<SettlementFoodModule>().Any();
        foreach (SettlementFoodGroup group in FoodTypesMap.Values) {
            group.DailyRecords.Add(fed ? population : 0);
        }
    }

    internal void RecalculateValues() {
        m_recyclingBuffersCache.Clear();
        foreach (KeyValuePair<ProductProto, PartialQuantityLarge> pair in m_recyclingBuffers) {
            m_recyclingBuffersCache.Add(pair.Key, pair.Value);
        }
    }

    private PopNeed NeedOf(PopNeedProto proto) {
        foreach (PopNeed need in AllNeeds) {
            if (need.Proto == proto) {
                return need;
            }
        }

        throw new InvalidOperationException("The settlement has no need " + proto + ".");
    }

    private CountedList<T> ModulesOf<T>() where T : SettlementModule => new CountedList<T>(m_modules.OfType<T>());

    private static FieldInfo SavedField(string name)
        => typeof(Settlement).GetField(name, SavedFieldFlags)
            ?? typeof(Settlement).GetField("<" + name + ">k__BackingField", SavedFieldFlags)
            ?? throw new ArgumentException("A settlement saves no member " + name + ".", nameof(name));
}
