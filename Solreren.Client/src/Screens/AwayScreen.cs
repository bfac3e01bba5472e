using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;

namespace Solreren.Client.Screens;

/// <summary>
/// The screen you are handed back to when the game steps out while you are away: a journey, a lost quest, a
/// disaster at home, a door you started going through — and the moment it puts somebody in a gaol. The
/// server knows how long it went on for by hours already; this only reads it out, and at the end of the road
/// there may be a question to answer, and then the door to the ground.
/// </summary>
public sealed class AwayScreen : IScreen
{
    private readonly App _app;
    private AwayInfo? _away;
    private float _scroll;
    private double? _start;   // taken at the first frame: building the screen makes no Raylib call
    private string? _shot;
    private readonly WorldMapWindow _world;

    public AwayScreen(App app)
    {
        _app = app; _world = new WorldMapWindow(app);
        // The script runs from 0.5 s after the first frame, and "wait:N" adds N seconds. For
        // example, "shot:a.png;wait:2;answer:1" shoots at 0.5 s and answers at 2.6 s.
        if (app.Args.Remove("awayscript", out var script))
        {
            double t = 0.5;
            foreach (var part in script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var c = part.Split(':');
                if (c[0] == "wait") { t += double.Parse(c[1], System.Globalization.CultureInfo.InvariantCulture); continue; }
                _script.Add((t, part));
                t += 0.1;   // one line a frame, so the earlier ones have changed the picture before the next is read off it
            }
        }
    }

    public void OnMessage(Msg m)
    {
        // A new road lets go of any held choices at once.
        if (m is AwayMsg am) { _away = am.Away; _sent = false; }
        else if (m is WorldMapMsg w) _world.Take(w.Map);
    }
    private readonly List<(double At, string Line)> _script = new();

    private static readonly Color Back = new(7, 16, 34, 245), Edge = new(96, 196, 255, 255),
        EdgeDim = new(42, 92, 140, 255), Text = new(222, 236, 255, 255), Dim = new(132, 162, 204, 255),
        Faint = new(84, 110, 150, 255), Cyan = new(118, 214, 255, 255);

    public void Frame()
    {
        RunScript();
        // If no new road comes, held choices are released five seconds after the answer.
        if (_sent && Raylib.GetTime() - _sentAt > 5) _sent = false;
        int w = Raylib.GetScreenWidth(), h = Raylib.GetScreenHeight();
        Raylib.ClearBackground(new Color(10, 12, 20, 255));
        if (_world.Open)
        {
            // The world map owns the screen for as long as it is open: the log and the notice stand behind
            // it, where they are read again on the way back out.
            _world.Keys();
            _world.Draw(w, h);
            // The batch is flushed first so this frame's drawing is in the screenshot. A shot due
            // while the map is open is taken here.
            if (_shot != null) { Rlgl.DrawRenderBatchActive(); Raylib.TakeScreenshot(_shot); _shot = null; }
            return;
        }
        // O only opens the map here. While the map is open, it reads its own keys.
        if (In.Pressed(KeyboardKey.O)) _world.Toggle();

        // The panel is at most 900×740, keeping at least 30 px of margin at each side and 25 px at
        // top and bottom.
        float pw = MathF.Min(900, w - 60), ph = MathF.Min(740, h - 50);
        var panel = new Rectangle((w - pw) / 2, (h - ph) / 2, pw, ph);
        Raylib.DrawRectangleRec(panel, Back);
        Raylib.DrawRectangleLinesEx(panel, 2, Edge);
        Raylib.DrawRectangleLinesEx(new(panel.X + 5, panel.Y + 5, panel.Width - 10, panel.Height - 10), 1, EdgeDim);
        float x = panel.X + 28, cw = panel.Width - 56, y = panel.Y + 20;
        bool journey = _away?.Kind == "journey";
        // A door's header comes from the start of its phase. A missing or unknown kind reads as a
        // quest.
        Ui.Text(_away?.Kind == "captive" ? "[ CAPTIVE ]" : _away?.Kind == "war" ? "[ AT WAR ]" : journey ? "[ JOURNEY ]"
            : _away?.Kind == "door" ? _away.Phase.StartsWith("At the mouth") ? "[ DUNGEON ]" : _away.Phase.StartsWith("In the gaol") ? "[ GAOL ]" : "[ THE PLACE ]" : "[ QUEST ]", x, y, 18, Cyan);
        var a = _away;
        // Until the first away message arrives, only a placeholder and the buttons show.
        if (a == null) { Ui.Text("…", x, y + 40, 20, Dim); Buttons(panel); return; }
        string when = $"{a.Name} · {a.Date}";
        Ui.Text(when, panel.X + panel.Width - 28 - Ui.Measure(when, 15).X, y + 2, 15, Dim);
        y += 34;
        Ui.Text(a.Quest, x, y, 26, Text); y += 34;
        if (a.Text.Length > 0) y += Ui.Wrapped(a.Text, x, y, cw, 15, Dim, true) + 10;
        Ui.Text(a.Phase, x, y, 17, Cyan);
        // For a captive, 1 day or less reads as "nearly out". For the rest, 0 or less reads as
        // "today".
        string left = a.Kind == "captive"
            ? (a.DaysLeft <= 1 ? "their patience is nearly out" : $"their patience: {a.DaysLeft} days")
            : a.DaysLeft <= 0 ? "today" : a.DaysLeft == 1 ? "1 day to go" : $"{a.DaysLeft} days to go";
        Ui.Text(left, x + cw - Ui.Measure(left, 15).X, y + 2, 15, Dim);
        y += 26;
        Raylib.DrawRectangle((int)x, (int)y, (int)cw, 14, new(10, 22, 44, 255));
        // Progress is clamped so the bar never runs past its frame.
        Raylib.DrawRectangle((int)x, (int)y, (int)(cw * Math.Clamp(a.Progress, 0, 1)), 14, new(60, 150, 220, 255));
        Raylib.DrawRectangleLinesEx(new(x, y, cw, 14), 1, EdgeDim);
        y += 26;
        y += Ui.Wrapped(a.Pace, x, y, cw, 14, Faint, true) + 10;
        if (a.Offer is { } offer) y = Offer(offer, x, y, cw) + 10;

        // Who is to hand at the end of it: a journey is your company — your companions, and on that road
        // your guild with you; a day away is the party you left in town, when there is one to name. A captive
        // is no such thing — they are listed where they are held, among their fellows, on the door below.
        if (a.Kind != "captive" && (!journey || a.Party.Length != 0))
        {
            Ui.Text(journey ? "[ COMPANY ]" : "[ PARTY ]", x, y, 16, Cyan); y += 24;
            // Only a day away reaches this line, because a journey with nobody in it is skipped
            // above.
            if (a.Party.Length == 0) { Ui.Text("You went alone.", x + 10, y, 15, Dim); y += 22; }
            foreach (var p in a.Party) { Ui.Text(p, x + 10, y, 15, Text); y += 20; }
            y += 10;
        }

        Ui.Text("[ LOG ]", x, y, 16, Cyan); y += 26;
        // The log stops 74 px above the panel's foot, leaving room for the buttons 56 px up.
        var log = new Rectangle(x - 4, y, cw + 8, panel.Y + panel.Height - 74 - y);
        // The wheel scrolls 40 px a notch, and only while the mouse is over the log.
        if (Raylib.CheckCollisionPointRec(In.Mouse, log))
            _scroll = MathF.Max(0, _scroll - Raylib.GetMouseWheelMove() * 40);
        Raylib.BeginScissorMode((int)log.X, (int)log.Y, (int)log.Width, (int)log.Height);
        float ly = y - _scroll;
        foreach (var line in a.Story) ly += Ui.Wrapped(line, x, ly, cw, 15, Text, true) + 6;
        Raylib.EndScissorMode();
        // This caps the scroll at how far the story overruns the log. If the text ends 300 px
        // below the log's foot, the most it can scroll is 300.
        _scroll = MathF.Min(_scroll, MathF.Max(0, ly + _scroll - (log.Y + log.Height)));
        Buttons(panel);
        if (_shot != null) { Rlgl.DrawRenderBatchActive(); Raylib.TakeScreenshot(_shot); _shot = null; }
    }

    /// <summary>One of the road's questions, with its choices numbered for the keys. A choice that carries a
    /// detail is locked, its tooltip in red; the rest wait while an answer is on its way.</summary>
    private float Offer(PendingChoiceInfo o, float x, float y, float cw)
    {
        Ui.Text("[ WHAT DO YOU DO? ]", x, y, 16, Cyan); y += 24;
        Ui.Text(o.Title, x, y, 19, Text); y += 26;
        y += Ui.Wrapped(o.Text, x, y, cw, 14, Dim, true) + 8;
        for (int i = 0; i < o.Options.Length; i++)
        {
            var opt = o.Options[i];
            // A choice with a detail is always locked. Any choice is held while an answer is
            // pending.
            bool usable = opt.Detail == null && !_sent;
            // A button is at least 260 px wide, or the name plus 60, but never wider than the
            // column.
            var r = new Rectangle(x, y, MathF.Min(cw, MathF.Max(260, Ui.Measure(opt.Name, 16).X + 60)), 34);
            // Option i answers to the number key i+1 as well as to a click.
            if (Ui.Button(r, $"{i + 1}  {opt.Name}", usable, 16) || (usable && In.Pressed(KeyboardKey.One + i)))
                Answer(o, i);
            float tx = r.X + r.Width + 12;
            string tip = opt.Detail ?? opt.Description;
            if (tip.Length > 0)
                Ui.Wrapped(tip, tx, y + 2, MathF.Max(120, x + cw - tx), 13, opt.Detail != null ? new(255, 140, 120, 255) : Faint, true);
            y += 42;
        }
        return y;
    }
    /// <summary>An answer has been sent and not yet followed by a new road: the choices are held back until
    /// the next one arrives, or let go after five seconds if none does.</summary>
    private bool _sent;
    private double _sentAt;

    private void Answer(PendingChoiceInfo o, int i)
    {
        // This bound guards script answers, whose numbers are not checked against the offer.
        if (i < 0 || i >= o.Options.Length) return;
        _sent = true;
        _sentAt = Raylib.GetTime();
        _app.Send(new MakeChoice(o.Id, o.Options[i].Id));
    }

    private void Buttons(Rectangle panel)
    {
        const float H = 38, W = 260;
        if (Ui.Button(new Rectangle(panel.X + panel.Width - 28 - W, panel.Y + panel.Height - 56, W, H), "Back to your characters", true, 16)) _app.Send(new Quit());
        if (_away?.Kind == "door")
        {
            var go = new Rectangle(panel.X + 28, panel.Y + panel.Height - 56, 220, H);
            string label = "Go in  (Enter)";
            bool gaol = _away.Phase.StartsWith("In the gaol");
            // In the gaol, the button reads "Break out" and Enter does nothing. Both labels send
            // the same message.
            if (Ui.Button(go, gaol ? "Break out" : label, true, 17) || (!gaol && In.Pressed(KeyboardKey.Enter)))
                _app.Send(new DelveEnter());
        }
        else Ui.Text((_away?.Kind == "captive" ? "You come back into town when you are free." : "You come back into town when they are home.") + "  O: your world map.", panel.X + 28, panel.Y + panel.Height - 46, 14, Faint);
    }

    /// <summary>Runs the awayscript lines whose time has come: screenshots, quitting, going back, the world
    /// map, the door, and answers to the question on the road.</summary>
    private void RunScript()
    {
        // The script's clock starts at the first frame, not when the screen is built.
        double now = Raylib.GetTime() - (_start ??= Raylib.GetTime());
        // Every line that is due runs this frame, so a long frame can run several.
        while (_script.Count > 0 && _script[0].At <= now)
        {
            var (_, line) = _script[0]; _script.RemoveAt(0);
            string[] p = line.Split(':', 2);
            switch (p[0])
            {
                case "shot": _shot = p[1]; break;
                case "quit": _app.Quit = true; break;
                case "back": _app.Send(new Quit()); break;
                case "world": _world.Toggle(); break;
                case "enter": _app.Send(new DelveEnter()); break;
                case "answer":
                    if (_away?.Offer is { } o) Answer(o, int.Parse(p[1]) - 1);   // counted from 1
                    break;
            }
        }
    }
}
