/*
 * Shared enums for note kinds and judgment states, and a six-part score breakdown record.
 */
namespace Talmevio.Core;

public enum NoteKind { Strum, Hopo, Tap }
public enum Judgment { Pending, Hit, Missed }
public sealed record ScoreBreakdown(long Heads, long Sustains, long Combo, long Radioactive, long Clean, long Solo);
