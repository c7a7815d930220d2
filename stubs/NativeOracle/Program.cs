// Stand-in for the native game that produced EngineLab's input fixtures, which cannot be had here.
// It answers by its own rules, written from the engine's comments and its checks' names, and writes
// the two grids under the evidence folder named on its command line:
//   NativeOracle <evidence-dir>
using System.Text.Json;

string evidence = args.Length == 1 ? args[0] : throw new ArgumentException("usage: NativeOracle <evidence-dir>");

// Five-fret matching. An open note needs every fret released; a single fret allows lower anchors
// but nothing above it; a strummed chord needs its exact shape; a HOPO or tap chord (kind 1, 2)
// allows extra anchors only below its lowest fret.
static bool Native(int target, int held, int kind)
{
    if (target == 0) return held == 0;
    if ((held & target) != target) return false;
    int extra = held & ~target, lowest = target & -target;
    bool chord = target != lowest;
    if (chord && kind == 0) return extra == 0;
    return extra < (chord ? lowest : target);
}
var frets = from target in Enumerable.Range(0, 32) from held in Enumerable.Range(0, 32) from kind in Enumerable.Range(0, 3)
            select new { target, held, kind, native = Native(target, held, kind) };
Write("gameplay-full-trace-20261015/fret-matching-fixtures.json", frets);

// Directional strum admission (direction 0 down, 1 up): a pressed strum is admitted unless it repeats
// the previous direction sooner than the protection interval after it.
var strums = from interval in new[] { 0, .01, .03, .05 } from previous in new[] { 0, 1 } from pressed in new[] { false, true }
             from direction in new[] { 0, 1 } from delta in new[] { 0, .005, .009, .01, .02, .03, .049, .05, .1 }
             select new { interval, previous, pressed, delta, direction, accepted = pressed && (direction != previous || delta >= interval) };
Write("gameplay-input-followup-20261015/strum-direction-fixtures.json", strums);

void Write<T>(string name, IEnumerable<T> cases)
{
    var path = Path.Combine(evidence, name);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new { cases }));
    File.Move(path + ".tmp", path, true);
}
