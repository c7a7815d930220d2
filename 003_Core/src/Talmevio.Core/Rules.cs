using System.Collections;

namespace Talmevio.Core;

internal sealed class CheckpointHistory<T> : IReadOnlyList<T>
{
    private const int PageSize = 256;
    private List<T[]> pages = new();
    private T[] tail = new T[PageSize];
    private int used;

    public int Count => pages.Count * PageSize + used;
    public T this[int index]
    {
        get
        {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
            return index / PageSize < pages.Count ? pages[index / PageSize][index % PageSize] : tail[index % PageSize];
        }
    }

    public void Add(T value)
    {
        if (used == PageSize)
        {
            pages.Add(tail);
            tail = new T[PageSize];
            used = 0;
        }
        tail[used++] = value;
    }

    public CheckpointHistory<T> Copy()
    {
        var copy = new CheckpointHistory<T> { pages = new List<T[]>(pages), used = used };
        Array.Copy(tail, copy.tail, used);
        return copy;
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < Count; i++) yield return this[i];
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public readonly record struct CleanInputContext(
    bool Active,
    bool HasPendingNote,
    bool PendingIsStrum,
    bool PendingIsHopo,
    int Combo,
    bool NearbyLegato);
