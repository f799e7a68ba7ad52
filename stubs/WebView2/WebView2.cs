// Stand-in for the Microsoft.Web.WebView2 package off Windows, where the Edge WebView2 runtime does
// not exist. It holds only the members that src/Player.cs calls. It paints no page and runs no script:
// Navigate succeeds when the URL names a file in a mapped folder. The page's side of the web-message
// channel is a TCP socket on 127.0.0.1 at the port of --remote-debugging-port: a client's first line
// is the URL of the document it attaches to, each later line is a message that page posts (or, when
// it is a URL, a navigation that page starts), and each PostWebMessageAsJson to that document is
// written back to it as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, unlike
        /// WebView2, which starts a browser process from that environment and completes the task
        /// later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, OperationCanceled }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        private static readonly object gate = new object();
        private static TcpListener listener;

        /// <summary>
        /// browserExecutableFolder is ignored in this stub: it only creates the user data folder
        /// and reads the debugging port, whereas WebView2 locates and launches the Edge runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            var port = Regex.Match(options?.AdditionalBrowserArguments ?? "", @"--remote-debugging-port=(\d+)");
            // One listener serves every window of the process, whichever environment opened it.
            lock (gate) {
                if (port.Success && listener == null) {
                    listener = new TcpListener(IPAddress.Loopback, int.Parse(port.Groups[1].Value));
                    listener.Start();
                    new Thread(Accept) { IsBackground = true }.Start();
                }
            }
            return Task.FromResult(new CoreWebView2Environment());
        }

        private static void Accept()
        {
            while (true) {
                var client = listener.AcceptTcpClient();
                new Thread(() => CoreWebView2.Attach(client)) { IsBackground = true }.Start();
            }
        }
    }

    public class CoreWebView2
    {
        private static readonly List<CoreWebView2> open = new List<CoreWebView2>();
        private readonly Control control;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<StreamWriter> pages = new List<StreamWriter>();
        private string document;

        internal CoreWebView2(Control control)
        {
            this.control = control;
            lock (open) open.Add(this);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67 // No page runs here to open a window or ask for a permission.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67

        /// <summary>
        /// accessKind is ignored in this stub, so a Deny mapping still lets Navigate succeed,
        /// unlike WebView2, which applies Deny, Allow or DenyCors to what the page may load.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            control.BeginInvoke(new Action(() => {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }); return; }
                Uri url; string folder = null;
                var mapped = Uri.TryCreate(uri, UriKind.Absolute, out url) && folders.TryGetValue(url.Host, out folder);
                var found = mapped && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(url.AbsolutePath.TrimStart('/'))));
                lock (open) document = found ? uri : null;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found, WebErrorStatus = mapped ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.HostNameNotResolved });
            }));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (open) {
                foreach (var page in pages) {
                    try { page.WriteLine(webMessageAsJson); } catch (IOException) { }
                }
            }
        }

        internal void Close()
        {
            lock (open) {
                open.Remove(this);
                foreach (var page in pages) page.Dispose();
                pages.Clear();
            }
        }

        internal static void Attach(TcpClient client)
        {
            CoreWebView2 view = null;
            var stream = client.GetStream();
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            try {
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                var url = reader.ReadLine();
                lock (open) {
                    view = open.Find(candidate => candidate.document != null && candidate.document == url);
                    view?.pages.Add(writer);
                }
                string line;
                while (view != null && (line = reader.ReadLine()) != null) {
                    if (Regex.IsMatch(line, "^[A-Za-z][A-Za-z0-9+.-]*:")) { view.Navigate(line); continue; }
                    var message = new CoreWebView2WebMessageReceivedEventArgs { Source = url, WebMessageAsJson = line };
                    view.control.BeginInvoke(new Action(() => view.WebMessageReceived?.Invoke(view, message)));
                }
            } catch (Exception) {
                // The page went away, or its window was closed.
            } finally {
                if (view != null) lock (open) view.pages.Remove(writer);
                client.Close();
            }
        }
    }

    /// <summary>
    /// Setting these properties changes nothing in this stub, unlike WebView2, where they turn the
    /// browser's dev tools, context menus, status bar, zoom and accelerator keys on or off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }
}
