/*
 * Rates a score against a baseline built from the chart. The baseline is 50 points per gem plus
 * sustain points, and each star threshold is that baseline times a factor. Progress reports how
 * far a score sits between its current star threshold and the next one.
 */
namespace Talmevio.Core;

public static class StarRating
{
    /// <summary>
    /// Multipliers for stars 1 through 7, in ascending order, so the thresholds rise with each
    /// star.
    /// </summary>
    public static readonly float[] Factors = [0.1f, 0.5f, 1f, 2f, 2.8f, 3.6f, 4.4f];

    public static long BaseScore(Track track, TempoMap timing)
    {
        long notes = track.Notes.Sum(n => 50L * n.Gems.Length);
        // Tails shorter than a third of a beat score nothing: 160 ticks at resolution 480.
        long minimum = (long)Math.Ceiling(timing.Resolution / 3.0);
        long sustains = track.Notes.Sum(n =>
        {
            var tails = n.Gems.Select(g => g.SustainTicks).ToArray();
            if (tails.Length == 0) return 0L;
            if (!tails.All(t => t == tails[0]))
                return tails.Where(t => t >= minimum).Sum(); //differing tails each count when long enough
            // Equal tails in a chord count once.
            return tails[0] >= minimum ? tails[0] : 0L;
        });
        // Sustain ticks become points at 25 per beat, so 960 ticks at resolution 480 add 50.
        return notes + (long)Math.Ceiling(sustains / (timing.Resolution / 25.0));
    }

    /// <summary>
    /// The floor of 1 keeps every threshold positive, even for a tiny baseline.
    /// </summary>
    public static long Threshold(long baseline, int star) => Math.Max(1, (long)Math.Ceiling(baseline * Factors[star - 1]));
    public static int Count(long score, long baseline) => baseline <= 0 ? 0 : Enumerable.Range(1, 7).Count(s => score >= Threshold(baseline, s));

    public static double Progress(long score, long baseline)
    {
        if (baseline <= 0) return 0;
        int stars = Count(score, baseline);
        if (stars == 7) return 1;
        // With a baseline of 1000 and a score of 1500, the score has 3 stars. It sits between 1000
        // and 2000, so progress is 0.5.
        long low = stars == 0 ? 0 : Threshold(baseline, stars), high = Threshold(baseline, stars + 1);
        return Math.Clamp((double)(score - low) / Math.Max(1, high - low), 0, 1);
    }
}
