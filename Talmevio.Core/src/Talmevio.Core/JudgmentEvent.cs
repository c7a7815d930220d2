/*
 * Immutable record; only RadioactiveVisual is optional, defaulting to null.
 */
namespace Talmevio.Core
{
    public sealed record JudgmentEvent(
        double Time,
        int NoteIndex,
        string Kind,
        long Score,
        bool? RadioactiveVisual = null);
}
