/*
 * Command-line entry point for an engine lab. It dispatches subcommands to benchmarks, self-tests,
 * a catalog audit, or a replay that feeds recorded input frames into GuitarEngine and writes the
 * result and events as JSON. The audit walks approved catalog entries and checks each parsed
 * chart's guitar geometry against per-song parser evidence JSON. It also counts note-type and
 * star-power/solo differences, and requires bot replays at 30 and 240 fps to agree and hit every
 * note. The shared Json options serve replay input and output and the audit report, and any
 * exception is printed and turns into exit code 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Talmevio.Core;

internal static class Program {
    private static int Main(string[] args) {
        try {
            // Each command matches on both the exact argument count and the first word, so a known
            // command with the wrong count falls through to the usage text.
            if (args is { Length: 6 } && args[0] == "screen-test") {
                ScreenTest.Run(args[1], args[2], args[3], args[4], int.Parse(args[5])); return 0;
            }
            if (args is { Length: 1 } && args[0] == "controller-lifecycle-benchmark") {
                NativeController.LifecycleBenchmark(); return 0;
            }
            if (args is { Length: 1 } && args[0] == "controller-poll-benchmark") {
                NativeController.Benchmark().GetAwaiter().GetResult(); return 0;
            }
            if (args is { Length: 1 } && args[0] == "checkpoint-benchmark") {
                CheckpointTests.Benchmark(); return 0;
            }
            if (args is { Length: 1 } && args[0] == "recovery-benchmark") {
                GameplaySnapshotTests.RecoveryBenchmark(); return 0;
            }
            if (args is { Length: 1 } && args[0] == "snapshot-benchmark") {
                GameplaySnapshotTests.Benchmark(); return 0;
            }
            if (args is { Length: 1 } && args[0] == "test") { SelfTests.Run(); return 0; }
            if (args is { Length: 4 } && args[0] == "audit") { Audit(args[1], args[2], args[3]); return 0; }
            // Arguments are the chart path, a difficulty key into chart.Tracks, the input-frame
            // JSON and the output path. Frames are applied in file order, then the engine is
            // advanced past the track's end so trailing judgements settle.
            if (args is { Length: 5 } && args[0] == "replay") {
                SongChart chart = ChartReader.Read(args[1]);
                var frames = JsonSerializer.Deserialize<InputFrame[]>(File.ReadAllText(args[3]), Json)!;
                var engine = new GuitarEngine(chart.Tracks[args[2]], chart.Timing);
                foreach (InputFrame frame in frames) engine.Input(frame);
                engine.Advance(End(chart.Tracks[args[2]], chart.Timing));
                File.WriteAllText(args[4], JsonSerializer.Serialize(new { Result = engine.Result(), engine.Events }, Json));
                Console.WriteLine($"Saved development replay; production score compatibility: false ({engine.Result().Hit} hit).");
                return 0;
            }
            Console.WriteLine("Talmevio independent engine lab\n  test\n  audit <career-catalog.json> <parser-evidence-dir> <report.json>\n  replay <notes.chart> <Easy|Medium|Hard|Expert> <input.json> <output.json>");
            // Printing usage exits 0 only when no arguments were given; any unrecognised arguments
            // exit 2.
            return args.Length == 0 ? 0 : 2;
        } catch (Exception ex) {
            Console.Error.WriteLine(ex);
            return 1;
        }
    }
    /// <summary>
    /// Enums are written and read as names, and property names match case-insensitively on read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() {
        WriteIndented = true, PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// The track end is one second after the latest note end, counting each note's longest sustain,
    /// so a last note ending at 10.0 s gives 11.0; an empty track gives 1.
    /// </summary>
    public static double End(Track track, TempoMap timing) => track.Notes.Length == 0 ? 1 :
        track.Notes.Max(n => timing.Seconds(n.Tick + n.Gems.Max(g => g.SustainTicks))) + 1;
    /// <summary>
    /// Simulates a bot on a fixed frame clock stepping 1/fps seconds, advancing the engine up to
    /// each note's time. It sends one input exactly at the note time with the note's mask, and
    /// records that mask as held for the next note. After the last note it keeps stepping to End
    /// and then calls Advance(final) directly, so the run finishes at the same time whatever the
    /// fps.
    /// </summary>
    public static GuitarEngine AutoReplay(Track track, TempoMap timing, double fps) {
        var engine = new GuitarEngine(track, timing);
        int held = 0;
        double now = 0;
        foreach (Note note in track.Notes) {
            // The engine.Time guard skips frames the engine clock has already passed, for example
            // after an Input at a note time later than the current frame.
            while (now < note.Time) { if (now >= engine.Time) engine.Advance(now); now += 1 / fps; }
            bool strum = BotNeedsStrum(note, held, engine.Combo);
            engine.Input(new InputFrame(note.Time, note.Mask, strum, false, 0, null, null, false, null, false));
            held = note.Mask;
        }
        double final = End(track, timing);
        while (now < final) { if (now >= engine.Time) engine.Advance(now); now += 1 / fps; }
        engine.Advance(final);
        return engine;
    }
    /// <summary>
    /// A strum note without tap permission always strums. For other notes whose mask does not match
    /// the held frets, a tap never strums and anything else strums only when the combo is 0. When
    /// the held frets already match, it strums.
    /// </summary>
    internal static bool BotNeedsStrum(Note note, int held, int combo) {
        if ((note.Kind != NoteKind.Strum || note.AllowsTap) && !GuitarEngine.FretsMatch(note.Mask, held,
            note.Kind == NoteKind.Hopo || note.AllowsTap)) return !note.AllowsTap && combo == 0;
        return true;
    }
    /// <summary>
    /// Off Windows, a drive path such as C:\Songs\A becomes /mnt/c/Songs/A; index 2 is skipped as
    /// the separator. Other paths are returned unchanged.
    /// </summary>
    private static string LocalPath(string path) =>
        OperatingSystem.IsWindows() || path.Length <= 2 || path[1] != ':' ? path
        : $"/mnt/{char.ToLowerInvariant(path[0])}/{path[3..].Replace('\\', '/')}";
    private static void Audit(string catalogPath, string evidence, string output) {
        // Any leading U+FEFF is removed before parsing. The catalog's main array drives the audit,
        // and a single entry not marked approved aborts the whole run.
        using var document = JsonDocument.Parse(File.ReadAllText(catalogPath).TrimStart('\uFEFF'));
        var reports = new List<object>();
        int checkedCount = 0, typeDifferences = 0;
        foreach (JsonElement entry in document.RootElement.GetProperty("main").EnumerateArray()) {
            string id = entry.GetProperty("id").GetString()!;
            if (entry.GetProperty("status").GetString() != "approved") throw new Exception($"Not approved: {id}");
            string chart = Path.Combine(LocalPath(entry.GetProperty("path").GetString()!), "notes.chart");
            // The chart hash is taken before parsing and recomputed after all difficulties, so a
            // chart that changes mid-audit fails.
            string source = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(chart))).ToLowerInvariant();
            SongChart song = ChartReader.Read(chart);
            using JsonDocument parser = JsonDocument.Parse(File.ReadAllText(Path.Combine(evidence, id + ".json")));
            var trackReports = new List<object>();
            foreach (string difficulty in new[] { "Easy", "Medium", "Hard", "Expert" }) {
                Track track = song.Tracks[difficulty];
                // Single throws unless exactly one Guitar track of this difficulty exists in the
                // evidence.
                JsonElement expectedTrack = parser.RootElement.GetProperty("tracks").EnumerateArray().Single(t =>
                    t.GetProperty("instrument").GetString() == "Guitar" &&
                    t.GetProperty("difficulty").GetString() == difficulty.ToLowerInvariant());
                // rawNote 0 maps to lane 7 and other values shift down by one, so rawNote 3
                // becomes lane 2. Both sides are sorted by tick then lane so gem order within a
                // chord does not matter, and sustain lengths must match too.
                var expected = expectedTrack.GetProperty("notes").EnumerateArray().Select(n => (
                    Tick: n.GetProperty("tick").GetInt64(),
                    Lane: n.GetProperty("rawNote").GetInt32() == 0 ? 7 : n.GetProperty("rawNote").GetInt32() - 1,
                    Length: n.GetProperty("length").GetInt64())).OrderBy(n => n.Tick).ThenBy(n => n.Lane).ToArray();
                var actual = track.Notes.SelectMany(n => n.Gems.Select(g => (n.Tick, g.Lane, g.SustainTicks)))
                    .OrderBy(n => n.Tick).ThenBy(n => n.Lane).ToArray();
                if (!expected.SequenceEqual(actual)) throw new Exception($"Geometry mismatch {id} {difficulty}");
                JsonElement engineTrack = parser.RootElement.GetProperty("normalizedTracks").EnumerateArray().Single(t =>
                    t.GetProperty("instrument").GetString() == "FiveFretGuitar" &&
                    t.GetProperty("difficulty").GetString() == difficulty.ToLowerInvariant());
                JsonElement[] normalizedNotes = engineTrack.GetProperty("notes").EnumerateArray().ToArray();
                int engineTypeDifferences = 0, starPowerDifferences = 0;
                // Normalized notes are compared to track notes by index, so counts must agree and
                // chord grouping must line up one to one.
                if (normalizedNotes.Length != track.Notes.Length) throw new Exception("Chord grouping mismatch");
                for (int i = 0; i < normalizedNotes.Length; i++) {
                    // Type and star-power/solo mismatches are only counted and reported, never
                    // fatal.
                    if (normalizedNotes[i].GetProperty("type").GetString() != track.Notes[i].Kind.ToString()) engineTypeDifferences++;
                    if (normalizedNotes[i].GetProperty("isStarPower").GetBoolean() != track.Notes[i].Radioactive ||
                        normalizedNotes[i].GetProperty("isSolo").GetBoolean() != track.Notes[i].Solo) starPowerDifferences++;
                }
                typeDifferences += engineTypeDifferences;
                var fast = AutoReplay(track, song.Timing, 30);
                var slow = AutoReplay(track, song.Timing, 240);
                // The two frame rates must yield equal results, and the bot must hit every note
                // with no misses or overstrums.
                if (fast.Result() != slow.Result()) throw new Exception($"Frame-dependent result: {id} {difficulty}");
                if (fast.Result().Missed != 0 || fast.Result().Overstrums != 0 || fast.Result().Hit != track.Notes.Length)
                    throw new Exception($"Replay missed notes: {id} {difficulty}");
                trackReports.Add(new { difficulty, noteCount = track.Notes.Length, gemCount = actual.Length,
                    exactGeometry = true, engineTypeDifferences, starPowerDifferences,
                    deterministicFrameIndependent = true, fastResult = fast.Result() });
                // Counts tracks, four per song.
                checkedCount++;
            }
            if (source != Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(chart))).ToLowerInvariant())
                throw new Exception("Source changed during audit.");
            reports.Add(new { id, source, tracks = trackReports });
        }
        // The report always states reference parity false with an empty firstDivergence list.
        File.WriteAllText(output, JsonSerializer.Serialize(new {
            comparator = "Independent development engine; reference-game parity pending",
            songs = reports, checkedTrackCount = checkedCount, typeDifferences,
            firstDivergence = Array.Empty<string>(), referenceEngineParity = false
        }, Json));
        Console.WriteLine($"PASS: {checkedCount} tracks; exact note geometry; deterministic 30/240 fps replays. Type differences versus parser reference: {typeDifferences}.");
    }
}
