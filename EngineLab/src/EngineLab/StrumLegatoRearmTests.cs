/*
 * Checks how a strum re-arms the legato token for HOPO, tap and SP-flagged heads held on unchanged
 * frets. It covers late, early, ignored and boundary-timed strums, and checks that each token is
 * consumed once. Engines come from a variadic local factory over one tempo map. HeldPair supplies
 * a mixed chart that is played twice: once with coarse advances, and once on a fine frame sequence
 * whose Events must match the coarse run.
 */
using System.Linq;
using Talmevio.Core;

internal static class StrumLegatoRearmTests
{
    /// <summary>
    /// Same tick rule as the other suite: tick = round(t*960).
    /// </summary>
    public static Note Note(int i,double t,int lane,NoteKind kind=NoteKind.Strum,bool sp=false)=>new Note(i,(long)System.Math.Round(t*480*2),t,new[]{new Gem(lane)},kind,sp);
    public static void Run(System.Action<bool,string> check)
    {
        var map=new TempoMap(480, new[]{new Tempo(0,120)}, new[]{new Signature(0,4,4)}, 0);
        GuitarEngine Engine(params Note[] notes)=>new GuitarEngine(new Track("Expert",notes,new Phrase[0],new Phrase[0]),map);
        // Four lane-2 heads from .5 to 1.2 mix HOPO, strum and tap, followed by a lane-1 strum and
        // HOPO pair at 1.5 and 1.6.
        GuitarEngine HeldPair()=>Engine(Note(0,.5,2,NoteKind.Hopo),Note(1,1,2),Note(2,1.1,2,NoteKind.Hopo),Note(3,1.2,2,NoteKind.Tap),Note(4,1.5,1),Note(5,1.6,1,NoteKind.Hopo));
        foreach((NoteKind kind,bool sp) in new[]{(NoteKind.Hopo,false),(NoteKind.Tap,false),(NoteKind.Hopo,true)})
        {
            string label=sp?"SP HOPO/tap":kind.ToString();
            var e=Engine(Note(0,.5,2,kind,sp),Note(1,1,2),Note(2,2,2,kind,sp),Note(3,3,2,kind,sp));
            // A fret-only frame at .5 hits the first legato head without a strum.
            e.Input(new(.5,4));
            check(e.Result().Hit==1,label+" initial legato consumes preparation before strum-rearm test");
            // The strum hits strum note 1 on frets already held, which should arm one token for
            // note 2.
            e.Input(new(1,4,true));
            var mid=e.CreateCheckpoint(); e.Advance(2.1); mid.Advance(2.1);
            check(e.Result().Hit==3&&e.Result().Overstrums==0,"ordinary unchanged-fret strum re-arms following held "+label);
            check(mid.Events.SequenceEqual(e.Events),"checkpoint preserves strum-rearmed "+label+" token");
            e.Advance(3.1);
            // Note 3 is on the same fret with no new strum, so the single token is already spent
            // and the note is missed.
            check(e.Result().Hit==3&&e.Result().Missed==1,"strum-rearmed "+label+" token cannot hit two unchanged legato heads");
            // The strum at .55 falls right after the fret hit at .5 and is ignored, so it must not
            // arm note 1 either.
            var ignored=Engine(Note(0,.5,2,kind,sp),Note(1,2,2,kind,sp)); ignored.Input(new(.5,4)); ignored.Input(new(.55,4,true)); ignored.Advance(2.1);
            check(ignored.Result().Hit==1&&ignored.Result().Overstrums==0,"ignored confirming strum does not re-arm held "+label);
            var changed=Engine(Note(0,.5,2,kind,sp),Note(1,2,1,kind,sp)); changed.Input(new(.5,4)); changed.Input(new(.55,2,true)); changed.Advance(2.1);
            check(changed.Result().Hit==2&&changed.Result().Overstrums==0,"same-frame fret change still arms "+label+" when confirming strum is ignored");
            // The strum at 1.9 comes before note 1's window, yet the armed token should still hit
            // it at 2.
            var early=Engine(Note(0,.5,2,kind,sp),Note(1,2,2,kind,sp),Note(2,3,2,kind,sp)); early.Input(new(.5,4)); early.Input(new(1.9,4,true));
            check(early.Result().Hit==1,"early strum-rearmed "+label+" still waits for hit window"); early.Advance(2.1);
            check(early.Result().Hit==2&&early.Result().Overstrums==0,"early unchanged-fret strum arms held "+label+" before window opens"); early.Advance(3.1);
            check(early.Result().Hit==2,"early-strummed "+label+" consumes newly armed token only once");
            var immediate=Engine(Note(0,.5,2,kind,sp),Note(1,1,2,kind,sp),Note(2,2,2,kind,sp)); immediate.Input(new(.5,4)); immediate.Input(new(1,4,true)); immediate.Advance(2.1);
            check(immediate.Result().Hit==2&&immediate.Result().Missed==1,"strummed eligible "+label+" consumes newly armed token before next unchanged head");
        }
        foreach((NoteKind kind,bool sp) in new[]{(NoteKind.Hopo,false),(NoteKind.Tap,false),(NoteKind.Hopo,true)})
        {
            // Only tap or SP heads may take the token from an admitted overstrum. A plain HOPO
            // stays unhit, which gives Hit of 2 or 1.
            var e=Engine(Note(0,.5,2,NoteKind.Hopo),Note(1,3,2,kind,sp)); e.Input(new(.5,4)); e.Input(new(1.4,4,true)); e.Advance(3.1);
            check(e.Result().Overstrums==1&&e.Result().Hit==((kind==NoteKind.Tap||sp)?2:1),"admitted overstrum re-arms held tap, but does not restore HOPO combo: "+kind+", SP="+sp);
        }
        foreach(bool strummed in new[]{false,true}) foreach(bool onExpiry in new[]{false,true})
        {
            var e=Engine(Note(0,1,2,NoteKind.Hopo),Note(1,3,2,NoteKind.Tap)); e.Input(new(1,4,strummed));
            // Math.BitDecrement gives the largest double below the boundary, so each pair tests
            // just before the boundary and exactly on it.
            double confirm=1+(strummed?.048:.096); e.Input(new(onExpiry?confirm:System.Math.BitDecrement(confirm),4,true)); e.Advance(3.1);
            check(e.Result().Hit==(onExpiry?2:1)&&e.Result().Overstrums==(onExpiry?1:0),$"confirming strum boundary: initial strummed={strummed}, exact expiry={onExpiry}");
        }
        // Advancing to .7 misses strum note 0 and breaks the chain before HOPO note 1 is strummed.
        var broken=Engine(Note(0,.5,0),Note(1,1,2,NoteKind.Hopo),Note(2,2,2,NoteKind.Hopo)); broken.Advance(.7); broken.Input(new(1,4,true));
        check(broken.Result().Hit==1&&broken.Result().Missed==1,"broken-chain HOPO recovers through the strum branch"); broken.Advance(2.1);
        check(broken.Result().Hit==2&&broken.Result().Overstrums==0,"strummed broken-chain HOPO preserves new token for the next unchanged held HOPO");
        // The strum at 1.05 is late for note 1, and its single token must cover the overlapping
        // held heads at 1.1 and 1.2.
        var ordinary=HeldPair(); ordinary.Input(new(.5,4)); ordinary.Input(new(1.05,4,true)); ordinary.Advance(1.3);
        check(ordinary.Result().Hit==3&&ordinary.Result().Missed==1,"ordinary late strum supplies exactly one legato token across overlapping held heads");
        ordinary.Input(new(1.5,2,true)); ordinary.Advance(1.8);
        check(ordinary.Result().Hit==5&&ordinary.Result().Overstrums==0,"mixed heads recover with ordinary strum and a following held HOPO");
        var checkpoint=HeldPair(); checkpoint.Input(new(.5,4)); checkpoint.Input(new(1.05,4,true));
        // The same inputs as ordinary, but with many small advances, must yield an identical event
        // sequence.
        foreach(double a in new[]{1.051,1.06,1.1,1.15,1.2,1.3}) checkpoint.Advance(a);
        checkpoint.Input(new(1.5,2,true));
        foreach(double age in new[]{1.51,1.55,1.6,1.7,1.8}) checkpoint.Advance(age);
        check(checkpoint.Events.SequenceEqual(ordinary.Events),"strum rearming and mixed held heads are independent of frame cadence");
    }
}
