/*
 * Runs the EngineLab tool as a dotnet process and checks its exit codes and output. With no
 * arguments it prints usage and exits 0, and an unknown command exits 2. Replay scores recorded
 * inputs against a generated chart, and audit compares a catalog's song with evidence files. The
 * self-check and five benchmarks must each exit 0 and print their summary.
 */
using System.Text.Json;

public class EngineLabTests
{
    /// <summary>
    /// At 480 ticks per beat and a tempo of 120 beats per minute, these notes fall at 1, 1.5 and 2
    /// seconds.
    /// </summary>
    static readonly (long Tick, int Lane)[] Notes = [(960, 0), (1440, 1), (1920, 2)];
    /// <summary>
    /// Chart repeats the same three notes, each with length 0, in a Single section for each of the
    /// four difficulties.
    /// </summary>
    static string Chart => "[Song]\n{\n  Resolution = 480\n}\n[SyncTrack]\n{\n  0 = B 120000\n}\n" + string.Concat(
        new[] { "Easy", "Medium", "Hard", "Expert" }.Select(d => $"[{d}Single]\n{{\n" + string.Concat(Notes.Select(n => $"  {n.Tick} = N {n.Lane} 0\n")) + "}\n"));
    /// <summary>
    /// Returns the exit code and the stdout and stderr text together. A null directory runs the
    /// process in the solution root.
    /// </summary>
    static (int Code, string Output) Lab(string arguments, string? directory = null) => Programs.Run("dotnet", $"\"{Programs.EngineLab}\" {arguments}", directory);

    [Fact]
    public void UsageWithoutArgumentsAndRefusalOfUnknownOnes()
    {
        var usage = Lab("");
        Assert.Equal(0, usage.Code);
        Assert.Contains("replay <notes.chart>", usage.Output);
        Assert.Equal(2, Lab("frobnicate").Code);
    }

    [Fact]
    public void ReplayWritesResultAndEvents()
    {
        var dir = Programs.TempDirectory();
        File.WriteAllText(Path.Combine(dir, "notes.chart"), Chart);
        // Fret masks 1 and 2 match lanes 0 and 1 at 1 s and 1.5 s. The 2 s note gets no input,
        // which gives Hit 2, Missed 1 and events hit, hit, miss.
        File.WriteAllText(Path.Combine(dir, "inputs.json"), "[{\"songSeconds\":1,\"frets\":1,\"strum\":true},{\"songSeconds\":1.5,\"frets\":2,\"strum\":true}]");
        var run = Lab($"replay \"{dir}/notes.chart\" Expert \"{dir}/inputs.json\" \"{dir}/out.json\"");
        Assert.True(run.Code == 0, run.Output);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "out.json"))).RootElement;
        Assert.Equal(2, saved.GetProperty("Result").GetProperty("Hit").GetInt32());
        Assert.Equal(1, saved.GetProperty("Result").GetProperty("Missed").GetInt32());
        Assert.Equal(["hit", "hit", "miss"], saved.GetProperty("Events").EnumerateArray().Select(e => e.GetProperty("Kind").GetString()));
    }

    [Fact]
    public void AuditPassesMatchingEvidenceAndRefusesUnapprovedSongs()
    {
        var dir = Programs.TempDirectory();
        Directory.CreateDirectory(Path.Combine(dir, "song")); Directory.CreateDirectory(Path.Combine(dir, "evidence"));
        File.WriteAllText(Path.Combine(dir, "song", "notes.chart"), Chart);
        var difficulties = new[] { "easy", "medium", "hard", "expert" };
        // For each difficulty the evidence gives a Guitar track with rawNote set to lane + 1, plus
        // a normalized FiveFretGuitar track of plain Strum notes. Both mirror the chart, so the
        // audit passes 4 tracks.
        File.WriteAllText(Path.Combine(dir, "evidence", "main-01.json"), JsonSerializer.Serialize(new
        {
            tracks = difficulties.Select(d => new { instrument = "Guitar", difficulty = d, notes = Notes.Select(n => new { tick = n.Tick, rawNote = n.Lane + 1, length = 0 }) }),
            normalizedTracks = difficulties.Select(d => new { instrument = "FiveFretGuitar", difficulty = d, notes = Notes.Select(_ => new { type = "Strum", isStarPower = false, isSolo = false }) }),
        }));
        // The catalog lists only main-01 at the song folder, and only its status changes between
        // the two runs.
        string Catalog(string status) => JsonSerializer.Serialize(new { main = new[] { new { id = "main-01", path = Path.Combine(dir, "song"), status } } });
        File.WriteAllText(Path.Combine(dir, "catalog.json"), Catalog("approved"));
        var audit = Lab($"audit \"{dir}/catalog.json\" \"{dir}/evidence\" \"{dir}/report.json\"");
        Assert.True(audit.Code == 0, audit.Output);
        Assert.Contains("PASS: 4 tracks", audit.Output);
        Assert.Equal(4, JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "report.json"))).RootElement.GetProperty("checkedTrackCount").GetInt32());
        // The same song marked "draft" makes the audit exit 1 and name it as not approved.
        File.WriteAllText(Path.Combine(dir, "catalog.json"), Catalog("draft"));
        var refused = Lab($"audit \"{dir}/catalog.json\" \"{dir}/evidence\" \"{dir}/report2.json\"");
        Assert.Equal(1, refused.Code);
        Assert.Contains("Not approved: main-01", refused.Output);
    }

    [Fact]
    public void SelfCheckRunsEveryEngineCheck()
    {
        // The self-check runs with the EngineLab project folder as working directory.
        var run = Lab("test", Path.Combine(Programs.Root, "EngineLab"));
        // On failure, the message carries at most the last 3000 characters of output.
        Assert.True(run.Code == 0, run.Output[^Math.Min(run.Output.Length, 3000)..]);
        Assert.Matches(@"TOTAL \d+ independent engine checks passed", run.Output);
    }

    [Theory]
    [InlineData("checkpoint-benchmark", "frames replayed")]
    [InlineData("recovery-benchmark", "full-history replay")]
    [InlineData("snapshot-benchmark", "/ 10000 snapshots")]
    [InlineData("controller-lifecycle-benchmark", "20 controllers")]
    [InlineData("controller-poll-benchmark", "1000 reads")]
    public void BenchmarksPrintTheirTimings(string command, string timing)
    {
        var run = Lab(command);
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains(timing, run.Output);
    }
}
