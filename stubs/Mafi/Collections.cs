// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System.Collections.Generic;

namespace Mafi.Collections;

public interface ICollectionWithCount {
    int Count { get; }
}

public class Dict<TKey, TValue> : Dictionary<TKey, TValue> {
}

public class CountedList<T> : List<T>, ICollectionWithCount {
    public CountedList(IEnumerable<T> items) : base(items) {
    }
}
