/*
 * Scores how cleanly five frets are played, with frets held as 5-bit masks (bit i is fret i,
 * values 0–31). CleanInputTracker turns press and release mask changes into pending frets. Expire
 * reports frets left pending for GhostGraceSeconds without an AcceptHit as a CleanGhostEvent.
 * CleanPlayMeter keeps a 96-unit level that ghost frets drain and whose band sets per-object
 * bonuses. CrowdMeter is a separate float health bar, and DirectionalStrumFilter drops repeated
 * same-direction strums; each class has an internal Copy for snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Talmevio.Core;

public readonly record struct CleanGhostEvent(int Mask, int CountedFrets, int PenalizedFrets);

public sealed class CleanInputTracker
{
    /// <summary>
    /// Index i matches fret bit i; -1 marks a fret with no pending press.
    /// </summary>
    private double[] pendingSince = Enumerable.Repeat(-1.0, 5).ToArray();

    /// <summary>
    /// The array is cloned so a copy's pending times are not shared with the original.
    /// </summary>
    internal CleanInputTracker Copy() { var copy = (CleanInputTracker)MemberwiseClone(); copy.pendingSince = (double[])pendingSince.Clone(); return copy; }
    public int PendingMask { get; private set; } public int AcceptedMask { get; private set; } public int GhostFrets { get; private set; }
    public IReadOnlyList<double> PendingSince { get { return Array.AsReadOnly(pendingSince); } }
    public double NextDeadline
    {
        get
        {
            double result = double.PositiveInfinity;
            // Finds the smallest double due where due - since >= grace, which is exactly Expire's
            // expiry test; since + grace can round to either side, so the loops nudge it. Returns
            // infinity when nothing is pending.
            for (int i = 0; i < 5; i++) if ((PendingMask & (1 << i)) != 0) { double due = pendingSince[i] + CleanPlayMeter.GhostGraceSeconds; while (due - pendingSince[i] < CleanPlayMeter.GhostGraceSeconds) due = Math.BitIncrement(due); while (Math.BitDecrement(due) - pendingSince[i] >= CleanPlayMeter.GhostGraceSeconds) due = Math.BitDecrement(due); result = Math.Min(result, due); }
            return result;
        }
    }
    public void RegisterInput(double songTime, int previousMask, int currentMask, int heldSustainMask)
    {
        if (!double.IsFinite(songTime)) throw new ArgumentOutOfRangeException(nameof(songTime));
        ValidateMask(previousMask); ValidateMask(currentMask); ValidateMask(heldSustainMask);
        int added = currentMask & ~previousMask; PendingMask |= added;
        // A press on a fret whose sustain is held gets -1, and the next line drops it from
        // pending, so it cannot become a ghost.
        for (int i = 0; i < 5; i++) { int bit = 1 << i; if ((added & bit) != 0) pendingSince[i] = (heldSustainMask & bit) != 0 ? -1 : songTime; }
        PendingMask &= ~heldSustainMask;
        // A pending fret released before its grace ends is cancelled without any ghost.
        int releaseEvents = PendingMask & previousMask & ~currentMask;
        PendingMask &= ~releaseEvents;
        for (int i = 0; i < 5; i++) if ((releaseEvents & (1 << i)) != 0) pendingSince[i] = -1;
        // Clears acceptance only for frets that were held, are now up and were not pending. For
        // example, an accepted fret released after it expired loses acceptance, but one released
        // while still pending keeps it.
        AcceptedMask &= ~previousMask | currentMask | releaseEvents;
    }
    public void AcceptHit(int noteMask) { ValidateMask(noteMask); AcceptedMask |= noteMask; }
    public CleanGhostEvent Expire(double songTime, CleanInputContext context)
    {
        if (!double.IsFinite(songTime)) throw new ArgumentOutOfRangeException(nameof(songTime));
        int expired = 0;
        // The negated less-than means an elapsed time exactly equal to the grace expires.
        for (int i = 0; i < 5; i++) { int bit = 1 << i; if ((PendingMask & bit) != 0 && !(songTime - pendingSince[i] < CleanPlayMeter.GhostGraceSeconds)) { expired |= bit; pendingSince[i] = -1; } }
        PendingMask &= ~expired;
        int ghost = expired & ~AcceptedMask;
        // For example, two unaccepted expired frets on a HOPO count 0 at combo 0 and 2 at combo 3;
        // strums never count.
        int counted = context.Active && context.HasPendingNote && !context.PendingIsStrum && (!context.PendingIsHopo || context.Combo != 0) ? BitOperations.PopCount((uint)ghost) : 0;
        GhostFrets += counted;
        // Mask lists every ghost fret even when none are counted.
        return new CleanGhostEvent(ghost, counted, context.NearbyLegato ? counted : 0);
    }
    private static void ValidateMask(int mask) { if ((uint)mask > 31) throw new ArgumentOutOfRangeException(nameof(mask)); }
}

public sealed class CleanPlayMeter
{
    public const int Capacity = 96;
    public const int UnitsPerBand = 32;
    public const int GhostLossPerFret = 8;
    public const int HopoRecovery = 1;
    public const double GhostGraceSeconds = 0.007;
    internal CleanPlayMeter Copy() { return (CleanPlayMeter)MemberwiseClone(); }
    public int Level { get; private set; }
    public bool LostPerfectClean { get; private set; }
    public bool IsPerfectClean { get { return !LostPerfectClean && Band == 2; } }
    /// <summary>
    /// For example, level 96 gives 3, capped to 2; level 63 gives 1.
    /// </summary>
    public int Band { get { return Math.Min(Level / UnitsPerBand, 2); } }
    public long Bonus { get; private set; }
    public int PenalizedFrets { get; private set; }
    public CleanPlayMeter(int level = Capacity, bool lostPerfectClean = false)
    {
        if ((uint)level > Capacity) throw new ArgumentOutOfRangeException(nameof(level));
        Level = level; LostPerfectClean = lostPerfectClean;
    }
    public int ScoreObject(int baseMultiplier, bool comboHasBroken, bool isHopoOrTap)
    {
        if (baseMultiplier < 1 || baseMultiplier > 4) throw new ArgumentOutOfRangeException(nameof(baseMultiplier));
        // The bonus equals the band when the multiplier is 4 or the combo never broke, else 0.
        int bonus = baseMultiplier == 4 || !comboHasBroken ? Band : 0; Bonus += bonus;
        // Recovery is +1 capped at 96. If the level is still below 64 afterwards, perfect clean is
        // lost for good.
        if (isHopoOrTap) { Level = Math.Min(Capacity, Level + HopoRecovery); RememberLoss(); }
        return bonus;
    }
    public void GhostFrets(int count)
    {
        if ((uint)count > 5) throw new ArgumentOutOfRangeException(nameof(count));
        // From 96, one fret drops the level to 88 (band 2); five frets drop it to 56 (band 1) and
        // set LostPerfectClean. The level floors at 0.
        PenalizedFrets += count; Level = Math.Max(0, Level - GhostLossPerFret * count); RememberLoss();
    }
    private void RememberLoss() { if (Band != 2) LostPerfectClean = true; }
}

public sealed class CrowdMeter
{
    private const float Wide = 0.0069F, Thin = 0.0277F;
    private float health = 0.5F;
    internal CrowdMeter Copy() { return (CrowdMeter)MemberwiseClone(); }
    public double Value { get { return Math.Clamp(health, 0F, 1F); } }
    public bool Exhausted { get { return health <= 0F; } }
    /// <summary>
    /// Adds only while health is below 1, so health can overshoot to about 1.045; Value clamps it.
    /// </summary>
    public void Hit(bool radioactive = false) { if (health < 1F) health += radioactive ? 0.045F : Wide; }
    /// <summary>
    /// There is no floor; Exhausted turns true at 0 or below.
    /// </summary>
    public void Miss() { health -= Thin; }
    public void Overstrum() { Miss(); }
}

public sealed class DirectionalStrumFilter
{
    private double lastTime = double.NegativeInfinity; private int? lastDirection;
    internal DirectionalStrumFilter Copy() { return (DirectionalStrumFilter)MemberwiseClone(); }
    public bool Accept(double time, int? direction, double interval)
    {
        // A null direction clears the last direction, so the next directional strum always passes.
        if (direction is null) { lastDirection = null; lastTime = time; return true; }
        // A rejected strum leaves lastTime unchanged, so the window runs from the last accepted
        // strum.
        if (lastDirection == direction && time < lastTime + interval) return false;
        lastTime = time; lastDirection = direction; return true;
    }
}
