/*
 * Drives GuitarEngine through scripted input frames and checks its judgments, results and event
 * streams against expected outcomes, reporting each check through the caller's callback. Run
 * sweeps every target and held fret mask for four note families against the static acceptance
 * tables, then calls the expiry/checkpoint matrix and the render-rate reorder proof, in that
 * order. Each scenario builds a new engine on a 480-resolution, 120 BPM, 4/4 tempo map. Checkpoint
 * comparisons fork an engine mid-script so that two paths from one state can be replayed and their
 * events compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talmevio.Core;

/// <summary>
/// Legato-correction checks: the native fret-mask matrix, correction expiry with checkpoints, and rapid heads
/// at every render rate. Run(Action&lt;bool,string&gt; check) reuses the EngineLab runner’s check callback.
/// </summary>
internal static class LegatoAuditTests
{
    // Indexed by target fret mask; bit n is set when held mask n is natively accepted as a hit.
    private static readonly uint[] NativeStrumMasks = [1u,2u,12u,8u,240u,32u,64u,128u,65280u,512u,1024u,2048u,4096u,8192u,16384u,32768u,4294901760u,131072u,262144u,524288u,1048576u,2097152u,4194304u,8388608u,16777216u,33554432u,67108864u,134217728u,268435456u,536870912u,1073741824u,2147483648u];
    /// <summary>
    /// Same indexing as the strum table, but looked up for the hopo, tap and sp_hopo families.
    /// </summary>
    private static readonly uint[] NativeLegatoMasks = [1u,2u,12u,8u,240u,32u,192u,128u,65280u,512u,3072u,2048u,61440u,8192u,49152u,32768u,4294901760u,131072u,786432u,524288u,15728640u,2097152u,12582912u,8388608u,4278190080u,33554432u,201326592u,134217728u,4026531840u,536870912u,3221225472u,2147483648u];

    /// <summary>
    /// Each of the 4 families × 32 targets yields one check, and the check lists every held mask
    /// whose outcome disagreed with the table.
    /// </summary>
    public static void Run(Action<bool, string> check)
    {
        // The local Engine helper builds an "Expert" track with empty secondary lists, so only the
        // given notes can be judged.
        var map = new TempoMap(480, [new Tempo(0,120.0)], [new Signature(0,4,4)]);
        GuitarEngine Engine(params Note[] notes) => new(new Track("Expert", notes, [], []), map);
        foreach (var family in new[] { "strum", "hopo", "tap", "sp_hopo" }) {
            var strum = family == "strum";
            // sp_hopo judges as a plain Hopo; it differs only by the sp flag passed to Note below.
            var kind = family == "strum" ? NoteKind.Strum : family == "tap" ? NoteKind.Tap : NoteKind.Hopo;
            var targetMasks = strum ? NativeStrumMasks : NativeLegatoMasks;
            for (var target = 0; target < 32; target++) {
                var mismatches = new List<int>();
                for (var heldMask = 0; heldMask < 32; heldMask++) {
                    // A new engine for every target/held pair keeps combo and correction state
                    // from one case out of the next.
                    var e = Engine(Note(0,0.5,31), Note(1,1.0,target,kind,family == "sp_hopo"));
                    // Strumming all five lanes at 0.5 clears note 0, so only note 1 is left to
                    // judge.
                    e.Input(new InputFrame(0.5,31,true,false,0,null,null,false,null,false));
                    // Changes the held frets at 0.8 without strumming, so the mask is already held
                    // before note 1 arrives.
                    e.Input(new InputFrame(0.8,heldMask,false,false,0,null,null,false,null,false));
                    // Only the strum family strums at 1.0; the legato families must be hit by the
                    // held mask alone.
                    e.Input(new InputFrame(1.0,heldMask,strum,false,0,null,null,false,null,false));
                    // Advancing past the note's time forces any pending judgment to settle before
                    // it is read.
                    e.Advance(1.2);
                    // Shift binds tighter than &, so this tests bit heldMask of the table entry
                    // for this target.
                    var native = (targetMasks[target] & 1u << heldMask) != 0;
                    if ((e.Judgments[1] == Judgment.Hit) != native) mismatches.Add(heldMask);
                }
                check(mismatches.Count == 0, $"native mask matrix {family} target={target}: all 32 held masks; mismatches={string.Join(',', mismatches)}");
            }
        }
        ExpiryAndCheckpointMatrix(check);
        ReorderProof(check);
    }

    static void ExpiryAndCheckpointMatrix(Action<bool, string> check)
    {
        var map = new TempoMap(480, [new Tempo(0,120.0)], [new Signature(0,4,4)]);
        GuitarEngine Engine(params Note[] notes) => new(new Track("Expert", notes, [], []), map);
        foreach (var strumTime in new[] { 0.95, 0.99, 1.01 }) {
            // Worked values: strum 0.95 gives 1.034, while 0.99 (1.074) and 1.01 (1.094) are both
            // capped at 1.07.
            var deadline = Math.Min(strumTime + 0.084, 1.07);
            // The correction expires at the deadline: the value just below it still admits the
            // correction, while the deadline itself and the next representable value miss.
            foreach (var (inputTime, hit) in new[] { (Math.BitDecrement(deadline), true), (deadline, false), (Math.BitIncrement(deadline), false) }) {
                var notes = new[] { Note(0,0.5,1,NoteKind.Strum), Note(1,1.0,4,NoteKind.Strum), Note(2,2.0,8,NoteKind.Strum) };
                var same = Engine(notes);
                same.Input(new InputFrame(0.5,1,true,false,0,null,null,false,null,false));
                same.Input(new InputFrame(strumTime,8,true,false,0,null,null,false,null,false));
                // The checkpoint is taken before the corrective frame, so both copies receive that
                // frame from the same state.
                var checkpoint = same.CreateCheckpoint();
                same.Input(new InputFrame(inputTime,4,false,false,0,null,null,false,null,false));
                checkpoint.Input(new InputFrame(inputTime,4,false,false,0,null,null,false,null,false));
                // Parses as (Judgments[1]==Hit)==hit; a hit must carry no overstrum, and a miss
                // exactly one.
                check(same.Judgments[1]==Judgment.Hit==hit && same.Result().Overstrums==(hit?0:1),$"correction expiry strum={strumTime:R} input={inputTime:R} hit={hit}");
                // Identical event sequences show that the pending correction and its deadline are
                // carried into the checkpoint.
                check(same.Events.SequenceEqual(checkpoint.Events),$"checkpoint preserves correction expiry {strumTime:R}/{inputTime:R}");
            }
            // Render/input order at the deadline is irrelevant: advancing to the same deadline first
            // must produce the exact same sealed state as delivering the input at the deadline.
            var input = Engine(Note(0,0.5,1,NoteKind.Strum),Note(1,1.0,4,NoteKind.Strum),Note(2,2.0,8,NoteKind.Strum));
            input.Input(new InputFrame(0.5,1,true,false,0,null,null,false,null,false));
            input.Input(new InputFrame(strumTime,8,true,false,0,null,null,false,null,false));
            // This copy advances to the deadline before receiving input; the original takes the
            // input at the deadline with no advance.
            var advanced = input.CreateCheckpoint();
            advanced.Advance(deadline);
            input.Input(new InputFrame(deadline,4,false,false,0,null,null,false,null,false));
            advanced.Input(new InputFrame(deadline,4,false,false,0,null,null,false,null,false));
            check(input.Events.SequenceEqual(advanced.Events),$"render/input order agrees at correction deadline {strumTime:R}");
        }
        // Strumming mask 4 at 1.034, the deadline for a 0.95 strum, must judge the pending
        // correction as a miss before hitting note 1.
        var x = Engine(Note(0,0.5,1,NoteKind.Strum),Note(1,1.0,4,NoteKind.Strum),Note(2,2.0,8,NoteKind.Strum));
        x.Input(new InputFrame(0.5,1,true,false,0,null,null,false,null,false));
        x.Input(new InputFrame(0.95,8,true,false,0,null,null,false,null,false));
        x.Input(new InputFrame(1.034,4,true,false,0,null,null,false,null,false));
        check(x.Result().Hit==2 && x.Result().Overstrums==1 && x.Combo==1,"new strum exactly at old correction expiry pays old miss then recovers head");
        var y = Engine(Note(0,0.5,1,NoteKind.Strum),Note(1,1.0,4,NoteKind.Strum),Note(2,2.0,8,NoteKind.Strum));
        y.Input(new InputFrame(0.5,1,true,false,0,null,null,false,null,false));
        y.Input(new InputFrame(0.95,8,true,false,0,null,null,false,null,false));
        // The frame at 1.034 sets the eighth frame field instead of strumming; the expected result
        // is one hit and no overstrum.
        y.Input(new InputFrame(1.034,4,false,false,0,null,null,true,null,false));
        y.Input(new InputFrame(1.040,4,false,false,0,null,null,false,null,false));
        check(y.Result().Hit==1 && y.Result().Overstrums==0 && y.Combo==1,"nonjudging baseline cancels equal-time pending correction without a synthetic penalty or hit");
        // Note 0 is never strummed here, and the tap at 1.104 is what the held mask 4 can still
        // recover.
        var scheduled = Engine(Note(0,0.5,1,NoteKind.Strum),Note(1,1.0,2,NoteKind.Strum),Note(2,1.104,4,NoteKind.Tap));
        scheduled.Input(new InputFrame(0.95,4,true,false,0,null,null,false,null,false));
        var direct = scheduled.CreateCheckpoint();
        scheduled.Advance(1.034);
        direct.Input(new InputFrame(1.034,4,false,false,0,null,null,false,null,false));
        // Events stamped 1.034 must appear in the order overstrum, miss, hit.
        check(scheduled.Result().Overstrums==1 && scheduled.Judgments[2]==Judgment.Hit && scheduled.Events.Where(e=>e.Time==1.034).Select(e=>e.Kind).SequenceEqual(["overstrum","miss","hit"]),"correction expiry precedes coincident later-tap window and recovery hit");
        check(scheduled.Events.SequenceEqual(direct.Events),"coincident correction expiry and tap recovery agree for scheduled and direct input evaluation");
        // Eighteen misses must still leave a positive crowd; the expiry's final strike must then be
        // sufficient to fail before the coincident tap can recover.
        var fragile = Enumerable.Range(0,18).Select(i=>Note(i,i*0.02,1)).Concat([Note(18,1.0,2),Note(19,1.104,4,NoteKind.Tap)]).ToArray();
        // NoFail is false only in this scenario, so the crowd can actually fail.
        var audit = new GuitarEngine(new Track("Expert", fragile, [], []), map, new Rules { NoFail=false });
        audit.Input(new InputFrame(0.95,4,true,false,0,null,null,false,null,false));
        var audit2 = audit.CreateCheckpoint();
        check(!audit.Failed && audit.Result().Missed==18,"coincident expiry failure fixture retains a small positive crowd before final penalty");
        audit.Advance(1.034); audit2.Advance(1.2);
        // The tap stays Pending after the failure, and the checkpoint, advanced past 1.2, must
        // record the same events.
        check(audit.Failed && audit.FailedAt==1.034 && audit.Result().Overstrums==1 && audit.Result().Hit==0 && audit.Judgments[19]==Judgment.Pending && audit.Events.SequenceEqual(audit2.Events),"expiry-induced failure prevents coincident tap recovery and survives checkpoint replay");
    }

    // Rapid chord, open and pull-off heads must judge identically at every spacing and render rate.
    static readonly int[] masks = [1,3,2,6,4,12,8,24,16,0];
    /// <summary>
    /// Mask 0 becomes a single Gem(7,0); otherwise each set bit among lanes 0–4 becomes one gem,
    /// and higher bits are dropped.
    /// </summary>
    static Gem[] gems(int mask) => mask==0 ? [new Gem(7,0)] : Enumerable.Range(0,5).Where(l=>(mask&(1<<l))!=0).Select(l=>new Gem(l,0)).ToArray();
    /// <summary>
    /// Tick is seconds × 960, rounded; for example, 1.104 s gives tick 1060.
    /// </summary>
    internal static Note Note(int i,double time,int mask,NoteKind kind=NoteKind.Strum,bool sp=false)=>new(i, (long)Math.Round(time*960), time, gems(mask), kind, sp, false);
    static void ReorderProof(Action<bool, string> check)
    {
        var map = new TempoMap(480,[new Tempo(0,120)],[new Signature(0,4,4)]);
        foreach (var spacing in new[]{0.025,0.04,0.0625}) {
            // The kind cycles by index: multiples of 8 strum, other multiples of 3 tap, the rest
            // hopo (0 strum, 1 hopo, 3 tap, 8 strum).
            var notes = Enumerable.Range(0,200).Select(i=>Note(i,1+i*spacing,masks[i%masks.Length],i%8==0?NoteKind.Strum:i%3==0?NoteKind.Tap:NoteKind.Hopo)).ToArray();
            JudgmentEvent[]? expected=null;
            foreach(var render in new[]{30,75,240,2000}){
                var e = new GuitarEngine(new Track("Expert",notes,[],[]),map);
                var rendered=0;
                // Advances in 1/render-second steps up to each note's time, then plays the note's
                // exact mask at its time, strumming only strum notes.
                foreach(var n in notes){while((rendered+1)/(double)render<n.Time)e.Advance((++rendered)/(double)render);e.Input(new InputFrame(n.Time,n.Mask,n.Kind==NoteKind.Strum,false,0,null,null,false,null,false));}
                e.Advance(notes[^1].Time+0.2);
                // The 30 Hz run supplies the reference events, and the 75, 240 and 2000 Hz runs
                // must reproduce them exactly.
                expected??=e.Events.ToArray();
                check(e.Result().Hit==200 && e.Result().Missed==0 && e.Result().Overstrums==0 && e.Events.SequenceEqual(expected),$"200 rapid chord/open/pull-off heads at spacing={spacing} render={render}Hz");
            }
        }
    }
}
