/*
 * Slice builds a practice track from the notes whose Time falls in [start, end), renumbering them
 * from zero and trimming each gem's sustain so it stops at the last whole tick in range. Power
 * phrases and solos are clipped to that tick range, and any left empty or holding no kept note are
 * dropped.
 */
namespace Talmevio.Core;

public static class PracticeTrack {
    public static Track Slice(Track source, TempoMap timing, double start, double end) {
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start) { throw new ArgumentException("Invalid practice range"); }
        // Ceiling on the start and Floor on the end keep both tick bounds inside the requested
        // time range.
        long first = (long)Math.Ceiling(timing.TickAt(start));
        long last = (long)Math.Floor(timing.TickAt(end));
        Note[] notes = source.Notes
            .Where(n => n.Time >= start && n.Time < end)
            .Select((n, i) => n with {
                Index = i,
                Gems = n.Gems.Select(g => g with { SustainTicks = Math.Min(g.SustainTicks, Math.Max(0, last - n.Tick)) }).ToArray()
            })
            .ToArray();
        Phrase[] Clip(Phrase[] ranges) => ranges
            .Select(p => new Phrase(Math.Max(first, p.Start), Math.Min(last, p.End)))
            .Where(p => p.End > p.Start && notes.Any(n => n.Tick >= p.Start && n.Tick < p.End))
            .ToArray();
        return new Track(source.Difficulty, notes, Clip(source.PowerPhrases), Clip(source.Solos));
    }
}
