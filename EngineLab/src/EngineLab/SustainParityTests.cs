/*
 * Drives a fresh GuitarEngine for each scenario through timed InputFrame calls and Advance steps,
 * then compares its Result counts and active-sustain lanes with expected values. Every outcome
 * goes to the check callback as a pass flag with a label. All scenarios share only the tempo map;
 * notes come from the Note helper, or are built directly where exact ticks or a HOPO kind are
 * needed.
 */
using Talmevio.Core;

/// <summary>
/// Behavioral parity checks for sustain handling: the release grace deadline and its
/// cancellation by matching input, disjoint chord tails that score and drop per lane,
/// extended sustains that drop unless every held lane stays held, and the fret allowance
/// that a held extended sustain grants to following notes, HOPOs and their strums.
/// </summary>
internal static class SustainParityTests
{
    public static void Run(Action<bool, string> check)
    {
        var map = new TempoMap(480, [new Tempo(0, 120)], [new Signature(0, 4, 4)]);
        // The expected drop count reuses the comparison 1 + release >= 1.005, so .004999999
        // expects no drop while .005 and later expect one.
        foreach (var release in new[] { 0.0, .001, .004999999, .005, .005000001, .01 })
        {
            var engine = E([new Note(0, 480, .5, [new Gem(1, 1920)])], map);
            engine.Input(new InputFrame(.5, 2, true));
            engine.Input(new InputFrame(1, 0, false));
            engine.Advance(1 + release);
            check(engine.Result().DroppedSustains == (1 + release >= 1.005 ? 1 : 0), $"native release deadline boundary {release}");
        }
        var inputAt = E([new Note(0, 480, .5, [new Gem(1, 1920)])], map);
        inputAt.Input(new InputFrame(.5, 2, true));
        inputAt.Input(new InputFrame(1, 0, false));
        // This frame lands exactly on the first release's deadline and restores the lane-1 bit
        // (mask 2), which must cancel the pending drop.
        inputAt.Input(new InputFrame(1.005, 2, false));
        inputAt.Advance(1.1);
        check(inputAt.Result().DroppedSustains == 0, "matching input at release deadline cancels pending drop");
        var staleCancel = E([new Note(0, 480, .5, [new Gem(1, 1920)])], map);
        staleCancel.Input(new InputFrame(.5, 2, true));
        staleCancel.Input(new InputFrame(1, 0, false));
        // The re-press at 1.002 and release at 1.004 make a new deadline. Advancing to 1.006
        // passes only the old one, so no drop is expected yet; by 1.05 the new one has passed.
        staleCancel.Input(new InputFrame(1.002, 2, false));
        staleCancel.Input(new InputFrame(1.004, 0, false));
        staleCancel.Advance(1.006);
        check(staleCancel.Result().DroppedSustains == 0, "old release event cannot drop re-released sustain early");
        staleCancel.Advance(1.05);
        check(staleCancel.Result().DroppedSustains == 1, "new release owns its own grace deadline");
        foreach (var lengths in new[] { new long[] { 480, 480, 960 }, new long[] { 480, 480, 480 }, new long[] { 480, 480, 0 } })
        {
            // Mask 7 later presses lanes 0, 1 and 2, one for each length.
            var hold = E([Note(0, 1, lengths.Select((length, i) => new Gem(i, length)).ToArray())], map);
            hold.Input(new InputFrame(1, 7, true));
            hold.Input(new InputFrame(1.1, 7, false));
            hold.Advance(3);
            // When all lengths match, the expected score counts one sustain's awards; otherwise
            // each lane's tail is awarded separately. For example {480,480,960} sums awards for
            // 480, 480 and 960.
            var expected = lengths.Distinct().Count() == 1 ? lengths.Take(1) : lengths;
            check(hold.Result().Components.Sustains == expected.Sum(n => ScoreMath.SustainAwards(n, 480, 25).Sum(a => a.Points)) && hold.Result().DroppedSustains == 0,
                "native disjoint scoring/hold " + string.Join(',', lengths));
        }
        foreach (var extendedMask in new[] { 1, 2, 3, 4, 5, 8, 12, 15 })
            foreach (var releaseMask in Enumerable.Range(0, 16))
            {
                // Each set bit l of extendedMask adds a lane-l gem of length 1920. A drop is
                // expected exactly when some extended lane is missing from releaseMask: for mask
                // 5, releaseMask 4 gives 4&5=4, so it drops; releaseMask 7 gives 5, so it holds.
                // Extra held lanes don't matter.
                var extended = E([Note(0, .5, Enumerable.Range(0, 4).Where(l => (extendedMask & 1 << l) != 0).Select(l => new Gem(l, 1920)).ToArray()), Note(1, 1.2, new Gem(4, 0))], map);
                extended.Input(new InputFrame(.5, extendedMask, true));
                extended.Input(new InputFrame(1, releaseMask, false));
                extended.Advance(1.03);
                check((extended.Result().DroppedSustains != 0) == ((releaseMask & extendedMask) != extendedMask), $"native extended sustain mask {extendedMask} held {releaseMask}");
            }
        var disjoint = E([Note(0, 1, new Gem(0, 480), new Gem(1, 960))], map);
        disjoint.Input(new InputFrame(1, 3, true));
        // Keeping mask 2 releases lane 0's shorter tail while lane 1 stays held.
        disjoint.Input(new InputFrame(1.1, 2, false));
        disjoint.Advance(1.2);
        check(disjoint.ActiveSustainLanes.Length == 1 && disjoint.ActiveSustainLanes[0].NoteIndex == 0 && disjoint.ActiveSustainLanes[0].Mask == 2, "released disjoint green tail omitted while red remains visually active");
        check(disjoint.Result().DroppedSustains == 1 && disjoint.ActiveSustainIndices.SequenceEqual(new[] { 0 }), "disjoint release drops only the released lane");
        disjoint.Advance(2.1);
        check(disjoint.Complete && disjoint.Result().DroppedSustains == 1, "remaining disjoint tail completes independently");
        var retained = E([Note(0, 1, new Gem(4, 1920)), Note(1, 1.5, new Gem(1, 0)), Note(2, 2, new Gem(0, 0), new Gem(2, 0))], map);
        retained.Input(new InputFrame(1, 16, true));
        retained.Input(new InputFrame(1.5, 18, true));
        // Mask 18 is lane 4 plus lane 1, and 21 is lane 4 plus lanes 0 and 2; the held sustain's
        // bit must not count against either target.
        retained.Input(new InputFrame(2, 21, true));
        check(retained.Result().Hit == 3 && retained.Result().Overstrums == 0, "held orange extended sustain permits red single and green/yellow chord");
        var notRetained = E([Note(0, 1, new Gem(4, 1920)), Note(1, 1.5, new Gem(1, 0))], map);
        notRetained.Input(new InputFrame(1, 16, true));
        // Mask 26 adds lane 3, which belongs to neither the sustain nor the target, so only the
        // first note may hit.
        notRetained.Input(new InputFrame(1.5, 26, true));
        notRetained.Advance(1.7);
        check(notRetained.Result().Hit == 1, "unrelated blue fret still rejects red beside held orange sustain");
        // The 480-tick tail from tick 960 ends at tick 1440, before the note at tick 1920.
        var expired = E([Note(0, 1, new Gem(4, 480)), Note(1, 2, new Gem(1, 0))], map);
        expired.Input(new InputFrame(1, 16, true));
        expired.Input(new InputFrame(2, 18, true));
        expired.Advance(2.2);
        check(expired.Result().Hit == 1, "finished sustain cannot exempt a wrong held fret");
        var tail = new Note(1, 1440, 1.5, [new Gem(1, 0)], NoteKind.Hopo);
        var hopoTail = E([Note(0, 1, new Gem(4, 1920)), tail], map);
        hopoTail.Input(new InputFrame(1, 16, true));
        // The HOPO frame arrives without the flag and the strum follows 0.03 later; both must be
        // accepted under the sustain's fret allowance.
        hopoTail.Input(new InputFrame(1.5, 18, false));
        hopoTail.Input(new InputFrame(1.53, 18, true));
        check(hopoTail.Result().Hit == 2 && hopoTail.Result().Overstrums == 0, "extended sustain HOPO and its confirming strum use the same fret allowance");
    }
    /// <summary>
    /// The tick is Math.Round(t * 960), so t = 1.5 gives tick 1440.
    /// </summary>
    internal static Note Note(int i, double t, params Gem[] gems) => new(i, (long)Math.Round(t * 960), t, gems);
    static GuitarEngine E(Note[] notes, TempoMap map) => new(new Track("Expert", notes, [], []), map, null);
}
