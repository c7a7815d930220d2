/*
 * Each solo range is mapped to the note indices whose ticks fall in that range. The tracker then
 * counts hits as Judge reports each note, and it closes a section when its last listed note
 * arrives. A set of judged indices makes repeat reports do nothing. Awards pile up in a list and a
 * running bonus total, and Copy snapshots all of this state.
 */
namespace Talmevio.Core;

public sealed record SoloAward(int Section, double Time, int HitNotes, int TotalNotes, int Percent, long Bonus);

/// <summary>Tracks solo sections. Each one pays its bonus when its last note is judged, and missed notes count.</summary>
public sealed class SoloTracker
{
    private sealed class Section
    {
        /// <summary>
        /// Indices of track notes with Start &lt;= Tick &lt; End, in track order. BinarySearch in
        /// Judge needs them ascending, and Notes[^1] is taken as the section's closing note.
        /// </summary>
        public required int[] Notes;
        public int Hits;
        public bool Finished;
    }

    private Section[] sections;
    /// <summary>
    /// Blocks a second judgment of the same index, so a note cannot add two hits.
    /// </summary>
    private HashSet<int> judged = [];
    private List<SoloAward> awards = [];

    public SoloTracker(Track track)
    {
        sections = track.Solos.Select(s => new Section
        {
            Notes = track.Notes.Where(n => n.Tick >= s.Start && n.Tick < s.End).Select(n => n.Index).ToArray(),
        }).ToArray();
    }

    public IReadOnlyList<SoloAward> Awards => awards.AsReadOnly();
    public long TotalBonus { get; private set; }
    public int TotalNotes => sections.Sum(s => s.Notes.Length);
    public int HitNotes => sections.Sum(s => s.Hits);

    /// <summary>Judges one original note. Misses count toward a solo's total; its last note ends it.</summary>
    public IReadOnlyList<SoloAward> Judge(int noteIndex, bool hit, double time)
    {
        if (!double.IsFinite(time)) throw new ArgumentException("Invalid solo judgment time.");
        // A repeated index returns an empty list and changes nothing.
        if (!judged.Add(noteIndex)) return [];
        var results = new List<SoloAward>();
        for (int i = 0; i < sections.Length; i++)
        {
            var section = sections[i];
            // An empty section never matches here, so it never finishes and never awards.
            if (section.Finished || Array.BinarySearch(section.Notes, noteIndex) < 0) continue;
            if (hit) section.Hits++;
            // Only the section's last listed note ends it. Earlier notes only add to Hits.
            if (noteIndex != section.Notes[^1]) continue;
            section.Finished = true;
            int total = section.Notes.Length;
            // Truncates, so 7 hits of 9 give 77 percent.
            int percent = (int)((float)section.Hits / total * 100f);
            long bonus = percent < 50 ? 0 : ScoreMath.SoloBonus(section.Hits, total);
            var award = new SoloAward(i, time, section.Hits, total, percent, bonus);
            TotalBonus += bonus;
            awards.Add(award);
            results.Add(award);
        }
        return results;
    }

    internal SoloTracker Copy()
    {
        var copy = (SoloTracker)MemberwiseClone();
        // Hits and Finished are copied per section so the two trackers stay independent. The Notes
        // arrays are shared, since they are never written after construction.
        copy.sections = sections.Select(s => new Section { Notes = s.Notes, Hits = s.Hits, Finished = s.Finished }).ToArray();
        copy.judged = [.. judged];
        copy.awards = [.. awards];
        return copy;
    }
}
