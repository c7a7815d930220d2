/*
 * Judges one guitar track against timed input frames, turning strums, held frets, whammy and
 * activation requests into hits, misses, overstrums, sustain scoring and a power meter. Work is
 * driven by a priority queue of scheduled events ordered by time and then by an insertion
 * sequence. Input and Advance both move the clock forward through that queue, so calls must come
 * with finite, non-decreasing times. Hit creates sustain tails whose award, end and release-grace
 * events return through the same queue, while UpdateMeter samples the ghost-fret, whammy and power
 * deadlines that fall between events. CreateCheckpoint copies the engine together with each
 * mutable collection and component it holds, so the copy can be advanced on its own.
 */
namespace Talmevio.Core;

public sealed class GuitarEngine
{
    /// <summary>
    /// Extra time, counted from a tail's end, during which a completed extended sustain keeps its
    /// frets excluded from note matching in NoteFretsMatch.
    /// </summary>
    private const double CompletedExtendedGrace = .1f;
    /// <summary>
    /// How long before a connected touch slide's early window opens a fresh touch press may still
    /// be buffered by BufferTouchSlide and replayed when the window opens.
    /// </summary>
    private const double TouchSlideEarlyGrace = .12;
    /// <summary>
    /// For each power phrase, the ascending note indices whose tick lies in the phrase's half-open
    /// tick range; that ascending order is what lets Miss, FailPhrase and PowerEligible use
    /// Array.BinarySearch on them.
    /// </summary>
    private readonly int[][] phraseIndices;
    /// <summary>
    /// Tie-break counter for events at equal times. It starts at the note count, so per-note miss
    /// events, which use their note index instead, sort ahead of every other event at the same
    /// instant.
    /// </summary>
    private long sequence;
    /// <summary>
    /// A strum that hit nothing but may still hit the next note; any hit clears it.
    /// </summary>
    private BufferedStrum? bufferedStrum;
    private BufferedTouchSlide? bufferedTouchSlide;
    /// <summary>
    /// Incremented for each buffered slide; a touch-slide-ready event acts only when its generation
    /// still matches the buffered slide, so superseded buffers become no-ops.
    /// </summary>
    private int touchSlideGeneration;
    private bool legatoArmed;
    /// <summary>
    /// Same generation guard as the touch slide, applied to strum-ready and strum-expire events.
    /// </summary>
    private int strumGeneration;
    /// <summary>
    /// Fret bitmask held as of the last input frame, with lanes in the low five bits.
    /// </summary>
    private int frets;

    /// <summary>
    /// Live state of one sustain: the frets that must stay held, the award schedule still to pay,
    /// and whether a release has started a grace period.
    /// </summary>
    private sealed class Tail
    {
        public required Note Note;
        public required int Mask;
        public required double End;
        public required long EndTick;
        /// <summary>
        /// ScorePaid is set once every award has been paid; ActiveSp means the sustain can still
        /// feed whammy into the power meter; Finished excludes it from every active query.
        /// </summary>
        public bool ScorePaid, ActiveSp, Extended, Finished;
        public long ScoredThroughTick;
        /// <summary>
        /// Time the grip was lost, or null while held; SettleTailScore pays nothing while this is
        /// set.
        /// </summary>
        public double? Released;
        public required SustainAward[] Awards;
        public int NextAward;
        /// <summary>
        /// Awards is never written after construction, so this shallow copy shares it.
        /// </summary>
        public Tail Copy() => (Tail)MemberwiseClone();
    }

    /// <summary>
    /// Kind selects the handler in AdvanceTo. Generation holds a buffered-strum or touch-slide
    /// generation for those kinds and the release time for drop events.
    /// </summary>
    private sealed record Scheduled(string Kind, int Index, Tail? Tail = null, double Generation = 0, long Points = 1, long TailTick = 0);
    private List<Tail> tails = [];
    private List<ReleasedTail> releasedTails = [];
    public ReleasedTail[] ReleasedSustainLanes => [.. releasedTails];
    public int[] FailedPowerNotes => [.. failedPowerNotes.Order()];
    /// <summary>
    /// Frets of extended sustains that ended, or were dropped after full payment, paired with the
    /// time until which NoteFretsMatch still ignores them; AdvanceTo prunes expired entries.
    /// </summary>
    private List<(int Mask, double Expires)> completedExtended = [];
    public bool Failed { get; private set; }
    public double? FailedAt { get; private set; }
    public long BaseScore { get; private set; }
    public int Stars => StarRating.Count(score, BaseScore);
    public double StarProgress => StarRating.Progress(score, BaseScore);
    /// <summary>
    /// Fails the run once, the first time the crowd meter is exhausted, unless NoFail is on;
    /// afterwards Input and AdvanceTo return at once, so Time stays at FailedAt.
    /// </summary>
    private void CheckFailure()
    {
        if (!Rules.NoFail && crowd.Exhausted && !Failed)
        {
            Failed = true;
            FailedAt = Time;
            journal.Add(new JudgmentEvent(Time, -1, "failed", score));
        }
    }
    private CheckpointHistory<JudgmentEvent> journal = new();
    public Rules Rules { get; }
    public Track Track { get; }
    public TempoMap Timing { get; }
    public IReadOnlyList<Judgment> Judgments => Array.AsReadOnly(results!);
    public IReadOnlyList<JudgmentEvent> Events => journal;
    public double Time { get; private set; }
    /// <summary>
    /// Fraction of the power meter that is filled.
    /// </summary>
    public double Meter => (double)power.Ticks / power.Capacity;
    public long MeterTicks => power.Ticks;
    public long MeterEarnedTicks => power.NetEarnedTicks;
    public bool RadioactiveActive => power.Active;
    private HashSet<int> completedPhrases = [];
    private HashSet<int> failedPhrases = [];
    private HashSet<int> failedPowerNotes = [];
    private DirectionalStrumFilter strumFilter = new();
    public IReadOnlyList<SoloAward> SoloAwards => solo.Awards;
    /// <summary>
    /// After a HOPO or tap hit, strums before this time are swallowed instead of judged, so the
    /// strum that comes with a fast legato note is not counted as an overstrum.
    /// </summary>
    private double legatoStrumUntil = double.NegativeInfinity;
    /// <summary>
    /// Index of the last hit note; while it is negative no swallow window applies.
    /// </summary>
    private int legatoStrumNote = -1;
    private List<WhammyVisualSample> whammyVisuals = [];
    public IReadOnlyList<WhammyVisualSample> WhammyHistory => whammyVisuals;
    private WhammyState whammy = new();
    public int CleanLevel => clean.Level;
    public double WhammyAxis => whammy.Axis / 255d;
    public int[] ActiveSustainIndices => [.. tails.Where(t => !t.Finished).Select(t => t.Note.Index).Distinct()];
    public ActiveTail[] ActiveSustainLanes => [.. tails.Where(t => !t.Finished).Select(t => new ActiveTail(t.Note.Index, t.Mask, t.End))];
    /// <summary>
    /// Adds a sample only when the whammy axis or the held sustain mask changed, and replaces a
    /// sample taken at the same time. The history is trimmed to 5.2 seconds, keeping one older
    /// sample as the line's start, or to 2048 entries.
    /// </summary>
    private void RecordWhammyVisual()
    {
        var active = tails.Where(t => !t.Finished).Aggregate(0, (m, t) => m | t.Mask);
        var sample = new WhammyVisualSample(Time, whammy.Axis, active);
        if (whammyVisuals.Count > 0)
        {
            var last = whammyVisuals[^1];
            if (last.Axis == sample.Axis && last.Mask == active) return;
            if (last.Time == Time)
            {
                whammyVisuals.RemoveAt(whammyVisuals.Count - 1);
            }
        }
        whammyVisuals.Add(sample);
        while (whammyVisuals.Count > 2 && (whammyVisuals[1].Time < Time - 5.2 || whammyVisuals.Count > 2048)) whammyVisuals.RemoveAt(0);
    }
    public sealed record WhammyVisualSample(double Time, byte Axis, int Mask);
    private CleanPlayMeter clean = new(CleanPlayMeter.Capacity, false);
    public int GhostFrets => cleanInput.GhostFrets;
    private CleanInputTracker cleanInput = new();
    private CrowdMeter crowd = new();
    public double Crowd => crowd.Value;
    public int Combo { get; private set; }
    public bool GuitarAudioMuted { get; private set; }
    /// <summary>
    /// The base multiplier grows by one per ComboStep hits, capped at MaxMultiplier, then doubles
    /// while radioactive is active; with step 10 and cap 4, combo 25 gives 3, or 6 while active.
    /// </summary>
    public int Multiplier => Math.Min(Rules.MaxMultiplier, 1 + Combo / Rules.ComboStep) * (RadioactiveActive ? 2 : 1);
    private readonly ChartBreak[] chartBreaks;
    /// <summary>
    /// Per note, whether it overlaps another sustain or has gems of unequal sustain length; such
    /// notes get per-fret tail replacement and the relaxed matching in NoteFretsMatch.
    /// </summary>
    private readonly bool[] extendedSustains;
    /// <summary>
    /// True once the cursor has passed every note and no sustain is still running.
    /// </summary>
    public bool Complete => next == Track.Notes.Length && tails.All(t => t.Finished);

    /// <summary>
    /// Validates rules and note order, derives chart breaks and extended-sustain flags, and seeds
    /// the queue with the first miss, the first legato window and a clock event at each tempo and
    /// signature change.
    /// </summary>
    public GuitarEngine(Track track, TempoMap timing, Rules? rules = null)
    {
        Rules = rules ?? new Rules();
        Rules.Validate();
        BaseScore = StarRating.BaseScore(track, timing);
        Track = track;
        Timing = timing;
        power = new RadioactiveMeter(timing);
        solo = new SoloTracker(track);
        results = new Judgment[track.Notes.Length];
        extendedSustains = new bool[track.Notes.Length];
        // Each note's Index must equal its position and times must be finite and strictly
        // increasing; results indexing, the binary searches and the one-at-a-time miss chain all
        // rely on this.
        if (track.Notes.Where((n, i) => n.Index != i || !double.IsFinite(n.Time) || n.Gems.Length == 0 ||
            i > 0 && n.Time <= track.Notes[i - 1].Time).Any()) throw new ArgumentException("Invalid ordered track.");
        chartBreaks = BuildChartBreaks();
        // The clock starts at -5 or, if the first note is earlier, one second before its early
        // window; a first note at -10 with a 0.1 s window starts at -11.1, and an empty track
        // starts at -5.
        Time = Math.Min(-5, track.Notes.FirstOrDefault()?.Time - Rules.EarlyWindow - 1 ?? -5);
        foreach (var note in track.Notes)
        {
            // A note whose gems carry different sustain lengths is extended.
            extendedSustains[note.Index] |= note.Gems.Select(g => g.SustainTicks).Distinct().Skip(1).Any();
            var end = note.Tick + note.Gems.Max(g => g.SustainTicks);
            // Later notes that start before this note's longest sustain ends, or exactly at its
            // end with an unsustained gem, mark both notes as extended.
            for (int laterIndex = note.Index + 1; laterIndex < track.Notes.Length && track.Notes[laterIndex].Tick <= end; laterIndex++)
            {
                if (track.Notes[laterIndex].Tick >= end && !track.Notes[laterIndex].Gems.Any(g => g.SustainTicks == 0)) continue;
                extendedSustains[note.Index] = extendedSustains[laterIndex] = true;
            }
        }
        // Starts above every note index so that, at equal times, scheduled events lose the tie to
        // miss events.
        sequence = track.Notes.Length;
        ScheduleNextMiss(0);
        ScheduleNextLegatoWindow(0);
        // Clock events have no handler; they only make AdvanceTo stop at tempo and signature
        // changes, so the meter is updated and drained there.
        foreach (var change in Timing.Tempos) Schedule(Timing.Seconds(change.Tick), new Scheduled("clock", -1));
        foreach (var change in Timing.Signatures) Schedule(Timing.Seconds(change.Tick), new Scheduled("clock", -1));
        phraseIndices = track.PowerPhrases.Select(p => track.Notes.Where(n => n.Tick >= p.Start && n.Tick < p.End)
            .Select(n => n.Index).ToArray()).ToArray();
    }

    /// <summary>
    /// Collects silences longer than 10 seconds between the end of all earlier content (note times
    /// and sustain ends) and the next note. Each break ends one ulp before that note's early window
    /// opens; content ending at 20 s and a next note at 35 s with a 0.1 s window give a break from
    /// 20 to just under 34.9.
    /// </summary>
    private ChartBreak[] BuildChartBreaks()
    {
        var breaks = new List<ChartBreak>();
        double previousEnd = double.NegativeInfinity;
        foreach (var note in Track.Notes)
        {
            if (note.Index > 0 && note.Time - previousEnd > 10)
            {
                var breakEnd = Math.BitDecrement(note.Time - Rules.EarlyWindow);
                if (breakEnd > previousEnd) breaks.Add(new ChartBreak(previousEnd, breakEnd, note.Index));
            }
            // Latest sustain end among this note's gems, in seconds.
            var last = note.Gems.Max(g => Timing.Seconds(note.Tick + g.SustainTicks));
            previousEnd = Math.Max(previousEnd, Math.Max(note.Time, last));
        }
        return [.. breaks];
    }
    /// <summary>
    /// Binary search for the last break starting at or before time. The time counts only before
    /// that break's end and only once the cursor has reached the note after it, so a break never
    /// applies while earlier notes are still pending.
    /// </summary>
    private bool InChartBreak(double time)
    {
        int lo = 0, hi = chartBreaks.Length;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (chartBreaks[mid].Start <= time) lo = mid + 1;
            else hi = mid;
        }
        if (lo == 0) return false;
        var gap = chartBreaks[lo - 1];
        return time < gap.End && next >= gap.NextIndex;
    }

    public GuitarEngine CreateCheckpoint()
    {
        // MemberwiseClone copies fields shallowly, so each mutable collection and component is
        // replaced with its own copy below.
        var copy = (GuitarEngine)MemberwiseClone();
        // Tails appear both in the tails list and in queued events; tailMap copies each tail once
        // so both still point to the same copy, and queued awards settle the tail the copy
        // actually tracks.
        var tailMap = new Dictionary<Tail, Tail>();
        Tail CopyTail(Tail tail)
        {
            if (!tailMap.TryGetValue(tail, out var copied)) tailMap[tail] = copied = tail.Copy();
            return copied;
        }
        copy.tails = [.. tails.Select(CopyTail)];
        // Rebuilt from UnorderedItems with each item's original (time, sequence) priority, so the
        // dequeue order stays the same.
        copy.queue = new(queue.UnorderedItems.Select(item => item.Element.Tail is not { } tail ? item : item with
        {
            Element = item.Element with { Tail = CopyTail(tail) }
        }));
        copy.releasedTails = [.. releasedTails];
        copy.completedExtended = [.. completedExtended];
        copy.journal = journal.Copy();
        copy.completedPhrases = [.. completedPhrases];
        copy.failedPhrases = [.. failedPhrases];
        copy.failedPowerNotes = [.. failedPowerNotes];
        copy.whammyVisuals = [.. whammyVisuals];
        copy.results = (Judgment[])results!.Clone();
        copy.strumFilter = strumFilter.Copy();
        copy.whammy = whammy.Copy();
        copy.power = power.Copy();
        copy.solo = solo.Copy();
        copy.clean = clean.Copy();
        copy.cleanInput = cleanInput.Copy();
        copy.crowd = crowd.Copy();
        return copy;
    }

    /// <summary>
    /// Only the five low bits are valid lanes, and an open note (target 0) needs nothing held. A
    /// chord must match exactly, except that a legato chord may also hold frets below its lowest
    /// fret: target 0b01100 with held 0b01101 passes because the extra 0b00001 is below 0b00100. A
    /// single note needs its fret and nothing higher: target 0b00100 accepts held 0b00110 (6 &lt;
    /// 8) and rejects 0b01100.
    /// </summary>
    public static bool FretsMatch(int target, int held, bool legatoChord = false)
    {
        if ((target & ~0x1f) != 0 || (held & ~0x1f) != 0 || target < 0 || held < 0) return false;
        if (target == 0) return held == 0;
        if (System.Numerics.BitOperations.PopCount((uint)target) > 1)
            return held == target || legatoChord && (held & target) == target &&
                (held & ~target) < (target & -target);
        return (held & target) != 0 && held < target << 1;
    }
    /// <summary>
    /// Touch input needs every note fret held and freshly pressed. Otherwise plain matching is
    /// tried first; for extended notes, frets held by an unfinished extended tail or a recently
    /// completed one are then masked out, unless they belong to the note, and matching is tried
    /// again.
    /// </summary>
    private bool NoteFretsMatch(Note note, int held)
    {
        if (Rules.TouchInput) return (held & note.Mask) == note.Mask && (touchPressed & note.Mask) == note.Mask;
        if (FretsMatch(note.Mask, held, note.Kind == NoteKind.Hopo || note.AllowsTap)) return true;
        if (!extendedSustains[note.Index]) return false;
        var retained = tails.Where(t => !t.Finished && t.Extended).Aggregate(0, (mask, t) => mask | t.Mask);
        foreach (var t in completedExtended) if (Time < t.Expires) retained |= t.Mask;
        return FretsMatch(note.Mask, held & ~(retained & ~note.Mask), note.Kind == NoteKind.Hopo || note.AllowsTap);
    }
    /// <summary>
    /// Handles one input frame: advances to its time while leaving events at exactly that time
    /// queued, applies the frame to frets, sustains and strums, then runs the same-time events and
    /// samples the meter.
    /// </summary>
    public void Input(InputFrame frame)
    {
        if (Failed) return;
        if (frame.Frets is < 0 or > 31 || !double.IsFinite(frame.Whammy) || frame.Whammy is < 0 or > 1)
            throw new ArgumentException("Invalid input state.");
        if (frame.TouchPressed is { } edge && ((uint)edge > 31 || (edge & ~frame.Frets) != 0))
            throw new ArgumentException("Invalid touch edge mask.");
        if (frame.StrumDirection is not (null or -1 or 1)) throw new ArgumentException("Invalid strum direction.");
        // Because inputEndpoint leaves events at exactly the frame time queued, the frame is
        // applied before them; the AdvanceTo(Time) near the end runs them.
        AdvanceTo(frame.SongSeconds, true);
        if (Failed) return;
        // A buffered strum whose deadline is at or before this frame becomes an overstrum before
        // the new frame is judged.
        if (!frame.StateOnly) ExpireBufferedStrum();
        if (Failed) return;
        // State-only frames update held frets and whammy but never strum or activate.
        if (frame.StateOnly) frame = frame with { Strum = false, Activate = false };
        if (frame.Strum && !strumFilter.Accept(Time, frame.StrumDirection, Rules.DoubleStrumProtection))
            frame = frame with { Strum = false };
        ResolveGhosts(Time);
        // Fresh presses are the frame's explicit touch edges if given, every held fret on a strum,
        // or else only frets newly held since the last frame; state-only frames press nothing.
        touchPressed = frame.StateOnly ? 0 : frame.TouchPressed ?? (frame.Strum ? frame.Frets : frame.Frets & ~frets);
        var frettingChanged = frets != frame.Frets;
        if (frettingChanged && !frame.StateOnly && !Rules.TouchInput)
        {
            cleanInput.RegisterInput(Time, frets, frame.Frets, tails.Where(t => !t.Finished).Aggregate(0, (mask, t) => mask | t.Mask));
        }
        frets = frame.Frets;
        // A buffered touch slide is dropped when the frame is state-only, brings a new press, or
        // no longer holds all of the slide's frets.
        if (Rules.TouchInput && (frame.StateOnly || touchPressed != 0 || bufferedTouchSlide is { } staleTouchSlide && (frets & staleTouchSlide.Mask) != staleTouchSlide.Mask))
            bufferedTouchSlide = null;
        // State-only frames disarm legato and drop a buffered strum; otherwise any fret change
        // arms legato, while touch mode arms it only for a fresh press.
        if (frame.StateOnly) {
            legatoArmed = false;
            bufferedStrum = null;
        } else if (Rules.TouchInput) {
            legatoArmed = touchPressed != 0;
        } else if (frettingChanged) legatoArmed = true;
        // A raw axis byte wins; otherwise the 0..1 value is scaled to 0..255, so 0.5 becomes 128.
        whammy.AxisChanged(Time, ChartTick(Time), frame.WhammyAxis ?? (byte)Math.Round(frame.Whammy * 255), HoldingSp);
        // Extended and touch-mode tails need all their frets held, while others use FretsMatch, so
        // holding a higher fret loses them. Regripping during the release grace clears Released
        // and pays awards that came due in the meantime.
        foreach (var tail in tails.Where(t => !t.Finished).ToArray())
            if (Rules.TouchInput || tail.Extended ? (frets & tail.Mask) == tail.Mask :
                FretsMatch(tail.Mask, frets, tail.Note.Kind == NoteKind.Hopo || tail.Note.AllowsTap))
            { var wasReleased = tail.Released.HasValue; tail.Released = null; if (wasReleased) SettleTailScore(tail); }
            else if (!tail.Released.HasValue)
            {
                // On release the awards due so far are paid first. A fully paid tail drops at
                // once; otherwise a drop is scheduled after SustainReleaseGrace, tagged with the
                // release time so a later regrip and release makes the older drop do nothing.
                SettleTailScore(tail);
                tail.Released = Time;
                if (tail.ScorePaid) DropTail(tail);
                else Schedule(Time + Rules.SustainReleaseGrace, new Scheduled("drop", tail.Note.Index, tail, Time));
            }
        var touchSweep = Rules.TouchInput && frame.TouchSweep;
        // A strum counts only outside the swallow window that follows a HOPO or tap hit; in touch
        // mode every non-sweep strum counts.
        var playedStrum = frame.Strum && !touchSweep && (Rules.TouchInput || Time >= legatoStrumUntil || legatoStrumNote < 0);
        if (frame.Strum && !playedStrum) bufferedStrum = null;
        if (playedStrum)
        {
            legatoArmed = true;
            // A second played strum while an earlier one is still buffered turns the earlier one
            // into an overstrum.
            if (bufferedStrum is not null) { bufferedStrum = null; Overstrum(); }
        }
        bool playedStrumHit = !frame.StateOnly && TryPlayHead(playedStrum, touchSweep);
        bool bufferedTouch = Rules.TouchInput && !frame.StateOnly && !touchSweep && !playedStrumHit && BufferTouchSlide();
        if (playedStrumHit && Rules.TouchInput) bufferedTouchSlide = null;
        if (playedStrum && !playedStrumHit && !bufferedTouch)
        {
            var miss = next < Track.Notes.Length ? Track.Notes[next] : null;
            // A strum that hit nothing is buffered when it lands between StrumEarlyAllowance
            // before the early window and the late edge of the next note. It stays live until the
            // earlier of StrumBuffer from now and the late edge; a note at 10.0, late window 0.1,
            // StrumBuffer 0.05 and a strum at 9.9 keep it until 9.95.
            if (!Rules.TouchInput && miss is not null && Time >= miss.Time - Rules.EarlyWindow - Rules.StrumEarlyAllowance && Time <= miss.Time + Rules.LateWindow)
            {
                var bufferedUntil = Math.Min(Time + Rules.StrumBuffer, miss.Time + Rules.LateWindow);
                var buffered = new BufferedStrum(bufferedUntil, ++strumGeneration);
                bufferedStrum = buffered;
                // strum-ready retries the hit when the early window opens, and strum-expire turns
                // an unused buffer into an overstrum; both carry the generation, so the events of
                // a replaced buffer do nothing.
                Schedule(Math.Max(Time, miss.Time - Rules.EarlyWindow), new Scheduled("strum-ready", miss.Index, Generation: buffered.Generation));
                Schedule(buffered.Expires, new Scheduled("strum-expire", miss.Index, Generation: buffered.Generation));
            }
            else if (miss is not null) Overstrum();
        }
        // Touch presses last for one frame; only the buffered slide carries over to later queued
        // events.
        if (Rules.TouchInput) { touchPressed = 0; legatoArmed = false; }
        ExpirePower(Time);
        if (frame.Activate && power.Activate(Time))
        {
            activations++;
            journal.Add(new JudgmentEvent(Time, -1, "radioactive_on", score));
        }
        // Runs the events scheduled at exactly this time, now that the frame has been applied.
        AdvanceTo(Time);
        SampleMeter(Time);
        whammy.EndHolding(HoldingSp);
    }

    /// <summary>
    /// Marks a note missed, breaks the combo, penalises the crowd, fails every phrase containing
    /// the note and moves the cursor; audio is muted only when no sustain is still sounding.
    /// </summary>
    private void Miss(int index)
    {
        if (tails.All(t => t.Finished)) GuitarAudioMuted = true;
        if (Combo >= Rules.ComboStep) journal.Add(new JudgmentEvent(Time, index, "multiplier_lost", score));
        legatoArmed = false;
        legatoStrumUntil = double.NegativeInfinity;
        results![index] = Judgment.Missed; misses++; Combo = 0; comboHasBroken = true; crowd.Miss(); CheckFailure();
        journal.Add(new JudgmentEvent(Time, index, "miss", score));
        for (int p = 0; p < phraseIndices.Length; p++) if (Array.BinarySearch(phraseIndices[p], index) >= 0) FailPhrase(p);
        AwardSolo(index, false);
        AdvanceCursor();
    }
    /// <summary>
    /// With no note context (before the first judged note, after the last, or inside a chart break)
    /// a stray strum is ignored unless a sustain is active. With a live combo, a strum inside the
    /// window of a pending HOPO or tap is forgiven. Otherwise all active sustains drop, the combo
    /// resets, and uncompleted phrases covering the current tick fail.
    /// </summary>
    private void Overstrum()
    {
        if (next == 0 || next >= Track.Notes.Length || InChartBreak(Time))
        {
            if (tails.All(t => t.Finished)) return;
        }
        if (Combo > 0 && next < Track.Notes.Length)
        {
            var candidate = Track.Notes[next];
            if (candidate.Kind == NoteKind.Hopo || candidate.AllowsTap)
            {
                if (Time >= candidate.Time - Rules.EarlyWindow && Time <= candidate.Time + Rules.LateWindow) return;
            }
        }
        foreach (var tail in tails.Where(t => !t.Finished).ToArray()) { SettleTailScore(tail); DropTail(tail); }
        GuitarAudioMuted = true;
        legatoStrumUntil = double.NegativeInfinity;
        overstrums++;
        Combo = 0;
        comboHasBroken = true;
        var decimalTick = Timing.TickAt(Time);
        for (int p = 0; p < Track.PowerPhrases.Length; p++)
            if (!completedPhrases.Contains(p) && decimalTick >= Track.PowerPhrases[p].Start &&
                decimalTick < Track.PowerPhrases[p].End) FailPhrase(p);
        crowd.Overstrum(); CheckFailure(); journal.Add(new JudgmentEvent(Time, next, "overstrum", score));
    }
    private void ExpireBufferedStrum()
    {
        if (bufferedStrum is { } buffered && Time >= buffered.Expires)
        {
            bufferedStrum = null;
            Overstrum();
        }
    }
    /// <summary>
    /// Moves time forward without input, running events at exactly the target time too.
    /// </summary>
    public void Advance(double time) => AdvanceTo(time);
    /// <summary>
    /// Pops events due before time, and at time unless this is an input endpoint, updating the
    /// meter up to each one before setting Time. Miss and legato-ready events enqueue their
    /// successor for the next note as they pop, so only one of each is queued at any moment.
    /// </summary>
    private void AdvanceTo(double time, bool inputEndpoint = false)
    {
        if (Failed) return;
        if (!double.IsFinite(time) || time < Time) throw new ArgumentException("Input time must be finite and ordered; restart creates a fresh engine.");
        while (queue.TryPeek(out var item, out var priority) && (priority.Time < time || !inputEndpoint && priority.Time == time))
        {
            var popped = queue.Dequeue();
            if (popped.Kind == "miss") ScheduleNextMiss(popped.Index + 1);
            if (popped.Kind == "legato-ready") ScheduleNextLegatoWindow(popped.Index + 1);
            UpdateMeter(priority.Time);
            Time = priority.Time;
            switch (popped.Kind)
            {
                case "legato-ready" or "legato-evaluate":
                    if (next < Track.Notes.Length && Time >= Track.Notes[next].Time - Rules.EarlyWindow && Time <= Track.Notes[next].Time + Rules.LateWindow) legatoStrumUntil = double.NegativeInfinity;
                    TryPlayHead(false);
                    break;
                case "touch-slide-ready":
                    if (bufferedTouchSlide is { } slide && slide.Generation == popped.Generation)
                    {
                        bufferedTouchSlide = null;
                        if (next == slide.Index && results![slide.Index] == Judgment.Pending && (frets & slide.Mask) == slide.Mask &&
                            results[slide.Index - 1] == Judgment.Hit)
                        {
                            touchPressed = slide.Mask;
                            legatoArmed = true;
                            TryPlayHead(false); touchPressed = 0; legatoArmed = false;
                        }
                    }
                    break;
                case "strum-ready":
                    if (bufferedStrum is { } readyStrum && readyStrum.Generation == popped.Generation)
                        TryPlayHead(false);
                    break;
                case "strum-expire":
                    if (bufferedStrum is { } expiredStrum && expiredStrum.Generation == popped.Generation)
                        ExpireBufferedStrum();
                    break;
                // Only a note still pending is missed; a hit has already judged it.
                case "miss" when results![popped.Index] == Judgment.Pending: Miss(popped.Index); break;
                // SettleTailScore pays every award due so far, so an event whose award was already
                // paid pays nothing.
                case "tick" or "burst" when popped.Tail is { } tail && !tail.Finished:
                    SettleTailScore(tail);
                    break;
                case "end" when popped.Tail is { } tail && !tail.Finished:
                    if (tail.ActiveSp) CreditWhammy(tail, Time, false);
                    // A completed extended sustain keeps its frets excluded from note matching for
                    // CompletedExtendedGrace after its end.
                    if (tail.Extended) completedExtended.Add((tail.Mask, tail.End + CompletedExtendedGrace));
                    tail.Finished = true;
                    tails.Remove(tail);
                    whammy.EndHolding(HoldingSp);
                    journal.Add(new JudgmentEvent(Time, tail.Note.Index, "sustain_end", score));
                    break;
                // Drops only if the tail is still released from the same moment that scheduled
                // this drop.
                case "drop" when popped.Tail is { } tail && !tail.Finished && tail.Released == popped.Generation:
                    DropTail(tail);
                    break;
            }
            if (popped.Kind is "end" or "drop" or "legato-ready" or
                "legato-evaluate" or "strum-ready")
                RecordWhammyVisual();
            if (Failed) return;
            // Draining waits for the last event at this instant, so it runs once per timestamp.
            if (queue.TryPeek(out _, out var nextPriority) && nextPriority.Time == Time) continue;
            power.DrainAndClamp(Time, false);
        }
        releasedTails.RemoveAll(t => t.End <= time);
        // At an input endpoint, a meter boundary at exactly time is left out here and handled by
        // Input's later SampleMeter.
        UpdateMeter(time, !inputEndpoint);
        Time = time;
        completedExtended.RemoveAll(t => t.Expires <= Time);
        RecordWhammyVisual();
    }

    /// <summary>
    /// Pays, in order, each award whose tick time has been reached; awards at offsets 240 and 480
    /// with Time between them pay only the first and set ScoredThroughTick to the note tick plus
    /// 240. Paying the last one sets ScorePaid and moves ScoredThroughTick to the end tick.
    /// </summary>
    private void SettleTailScore(Tail tail)
    {
        if (tail.Finished || tail.Released is not null) return;
        while (tail.NextAward < tail.Awards.Length)
        {
            var award = tail.Awards[tail.NextAward];
            if (Timing.Seconds(tail.Note.Tick + award.OffsetTicks) > Time) break;
            AwardPoints(award.Points, true);
            tail.NextAward++;
            tail.ScorePaid = tail.NextAward == tail.Awards.Length;
            tail.ScoredThroughTick = tail.ScorePaid ? tail.EndTick : tail.Note.Tick + award.OffsetTicks;
        }
    }
    /// <summary>
    /// Ends a sustain early: credits whammy with ScorePaid as forceEnd, records the tail in
    /// releasedTails from its scored-through time to its end, and mutes audio if it was cut short
    /// with no other sustain left.
    /// </summary>
    private void DropTail(Tail tail)
    {
        if (tail.ActiveSp) CreditWhammy(tail, Time, tail.ScorePaid);
        if (tail.Extended && tail.ScorePaid) completedExtended.Add((tail.Mask, tail.End + CompletedExtendedGrace));
        releasedTails.Add(new ReleasedTail(tail.Note.Index, tail.Mask, Time, tail.End, Timing.Seconds(tail.ScoredThroughTick)));
        tail.Finished = true;
        tails.Remove(tail);
        drops++;
        if (tail.End > Time && tails.All(t => t.Finished)) GuitarAudioMuted = true;
        whammy.EndHolding(HoldingSp);
        journal.Add(new JudgmentEvent(Time, tail.Note.Index, "sustain_drop", score));
    }
    /// <summary>
    /// Settles due sustain awards, ends the sustains this note replaces, scores the head, starts
    /// new tails and closes any power phrase that ends on this note.
    /// </summary>
    private void Hit(Note note)
    {
        GuitarAudioMuted = false; bufferedStrum = null;
        foreach (var tail in tails.Where(t => !t.Finished)) SettleTailScore(tail);
        // A non-extended note ends every active sustain; an extended note ends only sustains
        // sharing one of its frets, or an open sustain for an open note.
        foreach (var tail in tails.Where(t => !t.Finished && (!extendedSustains[note.Index] || (t.Mask & note.Mask) != 0 || (t.Mask == 0 && note.Mask == 0))).ToArray())
        { if (tail.ActiveSp) CreditWhammy(tail, Time, tail.ScorePaid); if (tail.Extended && tail.ScorePaid) completedExtended.Add((tail.Mask, tail.End + CompletedExtendedGrace)); tail.Finished = true; tails.Remove(tail); journal.Add(new JudgmentEvent(Time, tail.Note.Index, "sustain_replace", score)); }
        whammy.EndHolding(HoldingSp);
        cleanInput.AcceptHit(note.Mask);
        results![note.Index] = Judgment.Hit;
        hits++;
        Combo++;
        maxCombo = Math.Max(maxCombo, Combo);
        AwardPoints(Rules.GemPoints * note.Gems.Length, false);
        // Clean-play scoring uses the base multiplier without the radioactive doubling.
        score += clean.ScoreObject(Math.Min(Rules.MaxMultiplier, 1 + Combo / Rules.ComboStep), comboHasBroken, note.Kind != NoteKind.Strum || note.AllowsTap);
        crowd.Hit(RadioactiveActive);
        journal.Add(new JudgmentEvent(Time, note.Index, "hit", score, RadioactiveActive || PowerEligible(note)));
        AwardSolo(note.Index, true);
        // Equal sustain lengths give one tail for the whole chord; unequal lengths give each gem
        // its own tail so each ends separately.
        IEnumerable<Gem[]> groups = note.Gems.Select(g => g.SustainTicks).Distinct().Skip(1).Any() ? note.Gems.Select(g => new[] { g }) : [note.Gems];
        foreach (var group in groups.Where(g => g[0].SustainTicks > 0))
        {
            long ticks = group[0].SustainTicks;
            // Lane 7 adds no bit, so an open-note tail has mask 0.
            int mask = group.Aggregate(0, (m, g) => m | (g.Lane == 7 ? 0 : 1 << g.Lane));
            double end = Timing.Seconds(note.Tick + ticks);
            var awards = ScoreMath.SustainAwards(ticks, Timing.Resolution, Rules.SustainPointsPerQuarter).ToArray();
            var tail = new Tail
            {
                Note = note, Mask = mask, End = end, EndTick = note.Tick + ticks, ScoredThroughTick = note.Tick,
                ActiveSp = PowerEligible(note),
                Extended = extendedSustains[note.Index],
                Awards = awards
            };
            if (tail.ActiveSp) whammy.BeginSustain(Time, ChartTick(Time), HoldingSp);
            tails.Add(tail);
            // Award times already past are clamped to now so Schedule keeps them; the last award
            // is labelled burst, and being enqueued before the end event it runs first at an equal
            // time.
            for (int i = 0; i < awards.Length; i++)
                Schedule(Math.Max(Time, Timing.Seconds(note.Tick + awards[i].OffsetTicks)), new Scheduled(
                    i == awards.Length - 1 ? "burst" : "tick", note.Index, tail, Points: awards[i].Points,
                    TailTick: i == awards.Length - 1 ? note.Tick + ticks : note.Tick + awards[i].OffsetTicks));
            Schedule(Math.Max(Time, end), new Scheduled("end", note.Index, tail));
        }
        AdvanceCursor();
        // If the next note's window is already open, its legato-ready event may have fired
        // already, so a legato-evaluate is scheduled one ulp later.
        if (next < Track.Notes.Length && Track.Notes[next].Time - Rules.EarlyWindow <= Time) Schedule(Math.BitIncrement(Time), new Scheduled("legato-evaluate", next));
        // A phrase closes when its last note is hit and grants power only if it was never failed
        // and every note in it is a hit.
        for (int p = 0; p < phraseIndices.Length; p++)
        {
            var range = phraseIndices[p];
            if (range.Length == 0 || range[^1] != note.Index || completedPhrases.Contains(p)) continue;
            completedPhrases.Add(p);
            if (failedPhrases.Contains(p) || !range.All(index => results[index] == Judgment.Hit)) continue;
            power.Gain(power.PhraseTicks, Time);
            phrases++;
            journal.Add(new JudgmentEvent(Time, note.Index, "radioactive_phrase", score));
        }
    }
    private bool PowerEligible(Note note) => note.Radioactive && !failedPhrases.Any(i => Array.BinarySearch(phraseIndices[i], note.Index) >= 0);
    /// <summary>
    /// Acts only on the first failure: marks all the phrase's notes as failed power notes and stops
    /// whammy gain for sustains belonging to the phrase.
    /// </summary>
    private void FailPhrase(int index)
    {
        if (!failedPhrases.Add(index)) return;
        foreach (int noteIndex in phraseIndices[index]) failedPowerNotes.Add(noteIndex);
        journal.Add(new JudgmentEvent(Time, phraseIndices[index].FirstOrDefault(-1), "radioactive_phrase_failed", score));
        foreach (var tail in tails.Where(t => !t.Finished && t.ActiveSp && Array.BinarySearch(phraseIndices[index], t.Note.Index) >= 0))
        { CreditWhammy(tail, Time, false); tail.ActiveSp = false; }
        whammy.EndHolding(HoldingSp);
    }
    private bool HoldingSp => tails.Any(t => !t.Finished && t.ActiveSp);
    private long ChartTick(double time) => (long)Math.Max(0, Timing.TickAt(time));
    /// <summary>
    /// Earliest time whose chart tick is past the current one. Seconds can land an ulp to either
    /// side of the boundary, so the value is nudged up until TickAt reaches the target, then down
    /// while the previous double still reaches it.
    /// </summary>
    private double NextChartTick(double time)
    {
        long target = ChartTick(time) + 1;
        var value = Timing.Seconds(target);
        while (ChartTick(value) < target) value = Math.BitIncrement(value);
        while (ChartTick(Math.BitDecrement(value)) >= target) value = Math.BitDecrement(value);
        return value;
    }
    private void CreditWhammy(Tail tail, double time, bool forceEnd)
    {
        long gained = whammy.Collect(time, ChartTick(time), tail.EndTick, forceEnd, true);
        if (gained > 0) power.Gain(gained, time);
    }
    private void ExpirePower(double time)
    {
        if (power.Expire(time))
        {
            journal.Add(new JudgmentEvent(time, -1, "radioactive_off", score));
        }
    }
    /// <summary>
    /// Lets the clean-input tracker settle ghost-fret judgments due by at, given the upcoming note
    /// and whether a non-strum note within three early windows is still hittable; context counts
    /// only after the first judgment and outside breaks.
    /// </summary>
    private void ResolveGhosts(double at)
    {
        var upcoming = next < Track.Notes.Length ? Track.Notes[next] : null;
        bool legatoWindowOpen = Track.Notes.Skip(next).TakeWhile(n => n.Time <= at + Rules.EarlyWindow * 3).Any(n => n.Kind != NoteKind.Strum && at <= n.Time + Rules.LateWindow);
        var result = cleanInput.Expire(at, new CleanInputContext(hits + misses > 0 && !InChartBreak(at),
            upcoming is not null, upcoming?.Kind == NoteKind.Strum, upcoming?.Kind == NoteKind.Hopo, Combo, legatoWindowOpen));
        if (result.PenalizedFrets > 0)
        {
            clean.GhostFrets(result.PenalizedFrets);
            journal.Add(new JudgmentEvent(at, next, "ghost_frets", score));
        }
    }
    /// <summary>
    /// Brings every meter deadline up to at in a fixed order: ghost frets, power expiry, whammy
    /// timers, whammy credit for each power-eligible sustain, then drain and clamp.
    /// </summary>
    private void SampleMeter(double at)
    {
        ResolveGhosts(at);
        ExpirePower(at);
        whammy.ExpireTimers(at);
        foreach (var tail in tails.Where(t => !t.Finished && t.ActiveSp)) CreditWhammy(tail, at, false);
        power.DrainAndClamp(at, false);
    }
    private void UpdateMeter(double to, bool includeEndpoint = true)
    {
        // Meter state changes when ticks occur, not when an intermediate frame
        // asks us to advance. Visit only the due boundaries to keep long sustains
        // O(events) instead of O(frames).
        double boundary;
        for (double current = Time; current < to; current = boundary)
        {
            // The next boundary is the earliest of the ghost-fret deadline, the power clock tick
            // or expiry, the next chart tick while a power sustain is whammied, and whammy
            // deadlines still ahead.
            boundary = cleanInput.NextDeadline;
            if (power.Active) boundary = Math.Min(boundary, Math.Min(power.Clock.NextTick(current), power.Expiry));
            if (HoldingSp && !whammy.WhammyExpired) boundary = Math.Min(boundary, NextChartTick(current));
            if (whammy.NextDeadline > current) boundary = Math.Min(boundary, whammy.NextDeadline);
            if (whammy.LastCollectionTime > current) boundary = Math.Min(boundary, whammy.LastCollectionTime);
            // Stops past the target, at the target when the endpoint is excluded, or when no
            // deadline remains.
            if (boundary > to || !includeEndpoint && boundary == to || !double.IsFinite(boundary)) break;
            if (boundary <= current) throw new InvalidOperationException("Meter timeline failed to advance.");
            SampleMeter(boundary);
        }
    }

    /// <summary>
    /// score is the running total; the other fields split awards by source, with comboBonus and
    /// radioactiveBonus holding the extra multiplier shares.
    /// </summary>
    private long score, headPoints, sustainPoints, comboBonus, radioactiveBonus;
    /// <summary>
    /// next is the cursor: the lowest note index still pending.
    /// </summary>
    private int next, hits, misses, overstrums, maxCombo, drops, phrases, activations;
    private SoloTracker solo;
    private Judgment[]? results;
    private PriorityQueue<Scheduled, (double Time, long Sequence)> queue = new();
    /// <summary>
    /// Set by the first miss or overstrum; it changes the legato rules and clean-play scoring.
    /// </summary>
    private bool comboHasBroken;
    private RadioactiveMeter power;
    /// <summary>
    /// Splits points by source: with 50 points, base multiplier 3 and radioactive on, score gains
    /// 300, of which 50 is head or sustain, 100 comboBonus and 150 radioactiveBonus.
    /// </summary>
    private void AwardPoints(long points, bool sustain)
    {
        int multiplier = Math.Min(Rules.MaxMultiplier, 1 + Combo / Rules.ComboStep);
        if (sustain) sustainPoints += points; else headPoints += points;
        comboBonus += points * (multiplier - 1);
        if (RadioactiveActive) radioactiveBonus += points * multiplier;
        score += points * Multiplier;
    }
    private void AwardSolo(int index, bool hit)
    {
        foreach (var award in solo.Judge(index, hit, Time))
        {
            score += award.Bonus;
            journal.Add(new JudgmentEvent(Time, index, "solo_award", score));
        }
    }
    /// <summary>
    /// Moves next past every judged note.
    /// </summary>
    private void AdvanceCursor() { while (next < results!.Length && results[next] != Judgment.Pending) next++; }
    /// <summary>
    /// Taps can be taken without a strum when they are the next note, in touch mode, or anywhere in
    /// the window once the combo is broken and at zero. HOPOs must be the next note and need a live
    /// combo or a run that has never broken combo.
    /// </summary>
    private bool CanLegato(Note note, int candidateIndex)
    {
        if (note.AllowsTap) return Rules.TouchInput || candidateIndex == next || Combo == 0 && comboHasBroken;
        return candidateIndex == next && note.Kind == NoteKind.Hopo && (Combo > 0 || !comboHasBroken);
    }
    /// <summary>
    /// A single-gem, non-strum note that follows a different single-gem note within 0.45 seconds.
    /// </summary>
    private bool ConnectedTouchSlide(Note note)
    {
        if (note.Index == 0 || note.Kind == NoteKind.Strum || note.Gems.Length != 1) return false;
        var previous = Track.Notes[note.Index - 1];
        return previous.Gems.Length == 1 && previous.Mask != note.Mask && note.Time - previous.Time <= .45;
    }
    /// <summary>
    /// Buffers a fresh press up to TouchSlideEarlyGrace before a connected slide's window opens,
    /// when the previous note was hit and the frets match; with the window opening at 5.0, presses
    /// from 4.88 up to just before 5.0 are replayed at 5.0.
    /// </summary>
    private bool BufferTouchSlide()
    {
        if (touchPressed == 0 || next >= Track.Notes.Length) return false;
        var note = Track.Notes[next];
        var windowStart = note.Time - Rules.EarlyWindow;
        if (!ConnectedTouchSlide(note) || results![next - 1] != Judgment.Hit || !NoteFretsMatch(note, frets) ||
            Time >= windowStart || Time < windowStart - TouchSlideEarlyGrace) return false;
        bufferedTouchSlide = new BufferedTouchSlide(next, note.Mask, ++touchSlideGeneration);
        Schedule(windowStart, new Scheduled("touch-slide-ready", next, Generation: touchSlideGeneration));
        return true;
    }
    /// <summary>
    /// Scans notes from the cursor whose early window has opened and hits the first one inside its
    /// late window that matches held frets and has a trigger: a strum, a live buffered strum, or
    /// armed legato. Jumping past the cursor needs combo 0, touch mode or legato, and the skipped
    /// notes are missed first.
    /// </summary>
    private bool TryPlayHead(bool strum, bool swept = false)
    {
        ExpireBufferedStrum();
        if (Failed) return false;
        for (int candidateIndex = next; candidateIndex < Track.Notes.Length; candidateIndex++)
        {
            var note = Track.Notes[candidateIndex];
            if (Time < note.Time - Rules.EarlyWindow) break;
            // A touch sweep can only take the cursor note, and only if it is a connected slide.
            if (swept && (candidateIndex != next || !ConnectedTouchSlide(note))) continue;
            if (Time > note.Time + Rules.LateWindow || !NoteFretsMatch(note, frets)) continue;
            var buffered = Time < bufferedStrum?.Expires;
            var legato = legatoArmed && CanLegato(note, candidateIndex);
            if (!(strum | buffered | legato) || candidateIndex != next && Combo != 0 && !Rules.TouchInput && !legato) continue;
            while (next < candidateIndex) Miss(next);
            if (legato) legatoArmed = false;
            Hit(note);
            if (Rules.TouchInput) touchPressed = 0;
            // Opens the strum swallow window after a HOPO or tap hit: 48 ms if it was strummed or
            // buffered, 96 ms if taken by legato.
            legatoStrumUntil = note.Kind == NoteKind.Hopo || note.AllowsTap ? Time + (strum | buffered ? .048 : .096) : double.NegativeInfinity;
            legatoStrumNote = note.Index;
            return true;
        }
        return false;
    }
    private void ScheduleNextLegatoWindow(int index)
    { if (index < Track.Notes.Length) Schedule(Track.Notes[index].Time - Rules.EarlyWindow, new Scheduled("legato-ready", index)); }
    /// <summary>
    /// A miss fires one ulp after the late edge, so input exactly at the edge can still hit; it
    /// enqueues directly with the note index as its sequence, bypassing the past-time filter in
    /// Schedule.
    /// </summary>
    private void ScheduleNextMiss(int index)
    { if (index < Track.Notes.Length) queue.Enqueue(new Scheduled("miss", index), (Math.BitIncrement(Track.Notes[index].Time + Rules.LateWindow), index)); }
    /// <summary>
    /// Events earlier than the current time are discarded, which is why callers clamp with
    /// Math.Max(Time, ...) when a past event must still run.
    /// </summary>
    private void Schedule(double time, Scheduled item) { if (time >= Time) queue.Enqueue(item, (time, sequence++)); }
    public RunResult Result() => new(Rules.Id, score, hits, misses, overstrums, maxCombo, drops, phrases,
        activations, solo.HitNotes, solo.TotalNotes, false, clean.Bonus, solo.TotalBonus,
        new ScoreBreakdown(headPoints, sustainPoints, comboBonus, radioactiveBonus, clean.Bonus,
            solo.TotalBonus));

    public sealed record ActiveTail(int NoteIndex, int Mask, double End);

    /// <summary>
    /// A silent stretch from Start to End, in seconds, that applies only once the cursor reaches
    /// NextIndex.
    /// </summary>
    private readonly record struct ChartBreak(double Start, double End, int NextIndex);

    /// <summary>
    /// Start is the time through which the sustain was scored, and Time is when it was dropped.
    /// </summary>
    public sealed record ReleasedTail(int NoteIndex, int Mask, double Time, double End, double Start);

    private sealed record BufferedStrum(double Expires, int Generation);
    private sealed record BufferedTouchSlide(int Index, int Mask, int Generation);
    /// <summary>
    /// Fresh presses for the current frame; in touch mode it is reset after each frame.
    /// </summary>
    private int touchPressed;
}
