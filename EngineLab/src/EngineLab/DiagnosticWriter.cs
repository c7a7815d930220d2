/*
 * Writes diagnostic snapshots on a single background task, so Submit never waits on storage. Live
 * snapshots coalesce into one pending slot, each replacing the last. Snapshots with an archive
 * name queue in order and are each written to their own subdirectory. Sequence numbers stop an
 * older snapshot from overwriting newer live output. Write failures are logged and kept in
 * LastError without stopping the worker.
 */
using System.Text.Json;
using Talmevio.Core;

internal sealed class DiagnosticWriter : IDisposable
{
    internal sealed record Snapshot(object Run, InputFrame[] Inputs);

    private sealed record Work(long Sequence, Snapshot Snapshot, string? Archive);

    private readonly string output;
    private readonly Action<Snapshot, string> write;
    private readonly object gate = new();
    private readonly Queue<Work> archives = new();
    private Work? pending;
    private Task worker = Task.CompletedTask;
    private bool running;
    private bool disposed;
    private long sequence;
    private long lastWritten;

    public DiagnosticWriter(string output, Action<Snapshot, string>? write = null)
    {
        this.output = output;
        this.write = write ?? WriteFiles;
    }

    public void Submit(Snapshot snapshot, string? archive = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only the newest live state has diagnostic value. Restart archives
            // must be retained exactly.
            var work = new Work(++sequence, snapshot, archive);
            if (archive is null) pending = work; else archives.Enqueue(work);
            // At most one drain task runs. A submit made while it runs only leaves work for that
            // loop to pick up.
            if (running) return;
            running = true;
            worker = Task.Run(Drain);
        }
    }

    private void Drain()
    {
        while (true)
        {
            Work work;
            lock (gate)
            {
                // Archives are drained first. running is cleared under the same lock Submit
                // checks, so submitted work is never left without a worker.
                if (archives.Count > 0) work = archives.Dequeue();
                else if (pending is not null)
                {
                    work = pending;
                    pending = null;
                }
                else
                {
                    running = false;
                    return;
                }
            }
            try
            {
                if (work.Archive is not null) write(work.Snapshot, Path.Combine(output, work.Archive));
                // An archive also refreshes the live output when it is the newest seen. For
                // example, with pending 5 and archive 6, archive 6 is written to both places and 5
                // is then skipped.
                if (work.Sequence > lastWritten)
                {
                    write(work.Snapshot, output);
                    lastWritten = work.Sequence;
                }
            }
            catch (Exception ex)
            {
                // The loop continues after a failure, so one bad write does not drop later work.
                lock (gate) LastError = ex;
                Console.Error.WriteLine("Diagnostic save failed: " + ex.Message);
            }
        }
    }

    private static void WriteFiles(Snapshot snapshot, string directory)
    {
        Directory.CreateDirectory(directory);
        AtomicJson(Path.Combine(directory, "screen-run.json"), snapshot.Run);
        AtomicJson(Path.Combine(directory, "inputs.json"), snapshot.Inputs);
    }

    internal static void AtomicJson<T>(string path, T value)
    {
        // If serialization or the move fails, finally removes the leftover .writing file.
        var temporary = path + ".writing";
        try
        {
            using (var stream = File.Create(temporary)) JsonSerializer.Serialize(stream, value, Program.Json);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns the task draining now. Work submitted after that task ends starts a new task this
    /// one does not cover.
    /// </summary>
    public Task Flush() { lock (gate) return worker; }

    public void Dispose()
    {
        Task active;
        // Later Submit calls throw, while queued work is still waited for.
        lock (gate) { disposed = true; active = worker; }
        active.GetAwaiter().GetResult();
    }

    public Exception? LastError { get; private set; }
}
