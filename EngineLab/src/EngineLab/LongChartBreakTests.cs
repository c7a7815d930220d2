/*
 * Exercises GuitarEngine's strum forgiveness during long gaps between notes, reporting each
 * condition with a description through the caller's check callback. Each scenario builds a fresh
 * engine from notes made by the Note helper and the local Make function. That engine runs over a
 * shared TempoMap with one tempo of 120 and a 4/4 signature. Each scenario then feeds timed
 * InputFrame strums and Advance calls, and compares overstrums, judgments, combo, crowd, clean
 * level and events. The cases probe the strict more-than-ten-second gap rule, sustain and chord
 * tail coverage, tempo changes, strum buffering, checkpoint replay and frame rate.
 */
using System;
using System.Linq;
using Talmevio.Core;

internal static class LongChartBreakTests
{
    public static void Run(Action<bool, string> check)
    {
        var map = new TempoMap(480, new[] { new Tempo(0, 120) }, new[] { new Signature(0, 4, 4) });
        // The gaps straddle 10.0: 9.999 and 10.0 must still penalize, while 10.001 and 14.0
        // forgive, so the threshold is strictly greater-than.
        foreach (double gap in new[] { 9.999, 10.0, 10.001, 14.0 })
        {
            // The first note sits at 1s and the second at 1+gap. The strum at 1 hits the first
            // note, and the strum at 3 is the extra strum under test.
            var e = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 1 + gap, 1) });
            // Crowd is read after the hit so the later comparison isolates the effect of the extra
            // strum alone.
            e.Input(new InputFrame(1, 1, true)); double fretCrowd = e.Crowd;
            e.Input(new InputFrame(3, 1, true));
            bool forgiven = gap > 10.0;
            check(e.Result().Overstrums == (forgiven ? 0 : 1) && e.Combo == (forgiven ? 1 : 0), $"authored gap {gap:F3}s uses strict >10s forgiveness threshold");
            check(forgiven ? e.Crowd == fretCrowd && !e.GuitarAudioMuted : e.Crowd < fretCrowd && e.GuitarAudioMuted, $"gap {gap:F3}s changes crowd and guitar mix only when a genuine extra strum is penalized");
        }

        // Phrase ticks 480..15360 enclose both star-power notes (ticks 960 and 14400), with a 14s
        // gap between them.
        var bridge = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, true), Note(1, 15, 1, 0, NoteKind.Strum, true) }, power: new[] { new Phrase(480, 15360) });
        bridge.Input(new InputFrame(1, 1, true));
        var boundaryResult = bridge.Result(); double bridgeCrowd = bridge.Crowd; int cleanAfterGap = bridge.CleanLevel;
        // Five strums spread across the gap must all be free.
        foreach (double t in new[] { 2.0, 4.0, 7.0, 10.0, 13.0 }) bridge.Input(new InputFrame(t, 1, true));
        check(bridge.Result() == boundaryResult && bridge.Combo == 1 && bridge.Crowd == bridgeCrowd && bridge.CleanLevel == cleanAfterGap && bridge.FailedPowerNotes.Length == 0, "repeated break strums cannot add score, break combo, fail phrase, lower crowd or change clean bonus");
        // The scenarios pair lane n with input value 1<<n, so 2 matches the second note's lane 1.
        bridge.Input(new InputFrame(15, 2, true));
        check(bridge.Result().Hit == 2 && bridge.Result().Phrases == 1 && bridge.Combo == 2, "first note after free strumming remains hittable and completes intact SP phrase");

        // A genuine unmatched buffered strum near the note is still an overstrum once the head arrives.
        var buffered = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Strum, false) });
        // The matching strum at 14.9 is 0.1s before the 15s head. Advancing to 14.94 lets it land
        // as a hit instead of being forgiven or counted.
        buffered.Input(new InputFrame(1, 1, true)); buffered.Input(new InputFrame(14.9, 2, true));
        buffered.Advance(14.94);
        check(buffered.Judgments[1] == Judgment.Hit && buffered.Result().Overstrums == 0, "break does not swallow normal buffered early strum into next note");
        var expiredBuffer = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Strum, false) });
        // Value 8 pairs with lane 3, which neither note uses, so the buffered strum has nothing to
        // land on.
        expiredBuffer.Input(new InputFrame(1, 1, true)); expiredBuffer.Input(new InputFrame(14.9, 8, true));
        expiredBuffer.Advance(15.0);
        check(expiredBuffer.Result().Overstrums == 1 && expiredBuffer.Judgments[1] == Judgment.Pending, "unmatched near-note buffer expiring after break remains a real overstrum");

        // Forgiveness begins at the last chart gem's endpoint minus BreakThreshold; the native
        // strict comparison makes coverage <= endpoint-10 inclusive and only bit-values > it free.
        var boundaryRules = new Rules { StrumEarlyAllowance = 0, StrumBuffer = 0 };
        // coverageEnd is the largest double below 14.93. The probes are one step below it (free),
        // coverageEnd itself, and 14.93 (both penalized).
        double coverageEnd = System.Math.BitDecrement(14.93);
        foreach (var c in new[] { (System.Math.BitDecrement(coverageEnd), true), (coverageEnd, false), (14.93, false) })
        {
            var e = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Strum, false) }, boundaryRules);
            // Advancing one representable step past the probe resolves that strum well before the
            // 15s head.
            e.Input(new InputFrame(1, 1, true)); e.Input(new InputFrame(c.Item1, 8, true)); e.Advance(System.Math.BitIncrement(c.Item1));
            check(e.Result().Overstrums == (c.Item2 ? 0 : 1), $"break end-minus-window boundary {c.Item1:R} keeps exact native bit-decrement edge");
        }
        // EarlyWindow .15 places 14.9 inside the window (15 - 0.15 = 14.85), so the wrong-fret
        // strum must still count.
        var earlyLimited = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Strum, false) }, new Rules { EarlyWindow = .15, StrumEarlyAllowance = 0, StrumBuffer = 0 });
        earlyLimited.Input(new InputFrame(1, 1, true)); earlyLimited.Input(new InputFrame(14.9, 8, true)); earlyLimited.Advance(14.91);
        check(earlyLimited.Result().Overstrums == 1, "break ends before configured early window without widening or shifting judgment");

        // A tail is silence; the next authored head remains a legal, unforgiven boundary.
        var head = Make(new[] { Note(0, 1, 0, 6), Note(1, 20, 1) });
        // The strum at 4s lands while the sustain is still authored, so it counts and drops the
        // hold.
        head.Input(new InputFrame(1, 1, true)); head.Input(new InputFrame(4, 1, true));
        check(head.Result().Overstrums == 1 && head.Result().DroppedSustains == 1, "head gap cannot forgive genuine extra strum while authored sustain still plays");
        head.Input(new InputFrame(5, 1, true));
        check(head.Result().Overstrums == 2, "early dropped sustain does not move authored silence boundary earlier");
        // 6.1 is past the authored tail at 6, leaving 13.9s before the 20s head.
        head.Input(new InputFrame(6.1, 1, true));
        check(head.Result().Overstrums == 2, "forgiveness starts after actual authored sustain coverage ends");

        var sustainEnd = Make(new[] { Note(0, 1, 0, 6), Note(1, 20, 1) });
        // A strum exactly at 6.0 is handled before the sustain ends, so it still counts.
        sustainEnd.Input(new InputFrame(1, 1, true)); sustainEnd.Input(new InputFrame(6, 1, true));
        check(sustainEnd.Result().Overstrums == 1, "input exactly at held sustain endpoint retains existing input-before-end ordering");
        var justIn = Make(new[] { Note(0, 1, 0, 6), Note(1, 20, 1) });
        justIn.Input(new InputFrame(1, 1, true)); justIn.Input(new InputFrame(System.Math.BitIncrement(6.0), 1, true));
        check(justIn.Result().Overstrums == 0 && justIn.Result().DroppedSustains == 0, "first representable input after sustain endpoint is free without dropping completed hold");

        // The tail ends at 6 and the head is at 16: exactly 10s, which is not more than 10, so the
        // strum at 8 counts.
        var longCoverage = Make(new[] { Note(0, 1, 0, 6), Note(1, 16, 1) });
        longCoverage.Input(new InputFrame(1, 1, true)); longCoverage.Input(new InputFrame(8, 1, true));
        check(longCoverage.Result().Overstrums == 1, "long head gap with exactly ten seconds after tail is not a break");

        // A later/earlier authored head cannot overwrite an overlapping long tail's end or start.
        foreach (double next in new[] { 18.0, 25.0 })
        {
            // The first tail ends at 8. A head at 18 leaves exactly 10s (penalized), and a head at
            // 25 leaves 17s (forgiven).
            var e = Make(new[] { Note(0, 1, 0, 8), Note(1, 2, 1), Note(2, next, 2) });
            e.Input(new InputFrame(1, 1, true)); // five strict seeds cover (2,8]
            e.Input(new InputFrame(2, 3, true)); // noncontiguous grace segment (7,8]
            e.Advance(8.01);
            e.Input(new InputFrame(10, 2, true)); // segment not ten seconds old, though the separately invalid next head was earlier
            check(e.Result().Overstrums == (next == 25.0 ? 0 : 1), $"overlapping earlier tail ending8 covers latest short head at2 before next head{next}");
            if (next == 25.0)
            {
                e.Input(new InputFrame(22, 2, true)); // five seeds covering [19,24), five grace covering (24,25)
                check(e.Result().Overstrums == 0, "overlap union preserves entire true silent gap instead of native shortened endpoint19");
            }
        }

        // A long gem in an equal-tick chord, rather than the first/short sustain, controls coverage.
        var unequalChord = Note(0, 1, 0, 0, NoteKind.Strum, false) with { Gems = new[]
        { new Gem(0, 960 * 2), new Gem(1, 960 * 7) } };
        // Gem lengths 1920 and 6720 ticks end at 3s and 8s. Against the head at 18, the short tail
        // would leave 15s (free) and the long tail 10s (penalized).
        var chord = Make(new[] { unequalChord, Note(1, 18, 2) });
        // Advancing to 8.01 moves past even the longer tail before the test strum at 10.
        chord.Input(new InputFrame(1, 3, true)); chord.Advance(8.01);
        chord.Input(new InputFrame(10, 3, true));
        check(chord.Result().Overstrums == 1, "unequal chord tails use longest gem coverage, not first or shortest sustain");

        // Authored time is tempo-integrated. Late head 20 forgives exactly if the sustain covers
        // every second from strict coverage threshold 10 to input 12.
        var tempoMap = new TempoMap(480, new[] { new Tempo(0, 120), new Tempo(1920, 60) }, new[] { new Signature(0, 4, 4) });
        // The gem starts at tick 960 and runs 4800 ticks. At 960 ticks/s it reaches tick 1920 at
        // 2s, and the remaining 3840 ticks at 480 ticks/s end it at 10s. The head at tick 10560
        // falls at 2 + 8640/480 = 20s.
        var everySecond = new Note[]
        {
            new Note(0, 960, 1, new[] { new Gem(0, 480 * 10) }, NoteKind.Strum, false, false),
            new Note(1, 10560, 20, new[] { new Gem(1, 0) }, NoteKind.Strum, false, false)
        };
        // Built directly because Make always uses the single-tempo map.
        var paced = new GuitarEngine(new Track("Expert", everySecond, Array.Empty<Phrase>(), Array.Empty<Phrase>()), tempoMap);
        paced.Input(new InputFrame(1, 1, true)); paced.Advance(10.01); paced.Input(new InputFrame(12, 1, true));
        check(paced.Result().Overstrums == 1, "sustain coverage integrates tempo changes: end10 to head20 is exactly ten seconds");

        var miss = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Strum, false) });
        // Advancing to 2 passes the first note unhit, so it misses and guitar audio is muted
        // before the gap.
        miss.Advance(2);
        // Strumming at 4 falls in the 14s gap and is free. Advancing to 16 then misses the second
        // note too.
        miss.Input(new InputFrame(4, 1, true)); miss.Advance(16);
        check(miss.Result().Missed == 2 && miss.Result().Overstrums == 0 && miss.GuitarAudioMuted,
            "break forgiveness neither resurrects missed notes nor restores muted guitar without a hit");

        // The previous head is intentionally still unresolved: the following break must not
        // erase its strum window and turn one genuine overstrum plus a Miss into free strums.
        var preBreak = Make(new[] { Note(0, .5, 0, 0, NoteKind.Strum, false), Note(1, 1, 1, 0, NoteKind.Strum, false), Note(2, 15, 2, 0, NoteKind.Strum, false) }, boundaryRules);
        // This hits the first head at 0.5. The head at 1 follows only 0.5s later.
        preBreak.Input(new InputFrame(.5, 1, true));
        // The wrong-fret strum at 1.02 comes after the head at 1, which is still pending, so the
        // gap before 15 must not cover it.
        preBreak.Input(new InputFrame(1.02, 8, true));
        preBreak.Advance(1.03);
        check(preBreak.Result().Overstrums == 1 && preBreak.Judgments[1] == Judgment.Pending, "following break does not exempt a still-unresolved previous head inside its late window");

        // Free fretting near a HOPO after a break must not count as a ghost fret or lower the clean meter.
        var breakGhost = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Hopo, false) });
        breakGhost.Input(new InputFrame(1, 1, true)); int cleanBeforeBreakFret = breakGhost.CleanLevel;
        // Value 8 at 14.8 touches no note's lane, shortly before the HOPO at 15.
        breakGhost.Input(new InputFrame(14.8, 8, true)); breakGhost.Advance(14.82);
        check(breakGhost.GhostFrets == 0 && breakGhost.CleanLevel == cleanBeforeBreakFret && breakGhost.Combo == 1, "free break fretting near HOPO ghost window cannot silently reduce clean meter");

        var master = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Strum, false), Note(2, 30, 2, 0, NoteKind.Strum, false) });
        master.Input(new InputFrame(1, 1, true)); master.Input(new InputFrame(5, 1, true));
        // The snapshot is taken after strums at 1 and 5. Both engines then receive identical
        // inputs, so any divergence exposes state that was not copied.
        var snap = master.CreateCheckpoint();
        foreach (var engine in new[] { master, snap })
        {
            // Two genuinely distinct song breaks, both exempted, while the middle note is fretted.
            engine.Input(new InputFrame(10, 1, true)); engine.Input(new InputFrame(15, 2, true));
            // Strums at 10 and 20 fall in the 1→15 and 15→30 gaps. The strums at 15 (value 2) and
            // 30 (value 4) hit lanes 1 and 2.
            engine.Input(new InputFrame(20, 2, true)); engine.Input(new InputFrame(30, 4, true));
            engine.Advance(31);
        }
        // Equal results and event sequences show the replayed engine matches the original step for
        // step.
        check(master.Result() == snap.Result() && master.Events.SequenceEqual(snap.Events) && master.Result().Overstrums == 0,
            "immutable break intervals survive checkpoint replay and multiple separate song breaks");

        foreach (int rateHz in new[] { 30, 240 })
        {
            var e = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false), Note(1, 15, 1, 0, NoteKind.Strum, false) });
            e.Input(new InputFrame(1, 1, true));
            // Frames run from just after 1s to just before 15s (at 30Hz, f = 31..449). Strums
            // happen only at 3s and 8s, and every other frame calls Advance.
            for (int f = rateHz + 1; f < 15 * rateHz; f++) { double t = (double)f / rateHz; if (f == 3 * rateHz || f == 8 * rateHz) e.Input(new InputFrame(t, 1, true)); else e.Advance(t); }
            // The head at 15 must still hit after thousands of Advance calls at 240Hz.
            e.Input(new InputFrame(15, 2, true));
            check(e.Result().Overstrums == 0 && e.Result().Hit == 2 && e.Combo == 2, $"break forgiveness is deterministic at {rateHz}Hz");
        }

        // With no notes, a strum at 5 has no head to be judged against.
        var empty = Make(Array.Empty<Note>());
        empty.Input(new InputFrame(5, 1, true));
        check(empty.Result().Overstrums == 0, "empty track retains harmless strumming");
        var introOutro = Make(new[] { Note(0, 1, 0, 0, NoteKind.Strum, false) });
        // The strums at -1 and 20 lie before and after the only note and must stay free, while the
        // strum at 1 hits.
        introOutro.Input(new InputFrame(-1, 1, true)); introOutro.Input(new InputFrame(1, 1, true)); introOutro.Input(new InputFrame(20, 1, true));
        check(introOutro.Result().Overstrums == 0 && introOutro.Result().Hit == 1, "single-head intro and outro behavior remains unchanged");

        // Every engine made here shares map. rules and power are passed through; a null power
        // becomes no phrases.
        GuitarEngine Make(Note[] notes, Rules rules = null, Phrase[] power = null) =>
            new GuitarEngine(new Track("Expert", notes, power ?? Array.Empty<Phrase>(), Array.Empty<Phrase>()), map, rules);
    }

    /// <summary>
    /// Converts seconds to ticks at 960 per second. The gem length is the sustain span, clamped at
    /// zero, so the default end=0 gives a length-0 gem. Example: Note(0, 1, 0, 6) is tick 960 with
    /// 4800 ticks of sustain.
    /// </summary>
    internal static Note Note(int i, double t, int lane = 0, double end = 0, NoteKind kind = NoteKind.Strum, bool sp = false) =>
        new Note(i, (long)System.Math.Round(t * 960), t, new[] { new Gem(lane, (long)System.Math.Round(System.Math.Max(0, end - t) * 960)) }, kind, sp, false);
}
