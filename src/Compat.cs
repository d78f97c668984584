// .NET Framework 4.8 lacks these newer framework members that the sources call; Polyfill covers the rest.
using System.Collections;

namespace System
{
    internal static class DoubleCompat
    {
        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }
    }
}

namespace System.Collections.Generic
{
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? obj) => Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>net48's HashSet has no IReadOnlySet; a HashSet converts to this read-only view.</summary>
    public sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
    {
        public int Count => set.Count;

        public bool Contains(T item) => set.Contains(item);

        public bool SetEquals(IEnumerable<T> other) => set.SetEquals(other);

        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    }
}
