/*
 * Hooks the settlement-merging controller into the host game's mod lifecycle. Initialize applies
 * SettlementRemovalPatches, replaces any earlier controller with one built from the resolver's
 * settlement, entity, calendar and simulation-loop services, and starts it. Dispose undoes these
 * steps in reverse. ModLog prefixes every message with ModConstants.LogPrefix.
 */
using System;
using Mafi;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;

namespace COISkylines
{
    /// <summary>
    /// A conservative supplement for the game's built-in housing merge. The controller observes the settlement
    /// manager, but all gameplay resources and settlement lifetime stay in Mafi's state and simulation loops.
    /// </summary>
    public sealed class COISkylinesMod : IMod, IDisposable
    {
        /// <summary>
        /// Null until Initialize succeeds, and set back to null after disposal or a failed
        /// initialization so a second Dispose finds nothing to dispose.
        /// </summary>
        private SettlementNetworkController m_controller;

        public ModManifest Manifest { get; }

        public bool IsUiOnly => false;

        public Option<IConfig> ModConfig { get; }

        public ModJsonConfig JsonConfig { get; }

        public COISkylinesMod(ModManifest manifest)
        {
            Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            ModConfig = Option<IConfig>.None;
            JsonConfig = new ModJsonConfig(this);
        }

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
        {
        }

        public void EarlyInit(DependencyResolver resolver)
        {
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            try
            {
                SettlementRemovalPatches.Apply();
                // Disposing any previous controller first keeps a repeated Initialize from leaving
                // two sets of event subscriptions active.
                m_controller?.Dispose();
                m_controller = new SettlementNetworkController(
                    resolver.Resolve<SettlementsManager>(),
                    resolver.Resolve<IEntitiesManager>(),
                    resolver.Resolve<ICalendar>(),
                    resolver.Resolve<ISimLoopEvents>());
                m_controller.Start(gameWasLoaded);
            }
            catch (Exception exception)
            {
                // On any failure the partial setup is undone in reverse order, then the exception
                // is logged and rethrown so the host still sees it.
                m_controller?.Dispose();
                m_controller = null;
                SettlementRemovalPatches.Remove();
                ModLog.Exception(exception, "Initialization failed.");
                throw;
            }
        }

        public void MigrateJsonConfig(VersionSlim savedVersion, Mafi.Collections.Dict<string, object> savedValues)
        {
        }

        public void Dispose()
        {
            try
            {
                m_controller?.Dispose();
                m_controller = null;
                SettlementRemovalPatches.Remove();
            }
            catch (Exception exception)
            {
                // Teardown errors are logged and swallowed rather than propagated to the host.
                ModLog.Exception(exception, "Dispose failed.");
            }
        }
    }

    static class ModLog
    {
        public static void Warning(string message) => Log.Warning(ModConstants.LogPrefix + message);

        public static void Error(string message) => Log.Error(ModConstants.LogPrefix + message);

        /// <summary>
        /// A null exception is replaced with a placeholder so the underlying Log.Exception call
        /// always receives an exception object.
        /// </summary>
        public static void Exception(Exception exception, string message)
            => Log.Exception(exception ?? new Exception("Unknown exception."), ModConstants.LogPrefix + message);
    }
}
