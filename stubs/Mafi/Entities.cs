// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System.Collections.Generic;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.Entities;

public readonly struct EntityId {
    public EntityId(int value) {
        Value = value;
    }

    public int Value { get; }
}

public interface IEntity {
    EntityId Id { get; }
}

public enum EntityRemoveReason {
    Remove,
}

public interface IEntitiesManager {
    IEvent<IStaticEntity> StaticEntityAdded { get; }

    IEvent<IStaticEntity> StaticEntityRemoved { get; }
}

/// <summary>
/// Gives every entity built the next id, keeps it by that id and announces it as it comes and goes.
/// </summary>
public sealed class EntitiesManager : IEntitiesManager {
    private readonly Event<IStaticEntity> m_staticEntityAdded = new Event<IStaticEntity>();
    private readonly Event<IStaticEntity> m_staticEntityRemoved = new Event<IStaticEntity>();
    private readonly Dictionary<int, StaticEntity> m_entities = new Dictionary<int, StaticEntity>();
    private int m_lastId;

    public IEvent<IStaticEntity> StaticEntityAdded => m_staticEntityAdded;

    public IEvent<IStaticEntity> StaticEntityRemoved => m_staticEntityRemoved;

    public bool TryGetEntity(int id, out StaticEntity entity) => m_entities.TryGetValue(id, out entity);

    public void Add(StaticEntity entity) {
        entity.Id = new EntityId(++m_lastId);
        m_entities.Add(entity.Id.Value, entity);
        m_staticEntityAdded.Invoke(entity);
    }

    public void Remove(StaticEntity entity) {
        m_entities.Remove(entity.Id.Value);
        m_staticEntityRemoved.Invoke(entity);
    }
}
