/*
 * Installs and removes one Harmony instance for every patch class in the assembly, and supplies a
 * prefix that replaces the City Block removal check. The prefix reads the validator's private
 * attached-slot dictionary, refuses removal while any slot is filled, and reports an error when
 * the block is null or not indexed. It always skips the original method, so its result is final.
 */
using System;
using System.Reflection;

using HarmonyLib;

using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Validators;

namespace COISkylines;

/// <summary>
/// Harmony ownership for the settlement removal guards.
/// </summary>
internal static class SettlementRemovalPatches {
    private const string HarmonyId = "ralsaVik.CSL-Linked-Cities.removal-contiguity";
    private static Harmony? s_harmony;

    /// <summary>
    /// Repeated calls do nothing once patched; if patching throws, partial patches are undone and
    /// the field reset so a later call can retry.
    /// </summary>
    public static void Apply() {
        if (s_harmony is not null) {
            return;
        }

        s_harmony = new Harmony(HarmonyId);
        try {
            s_harmony.PatchAll(typeof(SettlementRemovalPatches).Assembly);
        } catch {
            s_harmony.UnpatchAll(HarmonyId);
            s_harmony = null;
            throw;
        }
    }

    /// <summary>
    /// Harmless when Apply never succeeded, because the null check skips unpatching.
    /// </summary>
    public static void Remove() {
        s_harmony?.UnpatchAll(HarmonyId);
        s_harmony = null;
    }
}

/// <summary>
/// Blocks removal of a City Block while modules are still attached to it.
/// </summary>
[HarmonyPatch]
internal static class SettlementSquareCanRemovePatch {
    private const string ValidatorTypeName = "Mafi.Core.Buildings.Settlements.SettlementSquareSlotBasedValidator";

    /// <summary>
    /// The validator type is found by name at runtime; a missing type or overload throws, which
    /// makes Apply roll back.
    /// </summary>
    private static MethodBase TargetMethod() {
        Type validator = AccessTools.TypeByName(ValidatorTypeName)
            ?? throw new TypeLoadException(ValidatorTypeName);
        return AccessTools.Method(
                validator,
                "CanRemove",
                new[] { typeof(ISettlementSquareModule), typeof(EntityRemoveReason) },
                null)
            ?? throw new MissingMethodException(ValidatorTypeName, "CanRemove(ISettlementSquareModule, EntityRemoveReason)");
    }


    /// <summary>
    /// Returning false in every branch means the original CanRemove never runs.
    /// </summary>
    private static bool Prefix(
        [HarmonyArgument(0)] ISettlementSquareModule square,
        ref EntityValidationResult __result,
        Mafi.Collections.Dict<ISettlementSquareModule, int> ___m_attachedSlots) {
        if (square is null) {
            ModLog.Error("Removal validator received a null City Block.");
            __result = CreateInternalStateError();
            return false;
        }

        if (!___m_attachedSlots.TryGetValue(square, out int filledSlots)) {
            ModLog.Error("Removal validator could not find the target City Block in its attached-slot index.");
            __result = CreateInternalStateError();
            return false;
        }

        // Two filled slots block removal with the module-attached error, while zero filled slots
        // allow it.
        if (filledSlots > 0) {
            __result = EntityValidationResult.CreateError(
                AsFormatted(Mafi.Core.Tr.RemovalError__HousingHasModuleAttached));
            return false;
        }

        __result = EntityValidationResult.Success;
        return false;
    }

    private static EntityValidationResult CreateInternalStateError() {
        return EntityValidationResult.CreateError(
            AsFormatted(Mafi.Core.Tr.RemovalError__NotContiguous));
    }

    /// <summary>
    /// Relies on an implicit conversion from LocStr to LocStrFormatted.
    /// </summary>
    private static Mafi.Localization.LocStrFormatted AsFormatted(Mafi.Localization.LocStr value) {
        return value;
    }
}
