using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Raylib_cs;
using Solreren.Protocol;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// The System's card: a level-up choice, class selection, or an offer. Drawn over any screen
/// when it comes, and keeps coming until the character has answered every one.
/// </summary>
public sealed class ChoiceCard
{
    readonly App _app;
    readonly HashSet<int> _seen = [];
    PendingChoiceInfo[] _list = [];
    int _sel = -1;
    int _shownId = -1;
    bool _sent;
    string? _flash;
    double _flashUntil;
    float _scroll;
    bool _asked;

    public ChoiceCard(App app) => _app = app;

    /// <summary>How many choices are waiting.</summary>
    public int Waiting => _list.Length;

    /// <summary>Ask the server what the System still wants, and show the card when it says.</summary>
    public void Ask()
    {
        _asked = true;
        if (_list.Length > 0) Open = true;
        _app.Send(new ChoicesAsk());
    }

    bool _deferred;

    /// <summary>Call each frame: open a card that was waiting for the screen to clear.</summary>
    public void Tick(bool canOpen)
    {
        // This is a deferred open. If the list emptied while the card was waiting, nothing opens.
        if (_deferred && canOpen) { _deferred = false; if (_list.Length > 0) Open = true; }
    }

    /// <summary>Take the player's pending choices as the server sent them. An answer brings
    /// back what it produced; the card stays open while the System still wants a decision.</summary>
    public void Take(ChoicesMsg m, bool canOpen = true)
    {
        // _sent is cleared only when the answer brought a result, the list emptied, or a different
        // choice now stands first. If the server resends the list still led by the same choice,
        // the answer counts as still in flight and Choose stays shut.
        if (m.Result != null || m.Choices.Length == 0 || _list.Length == 0 || m.Choices[0].Id != _list[0].Id) _sent = false;
        _list = m.Choices;
        // Freshness is judged before the ids are marked seen. A resent list of known choices
        // therefore does not reopen a card the player closed with Later.
        var fresh = m.Choices.Any(c => !_seen.Contains(c.Id));
        foreach (var c in m.Choices) _seen.Add(c.Id);
        if (m.Result != null) { _flash = m.Result; _flashUntil = GetTime() + 4.0; }
        // The request flag belongs to this one reply only; later pushes from the server are judged
        // as unasked.
        var asked = _asked; _asked = false;
        if (_list.Length == 0)
        {
            // An empty list shows the "nothing waiting" note only when the player asked and no
            // result came with it. An answer that clears the last choice closes the card, and its
            // result still shows as the flash.
            Open = asked && m.Result == null && canOpen;
        }
        else
        {
            // Called for, or newly arrived: open now if the screen is free, else when it is.
            if (asked) { if (canOpen) Open = true; else _deferred = true; }
            else if (fresh) { if (canOpen) Open = true; else _deferred = true; }
        }
        // Selection and scroll reset only when the front choice changes. A resent list keeps the
        // player's pick where it was.
        if (_list.Length > 0 && _list[0].Id != _shownId) { _shownId = _list[0].Id; _sel = -1; _scroll = 0; }
    }

    /// <summary>The server refused the answer: show why, and let it be sent again.</summary>
    public void Refused(string text)
    {
        _sent = false; _flash = text; _flashUntil = GetTime() + 4.0;
    }

    public bool Open;

    /// <summary>The card's keys; true while the card is open and takes them.</summary>
    public bool Keys()
    {
        if (!Open) return false;
        // Closing returns true as well, so the key is not passed on to the screen below this
        // frame.
        if (In.Pressed(KeyboardKey.Escape) || In.Pressed(KeyboardKey.K)) { Open = false; return true; }
        // Nothing waiting: Enter dismisses the note.
        if (_list.Length == 0) { if (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter)) Open = false; return true; }
        var c = _list[0];
        // Only the first nine options have number keys; any further option needs a click.
        for (int i = 0; i < c.Options.Length && i < 9; i++)
            if (In.Pressed(KeyboardKey.One + i)) _sel = i;
        if (_sel >= 0 && (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter))) Choose();
        return true;
    }

    /// <summary>A card option clicked.</summary>
    public void Pick(int index)
    {
        if (_list.Length == 0 || index < 0 || index >= _list[0].Options.Length) return;
        _sel = index; Choose();
    }

    void Choose()
    {
        // Every path to sending comes through here. One answer per front choice until Take or
        // Refused clears _sent.
        if (_sent || _list.Length == 0 || _sel < 0 || _sel >= _list[0].Options.Length) return;
        _sent = true;
        _app.Send(new MakeChoice(_list[0].Id, _list[0].Options[_sel].Id));
    }

    /// <summary>Draw over the current screen; nothing when the card is closed.</summary>
    public void Draw()
    {
        if (!Open) return;
        var sw = GetScreenWidth();
        var sh = GetScreenHeight();
        // Dim the screen behind it.
        DrawRectangle(0, 0, sw, sh, new Color(0, 0, 0, 160));

        // Nothing waiting: a short note, not a dead end.
        if (_list.Length == 0)
        {
            var dr = new Rectangle(sw / 2f - 260f, sh / 2f - 60f, 520f, 120f);
            SystemStyle.Frame(dr);
            Ui.TextCentered("The System has nothing waiting for you.", dr.X + dr.Width / 2f, dr.Y + 30f, 17f, SystemStyle.Text);
            Ui.TextCentered("Level-up choices and offers appear here when they come.", dr.X + dr.Width / 2f, dr.Y + 54f, 14f, SystemStyle.Dim);
            if (Ui.Button(new Rectangle(dr.X + dr.Width / 2f - 60, dr.Y + dr.Height - 40, 120, 32), "Close", true, 15)) Open = false;
            return;
        }

        var c = _list[0];
        var isClass = c.Kind == "class";
        var isOffer = c.Kind == "offer";
        // The card keeps at least 20 px of margin on each side. On a smaller window it shrinks
        // rather than running off the screen.
        var cw = MathF.Min(isClass ? 1000 : 900, sw - 40);
        var ch = MathF.Min(isClass ? 760 : 600, sh - 40);
        var card = new Rectangle((sw - cw) / 2, (sh - ch) / 2, cw, ch);
        SystemStyle.Frame(card);
        var x = card.X + 28;
        var w = card.Width - 56;
        var y = card.Y + 20;
        Ui.Text(isClass ? "[ CLASS SELECTION ]" : isOffer ? "[ WHAT DO YOU DO? ]" : "[ LEVEL UP ]", x, y, 18, SystemStyle.Cyan);
        var rest = _list.Length > 1 ? $"{_list.Length - 1} more after this" : "";
        if (rest.Length > 0) Ui.Text(rest, card.X + card.Width - 28 - Ui.Measure(rest, 14).X, y + 3, 14, SystemStyle.Dim);
        y += 34;
        Ui.Text(c.Title, x, y, 24, SystemStyle.Text);
        y += 34;
        y += Ui.Wrapped(c.Text, x, y, w, 15, SystemStyle.Dim) + 12;

        // The bottom 74 px are kept for the flash line and the two buttons.
        var list = new Rectangle(x - 4, y, w + 8, card.Y + card.Height - 74 - y);
        // Class rows hold the most, offer rows the least.
        var rowH = isClass ? 112f : isOffer ? 84f : 104f;
        if (CheckCollisionPointRec(In.Mouse, list)) _scroll = MathF.Max(0, _scroll - GetMouseWheelMove() * 40);
        // The scroll limit is the full height of the rows less the list's height. For example,
        // five level rows of 104 + 8 in a 400-high list give 560 - 400 = 160.
        _scroll = MathF.Min(_scroll, MathF.Max(0, c.Options.Length * (rowH + 8) - list.Height));

        BeginScissorMode((int)list.X, (int)list.Y, (int)list.Width, (int)list.Height);
        for (int i = 0; i < c.Options.Length; i++)
        {
            var o = c.Options[i];
            var r = new Rectangle(x, y + i * (rowH + 8) - _scroll, w, rowH);
            // A row is hot only while the mouse is also inside the list, so rows scrolled out of
            // sight cannot be hovered or clicked.
            var hot = CheckCollisionPointRec(In.Mouse, r) && CheckCollisionPointRec(In.Mouse, list);
            var sel = i == _sel;
            var accent = isOffer ? (o.Detail != null ? SystemStyle.Faint : SystemStyle.Text) : SystemStyle.RarityColour(o.Rarity);
            DrawRectangleRec(r, sel ? SystemStyle.RowHot : hot ? new Color(18, 38, 70, 235) : SystemStyle.Row);
            DrawRectangleLinesEx(r, sel ? 2 : 1, sel ? SystemStyle.Edge : SystemStyle.EdgeDim);
            DrawRectangle((int)r.X, (int)r.Y, 4, (int)r.Height, accent);
            var head = $"{i + 1}";
            Ui.Text(head, r.X + 14, r.Y + 10, 15, SystemStyle.Faint);
            Ui.Text(o.Name, r.X + 34, r.Y + 8, 20, accent);
            var sub = isOffer ? "" : $"[{o.Rarity}]  {o.Role}{(o.Element != null ? " · " + o.Element : "")}";
            if (sub.Length > 0) Ui.Text(sub, r.X + 44 + Ui.Measure(o.Name, 20).X, r.Y + 12, 14, accent);
            if (o.Leans != null)
            {
                var ls = "Grows " + o.Leans;
                Ui.Text(ls, r.X + r.Width - 14 - Ui.Measure(ls, 14).X, r.Y + 12, 14, SystemStyle.Dim);
            }
            var ty = r.Y + 36;
            // Scissor modes do not nest: clip to what is visibly left of the row, then
            // restore the list's clip.
            BeginScissorMode((int)r.X, (int)MathF.Max(r.Y, list.Y), (int)r.Width,
                             (int)MathF.Max(0, MathF.Min(r.Y + r.Height - 4, list.Y + list.Height) - MathF.Max(r.Y, list.Y)));
            ty += Ui.Wrapped(o.Description, r.X + 34, ty, r.Width - 50, 14, SystemStyle.Text) + 2;
            if (o.Detail != null)
                ty += Ui.Wrapped(o.Detail, r.X + 34, ty, r.Width - 50, 13, isOffer ? SystemStyle.Bad : SystemStyle.Cyan) + 2;
            if (o.Draws is { Length: > 0 } ds)
                Ui.Wrapped("Draws on: " + string.Join(", ", ds), r.X + 34, ty, r.Width - 50, 13, SystemStyle.Faint);
            EndScissorMode();
            BeginScissorMode((int)list.X, (int)list.Y, (int)list.Width, (int)list.Height);
            if (hot && In.Click) _sel = i;
        }
        EndScissorMode();

        var by = card.Y + card.Height - 58;
        // The result or refusal text shows for four seconds above the buttons, then disappears
        // without any other step.
        if (_flash != null && GetTime() < _flashUntil) Ui.Wrapped(_flash, x, by - 22, w, 14, SystemStyle.Good);
        if (Ui.Button(new Rectangle(x, by, 160, 40), "Later  · Esc", true, 15)) Open = false;
        var go = _sel >= 0 ? (isOffer ? c.Options[_sel].Name :
                 isClass ? "Become a " + c.Options[_sel].Name : "Learn " + c.Options[_sel].Name) :
                  isClass ? "Choose a class" : isOffer ? "Choose" : "Choose an ability";
        // An offer option with a Detail can be selected but not sent. It is drawn faint, with its
        // Detail in the bad colour.
        var offerOk = !isOffer || _sel < 0 || c.Options[_sel].Detail == null;
        var gw = MathF.Min(420, Ui.Measure(go, 16).X + 60);
        if (Ui.Button(new Rectangle(x + w - gw, by, gw, 40), go, _sel >= 0 && !_sent && offerOk, 16))
            Choose();
    }
}
