using Talmevio.Core;

static class HeldHopoTests
{
    static Note N(int i, double t, int lane, NoteKind kind) => new(i, (long)Math.Round(t * 960), t, [new Gem(lane)], kind);
    static GuitarEngine E(params Note[] notes) => new(new Track("Expert", notes, [], []), new TempoMap(480, [new Tempo(0, 120)], [new Signature(0)]));
    public static void Run(Action<bool, string> check)
    {
        var held = E(N(0, 1, 0, NoteKind.Hopo), N(1, 1.2, 0, NoteKind.Hopo));
        held.Input(new InputFrame(1, 1)); held.Advance(1.3);
        check(held.Judgments[0] == Judgment.Hit && held.Judgments[1] == Judgment.Missed, "held fret does not replay a same-fret HOPO");
        var repressed = E(N(0, 1, 0, NoteKind.Hopo), N(1, 1.2, 0, NoteKind.Hopo));
        repressed.Input(new InputFrame(1, 1)); repressed.Input(new InputFrame(1.1, 0)); repressed.Input(new InputFrame(1.2, 1));
        var strummed = E(N(0, 1, 0, NoteKind.Hopo), N(1, 1.2, 0, NoteKind.Hopo));
        strummed.Input(new InputFrame(1, 1)); strummed.Input(new InputFrame(1.2, 1, true));
        check(repressed.Result().Hit == 2 && strummed.Result().Hit == 2 && strummed.Result().Overstrums == 0, "re-press or strum plays the repeated HOPO");
        var anchor = E(N(0, 1, 0, NoteKind.Strum), N(1, 1.2, 1, NoteKind.Hopo));
        anchor.Input(new InputFrame(1, 1, true)); anchor.Input(new InputFrame(1.2, 3));
        check(anchor.Result().Hit == 2, "held lower anchor still plays a higher HOPO");
        var broken = E(N(0, .5, 0, NoteKind.Strum), N(1, 1.2, 2, NoteKind.Hopo));
        broken.Advance(1); broken.Input(new InputFrame(1.2, 4));
        check(broken.Result().Hit == 0, "broken chain HOPO is not played by fretting alone");
        broken.Input(new InputFrame(1.21, 4, true));
        check(broken.Result().Hit == 1 && broken.Result().Overstrums == 0, "a strum restarts the broken chain");
    }
}
