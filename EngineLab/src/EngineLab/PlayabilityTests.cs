/*
 * Drives GuitarEngine with hand-timed input frames on a single-tempo map and checks hit, miss,
 * overstrum and combo counts. It covers the bot replay, every fret combination with the frets and
 * the strike sent in separate frames, rolled chords, hammer-ons and pull-offs between every pair
 * of lanes, and an 80-note run that must score the same at every render rate.
 */
using System;
using System.Linq;
using Talmevio.Core;

static class PlayabilityTests
{
    public static void Run(Action<bool,string> check)
    {
        var map=new TempoMap(480,new[]{new Tempo(0,120)},new[]{new Signature(0,4,4)});
        // Each HOPO uses the highest fret of the chord before it: mask 5 (lanes 0 and 2) is
        // followed by 4, and mask 12 (lanes 2 and 3) by 8.
        var auto=Program.AutoReplay(new Track("Expert",new[]{
            Note(0,1,5),
            Note(1,1.3,4,NoteKind.Hopo),
            Note(2,1.6,12),
            Note(3,1.9,8,NoteKind.Hopo)
        },Array.Empty<Phrase>(),Array.Empty<Phrase>()),map,60);
        check(auto.Result().Hit==4&&auto.Result().Missed==0&&auto.Result().Overstrums==0,
            "bot strums already-matched highest fret after chord instead of faking a legato transition");
        // The controller supplies the fret mask and the strike as separate frames.
        foreach(int mask in Enumerable.Range(1,31))
        {
            foreach(double frameDelay in new[]{0.000,0.001,0.008,0.016,0.040,0.069})
            {
                // This engine gets the frets up to 69 ms before the strike at the note time; the
                // second engine gets a strike with no frets, followed by the frets up to 69 ms
                // later.
                var strumFirst=Engine(new[]{Note(0,1,mask)},map);
                strumFirst.Input(new InputFrame(1-frameDelay,mask));
                strumFirst.Input(new InputFrame(1,mask,true));
                strumFirst.Advance(1.2);
                var fretFirst=Engine(new[]{Note(0,1,mask)},map);
                fretFirst.Input(new InputFrame(1,0,true));
                fretFirst.Input(new InputFrame(1+frameDelay,mask));
                fretFirst.Advance(1.2);
                check(strumFirst.Result().Hit==1&&fretFirst.Result().Hit==1&&strumFirst.Result().Overstrums==0&&fretFirst.Result().Overstrums==0,
                    $"controller fret/strum ordering mask={mask} delay={frameDelay}");
            }

            // True only for masks with two or more bits set: 6&5=4 is nonzero, while a single fret
            // such as 4 gives 4&3=0.
            if((mask&(mask-1))!=0)
            {
                var rolled=Engine(new[]{Note(0,1,mask)},map);
                // The strike comes 10 ms early with no frets, then one lane is added every 5 ms
                // from 1.0 s, so mask 7 is complete only at 1.010 s.
                rolled.Input(new InputFrame(0.99,0,true));
                int pressed=0;
                double at=1.0;
                foreach(int gem in Enumerable.Range(0,5).Where(v=>(mask&(1<<v))!=0))
                {
                    pressed|=1<<gem;
                    rolled.Input(new InputFrame(at,pressed));
                    at+=0.005;
                }
                rolled.Advance(1.2);
                check(rolled.Result().Hit==1&&rolled.Result().Overstrums==0,$"rolled chord retains pending strum mask={mask}");
            }
        }

        // Existing and incoming frets count, and the covered note must resolve as
        // hammer-on/pull-off rather than as a phantom fast strum.
        foreach(int from in Enumerable.Range(0,5))
        foreach(int to in Enumerable.Range(0,5).Where(v=>v!=from))
        foreach(NoteKind kind in new[]{NoteKind.Hopo,NoteKind.Tap})
        {
            int existing=1<<from;
            int incoming=1<<to;
            // A pull-off keeps the lower target fret held with the higher one, and a hammer-on
            // keeps the lower source fret held: from 3 to 1 gives existing 10 and incoming 2, and
            // from 1 to 3 gives existing 2 and incoming 10.
            if(from>to) existing|=incoming;else incoming|=existing;
            foreach(bool strumFirst in new[]{false,true})
            {
                var engine=Engine(new[]{Note(0,1,1<<from),Note(1,1.2,1<<to,kind)},map);
                engine.Input(new InputFrame(1.000,existing,true));
                // The second strike lands either 2 ms before the fret change or 2 ms after it, and
                // neither case may count as an overstrum.
                if(strumFirst)
                {
                    engine.Input(new InputFrame(1.198,existing,true));
                    engine.Input(new InputFrame(1.200,incoming));
                }
                else
                {
                    engine.Input(new InputFrame(1.200,incoming));
                    engine.Input(new InputFrame(1.202,incoming,true));
                }
                engine.Advance(1.5);
                check(engine.Result().Hit==2&&engine.Result().Overstrums==0&&engine.Combo==2,
                    $"anchored legato and strum ordering {kind} {from}->{to} strumFirst={strumFirst}");
            }
        }
        // Notes fall every 0.125 s from 1.0 s, cycling through lanes 0 to 4, with a strum every
        // eighth note and HOPOs between; 1<<i%5 evaluates as 1<<(i%5).
        var sequence=Enumerable.Range(0,80).Select(i=>Note(i,1+i*0.125,1<<i%5,i%8==0?NoteKind.Strum:NoteKind.Hopo)).ToArray();
        string? expected=null;
        foreach(int rate in new[]{30,60,75,100,144,240,500,2000})
        {
            var engine=Engine(sequence,map);
            int rendered=0;
            // The engine advances through every render frame strictly before the note, then gets
            // input exactly at the note time, with a strike only for strum notes.
            foreach(var note in sequence)
            {
                while((rendered+1.0)/rate<note.Time) engine.Advance(++rendered/(double)rate);
                engine.Input(new InputFrame(note.Time,note.Mask,note.Kind==NoteKind.Strum));
            }
            engine.Advance(12);
            var result=engine.Result();
            var score=$"{result.Hit}/{result.Missed}/{result.Overstrums}/{result.Score}/{engine.Combo}";
            // The first rate, 30, sets the reference string that every later rate must match.
            expected??=score;
            check(score==expected&&result.Hit==80,$"connected run identical at {rate} render updates/second");
        }
    }
    /// <summary>
    /// The tick is round(t*960), so t=1.2 gives 1152; each set bit of mask becomes a Gem on that
    /// lane.
    /// </summary>
    internal static Note Note(int i,double t,int mask,NoteKind kind=NoteKind.Strum)
        =>new(i,(long)Math.Round(t*480*2),t,Enumerable.Range(0,5).Where(l=>(mask&(1<<l))!=0).Select(l=>new Gem(l,0)).ToArray(),kind);
    static GuitarEngine Engine(Note[] notes,TempoMap map)
        =>new(new Track("Expert",notes,Array.Empty<Phrase>(),Array.Empty<Phrase>()),map);
}
