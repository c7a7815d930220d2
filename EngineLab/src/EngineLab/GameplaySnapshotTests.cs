/*
 * Checks the snapshot cursor against a plain full read over 1000 scripted hits and misses. It then
 * times replay of a whole chart and compares a linear per-frame scan with incremental capture.
 * Each check hands a flag and a message to the caller's callback, and the benchmarks print to the
 * console.
 */
using System.Diagnostics;
using Talmevio.Core;

internal static class GameplaySnapshotTests
{
    /// <summary>
    /// Synthetic chart: note i sits at 1 + 0.125·i seconds on tick 960 + 120·i in lane i % 5, with
    /// a 60-tick tail on every seventh note and a strum on every third.
    /// </summary>
    private static GuitarEngine Engine(int count = 1000)
    {
        var timing = new TempoMap(480, new[] { new Tempo(0) }, new[] { new Signature(0) }, 0);
        var notes = Enumerable.Range(0, count).Select(i => new Note(i, 960 + i * 120, 1 + i * 0.125,
            new[] { new Gem(i % 5, i % 7 == 0 ? 60 : 0) }, i % 3 == 0 ? NoteKind.Strum : NoteKind.Hopo)).ToArray();
        return new(new("Expert", notes, [], []), timing);
    }

    public static void Run(Action<bool, string> check)
    {
        // Starting at -1 never matches the cursor's revision, so the first capture is a full one
        // that seeds the mirror.
        var cursor = new GameplaySnapshotCursor(); var engine = Engine(); int revision = -1;
        var mirror = Array.Empty<Judgment>();
        bool equal = true, bounded = true;
        for (int i = 0; i < 1000; i++)
        {
            var note = engine.Track.Notes[i];
            // 250 explicit raw misses and sustain-expiry misses are mixed with exact hits.
            if (i % 4 == 0) engine.Advance(note.Time + 0.071);
            else engine.Input(new(note.Time, note.Mask, true));
            var incremental = cursor.Capture(engine, revision);
            revision = incremental.Revision;
            // Replaying the delta pairs (note index, judgment) onto the previous full copy must
            // reproduce the engine's judgments exactly.
            if (incremental.Judgments is { } fullJudgments)
                mirror = fullJudgments.ToArray();
            else foreach (var change in incremental.Changes!)
                mirror[change[0]] = (Judgment)change[1];
            equal &= mirror.SequenceEqual(engine.Judgments) &&
                incremental.Events.SequenceEqual(engine.Events.Where(x => x.Time >= engine.Time - 1));
            bounded &= engine.Events.Zip(engine.Events.Skip(1)).All(pair => pair.First.Time <= pair.Second.Time);
            // A second capture straight after the first sees no new events, so its Changes must be
            // an empty array rather than null.
            var current = cursor.Capture(engine, revision); revision = current.Revision;
            equal &= current.Changes?.Length == 0;

            // Every 13th step a null request reads a full copy with Revision 0; it leaves the
            // cursor alone, so the next incremental capture still matches.
            if (i % 13 == 0)
            {
                var full = cursor.Capture(engine, null);
                equal &= full.Judgments!.SequenceEqual(mirror) && full.Revision == 0;
            }
        }
        check(equal, "incremental snapshots equal full judgments and recent events through 1000 mixed hits/misses/tails");
        check(bounded, "snapshot event journal remains chronological");
        var stale = cursor.Capture(engine, -100);
        check(stale.Judgments!.SequenceEqual(engine.Judgments), "stale snapshot revision receives full recovery");
        // A different engine instance forces recovery even with a current revision, yielding its
        // untouched all-Pending judgments.
        var replacement = Engine(); var replaced = cursor.Capture(replacement, stale.Revision);
        check(replaced.Judgments != null && replaced.Judgments.All(j => j == Judgment.Pending), "replacement engine invalidates snapshot cursor");
        check(new GameplaySnapshotCursor().Capture(Engine(0), -1).Events.Length == 0, "empty chart snapshot is valid");
    }

    /// <summary>
    /// Measures full-history replay of one input frame per note on large synthetic charts.
    /// </summary>
    public static void RecoveryBenchmark()
    {
        foreach (int count in (int[])[1_000, 5_000, 20_000])
        {
            var track = Engine(count);
            var frames = track.Track.Notes.Select(n => new InputFrame(n.Time, n.Mask, true)).ToArray();
            var samples = new List<double>();
            for (int sample = 0; sample < 12; sample++)
            {
                var sw = Stopwatch.StartNew();
                var recovered = new GuitarEngine(track.Track, track.Timing, new Rules { NoFail = true });
                foreach (var frame in frames) recovered.Input(frame);
                recovered.Advance(frames[^1].SongSeconds + 0.4);
                sw.Stop();
                if (recovered.Result().Hit != count) throw new Exception("Recovery changed hit count");
                // Twelve runs are made and the first two are dropped as warm-up; of the ten left,
                // once sorted, index 5 is the upper median.
                if (sample > 1) samples.Add(sw.Elapsed.TotalMilliseconds);
            }
            samples.Sort();
            Console.WriteLine($"{count} frames: median={samples[5]:F2}ms max={samples[^1]:F2}ms; full-history replay, synthetic chart");
        }
    }

    public static void Benchmark()
    {
        // Advancing to 3000 s passes the last note at 2500.875 s, so the journal is complete
        // before timing starts.
        var engine = Engine(20_000); engine.Advance(3000);
        var cursor = new GameplaySnapshotCursor();
        int revision = cursor.Capture(engine, -1).Revision;
        var previous = engine.Judgments.ToArray(); long consume = 0;
        // The first action scans every judgment against a saved copy and filters the whole journal
        // for recent events; the second asks the cursor for a delta with the current revision.
        foreach (Action snapshot in new Action[]
        {
            () => { for (int i = 0; i < engine.Judgments.Count; i++) if (engine.Judgments[i] != previous[i]) consume++; consume += engine.Events.Count(x => x.Time >= engine.Time - 1); },
            () => { var x = cursor.Capture(engine, revision); revision = x.Revision; consume += x.Events.Length + x.Changes!.Length; }
        })
        {
            for (int warm = 0; warm < 100; warm++) snapshot();
            long allocation = GC.GetAllocatedBytesForCurrentThread();
            var sw = Stopwatch.StartNew();
            for (int n = 0; n < 10_000; n++) snapshot(); sw.Stop();
            Console.WriteLine($"{snapshot.Method.Name}: {sw.Elapsed.TotalMilliseconds:F2} ms / 10000 snapshots, {GC.GetAllocatedBytesForCurrentThread() - allocation} allocated bytes");
        }
        GC.KeepAlive(consume);
    }
}
