/*
 * Keeps gameplay tuning and a paged, append-only list. CheckpointHistory stores values in 256-slot
 * arrays and moves a full tail into its page list, so Copy can share those arrays and duplicate
 * only the partly filled tail. Rules is an immutable record of timing, scoring and meter settings,
 * and Validate throws ArgumentException when a value is out of range.
 */
using System.Collections;

namespace Talmevio.Core;

internal sealed class CheckpointHistory<T> : IReadOnlyList<T>
{
    private const int PageSize = 256;
    /// <summary>
    /// Arrays in this list are always full and are never written again, because Add writes only
    /// into tail and replaces tail after moving it here; Copy relies on this to share them.
    /// </summary>
    private List<T[]> pages = new();
    private T[] tail = new T[PageSize];
    private int used;

    /// <summary>
    /// Example: two retired pages and 10 used tail slots give 2 * 256 + 10 = 522.
    /// </summary>
    public int Count => pages.Count * PageSize + used;
    public T this[int index]
    {
        get
        {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
            // Index 300 gives page 1, slot 44; with only one retired page, page 1 is the tail, so
            // tail[44] is read.
            return index / PageSize < pages.Count ? pages[index / PageSize][index % PageSize] : tail[index % PageSize];
        }
    }

    public void Add(T value)
    {
        // Only a full tail is retired, which keeps the Count formula and the page arithmetic
        // exact.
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
        // The new list holds the same retired arrays, while the copy keeps its own fresh tail, so
        // later Adds on either object do not reach the other.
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

public sealed record Rules {
    public bool TouchInput { get; init; }

    public string Id { get; init; } = "talmevio-independent-dev-3";
    public double EarlyWindow { get; init; } = 0.070;
    public double LateWindow { get; init; } = 0.070;
    public double DoubleStrumProtection { get; init; } = 0.010;
    public double StrumBuffer { get; init; } = 0.084;
    public double StrumEarlyAllowance { get; init; } = 0.048;

    public int GemPoints { get; init; } = 50;
    public int ComboStep { get; init; } = 10;
    public int MaxMultiplier { get; init; } = 4;
    public int SustainPointsPerQuarter { get; init; } = 25;
    public double SustainReleaseGrace { get; init; } = 0.005;

    public double PhraseGain { get; } = .25;
    public double ActivationMinimum { get; } = .5;
    public double FullMeterMeasures { get; } = 8;
    public double WhammyGainPerQuarter { get; } = 1d / 30;
    public bool NoFail { get; init; } = true;
    public bool ProductionScoreCompatible => false;

    public void Validate() {
        // Windows, buffers and grace values must be finite and non-negative, DoubleStrumProtection
        // must not exceed 0.05, MaxMultiplier must be 1 to 4, and PhraseGain and ActivationMinimum
        // must lie in (0, 1].
        if (!double.IsFinite(EarlyWindow) || !double.IsFinite(LateWindow) || EarlyWindow < 0 || LateWindow < 0 || !double.IsFinite(DoubleStrumProtection) || DoubleStrumProtection < 0 || DoubleStrumProtection > 0.05 || !double.IsFinite(StrumBuffer) || StrumBuffer < 0 || !double.IsFinite(StrumEarlyAllowance) || StrumEarlyAllowance < 0 || ComboStep < 1 || MaxMultiplier is < 1 or > 4 || GemPoints < 1 || SustainPointsPerQuarter < 1 || !double.IsFinite(SustainReleaseGrace) || SustainReleaseGrace < 0 || !double.IsFinite(PhraseGain) || PhraseGain <= 0 || PhraseGain > 1 || !double.IsFinite(ActivationMinimum) || ActivationMinimum <= 0 || ActivationMinimum > 1 || !double.IsFinite(FullMeterMeasures) || FullMeterMeasures <= 0 || !double.IsFinite(WhammyGainPerQuarter) || WhammyGainPerQuarter < 0) { throw new ArgumentException("Invalid rules profile."); }
    }
}
