using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// The characters you have made, and the way into creating one. Up to four; a lost character stays until
/// you take it off the list.
/// </summary>
public sealed class CharactersScreen : IScreen
{
    private readonly App _app;
    private bool _autoDone;
    private long _forget = -1;   // the lost character being confirmed off the list, is its id

    public CharactersScreen(App app) { _app = app; }

    /// <summary>
    /// A step taken without a hand on the controls: play the first living character there is, or failing
    /// that, go on to making one. Done once.
    /// </summary>
    public void AutoStep()
    {
        // This runs once. _autoDone is set on both paths, so a second call never sends Play again
        // and never replaces the screen a second time.
        if (_autoDone) return;
        var living = _app.Characters.FirstOrDefault(c => c.Alive);
        if (living != null)
        {
            _autoDone = true; _app.Send(new Play(living.Id)); return;
        }
        _autoDone = true;
        _app.Screen = new CreateScreen(_app);
    }

    public void Frame()
    {
        int w = GetScreenWidth(), h = GetScreenHeight();
        float cx = w / 2f;
        var notes = _app.NotesWin;
        // While the notes window is open, Ui.Blocked stops the rows and buttons underneath from
        // lighting up or taking clicks. The finally resets it even if Body throws, so no other
        // screen is left blocked.
        Ui.Blocked = notes is { Open: true };
        try { Body(w, h, cx); }
        finally { Ui.Blocked = false; }
        // The notes window is drawn after Blocked has been cleared, so its own buttons still
        // answer.
        _app.NotesWin?.Draw();
    }

    private void Body(int _, int __, float cx)
    {
        Ui.TextCentered("Your characters", cx, 60, 40, Theme.Gold);
        Ui.TextCentered(_app.User ?? "", cx, 108, 18, Theme.Dim);

        float y = 160;
        float rowW = 640, left = cx - rowW / 2;

        if (_app.Characters.Length == 0)
        {
            Ui.TextCentered("You have no characters in this world yet.", cx, y + 20, 20, Theme.Dim);
            y += 74;   // the line takes a row's room, so the buttons stand below it
        }

        foreach (var c in _app.Characters)
        {
            var row = new Rectangle(left, y, rowW, 64);
            // Only a living row lights up and can be played. A dead row's one control is Remove.
            bool hover = c.Alive && !Ui.Blocked && CheckCollisionPointRec(In.Mouse, row);
            Ui.Panel(row, hover ? Theme.ButtonHot : Theme.Panel);
            Ui.Text(c.Name, row.X + 18, row.Y + 10, 24, c.Alive ? Theme.Ink : Theme.Faint);
            string sub = c.Alive
                ? $"{c.Race} · level {c.Level} {c.Class} · {c.Note ?? "in " + c.Town}"
                : c.Note ?? "dead";
            Ui.Text(sub, row.X + 18, row.Y + 38, 16, Theme.Dim);
            if (c.Alive) Ui.Text("Play ›", row.X + rowW - 80, row.Y + 22, 20, hover ? Theme.Gold : Theme.Dim);
            else if (_forget != c.Id)
            {
                if (Ui.Button(new Rectangle(row.X + rowW - 110, row.Y + 16, 92, 32), "Remove", true, 16)) _forget = c.Id;
            }
            else
            {
                Ui.Text("Take them off the list?", row.X + rowW - 330, row.Y + 24, 16, Theme.Dim);
                if (Ui.Button(new Rectangle(row.X + rowW - 150, row.Y + 16, 64, 32), "Yes", true, 16))
                {
                    // _forget goes back to -1 before the send, so the row shows Remove again. The
                    // row itself stays until the server's list comes back without it.
                    _forget = -1; _app.Say("Taking them off the list...", false); _app.Send(new ForgetCharacter(c.Id));
                }
                if (Ui.Button(new Rectangle(row.X + rowW - 80, row.Y + 16, 64, 32), "No", true, 16)) _forget = -1;
            }
            if (hover && c.Alive && In.Click) { _app.Say($"Entering the world as {c.Name}...", false); _app.Send(new Play(c.Id)); }
            y += 74;
        }

        // The heirs waiting, grown up: one can be taken up while there is room for another living character.
        if (_app.Heirs.Length > 0)
        {
            y += 6;
            Ui.Text("Your children, grown", left, y, 20, Theme.Gold); y += 30;
            // The cap of four counts living characters only. Lost ones on the list take no place.
            bool roomToTake = _app.Characters.Count(c => c.Alive) < 4;
            foreach (var c in _app.Heirs)
            {
                var hrow = new Rectangle(left, y, rowW, 56);
                bool hover = roomToTake && !Ui.Blocked && CheckCollisionPointRec(In.Mouse, hrow);
                Ui.Panel(hrow, hover ? Theme.ButtonHot : Theme.Panel);
                Ui.Text(c.Name, hrow.X + 18, hrow.Y + 8, 20, Theme.Ink);
                Ui.Text($"{c.Race} · level {c.Level} {c.Class} · {c.Note}", hrow.X + 18, hrow.Y + 32, 14, Theme.Dim);
                Ui.Text(roomToTake ? "Take up ›" : "(four already)", hrow.X + rowW - 110, hrow.Y + 18, 18, hover ? Theme.Gold : Theme.Faint);
                if (hover && In.Click) { _app.Say($"Taking up {c.Name}...", false); _app.Send(new TakeUp(c.Id)); }
                y += 64;
            }
        }

        y += 10;
        // This is the same living-only count as for heirs, so a dead character never blocks making
        // a new one.
        bool canMake = _app.Characters.Count(c => c.Alive) < 4;
        if (Ui.Button(new Rectangle(left, y, rowW / 2 - 8, 44), "New character", canMake, 20)) _app.Screen = new CreateScreen(_app);
        if (Ui.Button(new Rectangle(left + rowW / 2 + 8, y, rowW / 2 - 8, 44), "Log out", true, 20))
        {
            // The connection, the user and the screen are cleared together, so the login screen
            // starts with nothing left over.
            _app.Net?.Dispose();
            _app.Net = null;
            _app.User = null;
            _app.Screen = new LoginScreen(_app);
        }
        // What's new in the world since the last visit.
        if (Ui.Button(new Rectangle(cx - 90, y + 56, 180, 34), "What's new", true, 17))
            _app.Send(new NotesAsk());
    }
}
