using Talmevio.Core;

static class CareerFailureTests
{
    public static void Run(Action<bool, string> check)
    {
        // Of these four combinations, only the one with the first flag alone set may fail.
        check(!RunModePolicy.NoFail(true, false, false) && RunModePolicy.NoFail(true, true, false) && RunModePolicy.NoFail(true, false, true) && RunModePolicy.NoFail(false, false, false),
            "only manual Career runs can fail; practice, bot and Quick Play are No Fail");
        var map = new TempoMap(480, [new Tempo(0, 120)], [new Signature(0)]);
        // The chart has 30 notes 0.1 s apart from 1 s to 3.9 s. Advancing to 5 s with no input
        // leaves every note unplayed, so the failure point is decided by misses alone.
        var track = new Track("Expert", [.. Enumerable.Range(0, 30).Select(i => new Note(i, 960 + i * 96L, 1 + i * .1, [new Gem(i % 5)]))], [], []);
        var career = new GuitarEngine(track, map, new Rules { NoFail = false });
        var noFail = new GuitarEngine(track, map, new Rules { NoFail = true });
        career.Advance(5); noFail.Advance(5);
        var failed = career.Events.Where(e => e.Kind == "failed").ToArray();
        check(career.Failed && failed.Length == 1 && career.FailedAt == failed[0].Time && career.Result().Missed == 19 && career.Time == career.FailedAt,
            "Career run fails once at the miss that exhausts the crowd and stops the clock there");
        check(!noFail.Failed && noFail.Result().Missed == 30 && !noFail.Events.Any(e => e.Kind == "failed"), "No Fail run keeps playing through an exhausted crowd");
        var before = career.Result();
        // A correct strum for the next unjudged note after the failure must not change the result
        // or move the clock.
        career.Input(new InputFrame(career.Time, track.Notes[19].Mask, true));
        career.Advance(6);
        check(career.Result() == before && career.Time == career.FailedAt, "input after failure is ignored");
        check(!PerformanceRecords.Eligible(false, false, career.Failed, true, career.Complete, true, false, career.Stars), "a failed Career run cannot save records");
    }
}
