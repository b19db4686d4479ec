// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System;
using System.Collections.Generic;

namespace Mafi;

/// <summary>
/// An optional reference: None holds no value.
/// </summary>
public readonly struct Option<T> where T : class {
    public static readonly Option<T> None = default;

    private readonly T m_value;

    public Option(T value) {
        m_value = value;
    }

    public bool HasValue => m_value is not null;

    public T Value => m_value ?? throw new InvalidOperationException("Option has no value.");

    public static implicit operator Option<T>(T value) => new Option<T>(value);
}

/// <summary>
/// The host's log, written to the console.
/// </summary>
public static class Log {
    public static void Warning(string message) => Console.WriteLine("[Warning] " + message);

    public static void Error(string message) => Console.WriteLine("[Error] " + message);

    public static void Exception(Exception exception, string message)
        => Console.WriteLine($"[Exception] {message} {exception.GetType().Name}: {exception.Message}");
}

/// <summary>
/// An event of the game; handlers are added through its concrete type, Event.
/// </summary>
public interface IEvent {
}

/// <summary>
/// An event of the game with one argument; handlers are added through its concrete type, Event&lt;T&gt;.
/// </summary>
public interface IEvent<T> {
}

/// <summary>
/// Handlers kept with their owners. A handler added or removed while the event runs counts from the next run.
/// </summary>
public abstract class EventBase<THandler> where THandler : Delegate {
    private readonly List<(object Owner, THandler Handler)> m_handlers = new List<(object Owner, THandler Handler)>();

    public void AddNonSaveable(object owner, THandler handler) => m_handlers.Add((owner, handler));

    public void RemoveNonSaveable(object owner, THandler handler) => m_handlers.Remove((owner, handler));

    protected (object Owner, THandler Handler)[] Snapshot() => m_handlers.ToArray();
}

public sealed class Event : EventBase<Action>, IEvent {
    public void Invoke() {
        foreach ((object _, Action handler) in Snapshot()) {
            handler();
        }
    }
}

public sealed class Event<T> : EventBase<Action<T>>, IEvent<T> {
    public void Invoke(T value) {
        foreach ((object _, Action<T> handler) in Snapshot()) {
            handler(value);
        }
    }
}

/// <summary>
/// Serves the game's services to mods by type.
/// </summary>
public sealed class DependencyResolver {
    private readonly object[] m_instances;

    public DependencyResolver(params object[] instances) {
        m_instances = instances;
    }

    public T Resolve<T>() {
        foreach (object instance in m_instances) {
            if (instance is T resolved) {
                return resolved;
            }
        }

        throw new InvalidOperationException("No dependency is registered for " + typeof(T).Name + ".");
    }
}

public sealed class DependencyResolverBuilder {
}

public readonly struct VersionSlim {
}

/// <summary>
/// A span of game time, in days.
/// </summary>
public readonly struct Duration {
    public static readonly Duration Zero = default;

    public Duration(int days) {
        Days = days;
    }

    public int Days { get; }

    public static bool operator >(Duration left, Duration right) => left.Days > right.Days;

    public static bool operator <(Duration left, Duration right) => left.Days < right.Days;

    public override string ToString() => Days + " days";
}

public readonly struct Percent {
    public static readonly Percent Zero = default;

    public Percent(decimal value) {
        Value = value;
    }

    public decimal Value { get; }

    public static Percent operator +(Percent left, Percent right) => new Percent(left.Value + right.Value);

    public override string ToString() => Value + "%";
}
