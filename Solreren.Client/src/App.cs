/*
 * Runs the client: reads command-line flags, opens the Raylib window, then loops once per frame
 * until the window closes or Quit is set. Each pass first calls Pump, which runs work queued by
 * background connect tasks and routes server messages, and then draws the current IScreen, the
 * server notice and the status line. Connecting happens on a pooled task, but every change to Net
 * and Screen is queued back through _onMain, so only the loop thread touches them. Faults are
 * written out through Diag, and three faulting frames in a row switch to a CrashScreen.
 */
using System.Collections.Concurrent;
using Rl = Raylib_cs.Raylib;
using Raylib_cs;
using Solreren.Client.Render;
using Solreren.Client.Screens;
using Velopack;

namespace Solreren.Client;

/// <summary>
/// Frame is called once per loop pass between BeginDrawing and EndDrawing; OnMessage has an empty
/// default body and is called by Route after App's own handling.
/// </summary>
public interface IScreen { void Frame(); void OnMessage(Protocol.Msg m) { } }

public sealed class App
{
    public readonly ClientSettings Settings = ClientSettings.Load();
    public Connection? Net;
    public IScreen Screen;
    public string Status = "";
    private double _noticeUntil;
    private bool _noticeSlim;
    public string Notice = "";         // the latest server notice
    public Color StatusColor = Theme.Dim;
    public string? User;
    public Protocol.CharacterSummary[] Characters = [];
    public Protocol.CharacterSummary[] Heirs = [];
    public Protocol.CreateOptions? Options;
    public Protocol.PartyMsg? Party;
    public Protocol.HealCallsMsg? Calls;
    public NotesWindow? NotesWin;                      // opened when the server sends release notes
    public readonly Dictionary<string, string> Args;
    public bool Quit;
    public bool Auto => Args.ContainsKey("auto");

    public App(string[] args)
    {
        // Flags are "--name value"; a flag at the end or followed by another flag gets "true". For
        // example "--server host --auto" gives server=host and auto=true. Words that are not flags
        // and not taken as values are ignored, and a repeated flag keeps its last value.
        Args = new();
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--"))
            {
                string k = args[i][2..];
                string v = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
                Args[k] = v;
            }
        // Settings.Server is always replaced here, with --server when given and PublicServer
        // otherwise.
        Settings.Server = Args.TryGetValue("server", out var s) ? s : ClientSettings.PublicServer;
        if (Args.TryGetValue("user", out var u)) Settings.User = u;
    }

    public void Run()
    {
        int w = 1280, h = 800;
        // "--size 1600x900" gives a 1600 by 800 window; any value that does not split into exactly
        // two parts keeps 1280 by 800.
        if (Args.TryGetValue("size", out var size))
        {
            var p = size.Split('x');
            if (p.Length == 2) { w = int.Parse(p[0]); h = int.Parse(p[1]); }
        }
        Rl.SetTraceLogLevel(TraceLogLevel.Warning);
        Rl.SetConfigFlags(ConfigFlags.VSyncHint | ConfigFlags.Msaa4xHint | ConfigFlags.ResizableWindow);
        Rl.InitWindow(w, h, "Solreren");
        // Window icon: set before the first frame, so the window never shows a generic one.
        string iconPath = Path.Combine(AppContext.BaseDirectory, "art", "icon", "solreren.png");
        if (File.Exists(iconPath))
        {
            var icon = Rl.LoadImage(iconPath);
            Rl.SetWindowIcon(icon);
            Rl.UnloadImage(icon);
        }
        Rl.SetWindowMinSize(960, 600);
        // With no exit key, Escape does not close the window.
        Rl.SetExitKey(KeyboardKey.Null);
        Rl.SetTargetFPS(60);
        Ui.LoadFont();

        // When several of these flags are given, only the first match in this order applies.
        Screen = Args.ContainsKey("bestiary") ? new BestiaryShots(this)
               : Args.ContainsKey("figures") ? new FigureGallery(this)
               : Args.ContainsKey("notes") ? new NotesPreview(this)
               : Args.ContainsKey("ground") ? GroundPreview.Make(this)
               : new LoginScreen(this);

        Diag.Note($"started, version {Updater.Version}, {Diag.Os}, window {w}x{h}");
        int consecutiveFaults = 0;
        while (!Rl.WindowShouldClose() && !Quit)
        {
            // Pump runs before drawing, so a screen swapped in by a message draws in the same
            // frame.
            try { Pump(); }
            catch (Exception ex) { Fault(ex, "reading the server's messages"); }

            Rl.BeginDrawing();
            try
            {
                Rl.ClearBackground(Theme.Back);
                Ui.MouseTaken = false;                          // each frame starts with the button free
                if (In.Pressed(KeyboardKey.F1) && Screen is not TownScreen)    // player's guide, on every screen but town
                {
                    // On the delve screen only a failure to open the guide is shown; a success
                    // message is not.
                    var (text, err) = Guide.Open();
                    if (Screen is DelveScreen d) { if (err) d.Note(text); }
                    else Say(text, err);
                }
                Screen.Frame();
                DrawNotice();
                if (Status.Length > 0 && Screen is not TownScreen and not DelveScreen)
                    Ui.TextCentered(Status, Rl.GetScreenWidth() / 2f, Rl.GetScreenHeight() - 40, 18, StatusColor);
                // The count only grows across frames that fault back to back; one clean frame
                // resets it.
                consecutiveFaults = 0;
            }
            catch (Exception ex)
            {
                // A bad frame must not keep the client from drawing again next frame.
                ResetDrawing();
                // The screen's name is read before any swap, so the report names the screen that
                // faulted.
                string where = Screen.GetType().Name;
                Fault(ex, where);
                // Once a CrashScreen is showing, further faults are reported but never replace it.
                if (++consecutiveFaults >= 3 && Screen is not CrashScreen)
                { Screen = new CrashScreen(this, ex, where); consecutiveFaults = 0; }
            }
            finally
            {
                // In the finally block, every BeginDrawing gets its EndDrawing, and script key
                // presses are cleared even after a fault.
                Rl.EndDrawing();
                In.EndFrame();
            }
        }
        Net?.Dispose();
        Art.Unload();
        Ui.UnloadFont();
        Rl.CloseWindow();
    }

    /// <summary>Server notices stay on screen for a while; clicking the box shrinks it to its
    /// first sentence.</summary>
    private void DrawNotice()
    {
        if (Notice.Length == 0) return;
        // A notice that has outlived its time is cleared here rather than when it arrives.
        if (Rl.GetTime() > _noticeUntil) { Notice = ""; return; }
        float w = Rl.GetScreenWidth(), boxW = Math.Min(760, w - 40), x = (w - boxW) / 2;
        if (_noticeSlim)
        {
            // The slim title runs up to and including the first ". ": "Restart soon. Save now."
            // becomes "Restart soon."; without such a break the whole text is kept.
            int cut = Notice.IndexOf(". ", StringComparison.Ordinal);
            string title = cut > 0 ? Notice[..(cut + 1)] : Notice;
            float tw = Ui.Measure(title, 16).X + 28;
            var slim = new Rectangle((w - tw) / 2, 8, tw, 26);
            Rl.DrawRectangleRec(slim, new Color(44, 34, 22, 230));
            Rl.DrawRectangleLinesEx(slim, 1, Theme.Gold);
            Ui.TextCentered(title, w / 2, slim.Y + 4, 16, Theme.Gold);
            if (Rl.CheckCollisionPointRec(In.Mouse, slim)) Ui.MouseTaken = true;
            return;
        }
        // The first pass measures without drawing; the box is that height plus 46, which covers
        // the 28-pixel text offset and an 18-pixel bottom margin.
        float textH = Ui.Wrapped(Notice, 0, 0, boxW - 40, 18, Theme.Ink, draw: false);
        var box = new Rectangle(x, 14, boxW, textH + 46);
        Ui.Panel(box, new Color(44, 34, 22, 245));
        Rl.DrawRectangleLinesEx(box, 2, Theme.Gold);
        Ui.Text("From the server", x + 20, box.Y + 8, 14, Theme.Gold);
        Ui.Wrapped(Notice, x + 20, box.Y + 28, boxW - 40, 18, Theme.Ink);
        if (Rl.CheckCollisionPointRec(In.Mouse, box))
        {
            Ui.MouseTaken = true;
            // Once clicked, the box stays slim until Route resets _noticeSlim for a later notice.
            if (In.Click) _noticeSlim = true;
        }
    }

    public void Say(string text, bool bad = false)
    {
        Status = text;
        StatusColor = bad ? Theme.Bad : Theme.Dim;
        // Empty text clears the status line without writing a log note.
        if (text.Length > 0) Diag.Note((bad ? "[said, bad] " : "[said] ") + text);
    }

    /// <summary>Writes an error report, and when signed in also sends it to the server.</summary>
    private void Fault(Exception ex, string where)
    {
        string file = Diag.Write("error", ex, null, where);
        // Without a written file nothing is sent; a report is only sent when the connection is
        // open and a user is signed in.
        if (file is null) return;
        if (Net is { Open: true } && User is not null) Diag.SendFile(file, Send);
    }

    /// <summary>Resets Raylib's clip, shader, blend and matrix state after a faulting frame,
    /// so a bad draw cannot blank out everything drawn after it.</summary>
    private static void ResetDrawing()
    {
        // The empty catch keeps a failure while resetting from escaping the fault handler.
        try
        {
            Rl.EndScissorMode();
            Rl.EndShaderMode();
            Rl.EndBlendMode();
            Raylib_cs.Rlgl.DrawRenderBatchActive();
            Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.Projection);
            Raylib_cs.Rlgl.LoadIdentity();
            // Top 0 and bottom equal to the render height give y-down pixel coordinates matching
            // the render size.
            Raylib_cs.Rlgl.Ortho(0, Rl.GetRenderWidth(), Rl.GetRenderHeight(), 0, 0, 1);
            Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.ModelView);
            Raylib_cs.Rlgl.LoadIdentity();
            Raylib_cs.Rlgl.DisableDepthTest();
        }
        catch { }
    }

    // ----- network: the main thread owns the connection -----
    private readonly ConcurrentQueue<Action> _onMain = new();
    private bool _connecting;
    private double _lastPing;

    public void Connect(string server, string user, string password, bool register, string? invite = null, string? code = null)
    {
        // While a connect is in flight, further calls are ignored.
        if (_connecting) return;
        // A blank login code is sent as null, and any other code is trimmed.
        Protocol.Msg ask = register ? new Protocol.Register(user, password, invite) : new Protocol.Login(user, password, string.IsNullOrWhiteSpace(code) ? null : code.Trim());
        // The server and user are saved before connecting, so they are kept even if the connect
        // fails.
        Settings.Server = server; Settings.User = user; Settings.Save();
        // An open connection to the same server is reused instead of reconnecting.
        if (Net is { Open: true } && Net.Server == server) { Net.Send(ask); Say(register ? "Registering..." : "Logging in..."); return; }
        _connecting = true;
        Say("Connecting...");
        Net?.Dispose(); Net = null;
        _ = Task.Run(async () =>
        {
            // The background task only queues actions; the connection is stored and the request
            // sent on the loop thread.
            try { Diag.Note("[connecting] " + server); var conn = await Connection.OpenAsync(server); _onMain.Enqueue(() => { _connecting = false; Net = conn; Net.Send(ask); Say(register ? "Registering..." : "Logging in..."); }); }
            catch (Exception ex) { _onMain.Enqueue(() => { _connecting = false; Say($"Could not reach {server}: {ex.Message}", bad: true); }); }
        });
    }

    /// <summary>
    /// Text of a "version" refusal, repeated in the later sign-in message.
    /// </summary>
    public string? Outdated;
    public void Send(Protocol.Msg m) => Net?.Send(m);

    private void Pump()
    {
        while (_onMain.TryDequeue(out var a)) a();
        if (Net is null) return;
        // Sends a ping with the current UTC ticks once more than 5 seconds of window time have
        // passed.
        if (Rl.GetTime() - _lastPing > 5) { _lastPing = Rl.GetTime(); Net.Send(new Protocol.Ping(DateTime.UtcNow.Ticks)); }
        while (Net.Inbox.TryDequeue(out var m))
        {
            // During a delve an away notice is dropped; once the delve is finished, a new scene,
            // character list or away notice waits with the delve screen.
            if (Screen is DelveScreen { Finished: false } && m is Protocol.AwayMsg) continue;
            // After a finished delve, the character lists are still updated at once, but the
            // message goes to the delve screen instead of Route.
            var holdForDelve = Screen is DelveScreen { Finished: true } && m is Protocol.Characters or Protocol.EnterScene or Protocol.AwayMsg;
            if (holdForDelve && m is Protocol.Characters c) { Characters = c.List; Heirs = c.Heirs ?? []; }
            if (holdForDelve) ((DelveScreen)Screen!).Hold(m);
            else { var before = Screen; Route(m); if (before != Screen) Diag.Note("[screen] " + before?.GetType().Name + " -> " + Screen!.GetType().Name); }
        }
        // A close is only handled after the inbox has drained, so messages received before it are
        // still routed.
        if (Net.Closed is { } why)
        {
            Diag.Note("[connection closed] " + why);
            Net.Dispose(); Net = null; User = null;
            Screen = new LoginScreen(this);
            Say(why, bad: true);
        }
    }

    /// <summary>Handles one server message, then hands it to the current screen.</summary>
    public void Route(Protocol.Msg m)
    {
        switch (m)
        {
            case Protocol.LoggedIn li:
                User = li.User; Diag.Note("[signed in] as " + li.User);
                Diag.SendWaiting(Send, 5);   // reports from earlier sessions go out now
                if (Outdated is not null) Say($"Logged in as {li.User}. {Outdated}", bad: true);
                else Say($"Logged in as {li.User}.");
                break;
            case Protocol.Characters chars:
                Characters = chars.List; Heirs = chars.Heirs ?? [];
                // A repeated Characters message keeps the existing CharactersScreen; in auto mode
                // it advances a step.
                if (Screen is not CharactersScreen) Screen = new CharactersScreen(this);
                if (Auto && Screen is CharactersScreen cs) cs.AutoStep();
                break;
            case Protocol.CreateOptions co:
                Options = co; break;
            case Protocol.EnterScene es:
                Status = "";
                // Each EnterScene builds a new TownScreen, unlike away and delve messages, which
                // keep a screen of the same type.
                Screen = new TownScreen(this, es);
                break;
            case Protocol.AwayMsg:
                Status = "";
                if (Screen is not AwayScreen) Screen = new AwayScreen(this);
                break;
            case Protocol.DelveMsg:
                Status = "";
                if (Screen is not DelveScreen) Screen = new DelveScreen(this);
                break;
            case Protocol.ReportTaken rt:
                if (rt.Kept) Diag.Taken(rt.Ref);
                // Only references starting with "player-" are shown; a report that was not kept is
                // shown as bad.
                if (rt.Ref.StartsWith("player-", StringComparison.Ordinal))
                    Say(rt.Text, bad: !rt.Kept);
                break;
            case Protocol.Error err:
                Diag.Note("[server refused] " + err.Code + ": " + err.Text);
                // Both codes start an update check with different flags, and every refusal is
                // shown as a bad status.
                if (err.Code == "version") { Outdated = err.Text; Updater.Check(false, false); }
                if (err.Code == "update") Updater.Check(true, true);
                Say(err.Text, bad: true); break;
            case Protocol.PartyMsg pm:
                Party = pm;
                break;
            case Protocol.HealCallsMsg hc:
            {
                Calls = hc;
                break;
            }
            case Protocol.ReleaseNotesMsg rn:
                (NotesWin ??= new NotesWindow(this)).Show(rn);
                break;
            case Protocol.Chat { Kind: "server" } c:
            {
                // A restart countdown stays slim once put away, but comes back to full size at
                // 5 minutes and at 1; any other notice shows at full size.
                bool isRestart = c.Text.StartsWith("The server will restart in ", StringComparison.Ordinal);
                int mins = -1;
                if (isRestart)
                {
                    // Skips the 27 characters of the restart prefix. "The server will restart in 5
                    // minutes." leaves "5 minutes.", the space is at 1, and mins becomes 5. With
                    // no space the slice is empty, TryParse fails and mins becomes 0.
                    var rest = c.Text.AsSpan(27);
                    int cut = rest.IndexOf(' ');
                    int.TryParse(rest[..Math.Max(0, cut)], out mins);
                }
                if (Notice.Length == 0 || !isRestart || mins == 1 || mins == 5) _noticeSlim = false;
                // Restart notices stay for 150 seconds and others for 180.
                Notice = c.Text; _noticeUntil = Rl.GetTime() + (isRestart ? 150 : 180);
                Diag.Note("[server notice] " + c.Text);
                break;
            }
        }
        // The screen gets every routed message after the switch, so a screen created just above
        // sees the message that created it.
        Screen.OnMessage(m);
    }
}
