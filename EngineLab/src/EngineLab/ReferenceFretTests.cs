/*
 * Checks GuitarEngine.FretsMatch against a fixture file of native mask cases, then runs scripted
 * engine scenarios on a one-tempo map. For both HOPO and tap notes it covers chords played with a
 * lower anchor fret, anchor release, a held chord sustain and rejection of a wrong extra fret. It
 * then sets a 960-tick sustain on lane 4 followed by a lane-1 note, covering handoff after
 * release, late handoff, a dropped tail and unrelated higher frets. A fixture mismatch throws at
 * once; each scenario reports through the check callback with its message.
 */
using System.Text.Json;
using Talmevio.Core;
internal static class ReferenceFretTests {
    public static void Run(Action<bool, string> check) {
        using var fixtures = JsonDocument.Parse(File.ReadAllText(Path.Combine(MechanicTests.FindFixtureFolder(null), "gameplay-full-trace-20261015", "fret-matching-fixtures.json")));
        int count = 0;
        foreach (JsonElement item in fixtures.RootElement.GetProperty("cases").EnumerateArray()) {
            int target = item.GetProperty("target").GetInt32(), held = item.GetProperty("held").GetInt32(), kind = item.GetProperty("kind").GetInt32();
            // Kind 0 is passed as strum and any nonzero kind as the HOPO/tap flag. The first
            // disagreement throws, and afterwards the case count must be exactly 3072.
            bool candidate = GuitarEngine.FretsMatch(target, held, kind != 0);
            if (candidate != item.GetProperty("native").GetBoolean()) throw new Exception($"Native fret mismatch {target}/{held}/{kind}");
            count++;
        }
        check(count == 3072, "3072 native five-fret strum/HOPO/tap mask combinations match");
        var map = new TempoMap(480, new[] { new Tempo(0, 120) }, new[] { new Signature(0, 4, 4) }, 0);
        // Builds a single Expert track with no phrases over the shared map.
        GuitarEngine E(params Note[] notes) => new(new("Expert", notes, Array.Empty<Phrase>(), Array.Empty<Phrase>()), map);
        foreach (NoteKind kind in new[] { NoteKind.Hopo, NoteKind.Tap }) {
            var chord = E(Note(0, 1.0, 1, NoteKind.Strum), Note(1, 1.2, 10, kind));
            // Green is strummed for the first note; at 1.20 green plus red/blue (11) is held
            // without a strum, and the strum at 1.22 must hit with no overstrum.
            chord.Input(new(1.00, 1, true, false, 0, null, null, false, null, false));
            chord.Input(new(1.20, 1 | 8 | 2, false, false, 0, null, null, false, null, false));
            chord.Input(new(1.22, 1 | 8 | 2, true, false, 0, null, null, false, null, false));
            check(chord.Result().Hit == 2 && chord.Result().Overstrums == 0, $"{kind} red/blue chord accepts green anchor and confirming strum");

            // The first chord is played with extra lane 0 (11); releasing it at 1.20 to leave
            // exactly 10, without strumming, must count as a hit.
            var normal = E(Note(0, 1.0, 10, kind), Note(1, 1.2, 10, kind));
            normal.Input(new(1.00, 11, true, false, 0, null, null, false, null, false));
            normal.Input(new(1.20, 10, false, false, 0, null, null, false, null, false));
            check(normal.Result().Hit == 2, $"{kind} normal-mode fret transition accepts matching chord after lower-anchor release");

            var sustain = E(Note(0, 1.0, 10, kind, 480));
            sustain.Input(new(1.0, 11, true, false, 0, null, null, false, null, false));
            sustain.Input(new(1.1, 11, false, false, 0, null, null, false, null, false));
            sustain.Advance(1.6);
            check(sustain.Result().Hit == 1 && sustain.Result().DroppedSustains == 0, $"{kind} chord sustain keeps valid lower anchor");

            // Mask 14 adds lane 2 between the chord's lanes 1 and 3, so the second note must stay
            // unhit.
            var wrongMask = E(Note(0, 1.0, 1, NoteKind.Strum), Note(1, 1.2, 10, kind));
            wrongMask.Input(new(1.0, 1, true, false, 0, null, null, false, null, false));
            wrongMask.Input(new(1.2, 14, false, false, 0, null, null, false, null, false));
            wrongMask.Advance(1.3);
            check(wrongMask.Result().Hit == 1, $"{kind} wrong fret between chord notes still rejected");
        }
        // The lane-4 tail is released at 1.94, before the next note at 2.0. Strumming 2|16 at 1.99
        // must hit without an overstrum, and the sustain score must stay at its 1.95 value with no
        // active sustain.
        var paidTail = E(Note(0, 1.0, 16, NoteKind.Strum, 960), Note(1, 2.0, 2, NoteKind.Strum));
        paidTail.Input(new(1.00, 16, true, false, 0, null, null, false, null, false));
        paidTail.Input(new(1.94, 0, false, false, 0, null, null, false, null, false));
        paidTail.Advance(1.95);
        long frozen = paidTail.Result().Components.Sustains;
        paidTail.Input(new(1.99, 2 | 16, true, false, 0, null, null, false, null, false));
        paidTail.Advance(2.20);
        check(paidTail.Result().Hit == 2 && paidTail.Result().Overstrums == 0, "fully-paid extended tail retains handoff after release before its end");
        check(paidTail.Result().Components.Sustains == frozen && paidTail.ActiveSustainIndices.Length == 0,
            "completed-mask handoff cannot rescore or resurrect a released tail");
        var penalized = E(Note(0, 1.0, 16, NoteKind.Strum, 960), Note(1, 2.0, 2, NoteKind.Strum));
        penalized.Input(new(1.00, 16, true, false, 0, null, null, false, null, false));
        penalized.Input(new(1.94, 0, false, false, 0, null, null, false, null, false));
        // Mask 26 holds lanes 1, 3 and 4; lane 3 is the unrelated higher fret that must block the
        // hit.
        penalized.Input(new(1.99, 26, true, false, 0, null, null, false, null, false));
        penalized.Advance(2.20);
        check(penalized.Result().Hit == 1, "paid-tail handoff still rejects an unrelated higher fret");

        var graded = E(Note(0, 1.0, 16, NoteKind.Strum, 960), Note(1, 2.0, 2, NoteKind.Strum));
        graded.Input(new(1.00, 16, true, false, 0, null, null, false, null, false));
        // The tail is held past its end, and strumming 18 (lanes 1 and 4) at 2.04 must hit without
        // reopening the sustain.
        graded.Input(new(2.04, 18, true, false, 0, null, null, false, null, false));
        check(graded.Result().Hit == 2 && graded.Result().Overstrums == 0 && graded.ActiveSustainIndices.Length == 0,
            "completed extended tail permits late handoff without adding sustain score/visuals");
        var dropped = E(Note(0, 1.0, 16, NoteKind.Strum, 960), Note(1, 2.0, 2, NoteKind.Strum));
        dropped.Input(new(1.00, 16, true, false, 0, null, null, false, null, false));
        // Releasing at 1.80 drops the tail early, so the later 18 strum gets no grace and misses.
        dropped.Input(new(1.80, 0, false, false, 0, null, null, false, null, false));
        dropped.Input(new(2.04, 18, true, false, 0, null, null, false, null, false));
        dropped.Advance(2.20);
        check(dropped.Result().Hit == 1, "dropped tail does not receive natural-completion fret grace");

        var completedPenalized = E(Note(0, 1.0, 16, NoteKind.Strum, 960), Note(1, 2.0, 2, NoteKind.Strum));
        completedPenalized.Input(new(1.00, 16, true, false, 0, null, null, false, null, false));
        completedPenalized.Input(new(2.04, 26, true, false, 0, null, null, false, null, false));
        completedPenalized.Advance(2.20);
        check(completedPenalized.Result().Hit == 1, "completed tail grace does not excuse unrelated wrong higher frets");
    }
    /// <summary>
    /// Ticks are round(t * 960), and one gem with the same tail is made for each set bit in lanes 0
    /// to 4, so mask 10 gives lanes 1 and 3.
    /// </summary>
    internal static Note Note(int i, double t, int mask, NoteKind kind, long tail = 0)
        => new(i, (long)Math.Round(t * 960), t, Enumerable.Range(0, 5).Where(l => (mask & (1 << l)) != 0).Select(l => new Gem(l, tail)).ToArray(), kind, false, false);
}
