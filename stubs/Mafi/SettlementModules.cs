// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System.Collections.Generic;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.Settlements;

/// <summary>
/// The City Block, which modules attach to.
/// </summary>
public interface ISettlementSquareModule {
    Option<Settlement> Settlement { get; }
}

public interface ISettlementServiceModule : IEntity {
}

public sealed class PopNeedProto : Proto {
    public PopNeedProto(string id) : base(id) {
    }
}

public sealed class FoodCategoryProto : Proto {
    public FoodCategoryProto(string id) : base(id) {
    }
}

/// <summary>
/// A need of a settlement's people, with the modules that provide it and one record a day of the people it served.
/// </summary>
public sealed class PopNeed {
    public PopNeed(PopNeedProto proto) {
        Proto = proto;
    }

    public PopNeedProto Proto { get; }

    public List<ISettlementServiceModule> ModulesProvidingTheNeed { get; } = new List<ISettlementServiceModule>();

    public List<int> DailyRecords { get; } = new List<int>();
}

/// <summary>
/// One food category of a settlement, with one record a day of the people it fed.
/// </summary>
public sealed class SettlementFoodGroup {
    public List<int> DailyRecords { get; } = new List<int>();
}

/// <summary>
/// A City Block or a module; Owner is the settlement that it belongs to.
/// </summary>
public abstract class SettlementEntity : StaticEntity {
    internal Settlement Owner { get; set; }
}

public sealed class SettlementSquareModule : SettlementEntity, ISettlementSquareModule {
    public Option<Settlement> Settlement => Owner;
}

/// <summary>
/// A module attached to one City Block, Square.
/// </summary>
public abstract class SettlementModule : SettlementEntity {
    public SettlementSquareModule Square { get; internal set; }
}

public sealed class SettlementHousingModule : SettlementModule {
    public SettlementHousingModule(int capacity, int population) {
        Capacity = capacity;
        Population = population;
    }

    public int Capacity { get; }

    public int Population { get; }
}

/// <summary>
/// A module that provides one need to its settlement.
/// </summary>
public abstract class SettlementNeedProvider : SettlementModule, ISettlementServiceModule {
    protected SettlementNeedProvider(PopNeedProto need) {
        Need = need;
    }

    public PopNeedProto Need { get; }
}

public sealed class SettlementServiceModule : SettlementNeedProvider {
    public SettlementServiceModule(PopNeedProto need) : base(need) {
    }

    public Option<Settlement> Settlement => Owner;
}

public sealed class SettlementIspModule : SettlementNeedProvider {
    public SettlementIspModule(PopNeedProto need) : base(need) {
    }

    public Settlement Settlement => Owner;
}

public sealed class SettlementTransformer : SettlementNeedProvider {
    public SettlementTransformer(PopNeedProto need) : base(need) {
    }

    public Settlement Settlement => Owner;
}

public sealed class SettlementFoodModule : SettlementModule {
    public Settlement Settlement => Owner;
}

public sealed class Hospital : SettlementModule {
    public Option<Settlement> Settlement => Owner;
}

public sealed class SettlementLandfillModule : SettlementModule {
}

public sealed class SettlementBioWasteModule : SettlementModule {
}

public sealed class SettlementRecyclablesModule : SettlementModule {
}
