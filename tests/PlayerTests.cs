/*
 * Drives the player process end to end. Each test launches it with mono and talks to it as its
 * parent, in JSON lines on stdin and stdout. It also acts as the player's pages over a loopback
 * TCP channel, whose port is passed in an environment variable. Host owns the process and a
 * background reader that queues stdout lines. Page opens one connection per page URL: it sends the
 * URL first, then numbered requests, reading one reply line for each. Ready discards the first
 * stdout line, so tests use it only when they don't inspect the ready message.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

// Each test starts Player.exe under mono as the parent program does, speaking JSON lines on its
// stdin and stdout, and plays the page over the WebView2 stand-in's page channel. The README runs
// them under xvfb-run; the minimise test starts a window manager of its own.
public class PlayerTests
{
    /// <summary>
    /// Attach appends a panel query such as &amp;playlist=1 to this address; the main window's page
    /// uses it bare.
    /// </summary>
    private const string Url = "https://milelix.local/music-native.html?tab=7";
    /// <summary>
    /// Four levels up from the test output folder; used as the working directory, so the relative
    /// Player.exe and stubs/assets paths resolve against it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>
    /// Owns one player process for the length of a using block; Dispose kills it if a test left it
    /// running.
    /// </summary>
    private sealed class Host : IDisposable
    {
        public readonly Process Process;
        /// <summary>
        /// Filled by the reader thread and marked complete when stdout ends, so Read can tell end
        /// of output apart from waiting.
        /// </summary>
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();
        private readonly int port;

        public Host(params string[] args)
        {
            // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
            // at once so the player can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            var start = new ProcessStartInfo("mono") { WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("src/bin/Debug/net48/Player.exe");
            // With no arguments the player gets an assets folder, a profile folder under the temp
            // path and the value 7; tests pass their own list to try missing assets or a short
            // argument list.
            foreach (var arg in args.Length > 0 ? args : new[] { "stubs/assets", Path.Combine(Path.GetTempPath(), "player-profile"), "7" }) start.ArgumentList.Add(arg);
            // The player learns the page channel's port from this variable.
            start.Environment["MILELIX_TEST_CDP"] = port.ToString();
            Process = Process.Start(start);
            // Reading on a background thread lets tests wait with a timeout; CompleteAdding after
            // end of stream makes later TryTake calls fail at once instead of waiting 20 seconds.
            new Thread(() => { string line; while ((line = Process.StandardOutput.ReadLine()) != null) output.Add(line); output.CompleteAdding(); }) { IsBackground = true }.Start();
        }

        // The next line on stdout, or null once it has ended.
        public JsonNode Read() => output.TryTake(out var line, 20000) ? JsonNode.Parse(line) : null;
        public void Write(string line) => Process.StandardInput.WriteLine(line);
        /// <summary>
        /// True only when no further stdout line arrives, either at end of stream or after 20
        /// seconds, and the process then exits within 20 seconds; a pending unread line makes it
        /// false.
        /// </summary>
        public bool Exited() => Read() == null && Process.WaitForExit(20000);
        public Page Attach(string panel = "") => new Page(port, Url + panel);
        /// <summary>
        /// Consumes the first stdout line, the ready message, before opening the main page.
        /// </summary>
        public Page Ready() { Read(); return Attach(); }
        public void Dispose() { if (!Process.HasExited) Process.Kill(); }
    }

    /// <summary>
    /// One connection acting as a single page; replies are read in order, one line per request, so
    /// a test reads each reply before expecting the next.
    /// </summary>
    private sealed class Page
    {
        private StreamReader reader;
        private StreamWriter writer;
        /// <summary>
        /// Last id used by Ask, counted per Page; it starts at 0, so the first request carries 1.
        /// </summary>
        private int id;

        // The channel closes a client whose document is not open yet, so it tries again.
        public Page(int port, string url)
        {
            // Up to 100 attempts, with a 100 ms pause after each failed one, before giving up with
            // a TimeoutException.
            for (var tries = 0; tries < 100; tries++, Thread.Sleep(100)) {
                try {
                    var stream = new TcpClient("127.0.0.1", port).GetStream();
                    stream.ReadTimeout = 20000;
                    reader = new StreamReader(stream);
                    writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                    // The first line names the page's URL. The nativeFeatures probe then confirms
                    // the page answers, since a closed connection reads back as null.
                    writer.WriteLine(url);
                    if (Ask("{\"type\":\"nativeFeatures\"}") != null) return;
                } catch (IOException) { } catch (SocketException) { }
            }
            throw new TimeoutException(url);
        }

        public void Send(string line) => writer.WriteLine(line);
        /// <summary>
        /// A closed stream makes ReadLine return null, which is parsed as the JSON literal null and
        /// so gives a null node.
        /// </summary>
        public JsonNode Read() => JsonNode.Parse(reader.ReadLine() ?? "null");
        /// <summary>
        /// Wraps the message in an envelope with a numeric id and returns the whole reply line.
        /// </summary>
        public JsonNode Ask(string message) { Send("{\"id\":" + ++id + ",\"message\":" + message + "}"); return Read(); }
        public JsonNode Answer(string message) => Ask(message)["message"];
        public string Error(string message) => (string)Ask(message)["error"];
        public string State() => (string)Answer("{\"type\":\"nativeBounds\"}")["state"];
        /// <summary>
        /// The window's own bounds carry x and y, while the panel bounds types carry left and top;
        /// both are formatted as "x,y WIDTHxHEIGHT".
        /// </summary>
        public string Bounds(string type = "nativeBounds") { var b = Answer("{\"type\":\"" + type + "\"}"); return type == "nativeBounds" ? $"{b["x"]},{b["y"]} {b["width"]}x{b["height"]}" : $"{b["left"]},{b["top"]} {b["width"]}x{b["height"]}"; }
    }

    /// <summary>
    /// A detached, visible playlist 464 high; tests send it from the main page before attaching the
    /// playlist page.
    /// </summary>
    private const string ShowPlaylist = "{\"type\":\"nativePlaylistLayout\",\"detached\":true,\"visible\":true,\"height\":464}";
    private static string Move(string type, int left, int top) => "{\"type\":\"" + type + "\",\"left\":" + left + ",\"top\":" + top + "}";

    [Fact]
    public void StartsReadyAndFailsWithoutThePageOrTheArguments()
    {
        using (var host = new Host()) {
            var ready = host.Read();
            // The handle varies per run, so it is copied from the reply itself; the rest of the
            // line must match exactly, field order included.
            Assert.Equal("{\"type\":\"ready\",\"width\":549,\"height\":923,\"handle\":" + ready["handle"] + ",\"popup\":true}", ready.ToJsonString());
            // A navigation away is cancelled, and the player stays with its page.
            var page = host.Attach();
            page.Send("https://milelix.local/elsewhere.html");
            Assert.NotNull(page.Answer("{\"type\":\"nativeFeatures\"}"));
            host.Write("{\"window\":\"exit\"}");
            Assert.True(host.Exited());
        }
        // An empty temporary folder used as the assets folder makes loading fail, which is
        // reported as a fatal line before the process exits.
        using (var host = new Host(Directory.CreateTempSubdirectory().FullName, Path.Combine(Path.GetTempPath(), "player-profile"), "7")) {
            Assert.StartsWith("{\"type\":\"fatal\",\"text\":\"No se pudo cargar el reproductor: ", host.Read().ToJsonString());
            Assert.True(host.Exited());
        }
        // With only two arguments the player exits without writing any line, since Exited needs
        // the next Read to find none.
        using (var host = new Host("stubs/assets", "7")) Assert.True(host.Exited());
    }

    [Fact]
    public void ParentExitsTheProcessAndABadLineGetsANotice()
    {
        using (var host = new Host()) {
            host.Read();
            // An unparseable line yields a notice and the process keeps running, as the exit
            // command that follows still works.
            host.Write("not json");
            Assert.Equal("notice", (string)host.Read()["type"]);
            host.Write("{\"window\":\"exit\"}");
            Assert.True(host.Exited());
        }
        using (var host = new Host()) {
            host.Read();
            // Closing stdin alone, without an exit command, ends the process.
            host.Process.StandardInput.Close();
            Assert.True(host.Exited());
        }
    }

    [Fact]
    public void RequestsGoToTheParentAndRepliesBackToTheAskingPage()
    {
        using var host = new Host();
        var main = host.Ready();
        // The page's own id may be a string. The parent sees a request with a separate id assigned
        // by the player, and the message as its body.
        main.Send("{\"id\":\"a\",\"message\":{\"type\":\"library\",\"q\":\"x\"}}");
        var request = host.Read();
        Assert.Equal("{\"type\":\"request\",\"id\":" + request["id"] + ",\"body\":{\"type\":\"library\",\"q\":\"x\"}}", request.ToJsonString());
        // A reply whose id no request holds is dropped: the page's next line is the answer to its
        // own request, not this one.
        host.Write("{\"id\":999,\"songs\":[0]}");
        host.Write("{\"id\":" + request["id"] + ",\"songs\":[1]}");
        // The reply keeps the parent's fields and swaps the player's id back to the page's id "a".
        Assert.Equal("{\"id\":\"a\",\"songs\":[1]}", main.Read().ToJsonString());
        main.Answer(ShowPlaylist);
        // A second page on the same channel; its request must come back to it and not to the main
        // page.
        var playlist = host.Attach("&playlist=1");
        playlist.Send("{\"id\":\"b\",\"message\":{\"type\":\"library\"}}");
        request = host.Read();
        Assert.Equal("request", (string)request["type"]);
        host.Write("{\"id\":" + request["id"] + ",\"songs\":[2]}");
        Assert.Equal("{\"id\":\"b\",\"songs\":[2]}", playlist.Read().ToJsonString());
    }

    [Fact]
    public void WindowControlsMoveMinimiseAndClose()
    {
        using var host = new Host();
        var main = host.Ready();
        Assert.Equal("{\"file\":true,\"popup\":true,\"playlist\":true,\"equalizer\":true,\"always\":true,\"bounds\":true,\"layout\":true}", main.Answer("{\"type\":\"nativeFeatures\"}").ToJsonString());
        // A far off-screen position is refused with an error; the valid move that follows keeps
        // the 549x923 size.
        Assert.Equal("Posición no válida.", main.Error(Move("nativeMove", 40000, 0)));
        main.Answer(Move("nativeMove", 40, 30));
        Assert.Equal("40,30 549x923", main.Bounds());
        // Minimising is a window manager's work: it takes the window from the moment it is up.
        var windowManager = Process.Start("openbox");
        try {
            // Retried until a minimise both reports ok and leaves the state Minimized, failing
            // after 100 tries; State is asked only once ok is true.
            for (var tries = 0; !(bool)main.Answer("{\"type\":\"nativeMinimize\"}")["ok"] || main.State() != "Minimized"; tries++, Thread.Sleep(100)) Assert.True(tries < 100);
            // The show command comes from the parent over stdin, not from the page.
            host.Write("{\"window\":\"show\"}");
            for (var tries = 0; main.State() != "Normal"; tries++, Thread.Sleep(100)) Assert.True(tries < 100);
        } finally { windowManager.Kill(); }
        main.Answer("{\"type\":\"nativeEqualizerLayout\",\"detached\":true,\"visible\":true,\"height\":234}");
        var equalizer = host.Attach("&equalizer=1");
        // Closing a panel only hides it: its page still answers and reports visible false, while
        // closing the main window ends the process.
        equalizer.Answer("{\"type\":\"nativeClose\"}");
        Assert.False((bool)equalizer.Answer("{\"type\":\"nativeBounds\"}")["visible"]);
        Assert.True((bool)main.Answer("{\"type\":\"nativeClose\"}")["ok"]);
        Assert.True(host.Exited());
    }

    [Fact]
    public void ResizeKeepsTheGridScaleAndAnchor()
    {
        using var host = new Host();
        var main = host.Ready();
        main.Answer(Move("nativeMove", 100, 400));
        // The widths 412 and the height 692 below match 549 and 923 times 0.75, rounded; with
        // rasterPanels the heights come out as 700 for 932 and 693 for 923.
        main.Answer("{\"type\":\"nativeResize\",\"height\":932,\"scale\":0.75,\"rasterPanels\":true}");
        // The top moves from 400 to 516 and stays there across the later resizes at this scale.
        Assert.Equal("100,516 412x700", main.Bounds());
        main.Answer("{\"type\":\"nativeResize\",\"height\":923,\"scale\":0.75,\"rasterPanels\":true}");
        Assert.Equal("100,516 412x693", main.Bounds());
        main.Answer("{\"type\":\"nativeResize\",\"height\":923,\"scale\":0.75}");
        Assert.Equal("100,516 412x692", main.Bounds());
        // With a playlistOffset and history, the window grows to 909x714 and its top moves to 384.
        main.Answer("{\"type\":\"nativeResize\",\"height\":714,\"playlistOffset\":480,\"history\":true}");
        Assert.Equal("100,384 909x714", main.Bounds());
        // With anchorMain false the top stays at 384 while the height drops to 234.
        main.Answer("{\"type\":\"nativeResize\",\"height\":234,\"playlistOffset\":0,\"anchorMain\":false}");
        Assert.Equal("100,384 549x234", main.Bounds());
        // Invalid resizes come back as error strings, and each of the four cases below gets a
        // different message.
        Assert.Equal("Tamaño de panel no válido.", main.Error("{\"type\":\"nativeResize\",\"height\":250}"));
        Assert.Equal("Panel no válido.", main.Error("{\"type\":\"nativeResize\",\"height\":484,\"playlistOffset\":250}"));
        Assert.Equal("Tamaño no válido.", main.Error("{\"type\":\"nativeResize\",\"height\":100}"));
        Assert.Equal("Escala no válida.", main.Error("{\"type\":\"nativeResize\",\"height\":234,\"scale\":2}"));
        main.Answer(ShowPlaylist);
        var playlist = host.Attach("&playlist=1");
        playlist.Answer("{\"type\":\"nativeResize\",\"height\":480,\"scale\":0.5}");
        // 275x240 matches 549 and 480 halved, with 274.5 rounded up.
        Assert.Equal("275x240", playlist.Bounds().Split(' ')[1]);
        Assert.Equal("Altura no válida.", playlist.Error("{\"type\":\"nativeResize\",\"height\":470}"));
        // History is accepted only from the main window's page.
        Assert.Equal("Panel reservado al reproductor principal.", playlist.Error("{\"type\":\"nativeResize\",\"height\":480,\"history\":true}"));
    }

    [Fact]
    public void PanelsOpenHideDockAndFollowTheMainWindow()
    {
        using var host = new Host();
        var main = host.Ready();
        main.Answer(Move("nativeMove", 700, 136));
        main.Answer("{\"type\":\"nativeResize\",\"height\":234,\"playlistOffset\":0}");
        main.Answer(ShowPlaylist);
        main.Answer("{\"type\":\"nativeEqualizerLayout\",\"detached\":true,\"visible\":true,\"height\":234}");
        Assert.Equal("700,136 549x464", main.Bounds("nativePlaylistBounds"));
        Assert.Equal("700,834 549x234", main.Bounds("nativeEqualizerBounds"));
        // The equalizer layout rejects a height of 240, where 234 was accepted.
        Assert.Equal("Panel no válido.", main.Error("{\"type\":\"nativeEqualizerLayout\",\"detached\":true,\"visible\":true,\"height\":240}"));
        var playlist = host.Attach("&playlist=1");
        var equalizer = host.Attach("&equalizer=1");
        // Layout messages from a panel page are refused.
        Assert.Equal("Control reservado al reproductor principal.", playlist.Error(ShowPlaylist));
        playlist.Answer(Move("nativePlaylistMove", 140, 610));
        // Moving the playlist near the main window's left side docks it there.
        Assert.Equal("{\"docked\":true,\"side\":\"left\"}", playlist.Answer("{\"type\":\"nativePlaylistDock\"}").ToJsonString());
        equalizer.Answer(Move("nativeEqualizerMove", 160, 1070));
        Assert.Equal("left", (string)equalizer.Answer("{\"type\":\"nativeEqualizerDock\"}")["side"]);
        // Docking snaps the equalizer from the requested 160,1070 to 151,1064.
        Assert.Equal("151,1064 549x234", equalizer.Bounds("nativeEqualizerBounds"));
        main.Answer(Move("nativeMove", 750, 200));
        // After the main window moves to 750,200, 201 is 750 minus the 549 width and 664 is 200
        // plus the playlist's 464 height, so the docked panels followed it.
        Assert.Equal("201,200 549x464", main.Bounds("nativePlaylistBounds"));
        Assert.Equal("201,664 549x234", main.Bounds("nativeEqualizerBounds"));
        equalizer.Answer(Move("nativeEqualizerMove", 1290, 210));
        Assert.Equal("right", (string)equalizer.Answer("{\"type\":\"nativeEqualizerDock\"}")["side"]);
        // 1299 is 750 plus 549, the main window's right edge.
        Assert.Equal("1299,200 549x234", main.Bounds("nativeEqualizerBounds"));
        equalizer.Answer(Move("nativeEqualizerMove", 755, 439));
        Assert.Equal("bottom", (string)equalizer.Answer("{\"type\":\"nativeEqualizerDock\"}")["side"]);
        playlist.Answer(Move("nativePlaylistMove", 745, -267));
        Assert.Equal("top", (string)playlist.Answer("{\"type\":\"nativePlaylistDock\"}")["side"]);
        // Far from the main window the playlist undocks and reports floating.
        playlist.Answer(Move("nativePlaylistMove", 0, 0));
        Assert.Equal("{\"docked\":false,\"side\":\"floating\"}", playlist.Answer("{\"type\":\"nativePlaylistDock\"}").ToJsonString());
        // Turning detached off hides the playlist window; sending ShowPlaylist again shows it.
        main.Answer("{\"type\":\"nativePlaylistLayout\",\"detached\":false,\"visible\":true,\"height\":464}");
        Assert.False((bool)playlist.Answer("{\"type\":\"nativeBounds\"}")["visible"]);
        main.Answer(ShowPlaylist);
        Assert.True((bool)playlist.Answer("{\"type\":\"nativeBounds\"}")["visible"]);
    }

    [Fact]
    public void PickSendsTheChosenFilesToTheParentOrCancels()
    {
        using var host = new Host();
        var main = host.Ready();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var files = new[] { Path.Combine(folder, "a.mp3"), Path.Combine(folder, "b c.mp3") };
        // Empty files are enough for the picker; the space in the second name checks quoting on
        // the way in and the way out.
        foreach (var file in files) File.WriteAllText(file, "");
        main.Send("{\"id\":\"k\",\"message\":{\"type\":\"nativePick\"}}");
        // Typing both quoted paths selects two files at once, and Return accepts them.
        Dialog(new[] { "type", "--delay", "20", "\"" + files[0] + "\" \"" + files[1] + "\"" }, new[] { "key", "Return" });
        var import = host.Read();
        // The parent gets an import request with the paths in the order typed and an id of its
        // own.
        Assert.Equal("{\"type\":\"import\",\"id\":" + import["id"] + ",\"files\":" + new JsonArray(files[0], files[1]).ToJsonString() + "}", import.ToJsonString());
        host.Write("{\"id\":" + import["id"] + ",\"files\":[\"a\"],\"skipped\":[]}");
        Assert.Equal("{\"id\":\"k\",\"files\":[\"a\"],\"skipped\":[]}", main.Read().ToJsonString());
        main.Send("{\"id\":\"c\",\"message\":{\"type\":\"nativePick\"}}");
        Dialog(new[] { "key", "Escape" });
        // A cancelled dialog is answered by the player itself, wrapped in message with empty
        // lists.
        Assert.Equal("{\"id\":\"c\",\"message\":{\"files\":[],\"skipped\":[]}}", main.Read().ToJsonString());
        main.Send("{\"id\":\"d\",\"message\":{\"type\":\"library\"}}");
        // The next parent line is this request, so no import was sent for the cancelled pick.
        Assert.Equal("request", (string)host.Read()["type"]);
    }

    // Waits for the MP3 dialog, then types into it as a user would.
    private static void Dialog(params string[][] keys)
    {
        // The search-and-focus step runs once before the key steps so that keys reach the dialog;
        // every xdotool call must finish within 20 seconds.
        foreach (var args in keys.Prepend(new[] { "search", "--sync", "--name", "MP3 locales", "windowfocus", "--sync" })) {
            using var xdotool = Process.Start("xdotool", args);
            Assert.True(xdotool.WaitForExit(20000));
        }
    }
}
