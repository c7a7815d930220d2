/*
 * Runs scripted scenarios against GuitarEngine and reports each expectation through the supplied
 * callback. Each scenario builds a small Track on one shared tempo map, then drives the engine
 * with timed InputFrame values and Advance calls before reading Result, Combo, meter, clean and
 * event state. The scenarios cover strum buffering and hit windows, hammer-on and tap transitions,
 * power phrases and whammy meter gain, activation expiry order, replay agreement across frame
 * rates and clean-play penalties. Apart from chordWhammy, which reuses steadyWhammy's meter total
 * as its reference, every scenario gets a fresh engine.
 */
using Talmevio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class IntegratedMechanicTests
{
    /// <summary>
    /// Run hands each boolean and its message to check and moves on without returning early, so
    /// later scenarios run even after a false result.
    /// </summary>
    public static void Run(Action<bool, string> check)
    {
        // All engines share this map. P turns seconds into ticks at 960 per second, so a Phrase
        // starting at 960 begins at the note placed at 1 s.
        var map = new TempoMap(480, new[] { new Tempo(0, 120) }, new[] { new Signature(0, 4, 4) }, 0);
        var empty = new GuitarEngine(new Track("Expert", new[] { P(0, 0, 0) }, Array.Empty<Phrase>(), Array.Empty<Phrase>()), map);
        // Moving the clock to a negative time before the note at 0 must not count that note as
        // missed. The input at -0.05 is then expected to hit it.
        empty.Advance(-3);
        check(empty.Result().Missed == 0, "pre-song negative clock cannot miss opening note");
        empty.Input(new InputFrame(-.05, 1, true));
        check(empty.Result().Hit == 1, "zero-time opening note can be hit early during lead-in");
        // E wraps notes in an Expert track with no power or solo phrases, so most scenarios differ
        // only in their note lists.
        GuitarEngine E(Note[] n) => new(new Track("Expert", n, Array.Empty<Phrase>(), Array.Empty<Phrase>()), map);

        // The strum at 0.98 comes with no fret held. The lane-1 mask 2 at 1.01 completes it, so
        // one hit and no overstrum are expected.
        var buffered = E(new[] { P(0, 1, 1) }); buffered.Input(new InputFrame(.98, 1, true)); buffered.Input(new InputFrame(1.01, 2));
        check(buffered.Result().Hit == 1 && buffered.Result().Overstrums == 0, "strum before matching fret is buffered");
        // Note 0 is hit first. The wrong-fret strum at 0.94 must expire before the right fret
        // arrives at 1.03, which costs one overstrum.
        var lateLate = E(new[] { P(0, .5, 0), P(1, 1, 1) }); lateLate.Input(new InputFrame(.5, 1, true)); lateLate.Input(new InputFrame(.94, 1, true)); lateLate.Input(new InputFrame(1.03, 2));
        check(lateLate.Result().Hit == 1 && lateLate.Result().Overstrums == 1, "late fret cannot recover expired strum");
        // This strum has the right fret but comes at 0.89, before the note can be judged. No hit
        // is allowed until Advance(0.931) moves the clock forward.
        var lateFret = E(new[] { P(0, 1, 1) }); lateFret.Input(new InputFrame(.89, 2, true));
        check(lateFret.Result().Hit == 0, "buffer does not judge notes before hit window");
        lateFret.Advance(.931);
        check(lateFret.Result().Hit == 1, "early buffered strum resolves when window opens");
        // Like the buffered case, but the strum at 0.88 is earlier still. It must be charged as an
        // overstrum rather than held.
        var fretOutsideWindow = E(new[] { P(0, .5, 0), P(1, 1, 1) });
        fretOutsideWindow.Input(new InputFrame(.5, 1, true)); fretOutsideWindow.Input(new InputFrame(.88, 2, true)); fretOutsideWindow.Advance(.94);
        check(fretOutsideWindow.Result().Hit == 1 && fretOutsideWindow.Result().Overstrums == 1, "strum beyond early allowance is rejected");
        // The unused wrong-fret strum at 0.98 must survive the next strum at 1.0. That next strum
        // hits, so two hits and one overstrum are expected.
        var repeated = E(new[] { P(0,.5,0),P(1,1,1) }); repeated.Input(new InputFrame(.5,1,true)); repeated.Input(new InputFrame(.98,1,true)); repeated.Input(new InputFrame(1,2,true));
        check(repeated.Result().Hit==2 && repeated.Result().Overstrums==1,"second strum cannot erase unused buffered strum");
        // The with expression replaces the gems, turning the note into a lanes 0 and 2 chord that
        // needs mask 5. Masks 0 and 1 leave it incomplete, so the buffered strum has to wait for
        // 5.
        var liftTiming = E(new[] { P(0,1,0) with {Gems=new[]{new Gem(0,0),new Gem(2,0)}} });
        liftTiming.Input(new InputFrame(.98,0,true)); liftTiming.Input(new InputFrame(.99,1)); liftTiming.Input(new InputFrame(1,5));
        check(liftTiming.Result().Hit==1 && liftTiming.Result().Overstrums==0,"buffer waits for complete chord");
        // For each legato kind, one strum 0.02 s after hitting the first note is forgiven. A
        // further strum at 1.049 must be charged.
        foreach(var kind in new[]{NoteKind.Hopo,NoteKind.Tap})
        {
            var legato=E(new[] { P(0,1,0,kind:kind),P(1,2,1) });
            legato.Input(new InputFrame(1,1,true));legato.Input(new InputFrame(1.02,1,true));
            check(legato.Result().Overstrums==0,"strummed legato retains short overlap protection: "+kind);
            legato.Input(new InputFrame(1.049,1,true));
            check(legato.Result().Overstrums==1,"strummed legato protection expires: "+kind);
        }
        // The 80 notes are 0.08 s apart and cycle through lanes 0 to 4. Each input's mask 1<<(i%5)
        // is the single-lane bit for its note, and bit n stands for lane n throughout these
        // scenarios.
        var manyNotes=E(Enumerable.Range(0,80).Select(i=>P(i,1+i*.08,i%5)).ToArray());
        for(int i=0;i<80;i++) manyNotes.Input(new InputFrame(1+i*.08,1<<(i%5),true));
        check(manyNotes.Result().Hit==80 && manyNotes.Result().Overstrums==0,"80 fast changing-lane strums all register once");
        // The notes are 0.08 s apart. Holding only lane 1 at 1.03 must leave note 0 missed and
        // still hit note 1.
        var overlap=E(new[] { P(0,1,0),P(1,1.08,1) }); overlap.Input(new InputFrame(1.03,2,true));
        check(overlap.Result().Hit==1 && overlap.Result().Missed==1,"earlier unmatched note cannot block valid next note in overlapping windows");

        foreach(var kind in new[]{NoteKind.Hopo,NoteKind.Tap})
        {
            // The switch to lane 1 at 1.1 comes before the 1.2 legato note may score. Only
            // Advance(1.131) should award it, and only while the fret stays held; the release at
            // 1.11 in the next case breaks that.
            var earlyFret=E(new[] { P(0,1,0),P(1,1.2,1,kind:kind) }); earlyFret.Input(new InputFrame(1,1,true)); earlyFret.Input(new InputFrame(1.1,2));
            check(earlyFret.Result().Hit==1,"early legato never scores outside hit window: "+kind);
            earlyFret.Advance(1.131);
            check(earlyFret.Result().Hit==2,"recent early fret transition scores at window opening: "+kind);
            var releasedBeforeFret=E(new[] { P(0,1,0),P(1,1.2,1,kind:kind) });
            releasedBeforeFret.Input(new InputFrame(1,1,true));releasedBeforeFret.Input(new InputFrame(1.1,2));releasedBeforeFret.Input(new InputFrame(1.11,0));
            releasedBeforeFret.Advance(1.15);
            check(releasedBeforeFret.Result().Hit==1,"released early fret cannot score later: "+kind);
        }
        // Mask 5 strums the lane-2 note while lane 0 is also held. Dropping to mask 1 at 1.1 is a
        // pull-off onto lane 0, which is expected to be kept and scored by 1.131.
        var anchoredPullOff=E(new[] { P(0,1,2),P(1,1.2,0,kind:NoteKind.Hopo) }); anchoredPullOff.Input(new InputFrame(1,5,true)); anchoredPullOff.Input(new InputFrame(1.1,1));
        anchoredPullOff.Advance(1.131);
        check(anchoredPullOff.Result().Hit==2, "early anchored pull-off is retained");
        // The lane-1 press at 1.07 is earlier than in earlyFret, yet it must still score by 1.15.
        var earlyHeldHopo=E(new[] { P(0,1,0),P(1,1.2,1,kind:NoteKind.Hopo) }); earlyHeldHopo.Input(new InputFrame(1,1,true)); earlyHeldHopo.Input(new InputFrame(1.07,2));
        earlyHeldHopo.Advance(1.15);
        check(earlyHeldHopo.Result().Hit==2, "normal reference timer retains early held HOPO");
        // Advancing past note 0 without hitting it breaks the chain. The later fret change alone
        // must then score nothing.
        var expiredAnchor=E(new[] { P(0,1,0),P(1,1.2,1,kind:NoteKind.Hopo) }); expiredAnchor.Advance(1.09);
        expiredAnchor.Input(new InputFrame(1.1,2)); expiredAnchor.Advance(1.15);
        check(expiredAnchor.Result().Hit==0, "broken HOPO chain still needs strum recovery");
        var pullOffRelease=E(new[] { P(0,1,2),P(1,1.2,0,kind:NoteKind.Hopo) }); pullOffRelease.Input(new InputFrame(1,5,true)); pullOffRelease.Input(new InputFrame(1.2,1));
        check(pullOffRelease.Result().Hit==2,"anchored pull-off scores by releasing higher fret");
        // The taps are played without strums. Mask 4 hits the lane-2 tap, and adding lane 0 (mask
        // 5) keeps lane 2 pressed for the second tap.
        var tap=E(new[] { P(0,1,2,kind:NoteKind.Tap),P(1,1.2,2,kind:NoteKind.Tap) });
        tap.Input(new InputFrame(1,4)); tap.Input(new InputFrame(1.2,5));
        check(tap.Result().Hit==2,"normal reference accepts a matching lower-anchor transition for tap");
        tap.Input(new InputFrame(1.21,1));
        tap.Input(new InputFrame(1.22,5));
        check(tap.Result().Hit==2,"releasing and repressing target scores repeated tap");
        // For each legato kind, the strum at 1.22 just after the lane-1 legato is absorbed, and
        // the combo stays at 2. The strum at 1.297 must be charged.
        foreach(var kind in new[]{NoteKind.Hopo,NoteKind.Tap})
        {
            var nearSimultaneous=E(new[] { P(0,1,0),P(1,1.2,1,kind:kind),P(2,2,2) });
            nearSimultaneous.Input(new InputFrame(1,1,true));nearSimultaneous.Input(new InputFrame(1.2,2));
            nearSimultaneous.Input(new InputFrame(1.22,2,true));
            check(nearSimultaneous.Result().Hit==2 && nearSimultaneous.Result().Overstrums==0 && nearSimultaneous.Combo==2, "legato followed by near-simultaneous strum preserves chain: "+kind);
            nearSimultaneous.Input(new InputFrame(1.297,2,true));
            check(nearSimultaneous.Result().Overstrums==1, "legato strum protection expires: "+kind);
        }
        // Note 1 sits only 0.08 s after the tap. The strum at 1.08 must be taken as that note's
        // hit rather than swallowed by legato protection.
        var actualSoonerStrum=E(new[] { P(0,1,0,kind:NoteKind.Tap),P(1,1.08,0) });
        actualSoonerStrum.Input(new InputFrame(1,1));
        actualSoonerStrum.Input(new InputFrame(1.08,1,true));
        check(actualSoonerStrum.Result().Hit==2,"real next strum takes precedence over legato protection");
        var confirmation=E(new[] { P(0,1,0,kind:NoteKind.Tap),P(1,2,1) });
        confirmation.Input(new InputFrame(1,1));confirmation.Input(new InputFrame(1.01,2,true));
        check(confirmation.Result().Overstrums==0,"confirmation strum allows the next fret to be prepared");
        // Both HOPOs are power notes inside Phrase(960,1300), which covers ticks 960 and 1248 from
        // P. The extra strum at 1.02 must not fail the phrase.
        var radioactiveLegato=new GuitarEngine(new Track("Expert", new[]{P(0,1,0,sp:true,kind:NoteKind.Hopo),P(1,1.3,1,sp:true,kind:NoteKind.Hopo)},new[]{new Phrase(960,1300)},Array.Empty<Phrase>()),map);
        radioactiveLegato.Input(new InputFrame(1,1));
        radioactiveLegato.Input(new InputFrame(1.02,1,true));
        radioactiveLegato.Input(new InputFrame(1.3,2));
        check(radioactiveLegato.Result().Phrases==1 && radioactiveLegato.FailedPowerNotes.Length==0,"legato overlap strum does not falsely fail Radioactive phrase");

        // The fifth InputFrame argument of 0.5 is expected to appear on WhammyAxis as 128/255,
        // since 0.5 × 255 = 127.5 rounds to 128. The held power tail must also earn meter.
        var normalizedWhammy=new GuitarEngine(PowerTrack(),map);
        normalizedWhammy.Input(new InputFrame(1,1,true));
        normalizedWhammy.Input(new InputFrame(1.01,1,false,false,.5));
        normalizedWhammy.Advance(1.1);
        check(Math.Abs(normalizedWhammy.WhammyAxis-.5019607843137255)<1e-9 && normalizedWhammy.MeterEarnedTicks>0,
            "normalized controller whammy reaches byte mechanics and earns SP energy");
        // This is an ordinary 480-tick tail. Whammy must show on the axis while earning nothing.
        var heldTail=E(new[]{P(0,1,0,480,false)});
        heldTail.Input(new InputFrame(1,1,true));
        heldTail.Input(new InputFrame(1.01,1,false,false,1));
        heldTail.Advance(1.1);
        check(heldTail.WhammyAxis==1 && heldTail.MeterEarnedTicks==0,"ordinary held tail receives visual whammy without free SP energy");
        // The sixth argument sets the whammy byte to 255 once and never changes it. The exact
        // meter totals here and in the next three cases are set against each other to pin down
        // first-gesture timing and release crediting.
        var steadyWhammy=new GuitarEngine(PowerTrack(),map);steadyWhammy.Input(new InputFrame(1,1,true));steadyWhammy.Input(new InputFrame(1.01,1,false,false,0,255));steadyWhammy.Advance(2);
        check(steadyWhammy.MeterTicks==3849,"unchanged whammy stops earning after 250ms gesture grace");
        var lateFirst=new GuitarEngine(PowerTrack(),map);lateFirst.Input(new InputFrame(1,1,true));lateFirst.Input(new InputFrame(1.1,1,false,false,0,255));lateFirst.Advance(1.2);
        check(lateFirst.MeterTicks==3696,"late whammy gesture cannot backfill expired first-gesture catchup");
        var earlyFirst=new GuitarEngine(PowerTrack(),map);earlyFirst.Input(new InputFrame(1,1,true));earlyFirst.Input(new InputFrame(1.01,1,false,false,0,255));earlyFirst.Advance(1.2);
        check(earlyFirst.MeterTicks==3792,"first whammy gesture within 60ms catches up to hit tick");
        var release=new GuitarEngine(PowerTrack(),map);
        release.Input(new InputFrame(1,1,true));release.Input(new InputFrame(1.2,1,false,false,0,255));
        release.Input(new InputFrame(1.375,0,false,false,0,255));release.Advance(1.5);
        check(release.MeterTicks==3888,"paid-tail release credits remaining whammy once without early automatic burst");
        // Two power notes share one phrase, and the first has a 960-tick tail. The stray strum at
        // 1.1 during that tail is the point after which earned ticks must stay frozen.
        var firstMiss=new Track("Expert",new[]{P(0,1,0,960,true),P(1,1.6,0,240,true)},new[]{new Phrase(960,2000)},Array.Empty<Phrase>());
        var mixedPage=new GuitarEngine(firstMiss,map);mixedPage.Input(new InputFrame(1,1,true));
        mixedPage.Input(new InputFrame(1.01,1,false,false,0,255));mixedPage.Input(new InputFrame(1.1,1,true,false,0,255));
        var earnedAtMiss=mixedPage.MeterEarnedTicks;
        mixedPage.Input(new InputFrame(1.2,1,false,false,0,0));
        mixedPage.Input(new InputFrame(1.6,1,true,false,0,255));mixedPage.Advance(3);
        check(mixedPage.MeterEarnedTicks==earnedAtMiss && mixedPage.Result().Phrases==0,"failed SP phrase disables future and existing tail whammy");
        check(mixedPage.FailedPowerNotes.SequenceEqual(new[]{0,1}),"failed phrase exposes every affected note for ordinary rendering");
        check(!mixedPage.Events.Any(e=>e.Kind=="radioactive_phrase"),"failed phrase never produces completion lightning");
        // Letting the first note pass unhit by 1.2 fails the phrase. Both notes must then be
        // listed as failed, even though note 1 is hit afterwards.
        var missed=new GuitarEngine(firstMiss,map);missed.Advance(1.2);missed.Input(new InputFrame(1.6,1,true));
        check(missed.Result().Phrases==0 && missed.FailedPowerNotes.Length==2,"miss cancels award and collectible visuals for whole phrase");
        // Each note has its own phrase. Missing the first must still let the second award one
        // phrase and its single completion event on note index 1.
        var nextPhrase=new GuitarEngine(new Track("Expert",new[]{P(0,1,0,0,true),P(1,2,1,0,true)},new[]{new Phrase(960,1000),new Phrase(1920,2000)},Array.Empty<Phrase>()),map);
        nextPhrase.Advance(1.2);nextPhrase.Input(new InputFrame(2,2,true));nextPhrase.Advance(3);
        check(nextPhrase.Result().Phrases==1 && nextPhrase.FailedPowerNotes.SequenceEqual(new[]{0}),"failed phrase does not poison next phrase");
        check(nextPhrase.Events.Count(e=>e.Kind=="radioactive_phrase")==1 && nextPhrase.Events.Single(e=>e.Kind=="radioactive_phrase").NoteIndex==1,
            "completion lightning fires once on final successful phrase head");
        // Lanes 0 and 2 each carry a 480-tick tail. The meter must equal the single-lane
        // steadyWhammy total, not double it.
        var chordWhammy=new GuitarEngine(PowerTrack() with {Notes=new[]{P(0,1,0,480,true) with {Gems=new[]{new Gem(0,480),new Gem(2,480)}}}},map);
        chordWhammy.Input(new InputFrame(1,5,true));chordWhammy.Input(new InputFrame(1.01,5,false,false,0,255));chordWhammy.Advance(2);
        check(chordWhammy.MeterTicks==steadyWhammy.MeterTicks,"chord whammy is shared rather than multiplied by fret count");
        // Two single-note power phrases come before an ordinary note at 10 s. On the second hit,
        // the fourth InputFrame argument requests activation.
        var activationTrack = new Track("Expert",new[]{P(0,1,0,0,true),P(1,2,1,0,true),P(2,10,2)},new[]{new Phrase(960,1000),new Phrase(1920,2000)},Array.Empty<Phrase>());
        var expiryOrder=new GuitarEngine(activationTrack,map);
        expiryOrder.Input(new InputFrame(1,1,true));
        expiryOrder.Input(new InputFrame(2,2,true,true));
        // 104 and 206 are exact score expectations. The test treats 10 s as the activation's
        // expiry instant, so a head exactly there still counts as powered.
        check(expiryOrder.RadioactiveActive && expiryOrder.Result().Score==104,"last phrase head scores before same-input activation");
        expiryOrder.Input(new InputFrame(10,4,true));
        check(expiryOrder.Result().Score==206 && !expiryOrder.RadioactiveActive,"head exactly at expiry precedes deactivation in input update");
        var afterExpiry=new GuitarEngine(activationTrack,map);
        afterExpiry.Input(new InputFrame(1,1,true));
        afterExpiry.Input(new InputFrame(2,2,true,true));
        // Math.BitIncrement(10) is the next double above 10, the smallest time strictly after
        // expiry. It must score 156 in total with an ordinary hit colour.
        afterExpiry.Input(new InputFrame(Math.BitIncrement(10),4,true));
        check(afterExpiry.Result().Score==156 && !afterExpiry.RadioactiveActive,"head immediately after expiry receives ordinary multiplier");
        check(afterExpiry.Events.Last(e=>e.Kind=="hit").RadioactiveVisual==false,"hit feedback captures ordinary color immediately after power expiry");
        check(afterExpiry.Events.First(e=>e.Kind=="hit").RadioactiveVisual==true,
            "phrase hit retains green feedback independently of later meter state");
        // This track combines two activation phrases, a power note with a 1920-tick tail under
        // Phrase(2880,4801), and a solo phrase over ticks 2880 to 6000.
        var replayTrack = new Track("Expert",new[]{P(0,1,0,0,true),P(1,2,1,0,true),P(2,3,2,1920,true),
            P(3,6,3,240)},
            new[]{new Phrase(960,1000),new Phrase(1920,2000),new Phrase(2880,4801)},new[]{new Phrase(2880,6000)});
        // The script is: hit, hit, activate at 2.1, then strum the sustain at 3. Ten whammy frames
        // follow every 0.18 s, alternating the byte between 255 and 0, then a release at 4.875 and
        // a final strum at 6.
        var inputs=new List<InputFrame>{
            new(1,1,true),new(2,2,true),new(2.1,2,false,true),new(3,4,true)};
        for(int i=0;i<10;i++) inputs.Add(new InputFrame(3.01+i*.18,4,false,false,0,(byte)(i%2==0?255:0)));
        inputs.Add(new InputFrame(4.875,0));inputs.Add(new InputFrame(6,8,true));
        // Replay steps the clock in 1/fps increments up to each input's time, skipping any step
        // below e.Time so the engine never moves backwards, then applies the input. After the last
        // input it steps on to 20 s and ends with Advance(20), which catches any remainder left by
        // floating-point stepping.
        GuitarEngine Replay(double fps){ var e=new GuitarEngine(replayTrack,map); double c=0;
            foreach(var f in inputs){ for(; c<f.SongSeconds; c+=1/fps) if(c>=e.Time) e.Advance(c); e.Input(f); }
            for(;c<20;c+=1/fps) if(c>=e.Time) e.Advance(c); e.Advance(20); return e; }
        // The steps are 0.05 s at 20 Hz and about 0.0042 s at 240 Hz. Equal results, earned meter
        // and event sequences show the outcome does not depend on update granularity.
        var slow=Replay(20); var fast=Replay(240);
        check(slow.Result()==fast.Result() && slow.MeterEarnedTicks==fast.MeterEarnedTicks &&
            slow.Events.SequenceEqual(fast.Events),"whammy, activation, release burst and solo replay agree at 20/240Hz");
        // The six Components fields must add up to Score exactly, with nothing counted twice or
        // left out.
        var parts=slow.Result().Components; check(slow.Result().Score==parts.Heads+parts.Sustains+parts.Combo+parts.Radioactive+parts.Clean+parts.Solo,
            "score component ledger adds exactly to total");
        // A stray lane-4 press (mask 16) at 1.15 comes ahead of the 1.3 HOPO. By 1.158 it must
        // count as one ghost fret. Across these three cases CleanLevel is 96 with no ghost, 88
        // with one and 80 with two.
        var dense=new GuitarEngine(new Track("Expert",new[]{P(0,1,0),P(1,1.3,1,kind:NoteKind.Hopo)},Array.Empty<Phrase>(),Array.Empty<Phrase>()),map);
        dense.Input(new InputFrame(1,1,true));dense.Input(new InputFrame(1.15,16));dense.Advance(1.158);
        check(dense.CleanLevel==88 && dense.GhostFrets==1,"stray fret in nearby legato window applies delayed clean penalty");
        var chord=new GuitarEngine(new Track("Expert",new[]{P(0,1,0),P(1,1.3,1,kind:NoteKind.Hopo)},Array.Empty<Phrase>(),Array.Empty<Phrase>()),map);
        // Mask 24 keeps lane 4 held while adding lane 3, so both count as ghosts.
        chord.Input(new InputFrame(1,1,true));chord.Input(new InputFrame(1.15,16));chord.Input(new InputFrame(1.152,24));chord.Advance(1.16);
        check(chord.CleanLevel==80 && chord.GhostFrets==2,"stray fret still held when a second stray fret is pressed stays a ghost");
        // The wrong press at 1.295 is corrected to lane 1 at 1.3, 5 ms later. It is expected to
        // fall inside the grace and leave no ghost.
        var exempted=new GuitarEngine(new Track("Expert",new[]{P(0,1,0),P(1,1.3,1,kind:NoteKind.Hopo)},Array.Empty<Phrase>(),Array.Empty<Phrase>()),map);
        exempted.Input(new InputFrame(1,1,true));exempted.Input(new InputFrame(1.295,16));exempted.Input(new InputFrame(1.3,2));exempted.Advance(2);
        check(exempted.CleanLevel==96 && exempted.GhostFrets==0,"fret correction inside 7ms grace is exempt");
    }
    /// <summary>
    /// P builds note i with tick round(time × 960); for example, 1.08 gives 1036.8, which rounds to
    /// 1037. The note has one gem on lane with a tail in ticks, the given kind and power flag, and
    /// a last flag fixed to false.
    /// </summary>
    internal static Note P(int i,double time,int lane,long tail=0,bool sp=false,NoteKind kind=NoteKind.Strum) =>
        new Note(i,(long)Math.Round(time*960),time,new[]{new Gem(lane,tail)},kind,sp,false);
    /// <summary>
    /// PowerTrack holds one power note at tick 960 with a 480-tick tail ending at 1440. Its phrase
    /// ends at 1441, one tick later.
    /// </summary>
    internal static Track PowerTrack() => new Track("Expert",new[]{P(0,1,0,480,true)},new[]{new Phrase(960,1441)},Array.Empty<Phrase>());
}
