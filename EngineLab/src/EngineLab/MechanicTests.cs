/*
 * Checks gameplay mechanics against expected values and fails fast: crowd meter clamping, solo
 * bonus tracking in `SoloTracker` and `GuitarEngine`, and the Radioactive meter and clock. Two
 * JSON fixture files are read from an "evidence" folder located by `FindFixtureFolder`, and each
 * fixture is replayed through the engine types. `Check` throws on the first failed condition, so
 * later checks are skipped. The static `passed` counter is shared by every check and reset by
 * `Run`, which ends by calling `TestRadioactiveFixtures`.
 */
using System.Text.Json;
using Talmevio.Core;

internal static class MechanicTests
{
    private static int passed;
    /// <summary>
    /// Throws before incrementing, so `passed` counts only the checks that succeeded before any
    /// failure.
    /// </summary>
    private static void Check(bool condition, string name) { if (!condition) throw new Exception("FAIL mechanics: " + name); passed++; Console.WriteLine("PASS mechanics: " + name); }
    /// <summary>
    /// Walks up from each root in turn (the given start or the working directory, then
    /// `AppContext.BaseDirectory`, then the assembly folder) and returns the first "evidence"
    /// folder holding the solo fixture file; if none has it, it throws
    /// `DirectoryNotFoundException`.
    /// </summary>
    public static string FindFixtureFolder(string? start = null)
    {
        var roots = new[] { start ?? Environment.CurrentDirectory, AppContext.BaseDirectory, Path.GetDirectoryName(typeof(MechanicTests).Assembly.Location)! };
        foreach (var root in roots)
            for (var current = new DirectoryInfo(root); current is not null; current = current.Parent)
            {
                var candidate = Path.Combine(current.FullName, "evidence");
                if (File.Exists(Path.Combine(candidate, "solo-native-fixtures.json"))) return candidate;
            }
        throw new DirectoryNotFoundException("Native mechanic fixtures not found above cwd or the engine-lab executable.");
    }
    public static void Run()
    {
        // Resets the count so that calling `Run` again reports only that run's checks.
        passed = 0;
        var crowd = new CrowdMeter();
        Check(crowd.Value == 0.5, "crowd starts centered");
        crowd.Hit(false); Check(crowd.Value > 0.5, "hit raises development crowd");
        crowd.Miss(); Check(crowd.Value < 0.5, "miss lowers development crowd");
        // 1000 hits drive the meter well past its cap, so the next check can require exactly 1.
        for (var i = 0; i < 1000; i++) crowd.Hit(false);
        Check(crowd.Value == 1, "crowd upper bound");
        for (var i = 0; i < 1000; i++) crowd.Overstrum();
        // Also requires a new meter to start at 0.5, so nothing carries over between instances.
        Check(crowd.Value == 0 && new CrowdMeter().Value == 0.5, "crowd lower bound and fresh-run reset");

        var folder = FindFixtureFolder();
        // A second lookup starting from the executable folder shows that fixture resolution does
        // not depend on the working directory.
        Check(Directory.Exists(FindFixtureFolder(AppContext.BaseDirectory)), "fixtures resolve from executable directory");
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "solo-native-fixtures.json")));
        Check(document.RootElement.GetProperty("all_passed").GetBoolean(), "native solo oracle completed successfully");
        var consumed = 0;
        foreach (var item in document.RootElement.GetProperty("cases").EnumerateArray())
        {
            var hit = item.GetProperty("hit_groups").GetInt32();
            var total = item.GetProperty("total_groups").GetInt32();
            var expected = item.GetProperty("native_completion_bonus").GetInt64();
            // Compares the scalar formula with `native_scalar_bonus`, while the tracker result
            // below is compared with `native_completion_bonus`.
            Check(ScoreMath.SoloBonus(hit, total) == item.GetProperty("native_scalar_bonus").GetInt64(), $"solo arithmetic matches native {hit}/{total}");
            // One note per second at time i+1; every third note (i % 3 == 0) is a three-gem chord
            // on lanes 0, 2 and 4, so each chord must still count as a single note.
            var notes = Enumerable.Range(0, total).Select(i => i % 3 == 0
                ? N(i, i + 1, 0, 0L, false, true) with { Gems = [new Gem(0, 0L), new Gem(2, 0L), new Gem(4, 0L)] }
                : N(i, i + 1, 0, 0L, false, true)).ToArray();
            var tracker = new SoloTracker(SoloTrack(notes));
            // The first `hit` notes are judged as hits and the rest as misses, each at its own
            // note time.
            for (var i = 0; i < total; i++) tracker.Judge(i, i < hit, notes[i].Time);
            var award = tracker.Awards.Single();
            // The final `Judge` call repeats the last index and must return no awards, so
            // re-judging a closed solo cannot pay again.
            Check(award.Bonus == expected && award.HitNotes == hit && award.TotalNotes == total && award.Percent == item.GetProperty("display_percent").GetInt32() && tracker.TotalBonus == expected && tracker.Judge(total - 1, true, total + 1).Count == 0, $"solo group completion and duplicate protection match native {hit}/{total}");
            consumed++;
        }
        // A fixed count makes the test fail if fixture cases are dropped.
        Check(consumed == 21, "all 21 native solo fixtures consumed");

        // A solo phrase with no notes; judging an index that does not exist must not create an
        // award.
        var empty = new SoloTracker(new Track("Expert", [], [], [new Phrase(0L, 1000L)]));
        empty.Judge(0, true, 0.0);
        Check(empty.TotalBonus == 0 && empty.TotalNotes == 0 && empty.Awards.Count == 0, "empty solo marker cannot create a bonus");
        // Note ticks are 960, 1920 and 2880, so phrase [960, 1920) holds one note and phrase
        // [1920, 2881) holds two, which the award counts then confirm.
        var boundary = new SoloTracker(new Track("Expert", [N(0, 1.0), N(1, 2.0), N(2, 3.0)], [], [new Phrase(960L, 1920L), new Phrase(1920L, 2881L)]));
        boundary.Judge(0, true, 0.95); boundary.Judge(1, false, 2.071); boundary.Judge(2, true, 3.0);
        Check(boundary.Awards.Count == 2 && boundary.Awards[0].TotalNotes == 1 && boundary.Awards[1].TotalNotes == 2 && boundary.TotalBonus == 100, "adjacent solo boundaries keep independent counts and bonuses");

        var early = new GuitarEngine(SoloTrack([N(0, 1.0, 0, 960)]), Map);
        early.Input(new InputFrame(0.935, 1, true, false, 0));
        // The hit comes 65 ms before the note, and the award carries that input time even though
        // the 960-tick sustain keeps the engine incomplete.
        Check(early.SoloAwards.Single().Time == 0.935 && early.Result().SoloBonus == 100 && !early.Complete, "early final solo hit awards immediately while its sustain continues");
        early.Advance(2.5);
        Check(early.SoloAwards.Count == 1 && early.Result().SoloBonus == 100, "sustain completion never pays the solo bonus twice");

        var late = new GuitarEngine(SoloTrack([N(0, 1.0)]), Map);
        late.Input(new InputFrame(1.065, 1, true, false, 0));
        Check(late.SoloAwards.Single().Time == 1.065 && late.Result().SoloBonus == 100, "late final solo hit uses its accepted judgment time");

        var missing = new GuitarEngine(SoloTrack([N(0, 1.0), N(1, 2.0, 1), N(2, 3.0, 2)]), Map);
        missing.Input(new InputFrame(1.0, 1, true, false, 0)); missing.Input(new InputFrame(2.0, 2, true, false, 0));
        // Advancing to exactly the late-window edge must leave the third note still hittable.
        missing.Advance(3.0 + missing.Rules.LateWindow);
        Check(missing.SoloAwards.Count == 0, "inclusive final hit window keeps the solo open");
        // The next representable double after the window edge is the first moment the note counts
        // as missed.
        var deadline = double.BitIncrement(3.0 + missing.Rules.LateWindow);
        missing.Advance(deadline);
        // Two of three notes were hit, and the check expects a bonus of 70 at that deadline.
        Check(missing.SoloAwards.Single().Time == deadline && missing.Result().SoloBonus == 70 && missing.SoloAwards[0].HitNotes == 2 && missing.SoloAwards[0].TotalNotes == 3, "missed final note closes the solo once at its miss deadline");

        // Two star-power notes at ticks 480 and 960 lie inside the two one-tick phrases, and
        // two-gem chords at ticks 1920 and 2400 lie inside the solo phrase [1920, 2401).
        var chordNotes = new[] { N(0, .5, 0, 0, true, false), N(1, 1, 1, 0, true, false), N(2, 2, 2, 0, false) with { Gems = [new Gem(1, 0L), new Gem(2, 0L)] }, N(3, 2.5, 3, 0, false) with { Gems = [new Gem(2, 0L), new Gem(3, 0L)] } };
        var radioactive = new GuitarEngine(new Track("Expert", chordNotes, [new Phrase(480, 481), new Phrase(960, 961)], [new Phrase(1920, 2401)]), Map);
        radioactive.Input(new InputFrame(.5, 1, true, false, 0));
        radioactive.Input(new InputFrame(1.0, 2, true, false, 0));
        // The frame with the second flag set, rather than the first, is the one used to turn
        // Radioactive on, as the fixture loop below also does.
        radioactive.Input(new InputFrame(1.1, 2, false, true, 0));
        // Masks 6 and 12 set bits 1–2 and 2–3, matching the lanes of the two chords.
        radioactive.Input(new InputFrame(2.0, 6, true, false, 0));
        radioactive.Input(new InputFrame(2.5, 12, true, false, 0));
        Check(radioactive.RadioactiveActive && radioactive.Result().SoloBonus == 200 && radioactive.SoloAwards.Single().TotalNotes == 2, "Radioactive and multi-gem chords never multiply the solo bonus");

        // 33 notes, all hit, with lanes cycling 0–4; only the last three are solo notes, so the
        // expected solo bonus is 300 while the multiplier has reached 4.
        var combo = Enumerable.Range(0, 33).Select(i => N(i, i + 1, i % 5, 0L, false, i >= 30)).ToArray();
        var multiplier = new GuitarEngine(new Track("Expert", combo, [], [new Phrase(combo[30].Tick, combo[^1].Tick + 1L)]), Map);
        foreach (var note in combo) multiplier.Input(new InputFrame(note.Time, note.Mask, true, false, 0));
        Check(multiplier.Multiplier == 4 && multiplier.Result().SoloBonus == 300, "four-times combo does not multiply the solo bonus");
        TestRadioactiveFixtures(folder);
        Console.WriteLine($"{passed} mechanic checks passed.");
    }
    /// <summary>
    /// Dispatches each fixture on its "kind"; an unknown kind throws, so new fixture types cannot
    /// be skipped silently.
    /// </summary>
    private static void TestRadioactiveFixtures(string folder)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "mechanics", "radioactive-native-fixtures.json")));
        var consumed = 0;
        foreach (var item in document.RootElement.GetProperty("cases").EnumerateArray())
        {
            var kind = item.GetProperty("kind").GetString();
            if (kind == "multiplier")
            {
                var combo = item.GetProperty("combo").GetInt32();
                var active = item.GetProperty("active").GetBoolean();
                // The star-power notes at 0.1 s and 0.2 s map to ticks 96 and 192, which the
                // phrases below cover; the combo notes are 1 ms apart starting at 1 s.
                var notes = new List<Note> { N(0, .1, 0, 0, true, false), N(1, .2, 1, 0, true, false) };
                notes.AddRange(Enumerable.Range(0, combo).Select(i => N(i + 2, 1 + i * .001, 0, 0, false, false)));
                // A trailing note after the combo run is never played.
                notes.Add(N(combo + 2, 2 + combo * .001, 0, 0, false, false));
                var engine = new GuitarEngine(new Track("Expert", notes.ToArray(), [new Phrase(96, 97), new Phrase(192, 193)], []), Map);
                engine.Input(new InputFrame(.1, 1, true, false, 0));
                engine.Input(new InputFrame(.2, 2, true, false, 0));
                if (active) engine.Input(new InputFrame(.3, 2, false, true, 0));
                engine.Input(new InputFrame(.4, 2, true, false, 0));
                // Exactly `combo` notes are hit after the setup frames, so `Combo` must equal the
                // fixture value.
                foreach (var note in notes.Skip(2).Take(combo)) engine.Input(new InputFrame(note.Time, note.Mask, true, false, 0));
                Check(engine.Combo == combo && engine.RadioactiveActive == active && engine.Multiplier == item.GetProperty("value").GetInt32(), $"native multiplier combo {combo}, Radioactive {active}");
            }
            else if (kind == "gain_cap")
            {
                var meter = new RadioactiveMeter(Map);
                // The first gain and clamp set the fixture's starting level, and the second
                // applies the tested gain with the flag set.
                meter.Gain(item.GetProperty("before").GetInt64(), 0.0); meter.DrainAndClamp(0.0, false);
                meter.Gain(item.GetProperty("gain").GetInt64(), .1); meter.DrainAndClamp(.1, true);
                Check(meter.Ticks == item.GetProperty("meter").GetInt64() && meter.NetEarnedTicks == item.GetProperty("net_earned").GetInt64(), $"native meter cap {item.GetProperty("before")} + {item.GetProperty("gain")}");
            }
            else if (kind == "drain")
            {
                const int tpq = 480;
                var start = item.GetProperty("start").GetDouble();
                var end = item.GetProperty("end").GetDouble();
                var before = item.GetProperty("before").GetInt64();
                var map = new TempoMap(tpq, [new Tempo(0, item.GetProperty("bpm").GetDouble())], [new Signature(0, item.GetProperty("numerator").GetInt32(), item.GetProperty("denominator").GetInt32())], 0);
                var meter = new RadioactiveMeter(map);
                // Both the elapsed span and the anchor are meter-clock ticks from `Clock.Tick`,
                // not tempo-map ticks.
                var elapsed = meter.Clock.Tick(end) - meter.Clock.Tick(start);
                var anchor = meter.Clock.Tick(start);
                Check(anchor == item.GetProperty("anchor").GetInt64() && elapsed == item.GetProperty("elapsed").GetInt64(), $"native meter clock {item.GetProperty("bpm")} BPM, {start:R} to {end:R}");
                meter.Gain(before, start);
                meter.DrainAndClamp(start, false);
                // Only a start level of at least `ReadyTicks` may activate; otherwise the check
                // requires activation to be refused.
                if (before >= meter.ReadyTicks) { Check(meter.Activate(start), "funded native drain fixture activates"); meter.DrainAndClamp(end, false); Check(meter.Ticks == item.GetProperty("meter").GetInt64(), $"native active drain from {before} ticks"); }
                else Check(!meter.Activate(start), "underfunded initial meter cannot activate");
            }
            else if (kind == "deactivate")
            {
                var meter = new RadioactiveMeter(Map);
                meter.Gain(meter.ReadyTicks, 2.5); meter.DrainAndClamp(2.5, false); meter.Activate(2.5);
                // A second `Expire` at a later time must return false, showing that deactivation
                // happens once.
                Check(meter.Expire(item.GetProperty("deactivated_at").GetDouble()) && meter.Ticks == item.GetProperty("meter").GetInt64() && meter.Active == item.GetProperty("active").GetBoolean() && !meter.Expire(100.0), "native deactivation clears meter and is idempotent");
            }
            else throw new Exception("Unrecognized native Radioactive fixture: " + kind);
            consumed++;
        }
        Check(consumed == 30, "all 30 native Radioactive fixtures consumed");
        var exact = new RadioactiveMeter(Map);
        // Activated at 2.0007 s and drained to 10.0 s, the integer meter reads 0, but the meter
        // stays active until the fractional expiry 10.0007 s.
        exact.Gain(exact.ReadyTicks, 2.0007); exact.DrainAndClamp(2.0007, false); exact.Activate(2.0007); exact.DrainAndClamp(10.0, false);
        Check(exact.Ticks == 0 && exact.Active && !exact.Expire(10.0), "zero integer meter retains the fractional activation interval");
        Check(Math.Abs(exact.Expiry - 10.0007) < 1e-12 && exact.Expire(exact.Expiry), "Radioactive expires at its exact fractional clock position");
        // Tempo drops from 120 to 60 BPM at tick 1920, which is 2.0 s in; the expected expiry is
        // 14.0 s.
        var undertempo = new RadioactiveMeter(new TempoMap(480, [new Tempo(0, 120), new Tempo(1920, 60)], [new Signature(0, 4, 4)], 0));
        undertempo.Gain(undertempo.ReadyTicks, 0.0); undertempo.DrainAndClamp(0.0, false); undertempo.Activate(0.0);
        Check(undertempo.Clock.Tick(2.0) == 1800 && Math.Abs(undertempo.Expiry - 14.0) < 1e-12, "Radioactive clock preserves activation duration across tempo changes");
        // The signature changes from 4/4 to 3/4 at 2.0 s, so the clock runs 900 ticks per second
        // before the change (1800 at 2.0 s) and 1200 after it (3000 at 3.0 s).
        var signature = new RadioactiveClock(new TempoMap(480, [new Tempo(0, 120)], [new Signature(0, 4, 4), new Signature(1920, 3, 4)], 0));
        Check(signature.Tick(2.0) == 1800 && signature.Tick(3.0) == 3000, "Radioactive drain follows the new measure length after a signature change");
        // `NextTick` must return the earliest time whose tick is one higher; the check confirms
        // that the double just below it still maps to a lower tick.
        var next = signature.NextTick(2.00001);
        Check(signature.Tick(next) == signature.Tick(2.00001) + 1 && signature.Tick(double.BitDecrement(next)) < signature.Tick(next), "next meter tick is the first representable time at the boundary");
    }
    private static readonly TempoMap Map = new(480, [new Tempo(0, 120)], [new Signature(0, 4, 4)], 0);
    /// <summary>
    /// The tick is time × 960 rounded, which matches `Map` (480 ticks per quarter at 120 BPM, so 2
    /// beats per second); for example, 2.5 s gives 2400. Each note has a single gem, and the solo
    /// flag defaults to true.
    /// </summary>
    private static Note N(int index, double time, int lane = 0, long tail = 0, bool sp = false, bool solo = true) => new(index, (long)Math.Round(time * 960), time, [new Gem(lane, tail)], NoteKind.Strum, sp, solo);
    /// <summary>
    /// The phrase ends one tick past the last note, so the last note's tick lies inside it; an
    /// empty note list gets no solo phrase.
    /// </summary>
    private static Track SoloTrack(params Note[] notes) => new("Expert", notes, [], notes.Length == 0 ? [] : [new Phrase(notes[0].Tick, notes[^1].Tick + 1)]);

}
