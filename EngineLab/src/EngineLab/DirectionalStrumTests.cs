/*
 * Checks directional strum debouncing in two ways: against a table of recorded fixture cases, and
 * through whole GuitarEngine runs. For each fixture case, a fresh DirectionalStrumFilter is seeded
 * with a strum at time 1. A second strum is then offered delta seconds later, and its admission
 * must equal the recorded flag; any mismatch throws instead of going through check. The engine
 * scenarios vary the DoubleStrumProtection interval and cover a same-direction bounce, alternating
 * directions, a zero interval, whammy, frames with no direction, and an out-of-range direction.
 */
using System.Text.Json;
using Talmevio.Core;

static class DirectionalStrumTests
{
    public static void Run(Action<bool, string> check)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(MechanicTests.FindFixtureFolder(null!), "gameplay-input-followup-20261015", "strum-direction-fixtures.json")));
        int cases = 0;
        foreach (var item in document.RootElement.GetProperty("cases").EnumerateArray())
        {
            var filter = new DirectionalStrumFilter();
            double interval = item.GetProperty("interval").GetDouble();
            // Fixture direction 0 maps to -1 and any other value maps to 1. The return value of
            // this first Accept is ignored because the call only seeds the filter's last-strum
            // state.
            filter.Accept(1, item.GetProperty("previous").GetInt32() == 0 ? -1 : 1, interval);
            // When "pressed" is false, && short-circuits, so Accept is never called and the case
            // counts as not accepted.
            bool accepted = item.GetProperty("pressed").GetBoolean() && filter.Accept(1 + item.GetProperty("delta").GetDouble(), item.GetProperty("direction").GetInt32() == 0 ? -1 : 1, interval);
            if (accepted != item.GetProperty("accepted").GetBoolean()) throw new Exception("Native strum admission mismatch: " + item.ToString());
            cases++;
        }
        // The count must be exactly 288, so a fixture with cases added or removed fails here.
        check(cases == 288, "288 native directional strum admission cases match");

        var rejected = new DirectionalStrumFilter();
        rejected.Accept(1, -1, 0.05);
        // Worked example: the seed is at 1 with a 0.05 interval. The bounce at 1.02 must be
        // rejected. The strum at 1.05 is 0.05 after the seed but only 0.03 after the bounce, so it
        // passes only if the rejected bounce did not push the deadline to 1.07.
        check(!rejected.Accept(1.02, -1, 0.05) && rejected.Accept(1.05, -1, 0.05), "rejected bounce does not extend its own debounce deadline");

        var map = new TempoMap(480, [new(0, 120)], [new(0, 4, 4)], 0);
        // The second note is a HOPO at 1.2 that is reached by fretting mask 2 without a strum. The
        // repeated -1 strum at 1.02 falls inside the 0.05 interval, so it must be swallowed rather
        // than counted as an overstrum.
        var protectedGame = Run(0.05, [Strum(0, 1, 0), Strum(1, 1.2, 1, NoteKind.Hopo)], map);
        protectedGame.Input(new InputFrame(1, 1, true, false, StrumDirection: -1));
        protectedGame.Input(new InputFrame(1.02, 1, true, false, StrumDirection: -1));
        protectedGame.Input(new InputFrame(1.2, 2, false, false));
        check(protectedGame.Result().Hit == 2 && protectedGame.Result().Overstrums == 0, "filtered switch bounce preserves combo into a HOPO");

        // The two strums are only 0.02 apart, inside the interval, but their directions differ (-1
        // then 1), so both must reach the engine.
        var fastAlternate = Run(0.05, [Strum(0, 1, 0), Strum(1, 1.02, 1)], map);
        fastAlternate.Input(new InputFrame(1, 1, true, false, StrumDirection: -1));
        fastAlternate.Input(new InputFrame(1.02, 2, true, false, StrumDirection: 1));
        check(fastAlternate.Result().Hit == 2, "fast alternate strumming passes even within filter interval");

        // The same two -1 strums that would be filtered at 0.05 must both hit once the interval is
        // 0.
        var filterOff = Run(0, [Strum(0, 1, 0), Strum(1, 1.02, 1)], map);
        filterOff.Input(new InputFrame(1, 1, true, false, StrumDirection: -1));
        filterOff.Input(new InputFrame(1.02, 2, true, false, StrumDirection: -1));
        check(filterOff.Result().Hit == 2, "default Off preserves fast same-direction strums");

        var whammy = Run(0.05, [Strum(0, 1, 0), Strum(1, 1.02, 1, NoteKind.Hopo)], map);
        whammy.Input(new InputFrame(1, 1, true, false, StrumDirection: -1));
        // This frame carries a filtered same-direction strum. Its fret change to mask 2 must still
        // hit the HOPO, and its whammy value must still reach WhammyAxis.
        whammy.Input(new InputFrame(1.02, 2, true, false, Whammy: 0.7, StrumDirection: -1));
        check(whammy.Result().Hit == 2 && whammy.WhammyAxis > 0.69, "filtered strum still delivers fret transition and whammy");

        var legacy = Run(0.05, [Strum(0, 1, 0), Strum(1, 1.02, 1)], map);
        // These frames omit StrumDirection, so the filter cannot treat them as same-direction
        // bounces.
        legacy.Input(new InputFrame(1, 1, true, false));
        legacy.Input(new InputFrame(1.02, 2, true, false));
        check(legacy.Result().Hit == 2, "legacy directionless replays retain all strums");

        var invalid = Run(0, [Strum(0, 1, 0)], map);
        bool threw = false;
        try { invalid.Input(new InputFrame(1, 1, true, false, StrumDirection: 3)); } catch (ArgumentException) { threw = true; }
        // Direction 3 must raise ArgumentException, and Time must still read below 0, meaning no
        // frame advanced the clock.
        check(threw && invalid.Time < 0, "invalid direction rejected before mutating clock");
    }
    /// <summary>
    /// The tick is round(t × 960), so t = 1.2 gives tick 1152. Each note holds one gem of length 0.
    /// </summary>
    static Note Strum(int i, double t, int lane, NoteKind kind = NoteKind.Strum) => new(i, (long)Math.Round(t * 960), t, [new Gem(lane, 0)], kind);
    static GuitarEngine Run(double interval, Note[] notes, TempoMap map) => new(new Track("Expert", notes, [], []), map, new Rules { DoubleStrumProtection = interval });
}
