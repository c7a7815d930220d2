/*
 * Exercises GuitarEngine sustain replacement and HOPO/tap chain rules by feeding scripted
 * InputFrames to small hand-built tracks. Each scenario then checks hits, overstrums, combo,
 * per-note Judgments and ActiveSustainLanes. Every scenario starts a fresh engine on the shared
 * map, feeds frames in rising time order, and uses Advance to move the clock without input. The
 * fret masks pair lane n with bit 1<<n: lane 1 is played with 2, lane 4 with 16, and lanes 0 and 1
 * together with 3.
 */
using Talmevio.Core;

static class FullGameplayParityTests
{
    public static void Run(Action<bool, string> check)
    {
        var map = new TempoMap(480, [new(0, 120)], [new(0, 4, 4)], 0);
        // Note 0 starts at tick 960 with a 1920-tick tail, so its tail is still running when note
        // 1 in the same lane arrives at 1.5. Only note 1's sustain may remain active.
        var replacement = Engine([Note(0, 1, 1, 1920), Note(1, 1.5, 1, 960)], map);
        replacement.Input(new InputFrame(1, 2, true, false));
        replacement.Input(new InputFrame(1.5, 2, true, false));
        check(replacement.ActiveSustainLanes.Length == 1 && replacement.ActiveSustainLanes[0].NoteIndex == 1, "new same-lane sustain replaces its previous overlapping tail");

        var abortedTail = Engine([Note(0, 1, 1, 1920), Note(1, 1.5, 1, 0)], map);
        abortedTail.Input(new InputFrame(1, 2, true, false));
        abortedTail.Input(new InputFrame(1.5, 2, true, false));
        // This captures the sustain score at the moment of replacement. Advancing to 3.1 passes
        // the old tail's end, and the score must not grow, so the cut-off remainder is never paid.
        long sustainScore = abortedTail.Result().Components.Sustains;
        abortedTail.Advance(3.1);
        check(abortedTail.ActiveSustainLanes.Length == 0 && abortedTail.Result().Components.Sustains == sustainScore, "replacement cancels future old-tail score instead of paying its remainder");
        check(abortedTail.Combo == 2 && abortedTail.Result().Overstrums == 0, "successful overlapping head replacement preserves the hit streak");

        var extendedOrange = Engine([Note(0, 1, 4, 1920), Note(1, 1.5, 1)], map);
        // Mask 16 holds the lane-4 sustain. Mask 18 at 1.5 adds lane 1 while keeping lane 4 down,
        // and the lane-4 hold (mask 16) must stay the only active lane.
        extendedOrange.Input(new InputFrame(1, 16, true, false));
        extendedOrange.Input(new InputFrame(1.5, 18, true, false));
        check(extendedOrange.Result().Hit == 2 && extendedOrange.ActiveSustainLanes.Length == 1 && extendedOrange.ActiveSustainLanes[0].Mask == 16, "unrelated orange extended hold survives a red head");

        // This is a two-gem chord on lanes 0 and 1 with equal 1920-tick tails, played with mask 3.
        // The later lane-0 head must end both tails.
        var colored = new Note(0, 960, 1, [new Gem(0, 1920), new Gem(1, 1920)]);
        var replacesEqual = Engine([colored, Note(1, 1.5, 0)], map);
        replacesEqual.Input(new InputFrame(1, 3, true, false));
        replacesEqual.Input(new InputFrame(1.5, 3, true, false));
        check(replacesEqual.Result().Hit == 2 && replacesEqual.ActiveSustainLanes.Length == 0, "new green head retires intersecting equal-length green-red chord tail");
        // Here the lane-1 tail is longer (2400). After the lane-0 head, only mask 2 must remain
        // active.
        var preservesLongerRed = new Note(0, 960, 1, [new Gem(0, 1920), new Gem(1, 2400)]);
        var partialReplacement = Engine([preservesLongerRed, Note(1, 1.5, 0)], map);
        partialReplacement.Input(new InputFrame(1, 3, true, false));
        partialReplacement.Input(new InputFrame(1.5, 3, true, false));
        check(partialReplacement.Result().Hit == 2 && partialReplacement.ActiveSustainLanes.Length == 1 && partialReplacement.ActiveSustainLanes[0].Mask == 2, "new green head preserves only the separate red hold of a disjoint chord");

        // The lane-7 note is played with an empty mask 0, which the check calls open. Its sustain
        // must outlast the lane-1 hit at 1.5, checked at 1.6.
        var open = Engine([Note(0, 1, 7, 1920), Note(1, 1.5, 1)], map);
        open.Input(new InputFrame(1, 0, true, false));
        open.Input(new InputFrame(1.5, 2, true, false));
        open.Advance(1.6);
        check(open.Result().Hit == 2 && open.ActiveSustainLanes.Length == 1 && open.ActiveSustainLanes[0].NoteIndex == 0, "extended open sustain remains held across a colored head");
        var leadingTap = Engine([Note(0, 1, 2, 0, NoteKind.Hopo)], map);
        // With no earlier notes, this HOPO must hit on fretting alone (mask 4, no strum).
        leadingTap.Input(new InputFrame(1, 4, false, false));
        check(leadingTap.Result().Hit == 1, "first HOPO can be fretted before any chain break");
        // Note 0 at 0.5 is never played. After that miss, fretting the HOPO at 1 without a strum
        // must hit nothing, checked once the clock passes 1.1.
        var brokenHopo = Engine([Note(0, 0.5, 0), Note(1, 1, 2, 0, NoteKind.Hopo)], map);
        brokenHopo.Input(new InputFrame(1, 4, false, false));
        brokenHopo.Advance(1.1);
        check(brokenHopo.Result().Hit == 0, "a missed note still requires a strum to recover an ordinary HOPO chain");
        foreach (var kind in new[] { NoteKind.Tap, NoteKind.Hopo })
        {
            // Notes 1 (at 1) and 2 (at 1.05) overlap. Fretting lane 2 at 1.01 without a strum must
            // hit note 2 and mark note 1 missed. The HOPO variant also sets the sp flag.
            var recovery = Engine([Note(0, 0.5, 0), Note(1, 1, 1), Note(2, 1.05, 2, 0, kind, sp: kind == NoteKind.Hopo)], map);
            recovery.Input(new InputFrame(1.01, 4, false, false));
            check(recovery.Judgments[2] == Judgment.Hit && recovery.Judgments[1] == Judgment.Missed, "broken chain recovers through overlapping " + (kind == NoteKind.Hopo ? "SP HOPO tap" : "tap") + " candidate");
        }
        // This is the same layout with a plain HOPO and no sp flag, which must give no hit.
        var blockedOrdinary = Engine([Note(0, 0.5, 0), Note(1, 1, 1), Note(2, 1.05, 2, 0, NoteKind.Hopo)], map);
        blockedOrdinary.Input(new InputFrame(1.01, 4, false, false));
        check(blockedOrdinary.Result().Hit == 0, "ordinary HOPO cannot skip an earlier unmatched pending note after a miss");
        var blockedIntactStreak = Engine([Note(0, 0.5, 0), Note(1, 1, 1), Note(2, 1.05, 2, 0, NoteKind.Tap)], map);
        // Note 0 is strummed successfully, so the streak is intact. Fretting the tap at 1.01 must
        // then leave it Pending, because note 1 is still unmatched.
        blockedIntactStreak.Input(new InputFrame(0.5, 1, true, false));
        blockedIntactStreak.Input(new InputFrame(1.01, 4, false, false));
        check(blockedIntactStreak.Result().Hit == 1 && blockedIntactStreak.Judgments[2] == Judgment.Pending, "intact streak does not skip an unmatched pending head to hit a later tap");
        // Strum-hit at 1, then hammer the HOPO at 1.2 with mask 2. At 1.21 the player moves to
        // mask 4 for the next HOPO, then strums at 1.23. That strum must count neither as an
        // overstrum nor as a combo break.
        var preparedNext = Engine([Note(0, 1, 0), Note(1, 1.2, 1, 0, NoteKind.Hopo), Note(2, 1.5, 2, 0, NoteKind.Hopo)], map);
        preparedNext.Input(new InputFrame(1, 1, true, false));
        preparedNext.Input(new InputFrame(1.2, 2, false, false));
        preparedNext.Input(new InputFrame(1.21, 4, false, false));
        preparedNext.Input(new InputFrame(1.23, 4, true, false));
        check(preparedNext.Result().Overstrums == 0 && preparedNext.Combo == 2, "HOPO confirming strum tolerates preparing the next fret");
        // No further input follows. By 1.44 the held mask 4 must have hit note 2, for three hits
        // in total.
        preparedNext.Advance(1.44);
        check(preparedNext.Result().Hit == 3, "ignored confirming strum preserves the prepared next HOPO");
        var unconfirmed = Engine([Note(0, 1, 0), Note(1, 1.2, 1, 0, NoteKind.Hopo), Note(2, 2, 2, 0, NoteKind.Hopo)], map);
        unconfirmed.Input(new InputFrame(1, 1, true, false));
        unconfirmed.Input(new InputFrame(1.2, 2, false, false));
        // The strum comes 0.11 after the HOPO, with the next note far off at 2. It must count as
        // one overstrum.
        unconfirmed.Input(new InputFrame(1.31, 4, true, false));
        check(unconfirmed.Result().Overstrums == 1, "strum after HOPO overlap allowance expires still counts as a bad strum");
        var natural = WindowGame(map);
        // nextOpen is when note 2 (lane 3, at 1.28) becomes playable, using the engine's default
        // EarlyWindow.
        double nextOpen = natural.Track.Notes[2].Time - natural.Rules.EarlyWindow;
        natural.Advance(nextOpen + 0.001);
        // Just after the window opens, a wrong-fret strum (mask 4) is corrected to mask 8 within
        // 0.015 seconds without restrumming. It must hit note 2 with no overstrum.
        natural.Input(new InputFrame(nextOpen + 0.005, 4, true, false));
        natural.Input(new InputFrame(nextOpen + 0.02, 8, false, false));
        check(natural.Result().Hit == 3 && natural.Result().Overstrums == 0, "new playable window replaces old HOPO protection with correctable strum buffer");
        var bufferExpired = WindowGame(map);
        bufferExpired.Advance(nextOpen + 0.001);
        // This is the same wrong strum left uncorrected. Once the clock reaches 1.4, it must cost
        // one overstrum.
        bufferExpired.Input(new InputFrame(nextOpen + 0.005, 4, true, false));
        bufferExpired.Advance(1.4);
        check(bufferExpired.Result().Overstrums == 1, "wrong-fret strum after next window opens is not swallowed by old HOPO protection");
        var exactBoundary = WindowGame(map);
        // Here the strum lands exactly at nextOpen with no Advance before it. The check expects it
        // to be absorbed as the HOPO's confirming strum: zero overstrums, and the later mask-8
        // fret still leaves note 2 unhit.
        exactBoundary.Input(new InputFrame(nextOpen, 4, true, false));
        exactBoundary.Input(new InputFrame(nextOpen + 0.02, 8, false, false));
        exactBoundary.Advance(1.4);
        check(exactBoundary.Result().Hit == 2 && exactBoundary.Result().Overstrums == 0, "input exactly at next-window opening keeps native input-before-expiry order");
    }

    /// <summary>
    /// The tick is round(t × 960). length is the gem's tail in ticks, and sp sets the note's final
    /// constructor flag.
    /// </summary>
    static Note Note(int i, double t, int lane, long length = 0, NoteKind kind = NoteKind.Strum, bool sp = false) => new(i, (long)Math.Round(t * 960), t, [new Gem(lane, length)], kind, sp);
    /// <summary>
    /// The engine is built without a Rules argument, so the timing windows come from the engine's
    /// defaults.
    /// </summary>
    static GuitarEngine Engine(Note[] notes, TempoMap map) => new(new Track("Expert", notes, [], []), map);
    static GuitarEngine WindowGame(TempoMap map)
    {
        // Note 0 is strum-hit and HOPO note 1 is hammered at 1.2. This leaves note 2 (lane 3, at
        // 1.28) pending under the HOPO's strum allowance for the window tests.
        var g = Engine([Note(0, 1, 0), Note(1, 1.2, 1, 0, NoteKind.Hopo), Note(2, 1.28, 3)], map);
        g.Input(new InputFrame(1, 1, true, false));
        g.Input(new InputFrame(1.2, 2, false, false));
        return g;
    }
}
