/*
 * Tests DiagnosticWriter in two runs. The first uses a write callback that blocks on its first
 * call, to show that live snapshots coalesce behind slow storage while archives are kept. The
 * second writes to a temporary directory to check the JSON files and that no .writing files
 * remain.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Talmevio.Core;

internal static class DiagnosticWriterTests
{
    private static DiagnosticWriter.Snapshot Sample(int n) =>
        new(new { number = n }, [new InputFrame(n, n % 32, false, false, 0d, null, null, false, null, false)]);

    public static void Run(Action<bool, string> check)
    {
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var writes = new ConcurrentQueue<(int Number, string Target)>();
        var calls = 0;
        using (var writer = new DiagnosticWriter("test", (snapshot, target) =>
        {
            // Only the first write blocks, which holds the worker inside snapshot 1 until release
            // is set.
            if (Interlocked.Increment(ref calls) == 1)
            {
                entered.Set();
                release.Wait();
            }
            writes.Enqueue((JsonSerializer.SerializeToElement(snapshot.Run).GetProperty("number").GetInt32(), target));
        }))
        {
            writer.Submit(Sample(1));
            var blocked = entered.Wait(TimeSpan.FromSeconds(5));
            try
            {
                // Snapshots 2 to 100, then 102, each replace the pending slot, while 101 queues as
                // an archive.
                for (var i = 2; i <= 100; i++) writer.Submit(Sample(i));
                writer.Submit(Sample(101), "archive");
                writer.Submit(Sample(102));
            }
            finally { release.Set(); }
            writer.Flush().GetAwaiter().GetResult();
            // Expected writes: 1 live, then 101 to test/archive and to test (newer than 1), then
            // 102 to test, which makes four.
            check(blocked && writes.Count == 4, "diagnostic writer coalesces live snapshots while storage is blocked");
            check(writes.Last().Number == 102 && writes.Last().Target == "test", "latest diagnostic state survives slow storage");
            check(writes.Any(x => x.Number == 101 && x.Target == Path.Combine("test", "archive")), "restart archive retains exact requested run independently of live coalescing");
        }

        var directory = Path.Combine(Path.GetTempPath(), "talmevio-log-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var writer = new DiagnosticWriter(directory))
            {
                writer.Submit(Sample(7));
                writer.Flush().GetAwaiter().GetResult();
                check(writer.LastError is null, "diagnostic filesystem write completes without error");
            }
            using var run = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "screen-run.json")));
            var inputs = JsonSerializer.Deserialize<InputFrame[]>(File.ReadAllText(Path.Combine(directory, "inputs.json")), Program.Json);
            // The first input frame's SongSeconds is expected to read back as 7, the number passed
            // to Sample.
            check(run.RootElement.GetProperty("number").GetInt32() == 7 && inputs![0].SongSeconds == 7d, "diagnostic files preserve snapshot and input contents");
            check(!Directory.GetFiles(directory, "*.writing").Any(), "atomic diagnostic writes leave no temporary files");
        }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    }
}
