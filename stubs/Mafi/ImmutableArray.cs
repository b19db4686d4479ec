// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using System.Collections.Generic;
using System.Linq;

namespace Mafi.Collections.ImmutableCollections;

public readonly struct ImmutableArray<T> {
    private readonly T[] m_items;

    public ImmutableArray(IEnumerable<T> items) {
        m_items = items.ToArray();
    }

    public Enumerator GetEnumerator() => new Enumerator(m_items);

    public struct Enumerator {
        private readonly T[] m_items;
        private int m_index;

        public Enumerator(T[] items) {
            m_items = items;
            m_index = -1;
        }

        public T Current => m_items[m_index];

        public bool MoveNext() => ++m_index < m_items.Length;
    }
}
