// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using Mafi.Collections;
using Mafi.Core.Game;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Mods;

/// <summary>
/// A mod as the game loads it: RegisterPrototypes, RegisterDependencies, EarlyInit, then Initialize.
/// </summary>
public interface IMod {
    ModManifest Manifest { get; }

    bool IsUiOnly { get; }

    Option<IConfig> ModConfig { get; }

    ModJsonConfig JsonConfig { get; }

    void RegisterPrototypes(ProtoRegistrator registrator);

    void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);

    void EarlyInit(DependencyResolver resolver);

    void Initialize(DependencyResolver resolver, bool gameWasLoaded);

    void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues);
}

public sealed class ModManifest {
}

public sealed class ModJsonConfig {
    public ModJsonConfig(IMod mod) {
        Mod = mod;
    }

    public IMod Mod { get; }
}

public sealed class ProtoRegistrator {
}
