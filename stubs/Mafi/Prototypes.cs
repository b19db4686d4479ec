// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
namespace Mafi.Core.Prototypes;

public sealed class ProtosDb {
}

/// <summary>
/// A prototype that the game defines once; compared by reference.
/// </summary>
public abstract class Proto {
    protected Proto(string id) {
        Id = id;
    }

    public string Id { get; }

    public override string ToString() => Id;
}
