/*
 * Turns a frame that threw into a recovery panel that offers a way back or a way out. The
 * constructor keeps the exception's type name and message for display, and writes a diagnostic
 * note naming the screen it came from. Each frame then draws the panel, and one test of the
 * connection and the signed-in user decides both the wording and where the back button leads.
 * Incoming messages are ignored.
 */
using System;
using Raylib_cs;
using Solreren.Protocol;

namespace Solreren.Client.Screens;

/// <summary>
/// The last resort. A screen's frame threw, and this screen only has to leave the player
/// somewhere that works: the character list while still signed in, the login otherwise.
/// </summary>
public sealed class CrashScreen : IScreen
{
    readonly App _app;
    readonly string _what;
    readonly string _from;

    public CrashScreen(App app, Exception ex, string from)
    {
        _app = app;
        _what = ex.GetType().Name + ": " + ex.Message;
        _from = from;
        Diag.Note($"[crash screen] after {from}");
    }

    public void Frame()
    {
        var sw = Raylib.GetScreenWidth();
        var sh = Raylib.GetScreenHeight();
        var panel = new Rectangle(sw / 2f - 320, sh / 2f - 170, 640, 340);
        Ui.Panel(panel);
        Ui.TextCentered("Something went wrong", sw / 2f, panel.Y + 22, 26, Theme.Gold);
        var y = panel.Y + 70;
        var conn = _app.Net;
        // True only when a connection exists, it is open and a user is set; the same value chooses
        // the sentence shown and the screen the back button opens.
        var reported = conn != null && conn.Open && _app.User != null;
        y += Ui.Wrapped("The game hit a problem it could not get past on that screen. A report of what happened " + (reported ? "has gone to the world's keeper." : "has been saved, and it will go to the world's keeper the next time you are signed in.") + " Your character is safe: the world keeps them as they were.", panel.X + 30, y, panel.Width - 60, 16, Theme.Ink) + 12;
        // A message over 160 characters is cut to its first 160, with an ellipsis added, so it
        // cannot overflow the fixed 340-high panel.
        y += Ui.Wrapped(_what.Length > 160 ? _what[..160] + "…" : _what, panel.X + 30, y, panel.Width - 60, 13, Theme.Faint) + 16;

        var reSign = reported;
        var by = panel.Y + panel.Height - 62;
        if (Ui.Button(new Rectangle(panel.X + 30, by, 280, 40), reSign ? "Back to your characters" : "Back to signing in", true, 20))
        {
            if (reSign)
            {
                // The characters screen is put in place first, and only then is the list asked
                // for.
                _app.Screen = new CharactersScreen(_app);
                _app.Send(new ListCharacters());
            }
            else _app.Screen = new LoginScreen(_app);
        }

        if (Ui.Button(new Rectangle(panel.X + panel.Width - 210, by, 180, 40), "Quit the game", true, 20)) _app.Quit = true;
    }

    /// <summary>
    /// Does nothing with any message, so whatever arrives cannot change or replace this screen.
    /// </summary>
    public void OnMessage(Msg m) { }
}
