// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
namespace Mafi.Core.Entities.Static;

public interface IStaticEntity : IEntity {
}

public abstract class StaticEntity : IStaticEntity {
    public EntityId Id { get; internal set; }
}
