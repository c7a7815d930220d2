/*
 * Regression checks for a guitar scoring engine's sustain rules. Each scenario builds a fresh
 * engine over one Expert track, feeds timestamped input frames and clock advances, and passes each
 * condition and message to the supplied callback. The scenarios cover release grace, repress
 * recovery, checkpoint independence, replacement and overstrum settlement, chord and open holds,
 * meter credit and pause handling. The local Engine helper shares one tempo map, Note converts
 * seconds to ticks at 960 per second, and Sustains reads the sustain component of the result. No
 * engine is reused across scenarios, so their order does not matter.
 */
using Talmevio.Core;

internal static class SustainBoundaryTests
{
    /// <summary>
    /// A failed check does not stop the run; the condition and message go to the callback and
    /// execution continues with the next scenario.
    /// </summary>
    public static void Run(Action<bool,string> check)
    {
        // Every engine built here shares this one map, both through the Engine helper and in the
        // two direct constructions that add phrases.
        TempoMap map=new(480,[new Tempo(0,120)],[new Signature(0,4,4)]);
        // Score-paid grace only becomes non-eligible at its elapsed end.
        var releaseGrace=Engine(new[]{Note(0,1,0,480)});
        // A strummed frame at 1.0 with mask 1 hits the lane-0 head at tick 960; its 480-tick tail
        // ends at tick 1440, which is 1.5 s.
        releaseGrace.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        // The release at 1.372 falls just before tick 1320 (1.375 s), so the final burst at that
        // point is withheld: 18 here against the 26 a full hold earns elsewhere.
        releaseGrace.Input(new InputFrame(1.372,0,false,false,0,null,null,false,null,false));
        releaseGrace.Advance(1.375);
        check(Sustains(releaseGrace)==18,"pending release cannot earn final sustain burst during grace");
        // Together with the repress at 1.377 below, this pins the grace at about 5 ms: advancing
        // to 1.377 expires the release, while an input at that same time still recovers it.
        releaseGrace.Advance(1.377);
        check(Sustains(releaseGrace)==18 && releaseGrace.ActiveSustainLanes.Length==0,"expired release retains only score earned before release");

        var tickGrace=Engine(new[]{Note(0,1,0,480)});
        tickGrace.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        // Releasing at 1.018 comes before the first tick at 1.0197916666666667, which is tick 979
        // (19/960 s after the head), so advancing past it pays nothing.
        tickGrace.Input(new InputFrame(1.018,0,false,false,0,null,null,false,null,false));
        tickGrace.Advance(1.024);
        check(Sustains(tickGrace)==0,"pending release cannot earn ordinary sustain tick during grace");

        var repress=Engine(new[]{Note(0,1,0,480)});
        repress.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        repress.Input(new InputFrame(1.018,0,false,false,0,null,null,false,null,false));
        // Advancing to exactly tick 979 still pays nothing while the release is pending.
        repress.Advance(1.0197916666666667);
        check(Sustains(repress)==0,"score waits while recoverable release is pending");
        // A non-strum frame with mask 1 re-grips the lane inside grace, so the withheld tick is
        // paid then (1) and nothing counts as dropped.
        repress.Input(new InputFrame(1.022,1,false,false,0,null,null,false,null,false));
        // Recovery catches up only the awards already due at recovery.
        check(Sustains(repress)==1 && repress.Result().DroppedSustains==0,"repress before grace catches up withheld sustain ticks");
        // By the tail's end the total equals an uninterrupted hold (26), so the tick caught up at
        // 1.022 is not paid a second time.
        repress.Advance(1.5);
        check(Sustains(repress)==26,"repress catchup never duplicates queued sustain awards");
        var repressAtDeadline=Engine(new[]{Note(0,1,0,480)});
        repressAtDeadline.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        repressAtDeadline.Input(new InputFrame(1.372,0,false,false,0,null,null,false,null,false));
        // The repress lands exactly on the deadline that advancing to 1.377 treats as expired, yet
        // the input still recovers the full 26.
        repressAtDeadline.Input(new InputFrame(1.377,1,false,false,0,null,null,false,null,false));
        check(Sustains(repressAtDeadline)==26 && repressAtDeadline.Result().DroppedSustains==0,"repress at exact release deadline catches up final burst");

        // Dependency cloning preserves pending-release recovery and score classes.
        var checkpointSource=Engine(new[]{Note(0,1,0,480)});
        checkpointSource.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        checkpointSource.Input(new InputFrame(1.372,0,false,false,0,null,null,false,null,false));
        checkpointSource.Advance(1.375);
        // The snapshot is taken mid-grace. The source then recovers to 26 while the snapshot,
        // advanced past the deadline, keeps 18, so neither copy's later state affects the other.
        var snapshot=checkpointSource.CreateCheckpoint();
        checkpointSource.Input(new InputFrame(1.376,1,false,false,0,null,null,false,null,false));
        snapshot.Advance(1.38);
        check(Sustains(checkpointSource)==26 && Sustains(snapshot)==18,"checkpoint keeps withheld score and recovery independent");

        // Immediate release uses paid mask after grace and failed enclosing run, then is forever ineligible.
        var immediateRelease=Engine(new[]{Note(0,1,0,480)});
        immediateRelease.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        // This release at 1.4 comes after the 1.375 burst has already been paid, so the tail drops
        // at once, with its drop event stamped at exactly 1.4 rather than at a grace deadline.
        immediateRelease.Input(new InputFrame(1.4,0,false,false,0,null,null,false,null,false));
        check(immediateRelease.ActiveSustainLanes.Length==0 && immediateRelease.Result().DroppedSustains==1 && immediateRelease.Events.Last(e=>e.Kind=="sustain_drop").Time==1.4,"score-paid sustain releases immediately without waiting for grace");
        // Re-gripping a millisecond later neither revives the tail nor adds a second drop; the
        // score stays at the 26 earned before release.
        immediateRelease.Input(new InputFrame(1.401,1,false,false,0,null,null,false,null,false));
        immediateRelease.Advance(1.5);
        check(immediateRelease.Result().DroppedSustains==1 && Sustains(immediateRelease)==26,"paid tail cannot be reacquired after immediate release");

        // Absolute-time replacement of due/future independent heads and real overstrum settle earned score before mask removal.
        foreach(var t in new[]{1.0197916666666667,1.375}){
        // Here the second head lies on lane 1 at t itself, so the strum at t hits it and replaces
        // the held lane-0 tail.
        var replacement=Engine(new[]{Note(0,1,0,480),Note(1,t,0)});
        replacement.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        replacement.Input(new InputFrame(t,1,true,false,0,null,null,false,null,false));
        check(Sustains(replacement)==(t==1.375?26:1) && replacement.Result().Hit==2,$"replacement settles old-tail score due at exact input time {t:R}");
        replacement.Advance(1.6);
        check(Sustains(replacement)==(t==1.375?26:1),$"retired tail never pays queued score twice {t:R}");
        // Here the second head lies at 2.0, so the strum at t matches nothing and counts as one
        // overstrum that also ends the held tail.
        var overstrum=Engine(new[]{Note(0,1,0,480),Note(1,2,1)});
        overstrum.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        overstrum.Input(new InputFrame(t,1,true,false,0,null,null,false,null,false));
        check(Sustains(overstrum)==(t==1.375?26:1) && overstrum.Result().Overstrums==1 && overstrum.ActiveSustainLanes.Length==0,$"real overstrum settles elapsed score before removing held tail {t:R}");
        }

        // Same-cadence release: the first unmatched frame closes its tick and settles the due award.
        var coincident=Engine(new[]{Note(0,1,0,480)});
        coincident.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        // The release frame lands exactly on tick 979, so the tick due at that instant is settled
        // rather than withheld.
        coincident.Input(new InputFrame(1.0197916666666667,0,false,false,0,null,null,false,null,false));
        check(Sustains(coincident)==1,"first unmatched frame settles a coincident sustain tick");
        coincident.Advance(1.1);
        check(Sustains(coincident)==1,"release settles only the already-due tick");
        // Eight lane-0 heads at 0.0–0.7 s, then a lane-4 sustain at 1.0 and a lane-0 head at
        // 1.375, where the sustain's final burst also falls.
        var coincidentNormHead=Engine(Enumerable.Range(0,8).Select(i=>Note(i,i*0.1)).Concat(new[]{Note(8,1,4,480),Note(9,1.375)}).ToArray());
        for(int i=0;i<8;i++)coincidentNormHead.Input(new InputFrame(i*0.1,1,true,false,0,null,null,false,null,false));
        // Mask 16 strums lane 4 alone. The frame at 1.375 uses mask 17 (lanes 0 and 4), keeping
        // lane 4 held while striking the tenth head.
        coincidentNormHead.Input(new InputFrame(1,16,true,false,0,null,null,false,null,false));
        coincidentNormHead.Input(new InputFrame(1.375,17,true,false,0,null,null,false,null,false));
        // All ten heads are hit (Combo 10). A combo component of 50 is expected only when the
        // burst at 1.375 is settled before the tenth head's combo update.
        check(coincidentNormHead.Combo==10 && coincidentNormHead.Result().Components.Combo==50,"disjoint sustain burst settles before coincident head increases multiplier");

        // One released object regrouped within its grace: predecessor tick slot is closed and cannot refund.
        var regroup=Engine(new[]{Note(0,1,0,480)});
        // With the 5 ms grace, the first release at 1.018 would expire at 1.023. The re-grip at
        // 1.02 recovers tick 979, and the second release at 1.021 sets a new deadline of 1.026.
        regroup.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        regroup.Input(new InputFrame(1.018,0,false,false,0,null,null,false,null,false));
        regroup.Input(new InputFrame(1.02,1,false,false,0,null,null,false,null,false));
        regroup.Input(new InputFrame(1.021,0,false,false,0,null,null,false,null,false));
        // At 1.024 the stale 1.023 deadline must be ignored: no drop, and the recovered tick stays
        // counted.
        regroup.Advance(1.024);
        check(regroup.Result().DroppedSustains==0 && Sustains(regroup)==1,"stale first release deadline cannot consume recovered sustain");
        // The drop comes only at the renewed 1.026 deadline, and the tick already paid before the
        // second release is kept.
        regroup.Advance(1.026);
        check(regroup.Result().DroppedSustains==1 && Sustains(regroup)==1,"renewed release preserves independent deadline and score origin");

        // Chord score is the normalized product of currently scoring lanes (1/2 then 1/1).
        var chord=Engine(new[]{new Note(0,960,1,new[]{new Gem(0,480),new Gem(1,960)},NoteKind.Strum,false,false)});
        chord.Input(new InputFrame(1,3,true,false,0,null,null,false,null,false));
        chord.Input(new InputFrame(1.372,2,false,false,0,null,null,false,null,false));
        chord.Advance(1.38);
        // The released lane loses its burst, while lane 1, still held, remains the sole active
        // sustain with mask 2.
        check(Sustains(chord)==37 && chord.ActiveSustainLanes.Single().Mask==2,"disjoint chord release withholds one burst while remaining lane keeps scoring");
        // With both gems 480 ticks long, the chord behaves as one scoring object and ends like a
        // single lane: 18 and no active sustain.
        var equalChord=Engine(new[]{new Note(0,960,1,new[]{new Gem(0,480),new Gem(1,480)},NoteKind.Strum,false,false)});
        equalChord.Input(new InputFrame(1,3,true,false,0,null,null,false,null,false));
        equalChord.Input(new InputFrame(1.372,2,false,false,0,null,null,false,null,false));
        equalChord.Advance(1.38);
        check(Sustains(equalChord)==18 && equalChord.ActiveSustainLanes.Length==0,"equal-length chord remains one released scoring object");

        // Lane 7 is hit with an empty mask. Pressing fret mask 1 at 1.372 counts as releasing the
        // open hold, so it gets the same 18 as a single-lane release.
        var open=Engine(new[]{Note(0,1,7,480)});open.Input(new InputFrame(1,0,true,false,0,null,null,false,null,false));open.Input(new InputFrame(1.372,1,false,false,0,null,null,false,null,false));open.Advance(1.38);
        check(Sustains(open)==18 && open.ActiveSustainLanes.Length==0,"ordinary open hold obeys release score suppression");
        // Here a lane-1 head at 1.3 is struck with mask 2 during the open tail, and the open hold
        // keeps scoring to the full 26.
        var late=Engine(new[]{Note(0,1,7,480),Note(1,1.3,1)});late.Input(new InputFrame(1,0,true,false,0,null,null,false,null,false));late.Input(new InputFrame(1.3,2,true,false,0,null,null,false,null,false));late.Advance(1.5);
        check(Sustains(late)==26 && late.Result().Hit==2,"extended open hold remains eligible under colored frets");
        // Membership is live, but amounts retain three origin classes.
        foreach(bool replacement in new[]{false,true}){
        // The SP tail is followed either by a head at 1.4, which the strum replaces it with, or by
        // one at 2.0, which makes the 1.4 strum an overstrum. Both paths must end at 288 meter
        // ticks.
        var mixed=Engine(new[]{Note(0,1,0,480,true),Note(1,replacement?1.4:2,0)});
        mixed.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        // The frames at 1.2 and 1.4 keep lane 0 held and carry 0xff in the sixth field.
        mixed.Input(new InputFrame(1.2,1,false,false,0,0xff,null,false,null,false));
        mixed.Input(new InputFrame(1.4,1,true,false,0,0xff,null,false,null,false));
        check(mixed.MeterEarnedTicks==288,$"paid SP removal credits remaining whammy for {(replacement?"replacement":"overstrum")}");
        mixed.Advance(1.6);
        // Advancing to 1.6 leaves the meter unchanged, so the tail removed at 1.4 is credited only
        // once.
        check(mixed.MeterEarnedTicks==288,$"paid SP removal cannot credit whammy twice for {(replacement?"replacement":"overstrum")}");
        }
        // Unpaid ending SP after earning its first remainder: elapsed whammy remains, but no
        // unpaid release tick may draw the next-gem remainder check.
        var unpaidSp=Engine(new[]{Note(0,1,0,480,true),Note(1,1.4,0)});
        unpaidSp.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        // Moving the 0xff frame to 1.01 instead of 1.2 lowers the expected meter to 249.
        unpaidSp.Input(new InputFrame(1.01,1,false,false,0,0xff,null,false,null,false));
        unpaidSp.Input(new InputFrame(1.4,1,true,false,0,0xff,null,false,null,false));
        check(unpaidSp.MeterEarnedTicks==249,"expired whammy gesture cannot receive paid-tail removal remainder");
        // A replacing head at 1.3 rather than 1.4 gives 96 meter ticks.
        var unpaidReplacement=Engine(new[]{Note(0,1,0,480,true),Note(1,1.3,0)});
        unpaidReplacement.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        unpaidReplacement.Input(new InputFrame(1.2,1,false,false,0,0xff,null,false,null,false));
        unpaidReplacement.Input(new InputFrame(1.3,1,true,false,0,0xff,null,false,null,false));
        check(unpaidReplacement.MeterEarnedTicks==96,"unpaid replacement never receives future whammy remainder");
        var unpaidGrace=Engine(new[]{Note(0,1,0,480,true)});
        unpaidGrace.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        unpaidGrace.Input(new InputFrame(1.2,1,false,false,0,0xff,null,false,null,false));
        // Releasing within the tail at 1.372 and advancing past the deadline gives 169 meter ticks
        // with the usual 18 sustain score.
        unpaidGrace.Input(new InputFrame(1.372,0,false,false,0,0xff,null,false,null,false));
        unpaidGrace.Advance(1.38);
        check(unpaidGrace.MeterEarnedTicks==169 && Sustains(unpaidGrace)==18,"unmatched grace keeps elapsed whammy without granting unpaid tail remainder");
        // The phrase spans ticks 960–1441, covering the first note and its tail end at 1440 but
        // not the second head at tick 1920.
        var whammyHandoff=new GuitarEngine(new Track("Expert",new[]{Note(0,1,0,480,true),Note(1,2,1)},new[]{new Phrase(960,1441)},Array.Empty<Phrase>()),map);
        whammyHandoff.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        whammyHandoff.Input(new InputFrame(1.2,1,false,false,0,0xff,null,false,null,false));
        whammyHandoff.Input(new InputFrame(1.4,0,false,false,0,0xff,null,false,null,false));
        check(whammyHandoff.Result().Phrases==1 && whammyHandoff.MeterEarnedTicks==3888 && whammyHandoff.FailedPowerNotes.Length==0,"paid-tail release preserves already completed phrase and awards only its whammy remainder");
        // A strum with no frets at 1.41 matches nothing, and neither the phrase count nor the 3888
        // meter ticks change.
        whammyHandoff.Input(new InputFrame(1.41,0,true,false,0,0xff,null,false,null,false));
        check(whammyHandoff.Result().Phrases==1 && whammyHandoff.MeterEarnedTicks==3888 && whammyHandoff.FailedPowerNotes.Length==0,"later overstrum cannot revoke completed phrase or duplicate retired-tail whammy");
        // This phrase spans ticks 960–2001, so both SP notes (ticks 960 and 1920) belong to it.
        // The strum at 1.4 matches no head and fails the phrase, listing both notes.
        var failedTail=new GuitarEngine(new Track("Expert",new[]{Note(0,1,0,480,true),Note(1,2,1,480,true)},new[]{new Phrase(960,2001)},Array.Empty<Phrase>()),map);
        failedTail.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        failedTail.Input(new InputFrame(1.2,1,false,false,0,0xff,null,false,null,false));
        failedTail.Input(new InputFrame(1.4,1,true,false,0,0xff,null,false,null,false));
        check(failedTail.MeterEarnedTicks==288 && failedTail.Result().Phrases==0 && failedTail.FailedPowerNotes.Length==2,"real overstrum settles paid-tail whammy before failing unfinished phrase");
        // Hitting the second note at 2.0 and holding it leaves the meter at 288 and the phrase
        // count at 0.
        failedTail.Input(new InputFrame(2,2,true,false,0,null,null,false,null,false));
        failedTail.Input(new InputFrame(2.01,2,false,false,0,0,null,false,null,false));
        failedTail.Advance(2.2);
        check(failedTail.MeterEarnedTicks==288 && failedTail.Result().Phrases==0,"failed phrase prevents subsequent SP-tail whammy after paid-tail overstrum");
        // A lane-4 sustain (1.0–1.5 s) with heads on lane 1 at 1.3 and lane 2 at 1.45. Masks 18
        // and 20 each add lane 4 to the struck lane.
        var paidExtendHandoff=Engine(new[]{Note(0,1,4,480),Note(1,1.3,1),Note(2,1.45,2)});
        paidExtendHandoff.Input(new InputFrame(1,16,true,false,0,null,null,false,null,false));
        paidExtendHandoff.Input(new InputFrame(1.3,18,true,false,0,null,null,false,null,false));
        // Letting go of everything at 1.4, after the 1.375 burst, drops the lane-4 tail
        // immediately.
        paidExtendHandoff.Input(new InputFrame(1.4,0,false,false,0,null,null,false,null,false));
        paidExtendHandoff.Input(new InputFrame(1.45,20,true,false,0,null,null,false,null,false));
        check(paidExtendHandoff.Result().Hit==3,"immediately released paid extended tail preserves completed-mask handoff");
        // Same shape, with a lane-0 head added at 1.65. Lane 4 is released at 1.4, and the strum
        // at 1.61 presses mask 17, lanes 0 and 4.
        var graceExtendHandoff=Engine(new[]{Note(0,1,4,480),Note(1,1.3,1),Note(2,1.5,2),Note(3,1.65)});
        graceExtendHandoff.Input(new InputFrame(1,16,true,false,0,null,null,false,null,false));
        graceExtendHandoff.Input(new InputFrame(1.3,18,true,false,0,null,null,false,null,false));
        graceExtendHandoff.Input(new InputFrame(1.4,0,false,false,0,null,null,false,null,false));
        graceExtendHandoff.Input(new InputFrame(1.61,17,true,false,0,null,null,false,null,false));
        graceExtendHandoff.Advance(1.8);
        // By 1.61 the lane-4 tail is past 1.5 plus grace, so the extra lane-4 fret is not excused
        // and the lane-0 head is expected to end as Missed.
        check(graceExtendHandoff.Judgments[3]==Judgment.Missed,"completed-mask handoff cannot exempt wrong fret beyond authored end plus grace");

        // Host wall-clock pause is controller state, not an engine dependency. Suppression must
        // anchor from the resume base time without touching pending-release eligibility grace.
        var paused=Engine(new[]{Note(0,1,0,480)});
        paused.Input(new InputFrame(1,1,true,false,0,null,null,false,null,false));
        paused.Input(new InputFrame(1.372,0,false,false,0,null,null,false,null,false));
        // The check expects BaseTime during the pause to give a time still inside the 1.372
        // release's grace. Otherwise the tail would have dropped and the score would differ from
        // 18 with one active lane.
        var pausedWallClock=new SongClock(8.626);
        pausedWallClock.Pause(10);
        paused.Advance(pausedWallClock.BaseTime(50));
        check(Sustains(paused)==18 && paused.ActiveSustainLanes.Length==1,"wall-clock pause cannot advance pending-release grace or score");
        pausedWallClock.Resume(50);
        // This frame has no strum and sets the eighth field to true. The held lane is recovered
        // without a new head, and the full 26 is paid with no drop.
        paused.Input(new InputFrame(pausedWallClock.BaseTime(50.002),1,false,false,0,null,null,true,null,false));
        check(Sustains(paused)==26 && paused.Result().DroppedSustains==0,"resume state-only regrip settles existing sustain without a fresh head");

        // Builds an engine over an Expert track with no phrases of either kind, using the shared
        // map.
        GuitarEngine Engine(Note[] notes)=>new(new Track("Expert",notes,Array.Empty<Phrase>(),Array.Empty<Phrase>()),map);
    }
    /// <summary>
    /// The tick is round(t × 960), so 1.375 gives 1320 and 1.0197916666666667 gives 979. Each note
    /// is a single-gem strum whose sp argument fills the sixth field.
    /// </summary>
    internal static Note Note(int i,double t,int lane=0,long length=0,bool sp=false)=>new(i,(long)Math.Round(t*960),t,[new Gem(lane,length)],NoteKind.Strum,sp,false);
    /// <summary>
    /// Calls Result() each time, so every check reads the engine's current sustain component rather
    /// than a cached value.
    /// </summary>
    internal static long Sustains(GuitarEngine e)=>e.Result().Components.Sustains;
}
