/*
 * Plain records describe a chart: a Note groups the gems struck at one tick with its time in
 * seconds, and a Track holds one difficulty's notes with its power phrases and solos.
 */
namespace Talmevio.Core;

using System.Linq;

public sealed record Gem(int Lane, long SustainTicks = 0);
public sealed record Phrase(long Start, long End);
public sealed record TimedText(long Tick, string Text);
public sealed record Tempo(long Tick, double Bpm = 120);
public sealed record Signature(long Tick, int Numerator = 4, int Denominator = 4);
public sealed record Note(int Index, long Tick, double Time, Gem[] Gems, NoteKind Kind = NoteKind.Strum, bool Radioactive = false, bool Solo = false)
{
    /// <summary>
    /// Lane 7 adds no bit, so gems in lanes 0 and 2 give a mask of 5.
    /// </summary>
    public int Mask => Gems.Aggregate(0, (mask, gem) => mask | (gem.Lane==7?0:1<<gem.Lane));
    public bool IsOpen => Gems.Length==1 && Gems[0].Lane==7;
    public bool SmallHopo => Kind==NoteKind.Hopo;
    public bool AllowsTap => Kind==NoteKind.Tap || (Radioactive && Kind==NoteKind.Hopo);
}
public sealed record Track(string Difficulty, Note[] Notes, Phrase[] PowerPhrases, Phrase[] Solos);
