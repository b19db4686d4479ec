// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using Mafi.Localization;

namespace Mafi.Core;

/// <summary>
/// The game's translated texts.
/// </summary>
public static class Tr {
    public static readonly LocStr RemovalError__HousingHasModuleAttached
        = new LocStr("Modules are still attached to this City Block.");

    public static readonly LocStr RemovalError__NotContiguous
        = new LocStr("Removing this City Block would split its settlement.");
}
