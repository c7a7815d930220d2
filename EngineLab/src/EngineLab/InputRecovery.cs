using Talmevio.Core;

/// <summary>Folds a late input frame into the run by replaying from the newest usable checkpoint.</summary>
internal sealed class InputRecovery
{
    private const double Horizon = .5, Spacing = .1;
    private readonly List<(GuitarEngine Engine, int Accepted)> checkpoints = [];

    public int LastReplayedFrames { get; private set; }

    public void Reset() { checkpoints.Clear(); LastReplayedFrames = 0; }

    public void Capture(GuitarEngine engine, int accepted)
    {
        if (checkpoints.Count > 0 && engine.Time - checkpoints[^1].Engine.Time < Spacing) return;
        checkpoints.Add((engine.CreateCheckpoint(), accepted));
        while (checkpoints.Count > 1 && checkpoints[1].Engine.Time < engine.Time - Horizon) checkpoints.RemoveAt(0);
    }

    public GuitarEngine Recover(GuitarEngine live, List<InputFrame> accepted, InputFrame late)
    {
        int position = accepted.FindLastIndex(f => f.SongSeconds <= late.SongSeconds) + 1;
        accepted.Insert(position, late);
        checkpoints.RemoveAll(c => c.Accepted > position || c.Engine.Time >= late.SongSeconds);
        var (engine, start) = checkpoints.Count > 0
            ? (checkpoints[^1].Engine.CreateCheckpoint(), checkpoints[^1].Accepted)
            : (new GuitarEngine(live.Track, live.Timing, live.Rules), 0);
        for (int i = start; i < accepted.Count; i++) engine.Input(accepted[i]);
        if (live.Time > engine.Time) engine.Advance(live.Time);
        LastReplayedFrames = accepted.Count - start;
        return engine;
    }
}
