/*
 * Hosts a local web player page in WebView2 inside a borderless window and links it to a parent
 * process through line-delimited JSON on standard input and output. Page messages about windows,
 * sizes and file picking are handled here. All other messages go to stdout under a fresh request
 * number, and the parent's stdin answers are sent back to the page that asked, under its own id. A
 * second instance, built with the main window as parent, shows only the playlist. It shares the
 * main window's stdout, request counter and pending table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class Player : Form
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    private readonly WebView2 view = new WebView2();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
    private readonly object outputLock = new object();
    private readonly string assets;
    private readonly string profile;
    private readonly string tab;
    private bool exiting;
    private readonly Player owner;
    private readonly bool playlistOnly;
    private Player playlistWindow;
    private int sequence;
    /// <summary>
    /// Pending parent requests, keyed by request number, holding the asking window and the id the
    /// page used. Entries are removed only when an answer arrives.
    /// </summary>
    private readonly Dictionary<int, Tuple<Player, object>> responses = new Dictionary<int, Tuple<Player, object>>();
    /// <summary>
    /// Height of the playlist panel inside the main window, or 0 when it has none. The initial 464
    /// plus the 459 pixel player gives the initial 923 height.
    /// </summary>
    private int playlistOffset = 464;
    /// <summary>
    /// Compared as an exact string by the navigation and message filters, so any extra query part
    /// or fragment is refused.
    /// </summary>
    private string DocumentUrl { get { return "https://milelix.local/music-native.html?tab=" + tab + (playlistOnly ? "&playlist=1" : ""); } }

    private void Forward(object id, Dictionary<string, object> body, bool importing = false, object files = null)
    {
        // The counter and table of the main window are used even from the playlist window. Numbers
        // stay unique across both windows and start at 1, so 0 never matches an entry.
        int request = ++owner.sequence;
        owner.responses[request] = Tuple.Create(this, id);
        if (importing) owner.Emit(new { type = "import", requestId = request, files = files });
        else owner.Emit(new { type = "request", requestId = request, message = body });
    }

    private void Emit(object value)
    {
        // The lock keeps each serialized object on one whole line, which the parent reads one
        // object per line.
        lock (outputLock) { Console.WriteLine(json.Serialize(value)); Console.Out.Flush(); }
    }

    private void Reply(object id, object value)
    {
        view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { id = id, body = value }));
    }

    /// <summary>
    /// args holds the asset folder, the profile folder and the tab name, as checked in Main.
    /// </summary>
    private Player(string[] args, Player parent = null)
    {
        owner = parent ?? this;
        playlistOnly = parent != null;
        assets = Path.GetFullPath(args[0]);
        profile = Path.GetFullPath(args[1]);
        tab = args[2];
        Text = "Drabetia Downloader · Reproductor MP3";
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(549, playlistOnly ? 464 : 923);
        StartPosition = FormStartPosition.Manual;
        var working = Screen.PrimaryScreen.WorkingArea;
        // Centred for the 923 pixel main height in both cases. The playlist window is moved after
        // creation by its owner.
        Location = new Point(working.Left + Math.Max(0, (working.Width - 549) / 2), working.Top + Math.Max(0, (working.Height - 923) / 2));
        BackColor = Color.FromArgb(17, 17, 17);
        view.Dock = DockStyle.Fill;
        Controls.Add(view);
        Shown += async (s, e) => await Initialize();
        // Closing the main window also truly closes its playlist window, by setting that window's
        // exiting flag first.
        FormClosed += (s, e) => { if (!playlistOnly && playlistWindow != null) { playlistWindow.exiting = true; playlistWindow.Close(); } };
        // Unless exiting is set, a close only hides the window, so the page and any pending
        // replies survive.
        FormClosing += (s, e) => { if (!exiting) { e.Cancel = true; Hide(); } };
    }

    private async Task Initialize()
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions();
            int cdp;
            // A debugging port is added only for a numeric value from 1024 to 65535.
            if (int.TryParse(Environment.GetEnvironmentVariable("MILELIX_TEST_CDP"), out cdp) && cdp >= 1024 && cdp <= 65535) options.AdditionalBrowserArguments = "--remote-debugging-port=" + cdp;
            // Appended with a leading space; this still works when no port argument was set
            // before.
            if (Environment.GetEnvironmentVariable("MILELIX_TEST_DPR") == "2") options.AdditionalBrowserArguments += " --force-device-scale-factor=2";
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.IsZoomControlEnabled = false;
            view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Maps the asset folder to the virtual host that DocumentUrl points at.
            view.CoreWebView2.SetVirtualHostNameToFolderMapping("milelix.local", assets, CoreWebView2HostResourceAccessKind.Deny);
            // Any navigation other than the exact player page is cancelled, including links and
            // reloads with a changed query.
            view.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (e.Uri != DocumentUrl) e.Cancel = true; };
            view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            view.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            view.CoreWebView2.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Messages from any other page or frame source are ignored.
                if (e.Source != DocumentUrl) return;
                Dictionary<string, object> message = null;
                try { message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); HandleMessage(message); }
                catch (Exception error)
                {
                    // With a readable id the page receives the error as a reply. Otherwise the
                    // parent gets a notice.
                    if (message != null && message.ContainsKey("id")) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { id = message["id"], error = error.Message }));
                    else Emit(new { type = "notice", message = error.Message });
                }
            };
            view.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // A page that fails to load is fatal, but a navigation cancelled by the starting
                // handler leaves the loaded page in place. Only the main window reports ready, with
                // its native handle, to the parent.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                if (!e.IsSuccess) { Emit(new { type = "fatal", message = "No se pudo cargar el reproductor: " + e.WebErrorStatus }); exiting = true; Close(); }
                else if (!playlistOnly) Emit(new { type = "ready", width = Width, height = Height, window = Handle.ToInt64(), borderless = FormBorderStyle == FormBorderStyle.None });
            };
            view.CoreWebView2.Navigate(DocumentUrl);
            // Only the main window reads stdin; the playlist window gets its answers through the
            // main window's Receive.
            if (!playlistOnly) await Task.Run(delegate()
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Lines over 1 MiB are dropped, matching the serializer's MaxJsonLength.
                    if (line.Length > 1024 * 1024) continue;
                    string data = line;
                    // The read runs on a worker thread, so each line is handled on the UI thread,
                    // in arrival order.
                    BeginInvoke(new Action(delegate() { Receive(data); }));
                }
                // End of stdin means the parent is gone, so the app closes for real.
                BeginInvoke(new Action(delegate() { exiting = true; Close(); }));
            });
        }
        catch (Exception error) { Emit(new { type = "fatal", message = "WebView2 no disponible: " + error.Message }); exiting = true; Close(); }
    }

    private void Receive(string line)
    {
        try
        {
            Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(line);
            // A window command from the parent is handled here and never matched to a request.
            if (message.ContainsKey("window"))
            {
                string action = (string)message["window"];
                if (action == "show") { Show(); WindowState = FormWindowState.Normal; Activate(); }
                else if (action == "exit") { exiting = true; Close(); }
                return;
            }
            // A line without an id becomes 0, which never matches, so it is ignored. A line whose
            // number matches no entry is likewise dropped.
            int request = message.ContainsKey("id") ? Convert.ToInt32(message["id"]) : 0;
            Tuple<Player, object> pending;
            if (responses.TryGetValue(request, out pending))
            {
                responses.Remove(request);
                // Restores the page's own id before forwarding, so the page sees the parent's
                // reply as the answer to its call.
                message["id"] = pending.Item2;
                // If the asking window was disposed, the reply is discarded.
                if (!pending.Item1.IsDisposed) pending.Item1.view.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
            }
        }
        catch (Exception error) { Emit(new { type = "notice", message = error.Message }); }
    }

    private void HandleMessage(Dictionary<string, object> m)
    {
        // Expects an envelope with id and message; anything else is silently ignored.
        if (!m.ContainsKey("id") || !m.ContainsKey("message")) return;
        object id = m["id"];
        var message = m["message"] as Dictionary<string, object>;
        if (message == null) return;
        string type = message.ContainsKey("type") ? message["type"] as string : null;
        if (type == "nativeFeatures") Reply(id, new { windowControls = true });
        else if (type == "nativePlaylistLayout" || type == "nativePlaylistBounds" || type == "nativePlaylistMove" || type == "nativePlaylistDock")
        {
            // Only the main window may create or hide the playlist window. Bounds, move and dock
            // queries work from either window through owner.
            if (playlistOnly && type == "nativePlaylistLayout") throw new Exception("Control reservado al reproductor principal.");
            if (type == "nativePlaylistBounds")
            {
                Player target = owner.playlistWindow;
                if (target == null) throw new Exception("Playlist no disponible.");
                Reply(id, new { left = target.Left, top = target.Top, width = target.Width, height = target.Height });
            }
            else if (type == "nativePlaylistMove")
            {
                Player target = owner.playlistWindow;
                int left = Convert.ToInt32(message["left"]), top = Convert.ToInt32(message["top"]);
                if (target == null || Math.Abs((long)left) > 32768 || Math.Abs((long)top) > 32768) throw new Exception("Posición no válida.");
                target.Location = new Point(left, top);
                Reply(id, new { ok = true });
            }
            else if (type == "nativePlaylistDock")
            {
                Player target = owner.playlistWindow;
                // Attached means the playlist's left edge and bottom edge are within 24 px of the
                // main window's left and top. For example, main Top 500 and playlist Bottom 510
                // gives 10, so it is attached.
                Reply(id, new { attached = target != null && Math.Abs(target.Left - owner.Left) <= 24 && Math.Abs(target.Bottom - owner.Top) <= 24 });
            }
            else
            {
                bool detached = Convert.ToBoolean(message["detached"]), visible = Convert.ToBoolean(message["visible"]);
                int height = Convert.ToInt32(message["height"]);
                // Valid heights are 464 to 1104 in steps of 16, for 41 values: 480 passes, 470
                // fails.
                if (height < 464 || height > 1104 || (height - 464) % 16 != 0) throw new Exception("Playlist no válida.");
                if (message.ContainsKey("left") && (Math.Abs(Convert.ToInt64(message["left"])) > 32768 || Math.Abs(Convert.ToInt64(message["top"])) > 32768)) throw new Exception("Posición no válida.");
                if (detached && visible)
                {
                    if (playlistWindow == null || playlistWindow.IsDisposed)
                    {
                        playlistWindow = new Player(new string[] { assets, profile, tab }, this);
                        // Uses the given position, or the main window's left. With no embedded
                        // panel (offset 0) the window goes one playlist height above the main
                        // window so it stacks on top.
                        playlistWindow.Location = new Point(message.ContainsKey("left") ? Convert.ToInt32(message["left"]) : Left, message.ContainsKey("top") ? Convert.ToInt32(message["top"]) : Top - (playlistOffset == 0 ? height : 0));
                        // Position and size are set only when the window is created; an existing
                        // window is just shown again.
                        playlistWindow.ClientSize = new Size(549, height);
                        playlistWindow.Show();
                    }
                    else if (!playlistWindow.Visible) playlistWindow.Show();
                }
                else if (playlistWindow != null) playlistWindow.Hide();
                Reply(id, new { ok = true });
            }
        }
        else if (type == "nativeBounds") Reply(id, new { display = 1, screen = "popup", left = Left, top = Top, width = Width, height = Height, window = Handle.ToInt64(), visible = Visible, state = WindowState.ToString() });
        else if (type == "nativeResize")
        {
            int height = Convert.ToInt32(message["height"]);
            // The main window range 234 to 1563 is 234 plus offset 0 up to 459 plus the largest
            // offset 1104.
            if (playlistOnly ? (height < 464 || height > 1104 || (height - 464) % 16 != 0) : (height < 234 || height > 1563)) throw new Exception(playlistOnly ? "Altura no válida." : "Tamaño no válido.");
            if (!playlistOnly)
            {
                int offset = message.ContainsKey("playlistOffset") ? Convert.ToInt32(message["playlistOffset"]) : playlistOffset;
                if (offset != 0 && (offset < 464 || offset > 1104 || (offset - 464) % 16 != 0)) throw new Exception("Panel no válido.");
                // The main height is the compact 234 or full 459 player plus the panel offset.
                // Offset 464 allows 698 or 923; offset 0 allows 234 or 459.
                if (height != 234 + offset && height != 459 + offset) throw new Exception("Tamaño de panel no válido.");
                // When anchored (the default), the top moves by the change in offset so the bottom
                // edge stays put. For example, Top 100 and height 923 with the offset going from
                // 464 to 0 gives top 564 and height 459, and both bottoms stay at 1023.
                int top = !message.ContainsKey("anchorMain") || Convert.ToBoolean(message["anchorMain"]) ? Top + playlistOffset - offset : Top;
                playlistOffset = offset;
                SetBounds(Left, top, 549, height);
            }
            else ClientSize = new Size(549, height);
            Reply(id, new { ok = true });
        }
        else if (type == "nativeMove")
        {
            int left = Convert.ToInt32(message["left"]), top = Convert.ToInt32(message["top"]);
            if (Math.Abs((long)left) > 32768 || Math.Abs((long)top) > 32768) throw new Exception("Posición no válida.");
            Location = new Point(left, top);
            Reply(id, new { ok = true });
        }
        else if (type == "nativeMinimize") { WindowState = FormWindowState.Minimized; Reply(id, new { ok = true }); }
        else if (type == "nativeClose") { Reply(id, new { ok = true }); if (playlistOnly) Hide(); else { exiting = true; Close(); } }
        else if (type == "nativePick")
        {
            using (var dialog = new OpenFileDialog { Filter = "MP3 (*.mp3)|*.mp3", Multiselect = true, CheckFileExists = true, Title = "Añadir MP3 locales" })
            {
                // A cancelled dialog is answered locally with empty lists. Chosen paths go to the
                // parent as an import request.
                if (dialog.ShowDialog(this) != DialogResult.OK) Reply(id, new { files = new object[0], invalid = new object[0] });
                else Forward(id, message, true, dialog.FileNames);
            }
        }
        else Forward(id, message);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Without exactly the asset folder, profile folder and tab, the process exits at once.
        if (args.Length != 3) return;
        // On systems without this export the call fails with EntryPointNotFoundException, which is
        // ignored, and default DPI handling stays.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
        // UTF-8 without a byte order mark, so no BOM precedes the first JSON line.
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Player(args));
    }
}
