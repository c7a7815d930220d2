/*
 * Exercises how GuitarEngine resolves buffered strums: recovery after a chain break, wrong frets,
 * expiry inside HOPO and tap windows, the count-in, and held sustains. Every expectation is
 * reported through the supplied check callback. Each case builds a fresh engine from the local
 * factory and feeds timed InputFrame values. It may then advance the clock before inspecting
 * Judgments, Result counters, Combo, Crowd or ActiveSustainIndices. Some cases continue a run on a
 * checkpoint to show both copies end with the same counts.
 */
using Talmevio.Core;

internal static class SharedStrumRecoveryTests
{
    public static void Run(System.Action<bool,string> check)
    {
        // One tempo-120, 4/4 map at 480 ticks per quarter is shared by every engine below.
        var map=new TempoMap(480,new[]{new Tempo(0,120)},new[]{new Signature(0,4,4)},0);
        GuitarEngine Engine(Note[] notes)=>new(new Track("Expert",notes,System.Array.Empty<Phrase>(),System.Array.Empty<Phrase>()),map);
        foreach(string mode in new[]{"strum","tap","sp-hopo"})
        {
            // The sp-hopo mode reuses NoteKind.Hopo and only differs by flagging the third note as
            // SP.
            NoteKind kind=mode=="strum"?NoteKind.Strum:mode=="tap"?NoteKind.Tap:NoteKind.Hopo;
            var e=Engine(new[]{Note(0,.5,0),Note(1,1,1),Note(2,1.05,2,kind,mode=="sp-hopo")});
            // The strum at .99 with frets 8 matches neither head. The frets-4 frame at 1.01
            // carries no strum, so hitting lane-2 note 2 must reuse that earlier buffered strum.
            e.Input(new InputFrame(.99,8,true)); e.Input(new InputFrame(1.01,4));
            check(e.Judgments[1]==Judgment.Missed&&e.Judgments[2]==Judgment.Hit&&e.Result().Overstrums==0,"shared strum timer recovers onto later "+mode+" after chain break");
            // The checkpoint and the original each advance to 1.2 on their own, so both must show
            // the buffer was consumed rather than left to expire as an overstrum.
            var checkpoint=e.CreateCheckpoint(); e.Advance(1.2); checkpoint.Advance(1.2);
            check(e.Result().Overstrums==0&&checkpoint.Result().Overstrums==0,"successful "+mode+" recovery consumes old buffer without a delayed bad strum");
        }
        var wrong=Engine(new[]{Note(0,.5,0),Note(1,1,1),Note(2,1.05,2)});
        // The frets-4 strum aims at note 2 while lane-1 note 1 is still unjudged and playable.
        wrong.Input(new InputFrame(.5,1,true)); wrong.Input(new InputFrame(1.01,4,true));
        check(wrong.Result().Hit==1&&wrong.Judgments[2]==Judgment.Pending,"intact streak strum cannot skip earlier unmatched playable head");
        // Frets 2 match lane 1 with no new strum, so only the buffered strum from 1.01 can hit
        // note 1.
        wrong.Input(new InputFrame(1.02,2));
        check(wrong.Judgments[1]==Judgment.Hit&&wrong.Judgments[2]==Judgment.Pending,"correcting frets to earliest head uses original buffered strum");
        var extra=Engine(new[]{Note(0,.5,0),Note(1,1,1),Note(2,1.05,2)});
        // Two strums arrive before either resolves, so the second has no buffer to join and counts
        // on its own.
        extra.Input(new InputFrame(.99,8,true)); extra.Input(new InputFrame(1.01,4,true)); extra.Advance(1.2);
        check(extra.Result().Hit==1&&extra.Result().Overstrums==1,"second strum while first is unresolved remains a genuine extra strum");
        foreach(string mode in new[]{"hopo","tap","sp-hopo"})
        {
            // Here sp marks the first two notes, and the phrase below covers both.
            NoteKind kind=mode=="tap"?NoteKind.Tap:NoteKind.Hopo; bool sp=mode=="sp-hopo";
            var notes=new[]{Note(0,.5,0,NoteKind.Strum,sp),Note(1,1.1,2,kind,sp),Note(2,2,1)};
            // The phrase spans ticks 384 to 1152, which covers note 0 at tick 480 and note 1 at
            // round(1.1*960)=1056.
            var e=new GuitarEngine(new Track("Expert",notes,sp?new[]{new Phrase(384,1152)}:new Phrase[0],new Phrase[0]),map);
            // Crowd is sampled after the first hit, so the check can prove the expired wrong-fret
            // strum left it unchanged.
            e.Input(new InputFrame(.5,1,true)); double crowd=e.Crowd; e.Input(new InputFrame(1,8,true));
            e.Advance(1.09);
            check(e.Result().Overstrums==0&&e.Combo==1&&e.Crowd==crowd&&e.Judgments[1]==Judgment.Pending,"wrong-fret strum expiry inside "+mode+" window protects streak without a free hit");
            e.Input(new InputFrame(1.1,4)); check(e.Result().Hit==2&&e.Combo==2&&e.Result().Overstrums==0&&(!sp||e.Result().Phrases==1),"corrected "+mode+" after protected buffer expiry retains run and SP phrase");
            // At 1.3 note 1 is already hit, so the frets-8 strum has no window to shelter in.
            e.Input(new InputFrame(1.3,8,true)); check(e.Result().Overstrums==1,"bad strum beyond "+mode+" playable window is still penalized");
        }
        var ordinary=Engine(new[]{Note(0,.5,0),Note(1,1.1,2),Note(2,2,1)});
        ordinary.Input(new InputFrame(.5,1,true)); ordinary.Input(new InputFrame(1,8,true)); ordinary.Advance(1.09);
        // The same timings as the loop, but with a plain strum head, must count an overstrum and
        // reset the combo.
        check(ordinary.Result().Overstrums==1&&ordinary.Combo==0&&ordinary.Judgments[1]==Judgment.Pending,"ordinary strum head does not receive HOPO-window bad-strum protection");
        var countIn=Engine(new[]{Note(0,1,0),Note(1,2,1)});
        // At .2 no head has been judged yet, so the strum is neither an overstrum nor a miss.
        countIn.Input(new InputFrame(.2,8,true)); check(countIn.Result().Overstrums==0&&countIn.Result().Missed==0,"strumming during initial count-in does not break the untouched chart");
        countIn.Input(new InputFrame(1,1,true)); countIn.Input(new InputFrame(1.5,1,true));
        check(countIn.Result().Overstrums==1,"genuine stray strum between first and final heads is penalized");
        countIn.Input(new InputFrame(2,2,true)); countIn.Input(new InputFrame(2.5,8,true));
        check(countIn.Result().Overstrums==1,"strumming after final judged head without a hold adds no penalty");
        // Explicit constructor used so the gem can carry a 4*480 value, which the checks below
        // treat as a held tail.
        var finalShort=new Note(0,480,.5,new[]{new Gem(0,4*480)},NoteKind.Strum,false,false);
        var finalTail=Engine(new[]{finalShort});
        finalTail.Input(new InputFrame(.5,1,true)); finalTail.Input(new InputFrame(1.5,1,true));
        check(finalTail.Result().Overstrums==0&&finalTail.ActiveSustainIndices.Length==1,"fresh strum after final head has no candidate and preserves its still-held tail");
        finalTail.Advance(2.6);
        check(finalTail.ActiveSustainIndices.Length==0&&finalTail.Result().DroppedSustains==0,"final hold completes normally after ignored candidate-less strum");
        var first=new Note(0,480,.5,new[]{new Gem(0,6*480)},NoteKind.Strum,false,false);
        var second=new Note(1,960,1,new[]{new Gem(1,5*480)},NoteKind.Strum,false,false);
        // The two extended holds start at ticks 480 and 960, on lanes 0 and 1, with a lane-3 head
        // at 4 seconds after them.
        var overlap=Engine(new[]{first,second,Note(2,4,3)});
        overlap.Input(new InputFrame(.5,1,true)); overlap.Input(new InputFrame(1,3,true));
        check(overlap.ActiveSustainIndices.Length==2,"overstrum fixture starts with both disjoint extended holds active");
        // The strum at 2 has frets 3 but no head near it, so it is the overstrum.
        overlap.Input(new InputFrame(2,3,true));
        // The sustain-opportunity count is captured before advancing, to show that ending the
        // holds does not change it.
        long sustainOpportunities=overlap.Result().Components.Sustains;
        overlap.Advance(3.6);
        check(overlap.Result().Overstrums==1&&overlap.ActiveSustainIndices.Length==0&&overlap.Result().Components.Sustains==sustainOpportunities,"genuine overstrum ends every active extended hold despite still-held frets");
    }
    /// <summary>
    /// Places a one-gem note at tick round(t*960), which is two 480-tick beats per second; for
    /// example, t=1.05 gives tick 1008.
    /// </summary>
    internal static Note Note(int i,double t,int lane,NoteKind kind=NoteKind.Strum,bool sp=false)=>new(i,(long)System.Math.Round(t*480*2),t,new[]{new Gem(lane)},kind,sp);
}
