/*
 * Converts song time into a meter coordinate whose rate depends on the current tempo and time
 * signature, and drains a meter along that coordinate. RadioactiveClock builds one linear segment
 * per tempo or signature change tick. RadioactiveMeter stores earned ticks and can be activated
 * once half full. It drains one tick per whole clock tick after activation and predicts when it
 * will run out. Gain only marks Expiry stale, so DrainAndClamp has to run before Expire for Expiry
 * to reflect new gains.
 */
namespace Talmevio.Core;

public sealed class RadioactiveClock {
    private sealed record Segment(double Time, double Start, double Bpm, double Factor);
    private readonly Segment[] segments;
    private readonly int resolution;

    public RadioactiveClock(TempoMap timing) {
        resolution = timing.Resolution;
        var result = new List<Segment>();
        foreach (long tick in timing.Tempos.Select(t => t.Tick).Concat(timing.Signatures.Select(s => s.Tick)).Distinct().Order()) {
            double time = timing.Seconds(tick);
            // Starting from where the previous segment reaches this time keeps the coordinate
            // continuous across changes.
            double start = result.Count == 0 ? 0d : Coordinate(result[^1], time);
            var signature = timing.Signatures.Last(s => s.Tick <= tick);
            // The coordinate rate is resolution * bpm / (Factor * 60); in 4/4 the factor is 32/30,
            // so 120 bpm at resolution 480 gives 900 units per second.
            result.Add(new Segment(time, start, timing.Tempos.Last(t => t.Tick <= tick).Bpm, (4d / signature.Denominator) * signature.Numerator * 8d / 30d));
        }
        segments = result.ToArray();
    }
    private double Coordinate(Segment s, double time) => s.Start + (time - s.Time) * resolution * s.Bpm / (s.Factor * 60);
    /// <summary>
    /// Times before the first segment extrapolate from it and are clamped to zero.
    /// </summary>
    public double Coordinate(double time) => Math.Max(0, Coordinate(segments.LastOrDefault(s => s.Time <= time) ?? segments[0], time));
    public long Tick(double time) => (long)Coordinate(time);
    public double Seconds(double coordinate) {
        var segment = segments.LastOrDefault(s => s.Start <= coordinate) ?? segments[0];
        return segment.Time + (coordinate - segment.Start) * 60 * segment.Factor / (resolution * segment.Bpm);
    }
    /// <summary>
    /// Starts from the inverse estimate, then steps one double at a time to the earliest time whose
    /// Tick reaches the next tick, correcting rounding in either direction.
    /// </summary>
    public double NextTick(double time) {
        long next = Tick(time) + 1;
        double result = Seconds(next);
        while (Tick(result) < next) { result = Math.BitIncrement(result); }
        while (Tick(Math.BitDecrement(result)) >= next) { result = Math.BitDecrement(result); }
        return result;
    }
}

public sealed class RadioactiveMeter {
    public RadioactiveClock Clock { get; }
    public long PhraseTicks { get; }
    public long Capacity => PhraseTicks * 4;
    public long ReadyTicks => PhraseTicks * 2;
    public long Ticks { get; private set; }
    public long NetEarnedTicks { get; private set; }
    public bool Active { get; private set; }
    public double Expiry { get; private set; } = double.PositiveInfinity;
    private bool dirty;
    private double activationCoordinate;
    private long activationTick;
    private long elapsedTicks;

    internal RadioactiveMeter Copy() => (RadioactiveMeter)MemberwiseClone();

    public RadioactiveMeter(TempoMap timing) {
        Clock = new RadioactiveClock(timing);
        // For example, resolution 480 gives 3600 phrase ticks, so the meter is ready at 7200 and
        // capped at 14400.
        PhraseTicks = checked((long)Math.Round(timing.Resolution * 7.5, MidpointRounding.ToEven));
    }

    public bool Activate(double time) {
        if (Active || Ticks < ReadyTicks) { return false; }
        Active = true;
        activationCoordinate = Clock.Coordinate(time);
        activationTick = Clock.Tick(time);
        elapsedTicks = 0;
        // Stored ticks drain one per coordinate unit, so the meter empties where the coordinate
        // reaches the activation point plus the stored ticks.
        Expiry = Clock.Seconds(activationCoordinate + Ticks);
        return true;
    }

    public void Gain(long ticks, double time) {
        if (ticks < 0) { throw new ArgumentException("Negative meter gain."); }
        Ticks = checked(Ticks + ticks);
        NetEarnedTicks = checked(NetEarnedTicks + ticks);
        // Leaves Expiry stale until the next DrainAndClamp recomputes it.
        dirty = true;
    }

    public void DrainAndClamp(double time, bool changed = false) {
        changed |= dirty;
        dirty = false;
        if (Active) {
            // Elapsed counts whole ticks since activation and never moves backward, while Min
            // keeps the meter from going below zero.
            long elapsed = Math.Max(elapsedTicks, Clock.Tick(time) - activationTick);
            Ticks -= Math.Min(Ticks, elapsed - elapsedTicks);
            elapsedTicks = elapsed;
        }
        if (Ticks > Capacity) {
            // Overflow above capacity is also taken off the earned total.
            NetEarnedTicks -= Ticks - Capacity;
            Ticks = Capacity;
            changed = true;
        }
        // Draining alone leaves the end coordinate unchanged, so Expiry is recomputed only after a
        // gain or a clamp.
        if (Active && changed) { Expiry = Clock.Seconds(activationCoordinate + elapsedTicks + Ticks); }
    }

    public bool Expire(double time) {
        if (!Active || time < Expiry) { return false; }
        Active = false;
        Ticks = 0;
        elapsedTicks = 0;
        Expiry = double.PositiveInfinity;
        return true;
    }
}
