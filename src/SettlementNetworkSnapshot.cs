/*
 * Sums settlement statistics into one immutable-from-outside object and compares two such objects.
 * Capture walks a list of settlements once and adds each settlement's population, housing capacity
 * and module counts into the matching totals. HasSameGameplayTotalsAs then checks a second
 * snapshot total by total and names the first one that differs. ToString and Difference turn the
 * numbers into readable text.
 */
using System;
using System.Collections.Generic;

using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Settlements;

namespace COISkylines;

/// <summary>
/// Aggregate settlement totals across all settlements.
/// </summary>
internal sealed class SettlementNetworkSnapshot {
    public int SettlementCount { get; private set; }
    public int Population { get; private set; }
    public int HousingCapacity { get; private set; }
    public int Squares { get; private set; }
    public int HousingModules { get; private set; }
    public int GenericServiceModules { get; private set; }
    public int FoodModules { get; private set; }
    public int Hospitals { get; private set; }
    public int LandfillModules { get; private set; }
    public int BioWasteModules { get; private set; }
    public int RecyclablesModules { get; private set; }

    /// <summary>
    /// Throws on a null list, while an empty list yields a snapshot whose totals are all zero.
    /// </summary>
    public static SettlementNetworkSnapshot Capture(IReadOnlyList<Settlement> settlements) {
        if (settlements is null) {
            throw new ArgumentNullException(nameof(settlements));
        }

        // SettlementCount comes straight from the list length rather than from the loop, so it is
        // set even when the list is empty.
        var snapshot = new SettlementNetworkSnapshot { SettlementCount = settlements.Count };
        for (int settlementIndex = 0; settlementIndex < settlements.Count; settlementIndex++) {
            Settlement settlement = settlements[settlementIndex];
            // Every addition runs in a checked context, so a total that would pass int.MaxValue
            // throws OverflowException instead of wrapping to a negative number.
            checked {
                snapshot.Population += settlement.Population;
                snapshot.HousingCapacity += settlement.TotalHousingCapacity;
                snapshot.Squares += settlement.SquareModules.Count;
                snapshot.HousingModules += settlement.HousingModules.Count;
                // These collections are read through ICollectionWithCount to get their Count.
                snapshot.FoodModules += ((ICollectionWithCount)settlement.AllFoodModules).Count;
                snapshot.Hospitals += ((ICollectionWithCount)settlement.AllHospitals).Count;
                snapshot.LandfillModules += ((ICollectionWithCount)settlement.AllLandfillModules).Count;
                snapshot.BioWasteModules += ((ICollectionWithCount)settlement.BioWasteModules).Count;
                snapshot.RecyclablesModules += ((ICollectionWithCount)settlement.RecyclablesModules).Count;

                // Service modules are counted per need, so a module listed under two needs adds
                // two; for example, needs with 3 and 2 providing modules add 5.
                ImmutableArray<PopNeed>.Enumerator needs = settlement.AllNeeds.GetEnumerator();
                while (needs.MoveNext()) {
                    PopNeed need = needs.Current;
                    snapshot.GenericServiceModules += need.ModulesProvidingTheNeed.Count;
                }
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Returns true only when all ten gameplay totals match; SettlementCount is not compared, so
    /// snapshots with different settlement counts but equal totals still match.
    /// </summary>
    public bool HasSameGameplayTotalsAs(SettlementNetworkSnapshot? other, out string? mismatch) {
        if (other is null) {
            mismatch = "after snapshot is null";
            return false;
        }

        // Totals are checked in a fixed order and only the first mismatch is reported, so a later
        // difference stays hidden until earlier ones agree.
        if (Population != other.Population) {
            mismatch = Difference(nameof(Population), Population, other.Population);
        } else if (HousingCapacity != other.HousingCapacity) {
            mismatch = Difference(nameof(HousingCapacity), HousingCapacity, other.HousingCapacity);
        } else if (Squares != other.Squares) {
            mismatch = Difference(nameof(Squares), Squares, other.Squares);
        } else if (HousingModules != other.HousingModules) {
            mismatch = Difference(nameof(HousingModules), HousingModules, other.HousingModules);
        } else if (GenericServiceModules != other.GenericServiceModules) {
            mismatch = Difference(nameof(GenericServiceModules), GenericServiceModules, other.GenericServiceModules);
        } else if (FoodModules != other.FoodModules) {
            mismatch = Difference(nameof(FoodModules), FoodModules, other.FoodModules);
        } else if (Hospitals != other.Hospitals) {
            mismatch = Difference(nameof(Hospitals), Hospitals, other.Hospitals);
        } else if (LandfillModules != other.LandfillModules) {
            mismatch = Difference(nameof(LandfillModules), LandfillModules, other.LandfillModules);
        } else if (BioWasteModules != other.BioWasteModules) {
            mismatch = Difference(nameof(BioWasteModules), BioWasteModules, other.BioWasteModules);
        } else if (RecyclablesModules != other.RecyclablesModules) {
            mismatch = Difference(nameof(RecyclablesModules), RecyclablesModules, other.RecyclablesModules);
        } else {
            // On success mismatch is cleared to null, so callers can log it only when the result
            // is false.
            mismatch = null;
            return true;
        }

        return false;
    }

    public override string ToString() {
        return $"settlements={SettlementCount}, population={Population}, capacity={HousingCapacity}, "
            + $"squares={Squares}, housing={HousingModules}, services={GenericServiceModules}, "
            + $"food={FoodModules}, hospitals={Hospitals}, landfill={LandfillModules}, "
            + $"biowaste={BioWasteModules}, recyclables={RecyclablesModules}";
    }

    /// <summary>
    /// For example, Population 120 before and 115 after gives "Population changed from 120 to 115".
    /// </summary>
    private static string Difference(string name, int before, int after) {
        return $"{name} changed from {before} to {after}";
    }
}
