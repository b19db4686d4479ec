/*
 * Merges every settlement network into a single one and restores the per-settlement accounting
 * that the engine's merge clears. SettlementNetworkController subscribes to four host events:
 * entity added, entity removed, new month and post-command-processing update. The first three only
 * set flags, and the merge runs from the post-command update while the dirty flag is set. Each
 * merge sorts the networks into a deterministic order, validates their cross-references, captures
 * totals and SettlementCarryoverState from all of them, calls MergeIn into the first, writes the
 * carried-over fields back by reflection, and then verifies the result. Start subscribes only
 * after SettlementCarryoverState.IsSupported passes, and any later failure disables merging for
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Simulation;

namespace COISkylines
{
    /// <summary>
    /// Owns the host event subscriptions and merges all settlement networks into one at safe update points.
    /// </summary>
    sealed class SettlementNetworkController : IDisposable
    {
        private readonly SettlementsManager m_settlementsManager;
        private readonly IEntitiesManager m_entitiesManager;
        private readonly ICalendar m_calendar;
        private readonly ISimLoopEvents m_simLoopEvents;
        /// <summary>
        /// The four host events are downcast to Mafi.Event in the constructor so the non-saveable
        /// subscription methods are available. If any of them has a different type, the constructor
        /// throws before anything is subscribed.
        /// </summary>
        private readonly Event<IStaticEntity> m_staticEntityAddedEvent;
        private readonly Event<IStaticEntity> m_staticEntityRemovedEvent;
        private readonly Event m_newMonthEvent;
        private readonly Event m_updateAfterCmdProcEvent;

        /// <summary>
        /// Cleared permanently when reflected fields are missing, when validation fails or when a
        /// merge throws. After that, OnSafeUpdate does nothing for the rest of the session.
        /// </summary>
        private bool m_runtimeSupported = true;
        private bool m_subscribed;
        /// <summary>
        /// Set by Start and by the square-module and month events. It is cleared when an attempt
        /// begins, so a burst of events leads to at most one attempt per update.
        /// </summary>
        private bool m_dirty;
        private bool m_disposed;
        /// <summary>
        /// Guards OnSafeUpdate so that no merge starts while MergeIn and the recalculation are
        /// running.
        /// </summary>
        private bool m_isMerging;
        /// <summary>
        /// Blocks all attempts after a deferral until OnNewMonth fires. OnNewMonth then sets the
        /// next flag, which lets one attempt skip the history check, and a fully verified merge
        /// clears it again.
        /// </summary>
        private bool m_waitingForMonthBoundary;
        private bool m_monthBoundaryReachedForPendingConversion;

        public SettlementNetworkController(
            SettlementsManager settlementsManager,
            IEntitiesManager entitiesManager,
            ICalendar calendar,
            ISimLoopEvents simLoopEvents)
        {
            m_settlementsManager = settlementsManager ?? throw new ArgumentNullException(nameof(settlementsManager));
            m_entitiesManager = entitiesManager ?? throw new ArgumentNullException(nameof(entitiesManager));
            m_calendar = calendar ?? throw new ArgumentNullException(nameof(calendar));
            m_simLoopEvents = simLoopEvents ?? throw new ArgumentNullException(nameof(simLoopEvents));
            m_staticEntityAddedEvent = m_entitiesManager.StaticEntityAdded as Event<IStaticEntity>
                ?? throw new InvalidOperationException("StaticEntityAdded is not backed by Mafi.Event.");
            m_staticEntityRemovedEvent = m_entitiesManager.StaticEntityRemoved as Event<IStaticEntity>
                ?? throw new InvalidOperationException("StaticEntityRemoved is not backed by Mafi.Event.");
            m_newMonthEvent = m_calendar.NewMonth as Event
                ?? throw new InvalidOperationException("NewMonth is not backed by Mafi.Event.");
            m_updateAfterCmdProcEvent = m_simLoopEvents.UpdateAfterCmdProc as Event
                ?? throw new InvalidOperationException("UpdateAfterCmdProc is not backed by Mafi.Event.");
        }

        public void Start(bool gameWasLoaded)
        {
            ThrowIfDisposed();
            // If any reflected field is missing, nothing is subscribed and the controller stays
            // inert, so Dispose has no subscriptions to remove.
            if (!SettlementCarryoverState.IsSupported(out string unsupportedReason))
            {
                m_runtimeSupported = false;
                ModLog.Error(unsupportedReason);
                return;
            }

            m_staticEntityAddedEvent.AddNonSaveable(this, OnStaticEntityAdded);
            m_staticEntityRemovedEvent.AddNonSaveable(this, OnStaticEntityRemoved);
            m_newMonthEvent.AddNonSaveable(this, OnNewMonth);
            m_updateAfterCmdProcEvent.AddNonSaveable(this, OnSafeUpdate);
            m_subscribed = true;
            // Marking the controller dirty forces one check on the first safe update, which covers
            // networks that already exist when the controller starts.
            m_dirty = true;
        }

        public void Dispose()
        {
            // Dispose can be called more than once. After it runs, OnSafeUpdate also returns early
            // through the m_disposed check.
            if (m_disposed)
            {
                return;
            }

            if (m_subscribed)
            {
                m_staticEntityAddedEvent.RemoveNonSaveable(this, OnStaticEntityAdded);
                m_staticEntityRemovedEvent.RemoveNonSaveable(this, OnStaticEntityRemoved);
                m_newMonthEvent.RemoveNonSaveable(this, OnNewMonth);
                m_updateAfterCmdProcEvent.RemoveNonSaveable(this, OnSafeUpdate);
                m_subscribed = false;
            }

            m_dirty = false;
            m_disposed = true;
        }

        private void OnStaticEntityAdded(IStaticEntity entity)
        {
            // Only square-module additions and removals mark the networks for another check. Other
            // static entities are ignored.
            if (entity is ISettlementSquareModule)
            {
                m_dirty = true;
            }
        }

        private void OnStaticEntityRemoved(IStaticEntity entity)
        {
            if (entity is ISettlementSquareModule)
            {
                m_dirty = true;
            }
        }

        private void OnNewMonth()
        {
            // A month boundary matters only while a merge is deferred. Otherwise the event is
            // ignored.
            if (!m_waitingForMonthBoundary)
            {
                return;
            }

            m_waitingForMonthBoundary = false;
            m_monthBoundaryReachedForPendingConversion = true;
            m_dirty = true;
        }

        private void OnSafeUpdate()
        {
            // Every condition must be clear before an attempt starts: merging is supported, the
            // controller is not disposed, no merge is in progress, something changed, and no
            // deferral is pending.
            if (!m_runtimeSupported || m_disposed || m_isMerging || !m_dirty || m_waitingForMonthBoundary)
            {
                return;
            }

            // The flag is cleared before the attempt, so square-module events raised during the
            // merge mark the networks dirty again for a later check.
            m_dirty = false;
            try
            {
                TryCoalesceSettlements();
            }
            catch (Exception exception)
            {
                // Never retry a potentially inconsistent in-memory mutation. Disabling future automatic merges is
                // the least destructive outcome and prevents repeated exceptions from the frame-end host event.
                m_runtimeSupported = false;
                ModLog.Exception(exception, "Settlement merge failed. Further automatic merges are disabled for this game session.");
            }
        }

        private void TryCoalesceSettlements()
        {
            // The game returns the live manager collection. Take one explicit snapshot, then re-read it after the
            // complete merge.
            var settlements = GetSettlementsInStableOrder();
            // With zero or one network there is nothing to merge. This is also the path after a
            // successful merge, because only one network remains.
            if (settlements.Count <= 1)
            {
                return;
            }

            if (!ValidatePreconditions(settlements, out string validationError))
            {
                // Validation runs before any mutation. On failure, the separate networks stay as
                // they are and merging is disabled.
                m_runtimeSupported = false;
                ModLog.Error("Pre-merge validation failed: " + validationError + ". No settlement was changed.");
                return;
            }

            // Because of the sort, the survivor is the network that owns the square module with
            // the lowest entity ID.
            var survivor = settlements[0];

            // Secondary settlements with monthly history are merged only after the next month boundary.
            if (!m_monthBoundaryReachedForPendingConversion && SecondarySettlementsHaveMonthlyHistory(settlements))
            {
                // For example, with three networks where the second has a daily record on any need
                // or food group, the attempt stops here. m_dirty is already false, so nothing
                // retries until OnNewMonth sets both the dirty flag and the one-time bypass.
                m_waitingForMonthBoundary = true;
                ModLog.Warning("Found " + settlements.Count.ToString()
                    + " mature settlement networks with active monthly history. Their first merge is deferred until"
                    + " the next in-game month boundary to preserve health and Unity.");
                return;
            }

            // Snapshot totals before the swap. MergeIn consumes/detaches one or more secondary settlement networks,
            // so it must not be invoked again on a stale object merely to collect carryover fields afterwards.
            var preMergeSnapshot = SettlementNetworkSnapshot.Capture(settlements);
            // Both captures read every network, the survivor included, so the totals and carryover
            // values cover the whole set.
            var carryoverState = SettlementCarryoverState.Capture(settlements);

            m_isMerging = true;
            try
            {
                // Reuse the engine's pool/granary/service/hospital/food-module relationship updates.
                for (int index = 1; index < settlements.Count; index++)
                {
                    // Each secondary network is merged into the same survivor, in sorted order.
                    survivor.MergeIn(settlements[index]);
                }

                // Restore accounting after MergeIn: the game clears per-settlement caches and history while
                // transferring services and networks.
                carryoverState.ApplyTo(survivor);

                // Let Mafi recompute derived settlement values and withheld workers.
                m_settlementsManager.RecalculateValues();
                m_settlementsManager.UpdateWithheldWorkers();
            }
            finally
            {
                // Resetting the flag in finally keeps an exception from MergeIn from leaving it
                // set. The catch in OnSafeUpdate then disables merging.
                m_isMerging = false;
            }

            // The post-merge checks read the manager again, so they see whatever MergeIn and the
            // recalculation left behind.
            var postMergeSettlements = GetSettlementsInStableOrder();
            var postMergeSnapshot = SettlementNetworkSnapshot.Capture(postMergeSettlements);
            // Each of the three checks throws rather than returning, so a failure is reported
            // through OnSafeUpdate's catch and also disables further merges.
            if (postMergeSettlements.Count != 1)
            {
                throw new InvalidOperationException("Expected exactly one settlement after merge, found " + postMergeSettlements.Count.ToString() + ".");
            }
            if (!preMergeSnapshot.HasSameGameplayTotalsAs(postMergeSnapshot, out string totalsMismatch))
            {
                throw new InvalidOperationException("Post-merge totals do not match: " + totalsMismatch + ".");
            }
            if (!ValidateSingleNetwork(postMergeSettlements[0], out string postMergeValidationError))
            {
                throw new InvalidOperationException("Post-merge reference validation failed: " + postMergeValidationError);
            }
            // The one-time bypass is cleared only after every check passes, so a later deferral
            // needs a fresh month boundary.
            m_monthBoundaryReachedForPendingConversion = false;
        }

        private List<Settlement> GetSettlementsInStableOrder()
        {
            var result = new List<Settlement>(m_settlementsManager.Settlements);

            // The host returns entities from an unordered lookup. Sorting by the stable entity ID of each
            // settlement's lowest-owned square makes every save/load consolidate the same deterministic survivor.
            result.Sort(CompareSettlements);
            return result;
        }

        private static int CompareSettlements(Settlement left, Settlement right)
            => GetLowestSquareEntityId(left).CompareTo(GetLowestSquareEntityId(right));

        private static int GetLowestSquareEntityId(Settlement settlement)
        {
            // Starting at int.MaxValue makes a network with no IEntity squares sort last. For
            // example, networks whose lowest square IDs are 42 and 17 sort as 17, 42, so the
            // second becomes the survivor. List.Sort is not stable, so tied networks have no
            // defined order.
            int lowest = int.MaxValue;
            foreach (var module in settlement.SquareModules)
            {
                if (module is IEntity entity)
                {
                    lowest = Math.Min(lowest, entity.Id.Value);
                }
            }
            return lowest;
        }

        private static bool SecondarySettlementsHaveMonthlyHistory(IReadOnlyList<Settlement> settlements)
        {
            // Index 0 is skipped, so only the secondaries count. Any daily record on any need or
            // food group of any secondary counts as history.
            for (int index = 1; index < settlements.Count; index++)
            {
                var settlement = settlements[index];
                foreach (var need in settlement.AllNeeds)
                {
                    if (need.DailyRecords.Count > 0)
                    {
                        return true;
                    }
                }
                foreach (var foodGroup in settlement.FoodTypesMap.Values)
                {
                    if (foodGroup.DailyRecords.Count > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool ValidatePreconditions(IReadOnlyList<Settlement> settlements, out string error)
        {
            if (settlements.Count == 0)
            {
                error = "no settlements were provided";
                return false;
            }

            // The ID sets span all networks, so a square or service entity listed by two networks
            // is rejected, as is one listed twice within the same network.
            var squareEntityIds = new HashSet<int>();
            var serviceEntityIds = new HashSet<int>();
            for (int settlementIndex = 0; settlementIndex < settlements.Count; settlementIndex++)
            {
                var settlement = settlements[settlementIndex];
                if (settlement == null)
                {
                    error = "settlement " + settlementIndex.ToString() + " is null";
                    return false;
                }
                if (settlement.SquareModules.Count == 0)
                {
                    error = "settlement " + settlementIndex.ToString() + " has no square modules";
                    return false;
                }

                foreach (var module in settlement.SquareModules)
                {
                    if (!(module is IEntity entity))
                    {
                        error = "a square module is not an IEntity";
                        return false;
                    }
                    if (!squareEntityIds.Add(entity.Id.Value))
                    {
                        error = "square entity " + entity.Id.Value.ToString() + " appears in more than one settlement";
                        return false;
                    }
                    // Each square must point back to the network that lists it. An unset
                    // Settlement also fails.
                    if (!module.Settlement.HasValue || module.Settlement.Value != settlement)
                    {
                        error = "square entity " + entity.Id.Value.ToString() + " points to a different settlement";
                        return false;
                    }
                }

                foreach (var need in settlement.AllNeeds)
                {
                    foreach (var provider in need.ModulesProvidingTheNeed)
                    {
                        IEntity entity = provider;
                        if (entity == null)
                        {
                            error = "a service module is not an IEntity";
                            return false;
                        }
                        if (!serviceEntityIds.Add(entity.Id.Value))
                        {
                            error = "service entity " + entity.Id.Value.ToString() + " appears more than once";
                            return false;
                        }

                        // ServicePointsToSettlement recognises only three concrete module types. A
                        // provider of any other type fails validation.
                        if (!ServicePointsToSettlement(provider, settlement))
                        {
                            error = "service entity " + entity.Id.Value.ToString() + " points to a different settlement";
                            return false;
                        }
                    }
                }

                foreach (var foodModule in settlement.AllFoodModules)
                {
                    // Food modules and hospitals are checked only for their back-reference, not
                    // for duplicates across networks.
                    if (foodModule.Settlement != settlement)
                    {
                        error = "food module " + foodModule.Id.Value.ToString() + " points to a different settlement";
                        return false;
                    }
                }

                foreach (var hospital in settlement.AllHospitals)
                {
                    if (!hospital.Settlement.HasValue || hospital.Settlement.Value != settlement)
                    {
                        error = "hospital " + hospital.Id.Value.ToString() + " points to a different settlement";
                        return false;
                    }
                }
            }

            var first = settlements[0];
            // Every secondary network is compared with the first network, not with each other.
            for (int index = 1; index < settlements.Count; index++)
            {
                if (!HaveMatchingNeeds(first, settlements[index]))
                {
                    error = "settlements do not contain identical need prototypes";
                    return false;
                }
            }

            error = null;
            return true;
        }

        private static bool ServicePointsToSettlement(ISettlementServiceModule module, Settlement settlement)
        {
            // The three module types expose their settlement differently: the service module as an
            // optional value that must be set, and the ISP module and transformer as direct
            // references.
            if (module is SettlementServiceModule serviceModule)
            {
                return serviceModule.Settlement.HasValue && serviceModule.Settlement.Value == settlement;
            }
            if (module is SettlementIspModule ispModule)
            {
                return ispModule.Settlement == settlement;
            }
            if (module is SettlementTransformer transformer)
            {
                return transformer.Settlement == settlement;
            }
            return false;
        }

        private static bool HaveMatchingNeeds(Settlement left, Settlement right)
        {
            // The result is true only if every prototype in right is found among left's needs and
            // both counts agree. For example, left {A,B} and right {B,A} give 2 and 2 with both
            // found, so true. Right {A} gives 1 against 2, so false.
            int leftCount = 0;
            foreach (var _ in left.AllNeeds)
            {
                leftCount++;
            }

            int rightCount = 0;
            foreach (var rightNeed in right.AllNeeds)
            {
                rightCount++;
                bool found = false;
                foreach (var leftNeed in left.AllNeeds)
                {
                    if (leftNeed.Proto == rightNeed.Proto)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    return false;
                }
            }

            return leftCount == rightCount;
        }

        private static bool ValidateSingleNetwork(Settlement settlement, out string error)
        {
            // Reuses the pre-merge checks on a one-element list, so the survivor's squares,
            // services, food modules and hospitals must all point to it. The need comparison loop
            // does nothing with a single entry.
            var oneSettlement = new List<Settlement> { settlement };
            if (!ValidatePreconditions(oneSettlement, out error))
            {
                return false;
            }
            error = null;
            return true;
        }

        private void ThrowIfDisposed()
        {
            // Only Start calls this. The event handlers check m_disposed themselves and return
            // instead of throwing.
            if (m_disposed)
            {
                throw new ObjectDisposedException(nameof(SettlementNetworkController));
            }
        }
    }

    /// <summary>
    /// Captures only gameplay state needed after MergeIn and detects/caches reflection support before any mutation.
    /// </summary>
    sealed class SettlementCarryoverState
    {
        /// <summary>
        /// Searches both public and non-public instance fields, but only those of Settlement.
        /// </summary>
        private const BindingFlags InstanceFieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Each field is resolved once, when the type is first used. A missing name yields null
        /// instead of throwing, and IsSupported reports it before any merge reads or writes the
        /// fields.
        /// </summary>
        private static readonly FieldInfo s_foodDebtDuration = FindField("<FoodDebtDuration>k__BackingField");
        private static readonly FieldInfo s_foodDebtPopDays = FindField("<NonSatisfiedFoodDebtDaysPops>k__BackingField");
        private static readonly FieldInfo s_workersWithheld = FindField("<NumberOfWorkersWithheld>k__BackingField");
        private static readonly FieldInfo s_monthsOfFood = FindField("<MonthsOfFood>k__BackingField");
        private static readonly FieldInfo s_foodHealthAccumulator = FindField("m_foodCategoriesSatisfactionSumPerMonth");
        private static readonly FieldInfo s_healthcareAccumulator = FindField("m_healthcareSumLastMonth");
        private static readonly FieldInfo s_wasteHealthAccumulator = FindField("m_healthPenaltySumThisMonth");
        private static readonly FieldInfo s_recyclingBuffers = FindField("m_recyclingBuffers");
        private static readonly FieldInfo s_recyclingBuffersCache = FindField("m_recyclingBuffersCache");

        /// <summary>
        /// Add builds these aggregates: population-days, withheld workers and the three Percent
        /// accumulators are summed, food debt duration keeps the maximum, and months of food keeps
        /// the minimum.
        /// </summary>
        private int m_foodDebtPopDays;
        private int m_workersWithheld;
        /// <summary>
        /// int.MaxValue means nothing has been captured yet, so the first Math.Min in Add takes the
        /// settlement's own value. For example, values 5 and 3 leave 3.
        /// </summary>
        private int m_monthsOfFood = int.MaxValue;
        private Duration m_foodDebtDuration = Duration.Zero;
        private Percent m_foodHealthAccumulator = Percent.Zero;
        private Percent m_healthcareAccumulator = Percent.Zero;
        private Percent m_wasteHealthAccumulator = Percent.Zero;
        /// <summary>
        /// Recycling amounts are summed per product across all captured networks.
        /// </summary>
        private readonly Dictionary<ProductProto, PartialQuantityLarge> m_recyclingByProduct = new Dictionary<ProductProto, PartialQuantityLarge>();

        private SettlementCarryoverState()
        {
        }

        public static bool IsSupported(out string error)
        {
            // Every field is checked, so the error names all missing fields at once instead of
            // only the first.
            var missing = new List<string>();
            AddMissing(missing, s_foodDebtDuration, "food debt duration");
            AddMissing(missing, s_foodDebtPopDays, "food debt population-days");
            AddMissing(missing, s_workersWithheld, "withheld workers");
            AddMissing(missing, s_monthsOfFood, "months of food");
            AddMissing(missing, s_foodHealthAccumulator, "food health accumulator");
            AddMissing(missing, s_healthcareAccumulator, "healthcare accumulator");
            AddMissing(missing, s_wasteHealthAccumulator, "waste health accumulator");
            AddMissing(missing, s_recyclingBuffers, "recycling buffers");
            AddMissing(missing, s_recyclingBuffersCache, "recycling buffer cache");

            if (missing.Count == 0)
            {
                error = null;
                return true;
            }
            error = "The installed game assembly is missing required fields: " + string.Join(", ", missing)
                + ". No settlements will be merged.";
            return false;
        }

        public static SettlementCarryoverState Capture(IReadOnlyList<Settlement> settlements)
        {
            if (settlements == null)
            {
                throw new ArgumentNullException(nameof(settlements));
            }

            // The survivor is included in the capture, so its own values count alongside those of
            // the secondaries.
            var result = new SettlementCarryoverState();
            for (int index = 0; index < settlements.Count; index++)
            {
                result.Add(settlements[index]);
            }
            return result;
        }

        public void ApplyTo(Settlement settlement)
        {
            if (settlement == null)
            {
                throw new ArgumentNullException(nameof(settlement));
            }

            // These writes overwrite whatever MergeIn left on the survivor. RecalculateValues and
            // UpdateWithheldWorkers run only after this call returns.
            SetValue(s_foodDebtDuration, settlement, m_foodDebtDuration);
            SetValue(s_foodDebtPopDays, settlement, m_foodDebtPopDays);
            SetValue(s_workersWithheld, settlement, m_workersWithheld);
            // Without any captured value, fall back to 99 months of food.
            SetValue(s_monthsOfFood, settlement, m_monthsOfFood == int.MaxValue ? 99 : m_monthsOfFood);
            SetValue(s_foodHealthAccumulator, settlement, m_foodHealthAccumulator);
            SetValue(s_healthcareAccumulator, settlement, m_healthcareAccumulator);
            SetValue(s_wasteHealthAccumulator, settlement, m_wasteHealthAccumulator);

            var recycling = GetValue<Dict<ProductProto, PartialQuantityLarge>>(s_recyclingBuffers, settlement);
            // The survivor's buffer dictionary is cleared and refilled, so it ends up holding
            // exactly the per-product sums. Its own pre-merge amounts are already part of those
            // sums through Capture.
            recycling.Clear();
            foreach (var pair in m_recyclingByProduct)
            {
                recycling.Add(pair.Key, pair.Value);
            }

            // Clear the cache so no stale summed values from the consumed settlements remain.
            var recyclingCache = GetValue<Dict<ProductProto, PartialQuantityLarge>>(s_recyclingBuffersCache, settlement);
            recyclingCache.Clear();
        }

        private void Add(Settlement settlement)
        {
            if (settlement == null)
            {
                throw new InvalidOperationException("Settlement list contains a null value.");
            }

            Duration debtDuration = GetValue<Duration>(s_foodDebtDuration, settlement);
            // The longest debt duration is kept. For example, durations of 10 and 25 give 25.
            if (debtDuration > m_foodDebtDuration)
            {
                m_foodDebtDuration = debtDuration;
            }

            // checked makes an int overflow throw. Capture runs before MergeIn, so the attempt
            // aborts before any network is mutated.
            m_foodDebtPopDays = checked(m_foodDebtPopDays + GetValue<int>(s_foodDebtPopDays, settlement));
            m_workersWithheld = checked(m_workersWithheld + GetValue<int>(s_workersWithheld, settlement));

            int months = GetValue<int>(s_monthsOfFood, settlement);
            // The lowest months-of-food value is the worst/most urgent state.
            m_monthsOfFood = Math.Min(m_monthsOfFood, months);

            // These are monthly health/unity accumulators, summed across all settlements.
            m_foodHealthAccumulator = m_foodHealthAccumulator + GetValue<Percent>(s_foodHealthAccumulator, settlement);
            m_healthcareAccumulator = m_healthcareAccumulator + GetValue<Percent>(s_healthcareAccumulator, settlement);
            m_wasteHealthAccumulator = m_wasteHealthAccumulator + GetValue<Percent>(s_wasteHealthAccumulator, settlement);

            var buffers = GetValue<Dict<ProductProto, PartialQuantityLarge>>(s_recyclingBuffers, settlement);
            foreach (var pair in buffers)
            {
                // A product present in several networks is added together. For example, 1.5 and 2
                // of the same product become 3.5.
                if (m_recyclingByProduct.TryGetValue(pair.Key, out PartialQuantityLarge existing))
                {
                    m_recyclingByProduct[pair.Key] = existing + pair.Value;
                }
                else
                {
                    m_recyclingByProduct.Add(pair.Key, pair.Value);
                }
            }
        }

        private static FieldInfo FindField(string name)
            => typeof(Settlement).GetField(name, InstanceFieldFlags);

        /// <summary>
        /// The cast throws if the stored value is not a T. That exception surfaces as a failed
        /// merge in OnSafeUpdate.
        /// </summary>
        private static T GetValue<T>(FieldInfo field, Settlement settlement)
            => (T)field.GetValue(settlement);

        /// <summary>
        /// FieldInfo.SetValue throws if T cannot be assigned to the field's declared type.
        /// </summary>
        private static void SetValue<T>(FieldInfo field, Settlement settlement, T value)
            => field.SetValue(settlement, value);

        private static void AddMissing(ICollection<string> missing, FieldInfo field, string description)
        {
            if (field == null)
            {
                missing.Add(description);
            }
        }
    }
}
