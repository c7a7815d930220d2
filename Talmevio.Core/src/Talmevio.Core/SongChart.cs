/*
 * Turns chart text and optional song.ini settings into a SongChart. Parse first groups every line
 * under its bracketed section. It then builds a TempoMap from SyncTrack and Song metadata and uses
 * that map and a HOPO tick threshold to time and classify each note. Read only adds the song.ini
 * lookup before calling Parse.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Talmevio.Core;

public sealed record SongChart(
    TempoMap Timing,
    Dictionary<string, Track> Tracks,
    TimedText[] Sections,
    Dictionary<string, string> Metadata);

public static class ChartReader
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    private static readonly Regex EventLine = new(@"^(\d+)\s*=\s*(\S+)\s+(.+)$", RegexOptions.Compiled);

    private sealed record Raw(long Tick, string Type, string Value);

    public static SongChart Read(string path)
    {
        var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // song.ini is read from the chart's folder, with case-insensitive keys; values are split
        // at the first '=', and lines without '=' are skipped.
        var songIni = Path.Combine(Path.GetDirectoryName(path)!, "song.ini");
        if (File.Exists(songIni))
            foreach (var line in File.ReadLines(songIni))
            {
                var parts = line.Split('=', 2);
                if (parts.Length == 2) ini[parts[0].Trim()] = parts[1].Trim();
            }
        return Parse(File.ReadAllText(path), ini);
    }

    public static SongChart Parse(string text, IReadOnlyDictionary<string, string>? ini = null)
    {
        var sections = new Dictionary<string, List<Raw>>();
        var metadata = new Dictionary<string, string>();
        var current = "";
        foreach (var raw in text.Split('\n'))
        {
            // Trim removes the carriage return left by CRLF line endings, and the byte-order mark
            // is stripped separately.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length is 0 || line is "{" or "}" || line.StartsWith("//")) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1];
                if (!sections.TryAdd(current, [])) throw new FormatException("Duplicate section " + current);
                continue;
            }
            if (current == "Song")
            {
                var parts = line.Split('=', 2);
                if (parts.Length != 2) throw new FormatException("Invalid metadata: " + line);
                metadata[parts[0].Trim()] = parts[1].Trim().Trim('"');
                continue;
            }
            var match = EventLine.Match(line);
            // A line before any section header fails here, because the empty section name is never
            // added.
            if (!match.Success || !sections.ContainsKey(current)) throw new FormatException("Invalid chart line: " + line);
            sections[current].Add(new Raw(long.Parse(match.Groups[1].Value, Culture), match.Groups[2].Value, match.Groups[3].Value));
        }

        // Resolution and SyncTrack are required; the indexers throw when either is absent.
        int resolution = int.Parse(metadata["Resolution"], Culture);
        var sync = sections["SyncTrack"];
        // Tempo values are stored scaled by 1000, so 120000 becomes 120.
        var tempos = sync.Where(e => e.Type == "B").Select(e => new Tempo(e.Tick, double.Parse(e.Value, Culture) / 1000));
        var signatures = sync.Where(e => e.Type == "TS").Select(e =>
        {
            var values = Numbers(e.Value);
            // The optional second number is a power-of-two exponent: "6 3" gives 6/8, and a lone
            // "4" gets a denominator of 4.
            if (values.Length is < 1 or > 2 || values.Length == 2 && (values[1] < 0 || values[1] > 16)) throw new FormatException("Invalid signature.");
            return new Signature(e.Tick, values[0], values.Length == 2 ? 1 << values[1] : 4);
        });
        double offset = metadata.TryGetValue("Offset", out var chartOffset) ? double.Parse(chartOffset, Culture) : 0;
        // The ini delay is divided by 1000 and added to the chart Offset, so a delay of 250 with
        // Offset 0 gives 0.25.
        if (ini is not null && ini.TryGetValue("delay", out var delay)) offset += double.Parse(delay, Culture) / 1000;
        var map = new TempoMap(resolution, tempos, signatures, offset);
        // The default gap is a third of a beat in ticks, which is 64 at resolution 192;
        // hopo_frequency replaces it with a raw tick value.
        double hopoThreshold = resolution / 3.0;
        if (ini is not null && ini.TryGetValue("hopo_frequency", out var hopo)) hopoThreshold = double.Parse(hopo, Culture);
        if (hopoThreshold <= 0 || !double.IsFinite(hopoThreshold)) throw new FormatException("Invalid HOPO threshold.");

        var tracks = new Dictionary<string, Track>();
        foreach (var name in new[] { "Easy", "Medium", "Hard", "Expert" })
        {
            if (!sections.TryGetValue(name + "Single", out var events)) continue;
            // Only "S" events whose first number is 2 become phrases, spanning from the tick to
            // the tick plus the length, with overflow checked.
            var phrases = events.Where(e => e.Type == "S").Select(e => (e, v: Numbers(e.Value))).Where(x => x.v[0] == 2)
                .Select(x => new Phrase(x.e.Tick, checked(x.e.Tick + x.v[1]))).ToArray();
            var solos = new List<Phrase>();
            long? soloStart = null;
            // Markers pair up in tick order: a soloend with no open solo is ignored, a repeated
            // solo moves the start, and an unclosed solo is dropped.
            foreach (var e in events.Where(e => e.Type == "E").OrderBy(e => e.Tick))
            {
                var marker = e.Value.Trim('"');
                if (marker == "solo") soloStart = e.Tick;
                if (marker == "soloend" && soloStart is not null) { solos.Add(new Phrase(soloStart.Value, e.Tick)); soloStart = null; }
            }

            var notes = new List<Note>();
            foreach (var group in events.Where(e => e.Type == "N").GroupBy(e => e.Tick).OrderBy(g => g.Key))
            {
                var rows = group.Select(e => Numbers(e.Value)).ToArray();
                if (rows.Any(v => v.Length != 2 || v[0] is < 0 or > 7 || v[1] < 0)) throw new FormatException("Unsupported note data.");
                // Lanes 0 to 4 and 7 become gems; 5 and 6 are force and tap flags.
                var gems = rows.Where(v => v[0] < 5 || v[0] == 7).Select(v => new Gem(v[0], v[1])).OrderBy(g => g.Lane).ToArray();
                if (gems.Length == 0) throw new FormatException("Force/tap marker without a note.");
                if (gems.Select(g => g.Lane).Distinct().Count() != gems.Length || gems.Length > 1 && gems.Any(g => g.Lane == 7)) throw new FormatException("Duplicate lane or mixed open chord.");
                var previous = notes.LastOrDefault();
                // At resolution 192, a single lane-1 note 48 ticks after a lane-0 note is within
                // 64 ticks, so it is a candidate. A chord, the first note, a wider gap or a repeat
                // of the same single lane is not a candidate.
                bool strumCandidate = gems.Length == 1 && previous is not null && group.Key - previous.Tick <= hopoThreshold && (previous.Gems.Length != 1 || previous.Gems[0].Lane != gems[0].Lane);
                bool forced = rows.Any(v => v[0] == 5);
                // Candidates become Hopo; the force flag flips the result either way, and the tap
                // flag overrides both.
                var kind = rows.Any(v => v[0] == 6) ? NoteKind.Tap : strumCandidate != forced ? NoteKind.Hopo : NoteKind.Strum;
                // Phrase and solo ranges are half-open, so a note on the end tick is outside.
                notes.Add(new Note(notes.Count, group.Key, map.Seconds(group.Key), gems, kind,
                    phrases.Any(p => group.Key >= p.Start && group.Key < p.End), solos.Any(p => group.Key >= p.Start && group.Key < p.End)));
            }
            tracks[name] = new Track(name, notes.ToArray(), phrases, solos.ToArray());
        }

        // The Events section is optional; its "E" texts become the chart's Sections.
        var rawEvents = sections.GetValueOrDefault("Events", []);
        var texts = rawEvents.Where(e => e.Type == "E").Select(e => new TimedText(e.Tick, e.Value.Trim('"'))).ToArray();
        return new SongChart(map, tracks, texts, metadata);
    }

    private static int[] Numbers(string value) => value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(v => int.Parse(v, Culture)).ToArray();
}
