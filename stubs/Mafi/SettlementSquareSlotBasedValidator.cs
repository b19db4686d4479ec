// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Validators;

namespace Mafi.Core.Buildings.Settlements;

/// <summary>
/// Decides whether a City Block may be removed, from the number of modules attached to each block.
/// </summary>
public sealed class SettlementSquareSlotBasedValidator {
    private readonly Dict<ISettlementSquareModule, int> m_attachedSlots = new Dict<ISettlementSquareModule, int>();

    public SettlementSquareSlotBasedValidator(IEntitiesManager entitiesManager) {
        ((Event<IStaticEntity>)entitiesManager.StaticEntityAdded).AddNonSaveable(this, OnStaticEntityAdded);
        ((Event<IStaticEntity>)entitiesManager.StaticEntityRemoved).AddNonSaveable(this, OnStaticEntityRemoved);
    }

    /// <summary>
    /// Refuses a block with modules attached, and one whose settlement holds other blocks: no positions are kept, so
    /// any such removal might split the network. Not inlined, so that a patch of it holds for every caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public EntityValidationResult CanRemove(ISettlementSquareModule square, EntityRemoveReason reason) {
        if (m_attachedSlots[square] > 0) {
            return EntityValidationResult.CreateError(Tr.RemovalError__HousingHasModuleAttached);
        }

        if (square.Settlement.Value.SquareModules.Count > 1) {
            return EntityValidationResult.CreateError(Tr.RemovalError__NotContiguous);
        }

        return EntityValidationResult.Success;
    }

    private void OnStaticEntityAdded(IStaticEntity entity) {
        if (entity is ISettlementSquareModule square) {
            m_attachedSlots.Add(square, 0);
        } else if (entity is SettlementModule module) {
            m_attachedSlots[module.Square]++;
        }
    }

    private void OnStaticEntityRemoved(IStaticEntity entity) {
        if (entity is ISettlementSquareModule square) {
            m_attachedSlots.Remove(square);
        } else if (entity is SettlementModule module) {
            m_attachedSlots[module.Square]--;
        }
    }
}
