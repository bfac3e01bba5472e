/*
 * Sign-in and registration form. It collects a login name, password and invite code, and adds an
 * authenticator-code field once the server asks for one. Go passes these to _app.Connect; the
 * server's error replies come back through OnMessage. A "need-code" reply reveals the code field
 * and, the first time only, retries at once if a code is already filled in. A "bad-code" reply
 * clears the field. In auto mode an "auth" failure triggers one registration attempt. The screen
 * also triggers update checks, and Go does nothing while the updater is holding.
 */
using Raylib_cs;
using Solreren.Protocol;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

public sealed class LoginScreen : IScreen
{
    private readonly App _app;
    private readonly TextField _user = new() { Hint = "login name", Max = 24 };
    private readonly TextField _pass = new() { Hint = "password", Password = true, Max = 128 };
    private readonly TextField _invite = new() { Hint = "invite code (to register)", Max = 80 };
    private readonly TextField _code = new() { Hint = "6-digit code", Max = 12 };
    /// <summary>
    /// Each auto flag lets its automatic action run at most once, so auto mode can't loop on
    /// logging in or registering.
    /// </summary>
    private bool _autoStarted, _autoRegistered;
    private bool _needCode;                // the server held us for a second factor

    public LoginScreen(App app)
    {
        // Settings supply the remembered login name; command-line arguments can prefill the
        // password, invite and code. Focus starts on the name field if it is empty, and on the
        // password otherwise.
        _app = app;
        _user.Value = app.Settings.User;
        if (app.Args.TryGetValue("password", out var p)) _pass.Value = p;
        if (app.Args.TryGetValue("invite", out var i)) _invite.Value = i;
        if (app.Args.TryGetValue("code", out var c)) _code.Value = c;
        (_user.Value.Length == 0 ? _user : _pass).Focused = true;
        // Checks for updates on arrival if the last check is over two minutes old, but not in auto
        // mode.
        if (!app.Auto && DateTime.UtcNow - Updater.LastCheck > TimeSpan.FromMinutes(2)) Updater.Check(now: true);
    }

    private string Server => _app.Settings.Server;

    public void Frame()
    {
        // A player who sits on the sign-in screen for an hour should not play a client from the day they started.
        if (!_app.Auto && !Updater.Busy && !Updater.Holding && DateTime.UtcNow - Updater.LastCheck > TimeSpan.FromMinutes(10))
            Updater.Check(now: true);

        int w = GetScreenWidth(), h = GetScreenHeight();
        float cx = w / 2f;
        float cy = h / 2f - 200;

        Ui.TextCentered("SOLREREN", cx, cy - 70, 64, Theme.Gold);
        Ui.TextCentered("a living world", cx, cy + 4, 20, Theme.Dim);

        // The panel is 66 px taller while the code field is shown, matching the row that field
        // adds.
        var panel = new Rectangle(cx - 220, cy + 50, 440, _needCode ? 366 : 300);
        Ui.Panel(panel);
        float fx = panel.X + 24, fy = panel.Y + 22, fw = panel.Width - 48;

        Ui.Text("Login name", fx, fy, 16, Theme.Dim);
        _user.Draw(new Rectangle(fx, fy + 20, fw, 34));
        fy += 66;
        Ui.Text("Password", fx, fy, 16, Theme.Dim);
        _pass.Draw(new Rectangle(fx, fy + 20, fw, 34));
        fy += 66;
        if (_needCode)
        {
            Ui.Text("Code from your authenticator app", fx, fy, 16, Theme.Gold);
            _code.Draw(new Rectangle(fx, fy + 20, fw, 34));
            fy += 66;
        }
        Ui.Text("Invite code (only to register)", fx, fy, 16, Theme.Dim);
        _invite.Draw(new Rectangle(fx, fy + 20, fw, 34));
        fy += 70;

        bool okUser = _user.Value.Length >= 3;
        bool okPass = _pass.Value.Length >= 1;
        // Logging in needs a name of 3 or more characters and any password. Registering also needs
        // a password of 8 or more and a non-blank invite. For example, "bob" with "abc" can log in
        // but not register.
        bool regOk = okUser && okPass && _pass.Value.Length >= 8 && _invite.Value.Trim().Length > 0;
        // Enter only ever logs in; registering always takes the button.
        if (Ui.Button(new Rectangle(fx, fy, fw / 2 - 6, 40), "Log in", okUser && okPass) || (okUser && okPass && In.Pressed(KeyboardKey.Enter)))
            Go(false);
        if (Ui.Button(new Rectangle(fx + fw / 2 + 6, fy, fw / 2 - 6, 40), "Register", regOk))
            Go(true);

        // Tab moves between the fields, the way a form should.
        if (In.Pressed(KeyboardKey.Tab))
        {
            var fs = _needCode ? new[] { _user, _pass, _code, _invite } : new[] { _user, _pass, _invite };
            // If no field has focus, FindIndex gives -1, so (−1 + 1) % length focuses the first
            // field; from the last field, focus wraps back to the first.
            int i = Array.FindIndex(fs, f => f.Focused);
            foreach (var f in fs) f.Focused = false;
            fs[(i + 1) % fs.Length].Focused = true;
        }

        Ui.TextCentered("New here? Ask the world's keeper for an invite code, then pick a login name and a password (8+) and press Register.",
            cx, panel.Y + panel.Height + 16, 16, Theme.Faint);
        // The server is named only when it differs from the public default.
        if (Server != ClientSettings.PublicServer)
            Ui.TextCentered("Server: " + Server + " (from the command line)", cx, panel.Y + panel.Height + 64, 15, Theme.Dim);

        // The guide is reachable before a hero exists, and says as much.
        if (Ui.Button(new Rectangle(w - 230, h - 52, 210, 36), "Player's Guide  (F1)")) Guide.Open(_app);

        // Auto mode logs in once, as soon as the name and password pass the login checks.
        if (_app.Auto && !_autoStarted && okUser && okPass) { _autoStarted = true; Go(false); }
        Ui.TextCentered($"© 2026 Northwind Games, LLC. All rights reserved.", cx, h - 24, 13, Theme.Faint);
        Ui.Text(Updater.Version == "build" ? "a build, not installed: no updates" : "version " + Updater.Version,
            10, h - 24, 14, Theme.Faint);

        // Shows the updater's current state, with a percentage added only when Progress is 0 or
        // more.
        if (Updater.State.Length > 0)
            Ui.TextCentered(Updater.State + (Updater.Progress >= 0 ? $" {Updater.Progress}%" : ""), cx, panel.Y + panel.Height + 40, 18, Theme.Gold);
    }

    private void Go(bool register)
    {
        if (Updater.Holding) return;
        // The name and invite are trimmed but the password is sent as typed. The code is sent only
        // after the server has asked for one, and as null before that.
        _app.Connect(Server, _user.Value.Trim(), _pass.Value, register, _invite.Value.Trim(), _needCode ? _code.Value : null);
    }

    public void OnMessage(Msg m)
    {
        if (m is Error { Code: "need-code" })
        {
            // Only the first request auto-submits a prefilled code; a second request just
            // refocuses the field, so a rejected code can't resend itself in a loop.
            bool first = !_needCode;
            _needCode = true;
            foreach (var f in new TextField[] { _user, _pass, _invite }) f.Focused = false;
            _code.Focused = true;
            if (first && _code.Value.Length > 0) Go(false);
        }
        else if (m is Error { Code: "bad-code" }) { _code.Value = ""; _code.Focused = true; }
        else if (m is Error { Code: "auth" } && _app.Auto && !_autoRegistered) { _autoRegistered = true; Go(true); }
    }
}
