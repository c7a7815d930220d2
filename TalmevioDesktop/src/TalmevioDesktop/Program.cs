/*
 * Hosts a web page in a borderless WebView2 window that starts covering the screen under the
 * cursor and can switch to a movable, resizable windowed frame with its own title bar. Main passes
 * the first command-line argument, or a loopback address, as the page URL. The form builds its
 * controls in the constructor and creates the browser only after it is shown. Page and host talk
 * both ways: an injected startup script seeds and polls localStorage and posts JSON messages back,
 * while the host pushes fullscreen state into a page global and an event. Preferences are kept in
 * a JSON file under a per-user folder that also holds the browser profile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class Program {
    [STAThread]
    static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        // FirstOrDefault yields null when no arguments are given, so the loopback default is used;
        // any further arguments are ignored.
        Application.Run(new GameWindow(args.FirstOrDefault() ?? "http://127.0.0.1:8797/"));
    }
}

internal sealed class GameWindow : Form {
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
    readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
    readonly Panel bar = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(23, 35, 19) };
    readonly string url;
    readonly string saveRoot;
    /// <summary>
    /// Starts true because the constructor sizes the form to the full screen bounds; windowed holds
    /// the rectangle restored when fullscreen is left.
    /// </summary>
    bool full = true;
    Rectangle windowed;
    public GameWindow(string address) {
        url = address;
        // The environment variable overrides the folder. The folder is created up front because
        // the browser profile and the preferences file are both written inside it.
        saveRoot = Environment.GetEnvironmentVariable("TALMEVIO_PROFILE_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talmevio");
        Directory.CreateDirectory(saveRoot);
        Text = "Talmevio";
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.Black;
        StartPosition = FormStartPosition.Manual;
        var s = Screen.FromPoint(Cursor.Position);
        Bounds = s.Bounds;
        // The windowed frame is centred at 80% of the working area; for a 1920x1040 working area
        // at the origin this gives X=192, Y=104, 1536x832.
        windowed = new Rectangle(s.WorkingArea.X + s.WorkingArea.Width / 10, s.WorkingArea.Y + s.WorkingArea.Height / 10,
            s.WorkingArea.Width * 4 / 5, s.WorkingArea.Height * 4 / 5);
        MinimumSize = new Size(800, 500);
        var icon = Path.Combine(AppContext.BaseDirectory, "presentation", "authored", "Talmevio.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);
        var title = new Label { Text = "TALMEVIO   ·   Drag to move   ·   Alt+Enter: fullscreen", Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(211,227,178), TextAlign = ContentAlignment.MiddleCenter };
        // Dragging works only in windowed mode: releasing capture and sending a non-client
        // left-button-down on the caption lets Windows run its own move loop.
        title.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && !full) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
        title.DoubleClick += (_, _) => SetFull(true);
        bar.Controls.Add(title);
        // Buttons docked right stack in array order, so the close button ends up rightmost. The
        // square button only enters fullscreen; the bar is visible only when windowed.
        foreach (var item in new[] { ("×", new Action(() => Close())), ("□", new Action(() => SetFull(true))), ("−", new Action(() => WindowState = FormWindowState.Minimized)) }) {
            var b = new Button { Text = item.Item1, Dock = DockStyle.Right, Width = 36, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White, TabStop = false };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (_, _) => item.Item2();
            bar.Controls.Add(b);
        }
        // The browser is added before the bar, so the bar takes its top strip and the browser
        // fills what remains.
        Controls.Add(web); Controls.Add(bar);
        // Hidden because the form starts in fullscreen.
        bar.Visible = false;
        // Browser setup waits until the form is shown; Initialize catches its own failures.
        Shown += async (_, _) => await Initialize();
    }
    /// <summary>
    /// Does nothing when the state is unchanged. Entering fullscreen saves the current bounds and
    /// covers the screen the form is on; leaving restores the saved bounds. It then toggles the bar
    /// and informs the page.
    /// </summary>
    void SetFull(bool value) {
        if (full == value) return;
        if (value) { windowed = Bounds; Bounds = Screen.FromControl(this).Bounds; }
        else Bounds = windowed;
        full = value;
        bar.Visible = !full;
        NotifyState();
    }
    async Task NotifyState() {
        // Skipped until the browser core exists; until then the startup script's initial true flag
        // stands.
        if (web.CoreWebView2 != null) await web.ExecuteScriptAsync("window.talmevioDesktopFullscreen=" + (full ? "true" : "false") + ";window.dispatchEvent(new Event('desktopfullscreenchange'));");
    }
    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // After default handling, when windowed and Windows reports the client area, points within
        // 7 pixels of an edge become border or corner hit-test codes, so the borderless form can
        // be resized. For example, a cursor at (3,3) is top and left, giving the top-left corner
        // code 13.
        if (m.Msg == 0x84 && !full && m.Result.ToInt32() == 1) {
            var p = PointToClient(Cursor.Position);
            int border = 7;
            bool left = p.X < border, right = p.X >= ClientSize.Width - border, top = p.Y < border, bottom = p.Y >= ClientSize.Height - border;
            m.Result = (IntPtr)(top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 1);
        }
    }
    async Task Initialize() {
        try {
            // These switches keep audio autoplay and timers running while the window is hidden,
            // occluded or unfocused.
            var browserArgs = "--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows";
            if (url.Contains("uncapped=1")) browserArgs += " --disable-frame-rate-limit";
            // The debug port is used only for values from 1024 to 65535; an unset or non-numeric
            // variable leaves it off.
            if (int.TryParse(Environment.GetEnvironmentVariable("TALMEVIO_DEBUG_PORT"), out int debugPort) && debugPort >= 1024 && debugPort < 65536)
                browserArgs += " --remote-debugging-port=" + debugPort;
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(saveRoot, "WebViewProfile"), new CoreWebView2EnvironmentOptions(browserArgs));
            await web.EnsureCoreWebView2Async(env);
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // Navigation is allowed only to the same scheme, host and port as the start URL;
            // unparsable targets are cancelled too. Popup windows are suppressed on the next line.
            web.CoreWebView2.NavigationStarting += (_, e) => { if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri next) || next.GetLeftPart(UriPartial.Authority) != new Uri(url).GetLeftPart(UriPartial.Authority)) e.Cancel = true; };
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            web.CoreWebView2.WindowCloseRequested += (_, _) => Close();
            // Only entering an element fullscreen changes the form; leaving it does not exit
            // fullscreen.
            web.CoreWebView2.ContainsFullScreenElementChanged += (_, _) => { if (web.CoreWebView2.ContainsFullScreenElement) SetFull(true); };
            web.CoreWebView2.WebMessageReceived += (_, e) => {
                // Messages are accepted only from pages whose address, without its query, starts
                // with the start URL's origin plus a slash.
                if (!e.Source.Split('?')[0].StartsWith(new Uri(url).GetLeftPart(UriPartial.Authority) + "/")) return;
                try {
                    using var message = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = message.RootElement;
                    // A missing property throws KeyNotFoundException, which the filter below
                    // ignores along with JSON and file errors.
                    if (root.GetProperty("action").GetString() == "toggleFullscreen") SetFull(!full);
                    else if (root.GetProperty("action").GetString() == "openTalviliaAccount") {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://account-service.example/signin") { UseShellExecute = true });
                    } else if (root.GetProperty("action").GetString() == "openTalviliaSignin") {
                        string talviliaUrl = root.GetProperty("url").GetString();
                        // The link opens in the default browser only if it is https to that host
                        // on the default port, has no user info, has exactly this path and has a
                        // fragment of exactly 44 characters.
                        if (Uri.TryCreate(talviliaUrl, UriKind.Absolute, out Uri talvilia) && talvilia.Scheme == "https" && talvilia.Host == "account-service.example" && talvilia.IsDefaultPort && string.IsNullOrEmpty(talvilia.UserInfo)
                            && talvilia.AbsolutePath == "/game/talmevio-connect" && talvilia.Fragment.Length == 44)
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(talviliaUrl) { UseShellExecute = true });
                    } else if (root.GetProperty("action").GetString() == "talviliaSignedIn") {
                        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                        Activate(); web.Focus();
                    }
                    else if (root.GetProperty("action").GetString() == "preferences") {
                        var values = root.GetProperty("values");
                        var filePath = Path.Combine(saveRoot, "desktop-preferences.json");
                        // The values are written to a temporary file first and then moved over the
                        // deleted original.
                        File.WriteAllText(filePath + ".tmp", values.GetRawText());
                        File.Delete(filePath);
                        File.Move(filePath + ".tmp", filePath);
                    }
                }
                catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException || ex is KeyNotFoundException) { }
            };
            string preferences = "{}";
            string preferencesFile = Path.Combine(saveRoot, "desktop-preferences.json");
            // Invalid JSON in the file throws here, and the outer catch then shows the error and
            // closes the form.
            if (File.Exists(preferencesFile)) { using var pref = JsonDocument.Parse(File.ReadAllText(preferencesFile)); preferences = pref.RootElement.GetRawText(); }
            // Runs on every document. A one-time import, guarded by a marker key, copies string
            // values with the prefixed keys into localStorage. Then every 2 seconds the script
            // posts all prefixed keys whenever their serialized form changes, and the preferences
            // handler saves them. The first tick always posts because lastPrefs starts empty.
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.talmevioDesktop=true;window.talmevioDesktopFullscreen=true;if(!localStorage.getItem('talmevio-desktop-imported')){for(const [k,v] of Object.entries(" + preferences + ")){if(k.startsWith('talmevio-')&&typeof v==='string')localStorage.setItem(k,v)}localStorage.setItem('talmevio-desktop-imported','1')}let lastPrefs='';setInterval(()=>{const values=Object.fromEntries(Object.keys(localStorage).filter(k=>k.startsWith('talmevio-')).map(k=>[k,localStorage.getItem(k)]));const text=JSON.stringify(values);if(text!==lastPrefs){lastPrefs=text;chrome.webview.postMessage({action:'preferences',values})}},2000);");
            web.CoreWebView2.Navigate(url);
        } catch (Exception ex) {
            // Any failure during browser setup shows this message and closes the form.
            MessageBox.Show("Could not start Talmevio: " + ex.Message + "\nMicrosoft Edge WebView2 Runtime is required.", "Talmevio");
            Close();
        }
    }
}
