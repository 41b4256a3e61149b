/*
 * Wraps one value as a read-only list of count one: index zero returns it, any other index throws,
 * and enumeration yields it once.
 */
using System.Collections;

namespace DorneRa.Application.Services;

/// <summary>A read-only list holding exactly one item.</summary>
public sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return item; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
