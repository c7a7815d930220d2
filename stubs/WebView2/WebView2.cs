// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2), whose runtime Linux does not have.
// Only the members that TalmevioDesktop uses: the control shows the loaded page's text; Navigate raises
// NavigationStarting, honours Cancel, fetches the page, shows it and prints one line with its URL and size.
// Settings, the other events and the script calls are there and do nothing more.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) => AdditionalBrowserArguments = additionalBrowserArguments;
        public string AdditionalBrowserArguments { get; }
    }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Action<string> show;
        internal CoreWebView2(Action<string> show) => this.show = show;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>
        /// Always false in this stub, whereas in WebView2 it reports whether page content is in
        /// full screen.
        /// </summary>
        public bool ContainsFullScreenElement => false;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>
        /// The script is never injected and only a fresh GUID string comes back as its id, whereas
        /// WebView2 runs the script in every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            try
            {
                using (var client = new WebClient())
                {
                    var page = await client.DownloadStringTaskAsync(uri);
                    show(page);
                    Console.WriteLine($"WebView2 stand-in loaded {uri} ({page.Length} characters)");
                }
            }
            catch (WebException ex) { show(ex.Message); Console.WriteLine($"WebView2 stand-in could not load {uri}: {ex.Message}"); }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label page = new Label { Dock = DockStyle.Fill, ForeColor = Color.Gainsboro };
        public WebView2() => Controls.Add(page);
        public Color DefaultBackgroundColor { get => page.BackColor; set => page.BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored in this stub, whereas WebView2 creates the core
            // from it.
            CoreWebView2 = new CoreWebView2(text => page.Text = text);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Always yields the JSON text null without running the script, whereas WebView2 runs it in
        /// the page and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");
    }
}
