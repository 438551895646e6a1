namespace System.Collections.Generic;

/// <summary>
/// .NET Framework has no IReadOnlySet; HashSet is given it through ReadOnlyHashSet below.
/// </summary>
public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}

/// <summary>
/// A HashSet that is also an IReadOnlySet, so a `new HashSet` initialiser can stand where the code
/// declares IReadOnlySet.
/// </summary>
public sealed class ReadOnlyHashSet<T> : HashSet<T>, IReadOnlySet<T>
{
    public ReadOnlyHashSet(IEqualityComparer<T>? comparer)
        : base(comparer)
    {
    }

    public ReadOnlyHashSet(IEnumerable<T> items, IEqualityComparer<T>? comparer)
        : base(items, comparer)
    {
    }
}
