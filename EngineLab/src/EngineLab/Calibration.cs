using Talmevio.Core;

/// <summary>The click chart that the page calibrates against: single green notes on every beat.</summary>
internal static class CalibrationReference
{
    public const double Bpm = 120;
    /// <summary>
    /// The map has 480 ticks per beat at 120 bpm, so notes 480 ticks apart fall 0.5 s apart. The
    /// first note at tick 1920 comes after a four-beat lead-in.
    /// </summary>
    public static readonly TempoMap Timing = new(480, [new Tempo(0, Bpm)], [new Signature(0)]);
    public static readonly Track Track = new("Expert", [.. Enumerable.Range(0, 16).Select(i =>
        new Note(i, 1920 + i * 480L, Timing.Seconds(1920 + i * 480L), [new Gem(0)]))], [], []);
    public static object Read() => new { bpm = Bpm, notes = Track.Notes.Select(n => n.Time) };
}

internal sealed class CalibrationSession
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// No Fail keeps a calibration run from ending early, however many clicks miss.
    /// </summary>
    public GuitarEngine Engine { get; } = new(CalibrationReference.Track, CalibrationReference.Timing, new Rules { NoFail = true });
    public object Describe() => new { session = Id, reference = CalibrationReference.Read() };
    public bool Input(InputFrame frame)
    {
        // Frames older than the engine clock are rejected rather than fed in, so input can never
        // rewind the session.
        if (frame.SongSeconds < Engine.Time) return false;
        Engine.Input(frame);
        return true;
    }
    public object Snapshot(bool accepted)
    {
        var offsets = Engine.Events.Where(e => e.Kind == "hit").Select(e => e.Time - Engine.Track.Notes[e.NoteIndex].Time).ToArray();
        var sorted = offsets.Order().ToArray();
        // Middle values are averaged, so even counts get a true median. For example, offsets
        // -0.010 s and 0.020 s give 5 ms. The result is null when nothing was hit.
        double? median = sorted.Length == 0 ? null : (sorted[(sorted.Length - 1) / 2] + sorted[sorted.Length / 2]) / 2 * 1000;
        return new { session = Id, accepted, time = Engine.Time, hits = offsets.Length, offsets, suggestedOffsetMs = median };
    }
}
