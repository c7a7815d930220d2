/*
 * Keeps a table of each song's best result in a JSON file, keyed by difficulty and song. Read
 * loads the whole table. Save, SaveResult and Merge each reload it under a lock shared by all
 * instances for the same full path, fold new data into the stored entry, and rewrite the file only
 * when an entry changed. Each write goes through a temporary file, and the old file is kept as a
 * .bak copy.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Talmevio.Core;

internal sealed class DevelopmentCareer(string path, string rules = "talmevio-independent-dev-3")
{
    private readonly string path = path;
    private readonly string rules = rules;
    /// <summary>
    /// This is static, so instances pointing at the same file share one lock. Entries are added per
    /// full path and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new();
    private object Gate => Locks.GetOrAdd(Path.GetFullPath(path), _ => new object());
    public Dictionary<string, Best> Read()
    {
        // Monitor locks are reentrant, so Merge and SaveBest can call Read while they already hold
        // this lock. A missing file gives an empty table, and a file holding JSON null throws.
        lock (Gate)
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, Best>>(File.ReadAllText(path)) ?? throw new InvalidDataException("Career save is empty")
                : [];
    }

    /// <summary>
    /// The higher score keeps its whole record, and on a tie the previous record stays. Accuracy
    /// and combo take the larger known value, and full combo never turns off. For example, previous
    /// 900 at 80% and incoming 1000 at 70% give the 1000 record with 80%.
    /// </summary>
    internal static Best MergeBest(Best? previous, Best incoming) =>
        previous is null
            ? incoming
            : (incoming.score > previous.score ? incoming : previous) with
            {
                accuracy = incoming.accuracy is double current && previous.accuracy is double before
                    ? Math.Max(current, before)
                    : incoming.accuracy ?? previous.accuracy,
                maxCombo = incoming.maxCombo is int currentCombo && previous.maxCombo is int beforeCombo
                    ? Math.Max(currentCombo, beforeCombo)
                    : incoming.maxCombo ?? previous.maxCombo,
                fullCombo = previous.fullCombo || incoming.fullCombo,
            };

    internal Dictionary<string, Best> Merge(Dictionary<string, Best> incoming)
    {
        lock (Gate)
        {
            var scores = Read();
            var changed = false;
            foreach (var (key, best) in incoming)
            {
                scores.TryGetValue(key, out var previous);
                var merged = MergeBest(previous, best);
                // Records compare by value, so an entry that adds nothing is skipped and causes no
                // rewrite.
                if (merged == previous) continue;
                scores[key] = merged;
                changed = true;
            }
            if (changed) Write(scores);
            return scores;
        }
    }

    public Dictionary<string, Best> Save(string song, string difficulty, long score, int stars = 0) =>
        SaveBest(song, difficulty, score, stars, null, null, false);

    public Dictionary<string, Best> SaveResult(string song, string difficulty, RunResult result, int stars)
    {
        int notes = result.Hit + result.Missed;
        // 45 hits and 5 misses give 90.0. With no notes it stays null, so any earlier accuracy is
        // kept.
        double? accuracy = notes <= 0 ? null : 100.0 * result.Hit / notes;
        return SaveBest(song, difficulty, result.Score, stars, accuracy, result.MaxCombo, PerformanceRecords.IsFullCombo(result));
    }

    private Dictionary<string, Best> SaveBest(string song, string difficulty, long score, int stars, double? accuracy, int? maxCombo, bool fullCombo)
    {
        lock (Gate)
        {
            var scores = Read();
            var key = difficulty + ":" + song;
            scores.TryGetValue(key, out var previous);
            // Only a strictly higher score creates a new record, stamped with UTC now in
            // round-trip format and this instance's rules. Stars are recorded only at that point.
            Best? replacement = previous is null || score > previous.score
                ? new(score, DateTime.UtcNow.ToString("O"), stars, rules, null, null)
                : null;
            var best = replacement ?? previous;
            best = best! with
            {
                // These apply to whichever record won, so a lower score can still raise the stored
                // accuracy, combo or full-combo flag.
                accuracy = accuracy is double value ? Math.Max(value, previous?.accuracy ?? 0.0) : previous?.accuracy,
                maxCombo = maxCombo is int combo ? Math.Max(combo, previous?.maxCombo ?? 0) : previous?.maxCombo,
                fullCombo = fullCombo || (previous?.fullCombo ?? false),
            };
            if (best == previous) return scores;
            scores[key] = best;
            Write(scores);
            return scores;
        }
    }

    private void Write(Dictionary<string, Best> scores)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A GUID suffix gives each write its own temp file. Flush(true) forces the bytes to disk
        // before the swap.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, scores);
            stream.Flush(true);
        }
        // The current file is copied to .bak before the overwriting move.
        if (File.Exists(path)) File.Copy(path, path + ".bak", true);
        File.Move(temp, path, true);
    }
    internal sealed record Best(long score, string savedUtc, int stars = 0, string rules = "",
        double? accuracy = null, int? maxCombo = null, bool fullCombo = false);
}
