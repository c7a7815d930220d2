/*
 * Decides when whammy motion on a sustain earns tick credit. Axis changes open a 0.25 second grace
 * window. A new sustain opens a 0.06 second catch-up window. Collect pays the ticks since the last
 * gain while the grace window is open. Timers expire lazily, inside ExpireTimers, at the time each
 * call passes in. NextDeadline tells the host when to call again.
 */
namespace Talmevio.Core;

/// <summary>Scheduling is host-neutral.</summary>
public sealed class WhammyState
{
    public const double GestureGraceSeconds = 0.25;
    public const double FirstGestureCatchupSeconds = 0.06;

    public byte Axis { get; private set; }
    public long LastGainTick { get; private set; }
    public bool HoldingSp { get; private set; }
    public bool WhammyExpired { get; private set; } = true;
    public bool CatchupExpired { get; private set; } = true;
    public double WhammyDeadline { get; private set; }
    public double CatchupDeadline { get; private set; }

    public double NextDeadline => Math.Min(WhammyExpired ? double.PositiveInfinity : WhammyDeadline,
                                           CatchupExpired ? double.PositiveInfinity : CatchupDeadline);
    /// <summary>
    /// The last representable time before the deadline, because a call at the deadline itself sees
    /// the timer as expired.
    /// </summary>
    public double LastCollectionTime => WhammyExpired ? double.PositiveInfinity : Math.BitDecrement(WhammyDeadline);

    public void ExpireTimers(double now)
    {
        if (!WhammyExpired && now >= WhammyDeadline) WhammyExpired = true;
        if (!CatchupExpired && now >= CatchupDeadline) CatchupExpired = true;
    }

    public void BeginSustain(double now, long tick, bool alreadyHolding = false)
    {
        // A fresh sustain anchors gains at its start tick. The whammy timer closes and the
        // catch-up window opens.
        if (!alreadyHolding)
        {
            WhammyExpired = true;
            CatchupDeadline = now + FirstGestureCatchupSeconds;
            CatchupExpired = false;
            LastGainTick = tick;
        }
        HoldingSp = true;
    }

    public void AxisChanged(double now, long tick, byte axis, bool holdingSp)
    {
        ExpireTimers(now);
        HoldingSp = holdingSp;
        // Only a real change in the axis value counts as a gesture.
        if (axis == Axis) return;
        // After a pause in motion, gains restart from this tick, so idle ticks earn nothing.
        // During catch-up the anchor stays at the sustain start, and the first gesture pays back
        // to it.
        if (CatchupExpired && WhammyExpired && HoldingSp) LastGainTick = tick;
        // A second gesture within catch-up closes the catch-up window.
        if (!WhammyExpired && !CatchupExpired) CatchupExpired = true;
        WhammyDeadline = now + GestureGraceSeconds;
        WhammyExpired = false;
        Axis = axis;
    }

    /// <summary>Collect the tick delta since the last gain, bounded by the sustain end.</summary>
    public long Collect(double now, long currentTick, long endTick, bool forceEnd = false, bool enabled = true)
    {
        ExpireTimers(now);
        if (!enabled || WhammyExpired) return 0;
        // With LastGainTick 100, currentTick 250 and endTick 200, the result is 100 and the anchor
        // moves to 200.
        long collectTick = forceEnd || currentTick > endTick ? endTick : currentTick;
        if (collectTick <= LastGainTick) return 0;
        long delta = collectTick - LastGainTick;
        LastGainTick = collectTick;
        return delta;
    }

    public void EndHolding(bool stillHoldingSp = false)
    {
        HoldingSp = stillHoldingSp;
        // Releasing the hold ends whammy credit at once, without waiting for the grace deadline.
        if (!HoldingSp) WhammyExpired = true;
    }

    internal WhammyState Copy() => (WhammyState)MemberwiseClone();
}
