/*
 * Hosts a WebView2 music player page, served from a local asset folder, and links it to a parent
 * process through newline-delimited JSON on standard input and output. The main window reads stdin
 * on a background task and marshals each line onto the UI thread. Page messages about window
 * geometry, detached panels or file picking are handled here. Any other page message is written to
 * stdout under a fresh numeric id kept in the owner's pending table, and replies arriving on stdin
 * are routed by that id back to the window whose page asked. Detached playlist and equalizer
 * panels are further instances of this class whose owner is the main window, so they share its id
 * counter, pending table and output. Closing a window only hides it unless its exiting flag is
 * set.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class Player : Form
{
    private readonly WebView2 view = new WebView2();
    /// <summary>
    /// The 1 MiB limit also bounds incoming stdin lines, which are skipped when longer.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    /// <summary>
    /// Keeps each serialized object and its flush together as one whole line on stdout.
    /// </summary>
    private readonly object outputLock = new object();
    private readonly string assets, profile, tab;
    /// <summary>
    /// While false, a close request is cancelled and the window is hidden instead.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// The main window for panel instances and the instance itself for the main window.
    /// </summary>
    private readonly Player owner;
    private readonly bool playlistOnly;
    private readonly bool equalizerOnly;
    private Player playlistWindow;
    private Player equalizerWindow;
    /// <summary>
    /// Takes "floating", "left", "right", "top" or "bottom", but AlignDockedPanels repositions
    /// panels only for "left" and "right".
    /// </summary>
    private string playlistSide = "floating", equalizerSide = "floating";
    /// <summary>
    /// Set while the page drags a panel so alignment does not snap it back, and cleared by the
    /// matching Dock message.
    /// </summary>
    private bool playlistDragging, equalizerDragging;
    /// <summary>
    /// Used only on the owner, and pre-incremented, so forwarded ids start at 1 and are unique
    /// across all windows.
    /// </summary>
    private int sequence;
    /// <summary>
    /// Maps each forwarded id to the window that asked and the id its page used.
    /// </summary>
    private readonly Dictionary<int, Tuple<Player, object>> pending = new Dictionary<int, Tuple<Player, object>>();
    /// <summary>
    /// Unscaled height of the area above the main player, either 0 or a valid playlist height.
    /// </summary>
    private int playlistOffset = 464;
    /// <summary>
    /// HandleMessage only stores 1, 0.75, 1.25 or 0.5.
    /// </summary>
    private double playerScale = 1;
    private bool PanelOnly => playlistOnly || equalizerOnly;
    /// <summary>
    /// The navigation and message-source checks compare against this exact string, so each panel
    /// accepts only its own query.
    /// </summary>
    private string DocumentUrl => "https://milelix.local/music-native.html?tab=" + tab + (playlistOnly ? "&playlist=1" : equalizerOnly ? "&equalizer=1" : "");
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    /// <summary>
    /// Pages on both the main window and the panels forward through the owner, so replies come back
    /// to the owner's Receive.
    /// </summary>
    private void Forward(object id, Dictionary<string, object> body, bool importing = false, object files = null)
    {
        int request = ++owner.sequence;
        owner.pending[request] = Tuple.Create(this, id);
        if (importing) owner.Emit(new { type = "import", id = request, files = files });
        else owner.Emit(new { type = "request", id = request, body = body });
    }

    /// <summary>
    /// For example, 464 = 29 × 16 passes and 470 fails, while 234 is accepted as a special case.
    /// </summary>
    private static bool ValidPlaylistHeight(int height)
    {
        return height == 234 || (height >= 240 && height <= 1104 && height % 16 == 0);
    }

    /// <summary>
    /// Rounds half away from zero, so 234 × 1.25 = 292.5 gives 293 and 549 × 0.75 = 411.75 gives
    /// 412.
    /// </summary>
    private int Pixels(int value)
    {
        return (int)Math.Round(value * playerScale, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A panel docked left or right sits flush against that edge of the main window. An equalizer
    /// docked on the same side as a visible playlist stacks under it.
    /// </summary>
    private void AlignDockedPanels()
    {
        // For example, Top = 100 with offset 464 at scale 1 gives 564.
        int mainTop = Top + Pixels(playlistOffset);
        if (playlistWindow != null && playlistWindow.Visible && !playlistDragging && (playlistSide == "left" || playlistSide == "right")) {
            playlistWindow.Location = new Point(playlistSide == "left" ? Left - playlistWindow.Width : Right, mainTop);
        }
        if (equalizerWindow != null && equalizerWindow.Visible && !equalizerDragging && (equalizerSide == "left" || equalizerSide == "right")) {
            var top = mainTop;
            if (playlistWindow != null && playlistWindow.Visible && playlistSide == equalizerSide) top = playlistWindow.Bottom;
            equalizerWindow.Location = new Point(equalizerSide == "left" ? Left - equalizerWindow.Width : Right, top);
        }
    }

    /// <summary>
    /// Snaps within 24 pixels. A playlist is "top" when its bottom meets mainTop, and an equalizer
    /// is "bottom" when its top meets 234 scaled pixels below mainTop; both also need their left
    /// edges aligned with the main window.
    /// </summary>
    private string PanelDockSide(Player panel, bool eq)
    {
        if (panel == null) return "floating";
        var mainTop = Top + Pixels(playlistOffset);
        if (Math.Abs(panel.Left - Left) <= 24 && Math.Abs(eq ? panel.Top - (mainTop + Pixels(234)) : panel.Bottom - mainTop) <= 24) return eq ? "bottom" : "top";
        Player otherPanel = eq ? playlistWindow : equalizerWindow;
        var otherSide = eq ? playlistSide : equalizerSide;
        foreach (var horizontalSide in new[] { "left", "right" }) {
            var aboveTop = mainTop;
            // An equalizer beside a visible playlist on the same side is judged against the
            // playlist's bottom instead.
            if (eq && otherPanel != null && otherPanel.Visible && otherSide == horizontalSide) aboveTop = otherPanel.Bottom;
            if (Math.Abs(panel.Top - aboveTop) <= 24 && Math.Abs(horizontalSide == "left" ? panel.Right - Left : panel.Left - Right) <= 24) return horizontalSide;
        }
        return "floating";
    }

    private void Emit(object value)
    {
        lock (outputLock) {
            Console.WriteLine(json.Serialize(value));
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Wraps the value with the page's own id so the page can match it to its request.
    /// </summary>
    private void Reply(object id, object value)
    {
        view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { id, message = value }));
    }

    /// <summary>
    /// A null parent makes the main window, and otherwise the panel argument selects a playlist or
    /// equalizer panel.
    /// </summary>
    private Player(string[] args, Player parent = null, string panel = "playlist")
    {
        owner = parent ?? this;
        playlistOnly = parent != null && panel == "playlist";
        equalizerOnly = parent != null && panel == "equalizer";
        assets = Path.GetFullPath(args[0]); profile = Path.GetFullPath(args[1]); tab = args[2];
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "Drabetia Downloader · Reproductor MP3";
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.None;
        // 923 equals 464 + 459, one of the sizes nativeResize accepts for the default offset.
        ClientSize = new Size(549, playlistOnly ? 464 : equalizerOnly ? 234 : 923);
        StartPosition = FormStartPosition.Manual;
        var work = Screen.PrimaryScreen.WorkingArea;
        // Centers on the main player's size even for panels, whose location the caller overwrites
        // after construction.
        Location = new Point(work.Left + Math.Max(0, (work.Width - 549) / 2), work.Top + Math.Max(0, (work.Height - 923) / 2));
        BackColor = Color.FromArgb(17, 17, 17);
        view.Dock = DockStyle.Fill;
        Controls.Add(view);
        // Runs after the form is shown so that the handle exists for WebView2 and BeginInvoke.
        Shown += async (s, e) => await Initialize();
        // Only the main window forces its panels to really close; a panel closing leaves the main
        // window open.
        FormClosed += (s, e) => { if (!PanelOnly) { if (playlistWindow != null) { playlistWindow.exiting = true; playlistWindow.Close(); } if (equalizerWindow != null) { equalizerWindow.exiting = true; equalizerWindow.Close(); } } };
        // Without exiting set, the window is hidden and keeps its state for a later show.
        FormClosing += (s, e) => { if (!exiting) { e.Cancel = true; Hide(); } };
    }

    private async Task Initialize()
    {
        var options = new CoreWebView2EnvironmentOptions();
        // The debugging port is used only when it parses and falls within 1024–65535.
        if (int.TryParse(Environment.GetEnvironmentVariable("MILELIX_TEST_CDP"), out var port) && port >= 1024 && port <= 65535) options.AdditionalBrowserArguments = "--remote-debugging-port=" + port;
        if (Environment.GetEnvironmentVariable("MILELIX_TEST_DPR") == "2") options.AdditionalBrowserArguments += " --force-device-scale-factor=2";
        try {
            // The profile folder serves as the WebView2 user data folder.
            var environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.IsZoomControlEnabled = false;
            view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            view.CoreWebView2.SetVirtualHostNameToFolderMapping("milelix.local", assets, CoreWebView2HostResourceAccessKind.Deny);
            // Blocks every navigation except the exact document URL, including reloads with
            // another query.
            view.CoreWebView2.NavigationStarting += (s, e) => { if (e.Uri != DocumentUrl) e.Cancel = true; };
            view.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
            view.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            view.CoreWebView2.WebMessageReceived += (s, e) => {
                // Ignores messages whose source is not this window's own document.
                if (e.Source != DocumentUrl) return;
                Dictionary<string, object> message = null;
                // If parsing fails, message stays null, so the error goes to stdout as a notice
                // rather than back to the page.
                try { message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); HandleMessage(message); }
                catch (Exception error) { if (message != null && message.ContainsKey("id")) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { id = message["id"], error = error.Message })); else Emit(new { type = "notice", text = error.Message }); }
            };
            view.CoreWebView2.NavigationCompleted += (s, e) => {
                // A navigation cancelled above keeps the loaded page, so it is not a failure.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                // A load failure is fatal and closes the window. Only the main window reports
                // "ready" with its size and native handle.
                if (!e.IsSuccess) { Emit(new { type = "fatal", text = "No se pudo cargar el reproductor: " + e.WebErrorStatus }); exiting = true; Close(); }
                else if (!PanelOnly) Emit(new { type = "ready", width = Width, height = Height, handle = Handle.ToInt64(), popup = FormBorderStyle == FormBorderStyle.None });
            };
            view.CoreWebView2.Navigate(DocumentUrl);
            // Only the main window owns stdin, and the loop ends at end of input.
            if (!PanelOnly) await Task.Run(() => {
                string line;
                while ((line = Console.ReadLine()) != null) {
                    // Lines longer than the serializer's limit are skipped rather than parsed.
                    if (line.Length > json.MaxJsonLength) continue;
                    // Copies the line because the lambda would otherwise capture the shared loop
                    // variable, which is overwritten before it runs.
                    var data = line;
                    BeginInvoke(new Action(() => Receive(data)));
                }
                // End of input from the parent shuts the player down.
                BeginInvoke(new Action(() => { exiting = true; Close(); }));
            });
        } catch (Exception error) { Emit(new { type = "fatal", text = "WebView2 no disponible: " + error.Message }); exiting = true; Close(); }
    }

    /// <summary>
    /// Handles either a window command or a reply. A reply with no id looks up 0, which is never
    /// issued, so it is dropped.
    /// </summary>
    private void Receive(string line)
    {
        try {
            var message = json.Deserialize<Dictionary<string, object>>(line);
            if (message.ContainsKey("window")) {
                var operation = (string)message["window"];
                if (operation == "show") { Show(); WindowState = FormWindowState.Normal; Activate(); }
                else if (operation == "exit") { exiting = true; Close(); }
                return;
            }
            var request = message.ContainsKey("id") ? Convert.ToInt32(message["id"]) : 0;
            Tuple<Player, object> target;
            if (pending.TryGetValue(request, out target)) {
                pending.Remove(request);
                // Restores the page's original id before handing the reply back.
                message["id"] = target.Item2;
                // Replies for a panel that has since been disposed are discarded.
                if (!target.Item1.IsDisposed) target.Item1.view.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
            }
        } catch (Exception error) { Emit(new { type = "notice", text = error.Message }); }
    }

    /// <summary>
    /// Expects {id, message: {type, ...}}, and any type not matched below is forwarded to the
    /// parent.
    /// </summary>
    private void HandleMessage(Dictionary<string, object> m)
    {
        if (!m.ContainsKey("id") || !m.ContainsKey("message")) return;
        var id = m["id"];
        var body = m["message"] as Dictionary<string, object>;
        if (body == null) return;
        var type = body.ContainsKey("type") ? body["type"] as string : null;
        switch (type) {
            case "nativeFeatures": Reply(id, new { file = true, popup = true, playlist = true, equalizer = true, always = true, bounds = true, layout = true }); return;
            case "nativePlaylistLayout":
            case "nativeEqualizerLayout": {
                // Only the main window may create, show or hide panels.
                if (PanelOnly) throw new Exception("Control reservado al reproductor principal.");
                var equalizer = type == "nativeEqualizerLayout";
                var detached = Convert.ToBoolean(body["detached"]);
                var visible = Convert.ToBoolean(body["visible"]);
                var requested = Convert.ToInt32(body["height"]);
                if (equalizer ? requested != 234 : !ValidPlaylistHeight(requested)) throw new Exception("Panel no válido.");
                var detachedSide = body.ContainsKey("side") ? Convert.ToString(body["side"]) : "floating";
                if (detachedSide != "floating" && detachedSide != "left" && detachedSide != "right" && detachedSide != "top" && detachedSide != "bottom") throw new Exception("Acoplamiento no válido.");
                // Top is read only when left is present, and both must lie within ±32768.
                if (body.ContainsKey("left") && (Math.Abs(Convert.ToInt64(body["left"])) > 32768 || Math.Abs(Convert.ToInt64(body["top"])) > 32768)) throw new Exception("Posición no válida.");
                // The side is recorded before the panel is shown so the alignment below uses it.
                if (equalizer) equalizerSide = detachedSide; else playlistSide = detachedSide;
                var panel = equalizer ? equalizerWindow : playlistWindow;
                if (detached && visible) {
                    if (panel == null || panel.IsDisposed) {
                        // New panels get the same assets, profile and tab, with this window as
                        // owner.
                        panel = new Player(new[] { assets, profile, tab }, this, equalizer ? "equalizer" : "playlist");
                        if (equalizer) equalizerWindow = panel; else playlistWindow = panel;
                        panel.Location = new Point(body.ContainsKey("left") ? Convert.ToInt32(body["left"]) : Left,
                            body.ContainsKey("top") ? Convert.ToInt32(body["top"]) : Top + (equalizer ? Pixels(playlistOffset + 234) : -Pixels(requested)));
                        panel.ClientSize = new Size(Pixels(549), Pixels(requested));
                        panel.Show();
                    } else if (!panel.Visible) panel.Show();
                } else if (panel != null) panel.Hide();
                AlignDockedPanels();
                Reply(id, new { ok = true });
                return;
            }
            case "nativePlaylistBounds":
            case "nativeEqualizerBounds": {
                // Resolves through the owner so that panel pages can ask about themselves.
                Player panel = type == "nativeEqualizerBounds" ? owner.equalizerWindow : owner.playlistWindow;
                if (panel == null) throw new Exception("Panel no disponible.");
                Reply(id, new { left = panel.Left, top = panel.Top, width = panel.Width, height = panel.Height });
                return;
            }
            case "nativePlaylistMove":
            case "nativeEqualizerMove": {
                var equalizer = type == "nativeEqualizerMove";
                Player panel = equalizer ? owner.equalizerWindow : owner.playlistWindow;
                var left = Convert.ToInt32(body["left"]); var top = Convert.ToInt32(body["top"]);
                if (panel == null || Math.Abs(left) > 32768 || Math.Abs(top) > 32768) throw new Exception("Posición no válida.");
                // Marks the panel as dragging and floating so alignment leaves it where it was
                // put.
                if (equalizer) { owner.equalizerDragging = true; owner.equalizerSide = "floating"; }
                else { owner.playlistDragging = true; owner.playlistSide = "floating"; }
                panel.Location = new Point(left, top);
                Reply(id, new { ok = true });
                return;
            }
            case "nativePlaylistDock":
            case "nativeEqualizerDock": {
                var equalizer = type == "nativeEqualizerDock";
                Player panel = equalizer ? owner.equalizerWindow : owner.playlistWindow;
                // The side comes from the panel's current position, as decided by PanelDockSide.
                var side = owner.PanelDockSide(panel, equalizer);
                if (equalizer) { owner.equalizerDragging = false; owner.equalizerSide = side; }
                else { owner.playlistDragging = false; owner.playlistSide = side; }
                owner.AlignDockedPanels();
                Reply(id, new { docked = side != "floating", side = side });
                return;
            }
            case "nativeBounds": Reply(id, new { version = 1, kind = "popup", x = Left, y = Top, width = Width, height = Height, handle = Handle.ToInt64(), visible = Visible, state = WindowState.ToString() }); return;
            case "nativeResize": {
                var height = Convert.ToInt32(body["height"]);
                var history = body.ContainsKey("history") && Convert.ToBoolean(body["history"]);
                if (PanelOnly && history) throw new Exception("Panel reservado al reproductor principal.");
                var scale = body.ContainsKey("scale") ? Convert.ToDouble(body["scale"]) : 1;
                if (scale != 1 && scale != 0.75 && scale != 1.25 && scale != 0.5) throw new Exception("Escala no válida.");
                // Taken before playerScale changes, so the top shift uses the old pixel offset.
                var previousScaledOffset = Pixels(playlistOffset);
                // A panel may only change its scale and its own valid height, then asks the owner
                // to realign.
                if (PanelOnly) { if (equalizerOnly ? height != 234 : !ValidPlaylistHeight(height)) throw new Exception("Altura no válida."); playerScale = scale; ClientSize = new Size(Pixels(549), Pixels(height)); owner.AlignDockedPanels(); Reply(id, new { ok = true }); return; }
                if (height < 234 || height > 1572) throw new Exception("Tamaño no válido.");
                var requestedPlaylistOffset = body.ContainsKey("playlistOffset") ? Convert.ToInt32(body["playlistOffset"]) : playlistOffset;
                if (requestedPlaylistOffset != 0 && !ValidPlaylistHeight(requestedPlaylistOffset)) throw new Exception("Panel no válido.");
                // With offset 464, only 698, 923 or 932 are accepted.
                if (height != 234 + requestedPlaylistOffset && height != 459 + requestedPlaylistOffset && height != 468 + requestedPlaylistOffset) throw new Exception("Tamaño de panel no válido.");
                playerScale = scale;
                // Adds separately rounded parts so the window matches the panels' pixel heights.
                // At scale 0.75 with offset 464 and height 923, this gives 176 + 348 + 169 = 693,
                // whereas Pixels(923) = 692.
                var rasterHeight = body.ContainsKey("rasterPanels") && Convert.ToBoolean(body["rasterPanels"]) ? Pixels(234) + Pixels(requestedPlaylistOffset) + (height == 234 + requestedPlaylistOffset ? 0 : height == 468 + requestedPlaylistOffset ? Pixels(234) : Pixels(225)) : Pixels(height);
                // By default the top moves by the change in scaled offset so the main player stays
                // put. Going from 464 to 240 at scale 1 moves it down by 224.
                var top = body.ContainsKey("anchorMain") && !Convert.ToBoolean(body["anchorMain"]) ? Top : Top + previousScaledOffset - Pixels(requestedPlaylistOffset);
                playlistOffset = requestedPlaylistOffset;
                // The history view widens the window to 909 unscaled pixels.
                SetBounds(Left, top, Pixels(history ? 909 : 549), rasterHeight);
                AlignDockedPanels();
                Reply(id, new { ok = true });
                return;
            }
            case "nativeMove": {
                var left = Convert.ToInt32(body["left"]); var top = Convert.ToInt32(body["top"]);
                if (Math.Abs(left) > 32768 || Math.Abs(top) > 32768) throw new Exception("Posición no válida.");
                Location = new Point(left, top); AlignDockedPanels(); Reply(id, new { ok = true }); return;
            }
            case "nativeMinimize": WindowState = FormWindowState.Minimized; Reply(id, new { ok = true }); return;
            case "nativeClose":
                // Replies before closing, since the view is disposed once the main window closes.
                Reply(id, new { ok = true });
                if (!PanelOnly) { exiting = true; Close(); }
                else Hide();
                return;
            case "nativePick":
                using (var dialog = new OpenFileDialog { Filter = "MP3 (*.mp3)|*.mp3", Multiselect = true, CheckFileExists = true, Title = "Añadir MP3 locales" }) {
                    // A cancelled dialog answers with empty lists and forwards nothing.
                    if (dialog.ShowDialog(this) != DialogResult.OK) { Reply(id, new { files = new object[0], skipped = new object[0] }); return; }
                    // The chosen paths go to the parent as an import under a new id.
                    Forward(id, body, true, dialog.FileNames);
                }
                return;
        }
        Forward(id, body);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Expects exactly three arguments, the assets folder, the profile folder and the tab, and
        // otherwise exits silently.
        if (args.Length != 3) return;
        // -4 is the per-monitor v2 DPI awareness context. Systems without this entry point keep
        // their default.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
        // UTF-8 without a byte order mark keeps the first line free of a BOM prefix.
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Player(args));
    }
}
