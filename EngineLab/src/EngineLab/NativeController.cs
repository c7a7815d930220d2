using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>Polls XInput slots 0–3 on a background thread and keeps every changed state for the page.</summary>
internal sealed class NativeController : IDisposable
{
    /// <summary>
    /// Sequential layout keeps these fields in the order XInputGetState writes them. Reordering or
    /// resizing any field would scramble buttons, triggers and sticks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct State { public uint Packet; public ushort Buttons; public byte Lt, Rt; public short Lx, Ly, Rx, Ry; }
    [DllImport("xinput1_4.dll")] private static extern int XInputGetState(int slot, out State state);

    private readonly ControllerCaptureState capture = new();
    private readonly Thread thread;
    private volatile bool stopping;
    private bool available = true;
    private long polls;

    public NativeController()
    {
        thread = new Thread(Poll) { IsBackground = true, Name = "XInput poll" };
        thread.Start();
    }

    /// <summary>
    /// Seconds from the high-resolution timestamp. Feed and Read use this same clock, so their
    /// times can be compared.
    /// </summary>
    private static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    private void Poll()
    {
        while (!stopping)
        {
            for (int slot = 0; slot < 4; slot++)
            {
                State state; bool connected;
                // Only a return code of 0 counts as connected; every other code is treated as an
                // empty slot.
                try { connected = XInputGetState(slot, out state) == 0; }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { available = false; return; }
                // A disconnected slot is still fed, as an all-zero state with connected = false,
                // so the page sees the disconnect.
                if (!connected) state = default;
                capture.Feed(new(Now, slot, state.Buttons, state.Lx, state.Ly, state.Rx, state.Ry, state.Lt, state.Rt, connected));
            }
            Interlocked.Increment(ref polls);
            // This gives roughly one pass over all four slots per millisecond, limited by the OS
            // timer resolution.
            Thread.Sleep(1);
        }
    }

    public object Read(int? slot) => capture.Read(Now, slot, available);

    /// <summary>
    /// The thread only checks stopping between passes, so Dispose can block for one sleep plus up
    /// to four native calls.
    /// </summary>
    public void Dispose() { stopping = true; thread.Join(); }

    public static void LifecycleBenchmark()
    {
        var create = new List<double>(); var dispose = new List<double>();
        for (int i = 0; i < 20; i++)
        {
            var sw = Stopwatch.StartNew(); var controller = new NativeController(); create.Add(sw.Elapsed.TotalMilliseconds);
            Thread.Sleep(5);
            sw.Restart(); controller.Dispose(); dispose.Add(sw.Elapsed.TotalMilliseconds);
        }
        // With 20 sorted samples, ElementAt(10) is the upper of the two middle values.
        Console.WriteLine($"20 controllers: create max={create.Max():F2}ms; dispose median={dispose.Order().ElementAt(10):F2}ms max={dispose.Max():F2}ms");
    }

    public static async Task Benchmark()
    {
        using var controller = new NativeController();
        var sw = Stopwatch.StartNew(); await Task.Delay(1000);
        long polls = Interlocked.Read(ref controller.polls);
        // Math.Max(1, polls) keeps the mean finite when the poll thread quit before its first
        // pass.
        Console.WriteLine($"XInput available={controller.available}: {polls} polls in {sw.Elapsed.TotalMilliseconds:F0}ms, mean interval={sw.Elapsed.TotalMilliseconds / Math.Max(1, polls):F3}ms");
        sw.Restart();
        for (int i = 0; i < 1000; i++) controller.Read(null);
        Console.WriteLine($"Read: {sw.Elapsed.TotalMilliseconds:F2}ms / 1000 reads");
    }
}
