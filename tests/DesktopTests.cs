/// <summary>
/// Runs the net48 desktop build under mono on a virtual X display, pointed at a game server with a
/// temporary profile root. It waits up to 120 seconds for the page-load line, then checks that
/// WebViewProfile was created and that the process is still alive a second later.
/// </summary>
public class DesktopTests
{
    [Fact]
    public void WindowShowsTheGamePage()
    {
        using var game = new GameServer(talviliaService: false);
        var profile = Programs.TempDirectory();
        File.WriteAllText(Path.Combine(profile, "desktop-preferences.json"), "{\"talmevio-difficulty\":\"Hard\"}");
        var exe = Programs.Output("TalmevioDesktop", "TalmevioDesktop.exe", "net48");
        using var window = Programs.Start("xvfb-run", $"-a mono \"{exe}\" {game.Http.BaseAddress}", new Dictionary<string, string> { ["TALMEVIO_PROFILE_ROOT"] = profile });
        window.WaitFor($"WebView2 stand-in loaded {game.Http.BaseAddress}", 120);
        Assert.True(Directory.Exists(Path.Combine(profile, "WebViewProfile")));
        Thread.Sleep(1000);
        Assert.False(window.Process.HasExited, window.Text);
    }
}
