using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

/// <summary>Runs the solution's programs as a user does: as processes, with files and HTTP.</summary>
static class Programs
{
#if DEBUG
    const string Configuration = "Debug";
#else
    const string Configuration = "Release";
#endif
    public static readonly string Root = FindRoot();
    static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Talmevio.slnx"))) return dir.FullName;
        throw new DirectoryNotFoundException("Talmevio.slnx not found");
    }
    public static string Output(string project, string file, string framework = "net10.0") => Path.Combine(Root, project, "bin", Configuration, framework, file);
    public static string EngineLab => Output("EngineLab", "EngineLab.dll");

    public static string TempDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talmevio-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Eventually(Func<bool> condition, int seconds = 30)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(100))
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not reached");
    }

    public static (int Code, string Output) Run(string file, string arguments, string? workingDirectory = null, int seconds = 600)
    {
        using var process = Start(file, arguments, null, workingDirectory);
        if (!process.Process.WaitForExit(seconds * 1000)) { process.Dispose(); throw new TimeoutException(arguments); }
        process.Process.WaitForExit();
        return (process.Process.ExitCode, process.Text);
    }

    public static Running Start(string file, string arguments, IDictionary<string, string>? environment = null, string? workingDirectory = null)
    {
        var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = workingDirectory ?? Root };
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        return new Running(Process.Start(info)!);
    }

    public sealed class Running : IDisposable
    {
        private readonly StringBuilder text = new();
        public Process Process { get; }
        public Running(Process process)
        {
            Process = process;
            process.OutputDataReceived += (_, e) => { lock (text) text.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (text) text.AppendLine(e.Data); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
        }
        public string Text { get { lock (text) return text.ToString(); } }
        public void WaitFor(string line, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!Text.Contains(line))
            {
                if (Process.HasExited || DateTime.UtcNow > until) throw new Exception($"'{line}' not seen:\n{Text}");
                Thread.Sleep(50);
            }
        }
        public void Dispose() { if (!Process.HasExited) Process.Kill(true); Process.WaitForExit(); Process.Dispose(); }
    }
}

/// <summary>The game server (EngineLab screen-test) on the sample pack, beside the Talvilia stand-in.</summary>
sealed class GameServer : IDisposable
{
    public readonly string Directory = Programs.TempDirectory();
    public readonly HttpClient Http;
    public readonly string PadFile;
    private readonly Programs.Running? talvilia;
    private readonly Programs.Running server;
    public string Token = "";

    public GameServer(bool talviliaService = true, string? pads = null)
    {
        int port = Programs.FreePort(), servicePort = Programs.FreePort();
        string certificate = Path.Combine(Directory, "talvilia.pem");
        PadFile = Path.Combine(Directory, "pads.txt");
        if (pads != null) File.WriteAllText(PadFile, pads);
        if (talviliaService)
        {
            talvilia = Programs.Start("dotnet", $"\"{Programs.Output("stubs/TalviliaServices", "TalviliaServices.dll")}\" \"{certificate}\" {servicePort} ada");
            talvilia.WaitFor("Talvilia stand-in");
        }
        var environment = new Dictionary<string, string>
        {
            ["TALMEVIO_RANK_CONFIG"] = Path.Combine(Directory, "account.json"),
            ["TALMEVIO_SAVE_PATH"] = Path.Combine(Directory, "data", "talmevio-tour-v1.json"),
            ["TALMEVIO_CAREER_API"] = $"https://127.0.0.1:{servicePort}/talmevio-career-api", // a base address with no closing separator
            ["TALMEVIO_ACCOUNT_API"] = $"https://127.0.0.1:{servicePort}/",
            ["TALMEVIO_XINPUT_STATE"] = PadFile,
            ["SSL_CERT_FILE"] = certificate,
        };
        string lab = Path.Combine(Programs.Root, "EngineLab");
        server = Programs.Start("dotnet", $"\"{Programs.EngineLab}\" screen-test \"{lab}/presentation/songs/main-01/notes.chart\" Expert \"{lab}/web/\" \"{Directory}/diagnostics\" {port}", environment);
        server.WaitFor("Screen bot test");
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        Token = Get("song").GetProperty("token").GetString()!;
    }

    public JsonElement Get(string path) => JsonDocument.Parse(Http.GetStringAsync(path).Result).RootElement;
    public HttpResponseMessage Send(string path, object? body = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json") };
        request.Headers.Add("X-Test-Token", Token);
        return Http.Send(request);
    }
    public JsonElement Post(string path, object? body = null)
    {
        using var response = Send(path, body);
        var text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    public void SignIn()
    {
        Assert.Matches("^https://account-service.example/game/talmevio-connect#[A-Za-z0-9_-]{43}$", Post("account/connect").GetProperty("url").GetString());
        Assert.Equal("ada", Post("account/claim", new { includeSavedScores = true }).GetProperty("playerId").GetString());
    }

    /// <summary>Selects a run and plays every note at its time; returns the final state.</summary>
    public JsonElement Play(string difficulty, bool career = false)
    {
        var song = Post("select", new { id = "main-01", difficulty, career });
        Token = song.GetProperty("token").GetString()!;
        foreach (var note in song.GetProperty("notes").EnumerateArray())
        {
            double time = note.GetProperty("time").GetDouble();
            Post("step", new { time = time - .01 });
            Post("input", new { songSeconds = time, frets = note.GetProperty("mask").GetInt32(), strum = true });
        }
        return Post("step", new { time = 30, ended = true });
    }

    public void Dispose()
    {
        Http.Dispose(); server.Dispose(); talvilia?.Dispose();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}
