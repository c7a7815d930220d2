/*
 * Runs the engine self-test suite in one pass. Other test classes are called with Check as their
 * shared assertion callback, and inline scenarios build small tracks, feed timestamped InputFrame
 * values, advance time and assert on results and engine state. Check counts each pass in a static
 * counter and throws on the first failure, which ends the run, so the closing TOTAL line prints
 * only when every check before it passed. Throws turns an expected ArgumentException into a pass.
 * The inline scenarios share Map, whose timing makes one second equal 960 ticks.
 */
using Talmevio.Core;

internal static class SelfTests
{
    /// <summary>
    /// Counts successful checks across the whole run, including those made by called test classes
    /// through Check. It is static and never reset, so a second Run would keep adding to it.
    /// </summary>
    static int passed;
    /// <summary>
    /// Resolution 480 with one 120 BPM tempo and one 4/4 signature at tick 0. A beat lasts 0.5 s,
    /// so one second is 960 ticks, which N and the slice checks below rely on.
    /// </summary>
    static readonly TempoMap Map = new(480, new[] { new Tempo(0, 120) }, new[] { new Signature(0, 4, 4) });
    /// <summary>
    /// Converts seconds to ticks as at * 960, rounded, to match Map. For example, at = 1.999 gives
    /// round(1919.04) = 1919. The note carries one gem on the given lane with the given sustain
    /// length.
    /// </summary>
    static Note N(int index, double at, int lane, NoteKind kind = NoteKind.Strum, long tail = 0, bool sp = false) =>
        new(index, (long)Math.Round(at * 480.0 * 2.0), at, new[] { new Gem(lane, tail) }, kind, sp, false);
    /// <summary>
    /// Wraps the notes in an "Expert" track with no power or solo phrases, timed by Map.
    /// </summary>
    static GuitarEngine Engine(params Note[] notes) => new(new Track("Expert", notes, Array.Empty<Phrase>(), Array.Empty<Phrase>()), Map);
    static void Check(bool value, string label)
    {
        // Throwing instead of recording a failure means no later check runs after a failure.
        if (!value) throw new Exception("FAIL " + label);
        passed++; Console.WriteLine("PASS " + label);
    }
    static void Throws(Action action, string label)
    {
        // Only ArgumentException counts as a pass. Any other exception type propagates out, and no
        // exception at all falls through to the FAIL throw.
        try { action(); } catch (ArgumentException) { Check(true, label); return; }
        throw new Exception("FAIL " + label);
    }
    public static void Run()
    {
        // Called suites receive Check, so their passes add to the same counter.
        AccountAccessTests.Run(Check);
        CareerFailureTests.Run(Check);
        LegatoAuditTests.Run(Check);
        SustainBoundaryTests.Run(Check);

        // 700 notes sit 0.2 s apart from 1 s onward, with lanes cycling 0..4. Because % binds
        // tighter than <<, each frame presses mask 1 << (i % 5), which matches its note's single
        // lane.
        var stack = Engine(Enumerable.Range(0, 700).Select(i => N(i, i * .2 + 1, i % 5)).ToArray());
        for (int i = 0; i < 600; i++) stack.Input(new InputFrame(i * .2 + 1, 1 << i % 5, true));
        // The checkpoint's event history is captured before the original engine receives more
        // input. The original then takes a matching press at 121 s.
        var branch = stack.CreateCheckpoint();
        var beforeEvents = branch.Events.ToArray();
        stack.Input(new InputFrame(121, 1, true));
        Check(branch.Events.SequenceEqual(beforeEvents), "checkpoint history stays immutable across multiple event pages");
        // The branch takes an empty-mask strum at the same time. Its events must diverge from the
        // original while both keep the shared prefix.
        branch.Input(new InputFrame(121, 0, true));
        Check(!stack.Events.SequenceEqual(branch.Events) && stack.Events.Take(beforeEvents.Length).SequenceEqual(beforeEvents),
            "checkpoint history branches independently after recovery");

        // A loop abandons unfinished play but starts from an independent checked slice.
        var practiceSource = new Track("Expert", new[]
        {
            N(0, .5, 0, NoteKind.Strum, 4000), N(1, 1, 1, NoteKind.Strum, 4000), N(2, 1.999, 2), N(3, 2, 3)
        }, new[] { new Phrase(0, 4000) }, new[] { new Phrase(0, 4000) });
        // The checks below expect the 1..2 s range to keep the notes at ticks 960 and 1919 as
        // indices 0 and 1. The note at 0.5 s and the note exactly at 2 s (tick 1920) are dropped,
        // and sustains and phrases are clipped to 960..1920.
        var practice = PracticeTrack.Slice(practiceSource, Map, 1, 2);
        var looped = new GuitarEngine(practice, Map);
        // Mask 2 (lane 1) at 1 s and mask 4 (lane 2) at 1.999 s match the two kept notes.
        // Advance(2) then reaches the section end, where the clipped tail must be finished.
        looped.Input(new InputFrame(1, 2, true));
        looped.Input(new InputFrame(1.999, 4, true));
        looped.Advance(2);
        Check(looped.Result().Hit == 2 && !looped.ActiveSustainIndices.Any(), "practice final note judged and crossing tail completed at boundary");
        Check(looped.SoloAwards.Count == 1 && looped.SoloAwards[0].TotalNotes == 2 && looped.SoloAwards[0].Percent == 100,
            "partial practice solo counts only playable notes");
        // A fresh slice and engine with no input must carry nothing over from the looped run.
        var restarted = new GuitarEngine(PracticeTrack.Slice(practiceSource, Map, 1, 2), Map);
        Check(restarted.Result().Hit == 0 && restarted.SoloAwards.Count == 0 && restarted.Meter == 0,
            "practice loop starts without prior judgments awards or power");
        Check(practice.Notes.Length == 2 && practice.Notes[0].Index == 0 && practice.Notes[1].Index == 1,
            "practice excludes prior heads and next boundary, retains final in-range note");
        Check(practice.Notes[0].Gems[0].SustainTicks == 960, "practice clips crossing sustain at section end");
        Check(practice.PowerPhrases[0] == new Phrase(960, 1920) && practice.Solos[0] == new Phrase(960, 1920),
            "practice clips partial power and solo ranges");
        // Slicing must leave the source track's sustain and solo end untouched.
        Check(practiceSource.Notes[1].Gems[0].SustainTicks == 4000 && practiceSource.Solos[0].End == 4000,
            "practice slicing preserves approved source chart");
        // The range 5..6 s contains no notes, so no solo may be produced.
        Check(PracticeTrack.Slice(practiceSource, Map, 5, 6).Solos.Length == 0,
            "empty practice range has no empty solo awards");

        // ±70 ms window includes the exact authored boundary.
        foreach (double delta in new[] { -.070001, -.07, -.069999, 0, .069999, .07, .070001 })
        {
            // Each delta gets a fresh engine with one note at 0 s. The hit is expected only when
            // |delta| <= 0.07, so exactly ±70 ms still counts.
            var e = Engine(N(0, 0, 0)); e.Input(new InputFrame(delta, 1, true));
            Check(e.Result().Hit == (Math.Abs(delta) <= .07 ? 1 : 0), $"hit boundary {delta}");
        }
        // The masks use bit n for lane n. 8 is lane 3, 15 adds lanes 0..2 below it, and 24 adds
        // lane 4 above it. Chord mask 5 (lanes 0 and 2) accepts only 5.
        Check(GuitarEngine.FretsMatch(8, 15, false), "single blue allows lower fret anchors");
        Check(!GuitarEngine.FretsMatch(8, 24, false), "single blue rejects extra orange");
        Check(GuitarEngine.FretsMatch(5, 5, false) && !GuitarEngine.FretsMatch(5, 7, false), "chords require exact fret mask");
        Check(GuitarEngine.FretsMatch(0, 0, false) && !GuitarEngine.FretsMatch(0, 1, false), "open note requires released frets");

        // The HOPO comes 0.1 s after a successful strum, so pressing lane 1 without a strum hits
        // it.
        var hopo = Engine(N(0, 1, 0), N(1, 1.1, 1, NoteKind.Hopo));
        hopo.Input(new InputFrame(1, 1, true)); hopo.Input(new InputFrame(1.1, 2, false));
        Check(hopo.Result().Hit == 2, "connected HOPO after strum");
        // Nothing is hit before the HOPO at 1.2 s, so a press without a strum fails. The strum at
        // 1.21 s, still inside the window, then hits it.
        var noChain = Engine(N(0, 1, 0), N(1, 1.2, 1, NoteKind.Hopo));
        noChain.Input(new InputFrame(1.2, 2, false)); Check(noChain.Result().Hit == 0, "HOPO requires live chain");
        noChain.Input(new InputFrame(1.21, 2, true)); Check(noChain.Result().Hit == 1, "recovery strum restarts chain");
        var preChain = Engine(N(0, 1, 2, NoteKind.Tap)); preChain.Input(new InputFrame(1, 4, false));
        Check(preChain.Result().Hit == 1, "tap recovers without strum");
        var spHopo = N(0, 1, 2, NoteKind.Hopo, 0, true);
        var preSpHopo = Engine(spHopo); preSpHopo.Input(new InputFrame(1, 4, false));
        Check(preSpHopo.Result().Hit == 1 && spHopo.SmallHopo && spHopo.AllowsTap, "SP HOPO keeps small appearance and tap behavior");
        var spTap = N(0, 1, 2, NoteKind.Tap, 0, true);
        Check(!spTap.SmallHopo && spTap.AllowsTap, "ordinary SP tap remains full-size");
        // Both taps are on lane 0. Keeping mask 1 held from 1 s to 1.2 s must not hit the second
        // tap, but releasing at 1.21 s and pressing again at 1.22 s does.
        var taps = Engine(N(0, 1, 0, NoteKind.Tap), N(1, 1.2, 0, NoteKind.Tap));
        taps.Input(new InputFrame(1, 1, false)); taps.Input(new InputFrame(1.2, 1, false));
        Check(taps.Result().Hit == 1, "held repeated tap does not auto-hit");
        taps.Input(new InputFrame(1.21, 0, false)); taps.Input(new InputFrame(1.22, 1, false));
        Check(taps.Result().Hit == 2, "repeated tap release and repress");
        // The second strum at 1.02 s has no note near it, since the next note is at 2 s, so it
        // counts as an overstrum.
        var broken = Engine(N(0, 1, 0), N(1, 2, 1));
        broken.Input(new InputFrame(1, 1, true)); broken.Input(new InputFrame(1.02, 1, true));
        Check(broken.Combo == 0 && broken.Result().Overstrums == 1, "extra strum resets combo");
        var missed = Engine(N(0, 1, 0)); missed.Advance(2);
        Check(missed.Result().Missed == 1 && missed.Complete, "late notes become misses without input");
        // The 480-tick sustain lasts 0.5 s. A head hit 60 ms late must still reach the same 78
        // points as the on-time run checked further down.
        var sustain = Engine(N(0, 1, 0, NoteKind.Strum, 480));
        sustain.Input(new InputFrame(1.06, 1, true)); sustain.Advance(2);
        Check(sustain.Result().Score == 78, "late head catches up ticks without shifting tail");

        // Integer award boundaries are exact, while realtime payment is timestamp-driven.
        var awards = ScoreMath.SustainAwards(480, 480, 25).ToArray();
        Check(awards.Sum(a => a.Points) == 26 && awards[^1] == new SustainAward(360, 8), "rounded sustain spacing and final quarter-beat burst");
        Check(ScoreMath.SustainAwards(60, 480, 25).Single() == new SustainAward(0, 4), "short sustain bursts at head");
        Check(ScoreMath.SustainAwards(0, 480, 25).Count() == 0, "zero sustain awards no points");
        // Expected bonuses: 100 of 100 notes gives 10000, 95 gives 8550, and 49 gives 0.
        Check(ScoreMath.SoloBonus(100, 100) == 10000 && ScoreMath.SoloBonus(95, 100) == 8550 && ScoreMath.SoloBonus(49, 100) == 0,
            "reference solo bonus arithmetic");
        var pays = Engine(N(0, 1, 0, NoteKind.Strum, 480)); pays.Input(new InputFrame(1, 1, true));
        // The tail ends at 1.5 s, and the burst sits a quarter beat (0.125 s) earlier, at 1.375 s.
        // One millisecond before it the score is 70; at the burst it is 78, though the note is not
        // yet complete.
        pays.Advance(1.374); Check(pays.Result().Score == 70, "pre-burst sustain score");
        pays.Advance(1.375); Check(pays.Result().Score == 78 && !pays.Complete, "burst pays remaining points while visual tail remains");
        pays.Advance(1.5); Check(pays.Complete && pays.Result().Score == 78, "tail end never pays burst twice");
        var held = Engine(N(0, 1, 0, NoteKind.Strum, 480));
        // Release at 1.1 s and re-press 3 ms later must fall inside the grace period. The drop
        // case below never presses again after releasing.
        held.Input(new InputFrame(1, 1, true)); held.Input(new InputFrame(1.1, 0, false)); held.Input(new InputFrame(1.103, 1, false));
        held.Advance(2); Check(held.Result().DroppedSustains == 0, "brief release survives configured grace");
        var drop = Engine(N(0, 1, 0, NoteKind.Strum, 480));
        drop.Input(new InputFrame(1, 1, true)); drop.Input(new InputFrame(1.1, 0, false));
        drop.Advance(2); Check(drop.Result().DroppedSustains == 1 && drop.Judgments[0] == Judgment.Hit, "tail drop does not rewrite head judgment");

        // The first 480 ticks take 0.5 s at 120 BPM, and the next 480 take 1 s at 60 BPM, so tick
        // 960 is at 1.5 s.
        var tempo = new TempoMap(480, new[] { new Tempo(0, 120), new Tempo(480, 60) }, new[] { new Signature(0, 4, 4) });
        Check(Math.Abs(tempo.Seconds(960) - 1.5) < 1e-12 && Math.Abs(tempo.TickAt(1.5) - 960) < 1e-9, "tempo change round trip");
        // Started at wall time 10, the clock reads base time 1 at wall time 11. Judgment time
        // subtracts 0.025 (0.975), and render time adds 0.04 (1.04).
        var clock = new SongClock(10, .025, .04);
        Check(Math.Abs(clock.JudgmentTime(11) - .975) < 1e-12 && Math.Abs(clock.RenderTime(11) - 1.04) < 1e-12, "audio and visual offsets stay separate");
        // Paused at wall time 12 (base 2), the clock still reads 2 at 22. After resuming at 22 it
        // reads 3 at 23, and a restart at 24 reads 0.
        clock.Pause(12); Check(clock.BaseTime(22) == 2, "pause freezes timeline"); clock.Resume(22); Check(clock.BaseTime(23) == 3, "resume excludes wall-clock pause"); clock.Restart(24); Check(clock.BaseTime(24) == 0, "restart resets song clock");

        // missed was already advanced to 2 s, so 0 goes backward. Mask 64 sets a bit above the
        // five lane bits used elsewhere.
        Throws(() => missed.Advance(0), "backward engine timestamps rejected");
        Throws(() => missed.Input(new InputFrame(double.NaN, 1, false)), "nonfinite timestamps rejected");
        Throws(() => missed.Input(new InputFrame(3, 64, false)), "invalid fret state rejected");

        // Each SP note sits inside its own phrase at ticks 960 and 1920.
        var star = new Track("Expert", new[] { N(0, 1, 0, NoteKind.Strum, 0, true), N(1, 2, 1, NoteKind.Strum, 0, true) },
            new[] { new Phrase(960, 1000), new Phrase(1920, 2000) }, Array.Empty<Phrase>());
        var starEngine = new GuitarEngine(star, Map);
        starEngine.Input(new InputFrame(1, 1, true)); starEngine.Input(new InputFrame(2, 2, true));
        // Two completed phrases give a meter of 0.5. The partial case below shows each phrase is
        // worth 0.25.
        Check(starEngine.Meter == .5 && starEngine.Result().Phrases == 2, "completed phrases award meter");
        // The fourth InputFrame argument set to true triggers activation.
        starEngine.Input(new InputFrame(2.01, 2, false, true));
        Check(starEngine.RadioactiveActive && starEngine.Multiplier == 2, "activation doubles multiplier");
        starEngine.Advance(10.02); Check(!starEngine.RadioactiveActive, "meter drains by measures");
        var partial = new GuitarEngine(star, Map); partial.Input(new InputFrame(2, 2, true)); Check(partial.Meter == .25, "missed phrase earns no meter");
        // One 4/4 measure is 1920 ticks and one 3/4 measure is 1440 ticks, so tick 3360 is 1920 +
        // 1440, exactly 2 measures.
        Check(Math.Abs(new TempoMap(480, new[] { new Tempo(0, 120) }, new[] { new Signature(0, 4, 4), new Signature(1920, 3, 4) }).MeasuresAt(3360) - 2) < 1e-12, "meter measure map respects signature changes");

        var authority = new Track("Expert", new[] { N(0, 1, 0, NoteKind.Strum, 480), N(1, 2, 1, NoteKind.Hopo), N(2, 3, 2, NoteKind.Tap) }, Array.Empty<Phrase>(), Array.Empty<Phrase>());
        // The replays run at two different cadences, 30 and 240, and their results must match.
        Check(Program.AutoReplay(authority, Map, 30).Result() == Program.AutoReplay(authority, Map, 240).Result(), "timestamp replay independent of render cadence");
        Check(!new Rules().ProductionScoreCompatible, "unverified engine scores isolated from production");

        // The chart has notes at ticks 0, 120, 240 and 480. Force marker 5 at 240 and tap marker 6
        // at 480 sit alongside them, plus an SP range from 480 and a solo from 480 to 960.
        const string Chart = "[Song]\n{\n  Resolution = 480\n  Offset = 0.1\n}\n[SyncTrack]\n{\n  0 = B 120000\n  480 = B 60000\n  0 = TS 4\n}\n[Events]\n{\n  0 = E \"section Opening\"\n}\n[ExpertSingle]\n{\n  0 = N 0 0\n  120 = N 1 0\n  240 = N 2 0\n  240 = N 5 0\n  480 = N 3 480\n  480 = N 6 0\n  480 = S 2 481\n  480 = E solo\n  960 = E soloend\n}";
        var parsed = ChartReader.Parse(Chart);
        // Expected kinds: the note at 0 is a strum and the close note at 120 a natural HOPO. The
        // force marker makes the note at 240 a strum, and the tap marker makes the note at 480 a
        // tap.
        Check(parsed.Tracks["Expert"].Notes.Select(n => n.Kind).SequenceEqual(new[] { NoteKind.Strum, NoteKind.Hopo, NoteKind.Strum, NoteKind.Tap }), "parser resolves natural HOPO, force toggle and tap marker");
        Check(parsed.Tracks["Expert"].Notes[3].Radioactive && parsed.Tracks["Expert"].Notes[3].Solo, "parser preserves SP and solo independently");
        // The tempo change gives 1.5 s at tick 960, plus the 0.1 s chart offset.
        Check(Math.Abs(parsed.Timing.Seconds(960) - 1.6) < 1e-12, "chart offset and variable tempo preserved");
        // With hopo_frequency 1, the note at 120 must become a strum and the forced note at 240 a
        // HOPO. The 25 ms delay plus the 0.1 s offset puts tick 0 at 0.125 s.
        var earlyHopo = ChartReader.Parse(Chart, new Dictionary<string, string> { ["hopo_frequency"] = "1", ["delay"] = "25" });
        Check(earlyHopo.Tracks["Expert"].Notes[1].Kind == NoteKind.Strum && earlyHopo.Tracks["Expert"].Notes[2].Kind == NoteKind.Hopo,
            "authored one-tick threshold preserves explicit HOPOs");
        Check(Math.Abs(earlyHopo.Timing.Seconds(0) - .125) < 1e-12, "INI delay uses milliseconds exactly once");
        Check(parsed.Sections[0].Text == "section Opening", "practice section retained");

        // The copy replaces the gems with lanes 0 and 2, which mask 0b101 presses together.
        var chord = N(0, 1, 0) with { Gems = new[] { new Gem(0, 0), new Gem(2, 0) } };
        var chordEngine = Engine(chord);
        chordEngine.Input(new InputFrame(1, 0b101, true));
        Check(chordEngine.Result().Score == 102 && chordEngine.Result().Hit == 1 && chordEngine.Combo == 1,
            "chord gems score separately but count as one hit group");

        // A missed or overstrummed predecessor cannot enable a later HOPO chain.
        var missedChord = Engine(N(0, 1, 0), N(1, 1.2, 1, NoteKind.Hopo));
        // The strum at 1.05 s hits no note and overstrums. The HOPO at 1.2 s, played without a
        // strum, must then fail and become a miss at Advance(2).
        missedChord.Input(new InputFrame(1, 1, true));
        missedChord.Input(new InputFrame(1.05, 1, true));
        missedChord.Input(new InputFrame(1.2, 2, false));
        missedChord.Advance(2);
        Check(missedChord.Result().Hit == 1 && missedChord.Result().Missed == 1, "overstrum breaks following HOPO chain");

        // Extra activity invalidates power; there is no second reward or retroactive meter.
        var power = new GuitarEngine(star with { PowerPhrases = new[] { new Phrase(960, 2000) } }, Map);
        power.Input(new InputFrame(1, 1, true));
        power.Input(new InputFrame(1.5, 1, true));
        power.Input(new InputFrame(2, 2, true));
        Check(power.Result().Hit == 2 && power.Meter == 0, "extra strum invalidates unfinished power phrase");
        // The remaining suites add their passes to the same counter before the total is printed.
        CompletionTests.Run(Check);
        CareerProgressTests.Run(Check);
        PerformanceRecordTests.Run(Check);
        WhammyStateTests.Run(Check);
        MechanicTests.Run();
        IntegratedMechanicTests.Run(Check);
        GuitarAudioTests.Run(Check);
        HeldHopoTests.Run(Check);
        StrumLegatoRearmTests.Run(Check);
        SharedStrumRecoveryTests.Run(Check);
        LongChartBreakTests.Run(Check);
        PlayabilityTests.Run(Check);
        SustainParityTests.Run(Check);
        FullGameplayParityTests.Run(Check);
        GameplaySnapshotTests.Run(Check);
        CheckpointTests.Run(Check);
        DiagnosticWriterTests.Run(Check);
        ControllerCaptureTests.Run(Check);
        ReferenceFretTests.Run(Check);
        DirectionalStrumTests.Run(Check);
        Console.WriteLine($"TOTAL {passed} independent engine checks passed");
    }
}
