/*
 * Immutable record of fifteen required positional values; equality compares each, with Components
 * compared through ScoreBreakdown's own Equals.
 */
namespace Talmevio.Core
{
    public sealed record RunResult(
        string Rules,
        long Score,
        int Hit,
        int Missed,
        int Overstrums,
        int MaxCombo,
        int DroppedSustains,
        int Phrases,
        int Activations,
        int SoloNotesHit,
        int SoloNotesTotal,
        bool ProductionScoreCompatible,
        long CleanBonus,
        long SoloBonus,
        ScoreBreakdown Components);
}
