/*
 * Pure scoring arithmetic: sustain holds become timed point awards, and a solo's hit ratio becomes
 * a bonus that is a multiple of ten.
 */
namespace Talmevio.Core;

public readonly record struct SustainAward(long OffsetTicks, long Points);

public static class ScoreMath
{
    /// <summary>One point per spacing step, then one final catch-up a sixteenth note before the end of the hold.</summary>
    public static IEnumerable<SustainAward> SustainAwards(long length, int resolution, int pointsPerQuarter = 25)
    {
        if (length < 0 || pointsPerQuarter < 1 || resolution < pointsPerQuarter) throw new ArgumentException("Invalid sustain timing.");
        if (length == 0) yield break;
        // Integer division, so at resolution 480 and 25 points the spacing is 19 ticks.
        long spacing = resolution / pointsPerQuarter;
        long burst = Math.Max(0, length - resolution / 4);
        // With length 480 and spacing 19, total is 26 and burst is 360. Steps at 19 through 342
        // pay 18 points, and then 8 points land at tick 360.
        long total = length / spacing + (length % spacing != 0 ? 1 : 0), emitted = 0;
        for (long offset = spacing; offset < burst; offset += spacing) { emitted++; yield return new(offset, 1); }
        if (total > emitted) yield return new(burst, total - emitted);
    }

    public static long SoloBonus(int hit, int total)
    {
        if (hit < 0 || total < 0 || hit > total) throw new ArgumentException("Invalid solo counts.");
        // Under half the notes hit pays nothing. At 8 of 10, 0.3 * 2 * 8 * 10 rounds to 48, which
        // gives 480; a full 10 of 10 gives 1000.
        if (total == 0 || hit * 2L < total) return 0;
        double normalized = (double)hit / total - 0.5;
        return checked((long)Math.Round(normalized * 2 * hit * 10, MidpointRounding.ToEven) * 10);
    }
}
