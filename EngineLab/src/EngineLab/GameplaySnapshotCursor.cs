/*
 * Builds full or incremental snapshots of a guitar engine's judgments and its event journal. A
 * caller echoes back the last Revision it received. If that matches and the engine is the one last
 * published, only hit and miss judgments from events since the cursor are sent; otherwise all
 * judgments are sent. A null request reads a full copy without moving the cursor.
 */
using Talmevio.Core;

/// <summary>
/// Self-contained cursor for judgment snapshots.
/// </summary>
internal sealed class GameplaySnapshotCursor
{
    private GuitarEngine? published;
    private int eventCursor, revision;
    internal sealed record Projection(IReadOnlyList<Judgment>? Judgments, int[][]? Changes, int Revision, JudgmentEvent[] Events);

    public Projection Capture(GuitarEngine engine, int? requested)
    {
        var events = engine.Events;
        bool recover = requested is null || !ReferenceEquals(published, engine) || requested != revision;
        int[][]? changes = null;
        if (!recover)
        {
            var result = new List<int[]>();
            for (int i = eventCursor; i < events.Count; i++)
                if (events[i].Kind is "hit" or "miss")
                    result.Add([events[i].NoteIndex, (int)engine.Judgments[events[i].NoteIndex]]);
            changes = result.ToArray();
        }

        if (requested is not null)
        {
            published = engine; eventCursor = events.Count; revision++;
        }
        // Binary search for the first event at most one second older than engine time; it needs
        // the journal sorted by Time.
        int first = 0, high = events.Count;
        double cutoff = engine.Time - 1;
        while (first < high)
        {
            int middle = first + (high - first) / 2;
            if (events[middle].Time < cutoff) first = middle + 1; else high = middle;
        }
        var recent = new JudgmentEvent[events.Count - first];
        for (int i = 0; i < recent.Length; i++) recent[i] = events[first + i];
        return new(recover ? engine.Judgments : null, changes, requested is null ? 0 : revision, recent);
    }
}
