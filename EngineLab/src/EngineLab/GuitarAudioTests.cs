/*
 * Scripts short charts through the guitar engine to check when guitar audio mutes and unmutes and
 * when the multiplier-loss cue fires. Each case feeds timed input frames and advances, then
 * reports a flag and message through the callback.
 */
using Talmevio.Core;

internal static class GuitarAudioTests
{
    /// <summary>
    /// Tick is time × 960 rounded, so a 1920-tick tail spans two seconds on that scale; each note
    /// has one gem.
    /// </summary>
    internal static Note Make(int i, double time, int lane, long tail = 0,
        NoteKind kind = NoteKind.Strum) =>
        new(i, (long)Math.Round(time * 960), time, [new(lane, tail)], kind);

    public static void Run(Action<bool, string> check)
    {
        var timing = new TempoMap(480, [new(0)], [new(0)], 0);

        var intro = new GuitarEngine(new("Expert", [Make(0, 1, 0), Make(1, 2, 1)], [], []), timing);
        check(!intro.GuitarAudioMuted, "intro guitar remains audible");
        intro.Advance(1.1);
        check(intro.GuitarAudioMuted, "unplayed note mutes guitar");
        // Mask 2 selects lane 1, the second note, strummed at its own time.
        intro.Input(new(2, 2, true));
        check(!intro.GuitarAudioMuted, "next successful strum restores guitar");

        // Note 0 holds a long tail while note 1 at 1.5 s goes unplayed and note 2 is a tap.
        var sustain = new GuitarEngine(new("Expert", [Make(0, 1, 0, 1920), Make(1, 1.5, 1), Make(2, 2, 2, 0, NoteKind.Tap)], [], []), timing);
        sustain.Input(new(1, 1, true)); sustain.Advance(1.6);
        check(!sustain.GuitarAudioMuted && sustain.Combo is 0, "miss beside a held sustain does not cut its guitar");
        sustain.Input(new(1.7, 1, true));
        check(sustain.GuitarAudioMuted && sustain.Result().DroppedSustains is 1,
            "true in-song overstrum ends the held sustain and cuts its guitar");
        sustain.Input(new(1.8));
        sustain.Advance(1.9);
        check(sustain.GuitarAudioMuted && sustain.Result().DroppedSustains is 1,
            "release after overstrum does not drop the same sustain twice");
        // Mask 4 without a strum plays the lane-2 tap at 2 s.
        sustain.Input(new(2, 4));
        check(!sustain.GuitarAudioMuted, "successful tap restores guitar without strumming");

        var dropped = new GuitarEngine(new("Expert", [Make(0, 1, 0, 1920)], [], []), timing);
        dropped.Input(new(1, 1, true)); dropped.Input(new(1.2)); dropped.Advance(1.3);
        check(dropped.GuitarAudioMuted && dropped.Combo is 1, "dropped sustain mutes independently of combo");
        var copy = dropped.CreateCheckpoint();
        check(copy.GuitarAudioMuted, "checkpoint preserves audio mute state");

        var natural = new GuitarEngine(new("Expert", [Make(0, 1, 0, 480)], [], []), timing);
        natural.Input(new(1, 1, true)); natural.Advance(1.6);
        check(!natural.GuitarAudioMuted, "natural sustain completion stays audible");

        // Eleven notes 0.15 s apart; the first ten are hit, then note 10 at 2.5 s passes unplayed
        // before 2.7.
        var lost = new GuitarEngine(new("Expert", [.. Enumerable.Range(0, 11).Select(i => Make(i, 1 + i * .15, i % 5))], [], []), timing);
        for (int hit = 0; hit < 10; hit++) lost.Input(new(1 + hit * .15, 1 << hit % 5, true));
        lost.Advance(2.7);
        check(lost.Events.Count(e => e.Kind == "multiplier_lost") is 1, "passive miss breaks established multiplier with one cue");
        // Advancing again re-evaluates state but must not log a second cue.
        lost.Advance(3); check(lost.Events.Count(e => e.Kind == "multiplier_lost") is 1, "repeated state polling cannot repeat multiplier cue");

        // Same ten hits, but the last note moves to 4 s, so the strum at 2.6 s matches nothing.
        var wrong = new GuitarEngine(new("Expert", [.. Enumerable.Range(0, 10).Select(i => Make(i, 1 + i * .15, i % 5)), Make(10, 4, 0)], [], []), timing);
        for (int hit = 0; hit < 10; hit++) wrong.Input(new(1 + hit * .15, 1 << hit % 5, true));
        wrong.Input(new(2.6, 1, true));
        check(wrong.GuitarAudioMuted && !wrong.Events.Any(e => e.Kind == "multiplier_lost"), "bad strum uses clank, not duplicate multiplier-loss cue");
    }
}
