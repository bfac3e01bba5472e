namespace Solreren.Client.Screens;

using System;
using System.Collections.Generic;
using Solreren.Protocol;
using Raylib_cs;

/// <summary>The town, entered in person: walking a street past its standing, resting at the inn, paying on repairs, and the way out to the continent. The server speaks for every rule; this shows what it says, and the continent (sail/ride) belongs to it.</summary>
public sealed partial class TownScreen : IScreen
{
    /// <summary>The road to one place: each way there with its time, price and mode, and a second press to set out; "you live where you arrive", since an inn at the road's end is where the stay begins.</summary>
    private void DrawRoute(Rectangle r, RouteInfo? rt)
    {
        // Needs rt non-null.
        float x = r.X + 18, y = r.Y + 14, w = r.Width - 36;
        if (Live && Ui.Button(new Rectangle(x, y, 120, 28), "‹ all places", true, 14)) { _route = null; return; }
        y += 40;
        Ui.Text(rt.Name, x, y, 24, Theme.Gold); y += 32;
        y += Ui.Wrapped(rt.About, x, y, w, 15, Theme.Dim, true) + 4;
        if (rt.Warn != null) y += Ui.Wrapped("Beware: " + rt.Warn + ".", x, y, w, 14, Theme.Bad, true) + 4;
        if (_paneErr != null) y += Ui.Wrapped(_paneErr, x, y, w, 14, Theme.Bad, true) + 4;
        y += 8;
        // With no ways, the closing note about living where you arrive is not drawn.
        if (rt.Ways.Length == 0) { Ui.Text("There is no way there from here.", x, y, 15, Theme.Dim); return; }
        foreach (var wl in rt.Ways)
        {
            Raylib.DrawRectangleRec(new Rectangle(x - 6, y - 4, w + 12, 66), new Color(16, 15, 20, 210));
            Ui.Text(Fit(wl.Label, w - 110, 16), x, y, 16, wl.Can ? Theme.Ink : Theme.Dim);
            Ui.Text((wl.Days <= 0 ? "at once" : wl.Days == 1 ? "a day" : $"{wl.Days} days") + " · " + (wl.Price > 0 ? Coins(wl.Price) : wl.Mode == "spell" ? "your mana" : "free"), x, y + 22, 14, Theme.Gold);
            if (wl.Why != null) Ui.Text(Fit(wl.Why, w - 110, 13), x, y + 42, 13, Theme.Bad);
            // Mode plus convoy tells apart two ways sharing a mode. The first press arms that way
            // for 4 seconds; a second press within them sets out.
            string key = $"{wl.Mode}:{wl.Convoy}";
            bool sure = _confirmWay == key && Raylib.GetTime() < _confirmWayUntil;
            if (Live && Ui.Button(new Rectangle(x + w - 98, y + 8, 98, 32), sure ? "Go?" : "Set out", wl.Can, 15))
            {
                // Sets out from the travel building when there is one, otherwise from the route's
                // own.
                if (sure) { _confirmWay = null; _app.Send(new SetOutTo(_travel?.BuildingId ?? rt.BuildingId, rt.To, wl.Mode, wl.Convoy)); }
                else { _confirmWay = key; _confirmWayUntil = Raylib.GetTime() + 4; }
            }
            y += 72;
        }
        Ui.Wrapped("You live where you arrive: a room at an inn there. The road's days pass at the world's pace while you are away.", x, y + 4, w, 13, Theme.Faint, true);
    }

    private void DrawHeal(Rectangle r)
    {
        // A missing heal offer closes the pane rather than drawing an empty one.
        if (_heal is null) { _pane = Pane.None; return; }
        float x = r.X + 18, w = r.Width - 36;
        float y = BeginPane(r);
        Ui.Text(_heal.Title, x, y, 24, Theme.Gold); y += 32;
        if (_heal.Note != null) y += Ui.Wrapped(_heal.Note, x, y, w, 14, Theme.Faint, true) + 8;
        if (_paneErr != null) y += Ui.Wrapped(_paneErr, x, y, w, 14, Theme.Bad, true) + 6;
        Ui.Text($"Health {_me.Hp}/{_me.HpMax} · Mana {_me.Mp}/{_me.MpMax} · Stamina {_me.St}/{_me.StMax}", x, y, 15, Theme.Dim); y += 22;
        if (_me.Wound != null) { Ui.Text("Wound: " + _me.Wound, x, y, 15, Theme.Bad); y += 22; }
        y += 6;
        foreach (var opt in _heal.Options)
        {
            Raylib.DrawRectangleRec(new Rectangle(x - 6, y - 4, w + 12, 64), new Color(16, 15, 20, 210));
            Ui.Text(opt.Label, x, y, StorySize, opt.Can ? Theme.Ink : Theme.Dim);
            // The price is right-aligned just left of the Pay button.
            Ui.Text(Coins(opt.Price), x + w - 104 - Ui.Measure(Coins(opt.Price), 15).X, y + 2, 15, Theme.Gold);
            Ui.Text(Fit(opt.Why ?? opt.Detail, w - 110, 13), x, y + 24, 13, opt.Why != null ? Theme.Bad : Theme.Dim);
            if (Live && Ui.Button(new Rectangle(x + w - 94, y + 6, 94, 32), "Pay", opt.Can, 15))
                _app.Send(new HealBuy(_heal.BuildingId, opt.Service));
            y += 70;
        }
        EndPane(r, y);
    }

    /// <summary>The library: the spells its scholars teach, each for coin and hours of study, and a book bought by the copy.</summary>
    private void DrawLearn(Rectangle r)
    {
        if (_learn is null) { _pane = Pane.None; return; }
        float x = r.X + 18, w = r.Width - 36;
        float y = BeginPane(r);
        Ui.Text(_learn.Title, x, y, 24, Theme.Gold); y += 32;
        if (_learn.Note != null) y += Ui.Wrapped(_learn.Note, x, y, w, 13, Theme.Faint, true) + 8;
        if (_paneErr != null) y += Ui.Wrapped(_paneErr, x, y, w, 14, Theme.Bad, true) + 6;
        if (_learn.Studying != null) y += Ui.Wrapped(_learn.Studying, x, y, w, 15, Theme.Accent, true) + 6;
        if (_learn.Book != null)
        {
            Raylib.DrawRectangleRec(new Rectangle(x - 6, y - 4, w + 12, 50), new Color(30, 26, 18, 220));
            Ui.Text(Fit(_learn.Book, w - 110, 15), x, y, 15, Theme.Ink);
            Ui.Text(Coins(_learn.BookPrice), x, y + 22, 14, Theme.Gold);
            if (Live && Ui.Button(new Rectangle(x + w - 94, y + 4, 94, 32), "Buy", _learn.CanBuyBook, 15))
                _app.Send(new LearnBuy(_learn.BuildingId, -1));
            y += 58;
        }
        if (_learn.Spells.Length == 0) { Ui.Text("Nothing here your class can learn.", x, y, 15, Theme.Dim); y += 24; }
        foreach (var o in _learn.Spells)
        {
            // Drawn with false at y = 0, this only measures the effects text, so the row's
            // backdrop can be sized before anything is drawn on it.
            float effectsH = Ui.Wrapped(o.Effects, x, 0, w - 110, 13, Theme.Accent, false);
            float rowH = 48 + effectsH;
            Raylib.DrawRectangleRec(new Rectangle(x - 6, y - 4, w + 12, rowH), new Color(16, 15, 20, 210));
            Ui.Text(o.Name, x, y, 16, o.Can ? Theme.Ink : Theme.Dim);
            Ui.Text($"{o.School} · tier {o.Tier}", x + 8 + Ui.Measure(o.Name, 16).X, y + 2, 13, Theme.Faint);
            Ui.Wrapped(o.Effects, x, y + 21, w - 110, 13, Theme.Accent, true);
            Ui.Text(Fit(o.Why ?? $"{Coins(o.Price)} · {o.Hours} h of study", w - 110, 13), x, y + 23 + effectsH, 13, o.Why != null ? Theme.Bad : Theme.Gold);
            if (Live && Ui.Button(new Rectangle(x + w - 94, y + 4, 94, 30), "Study", o.Can, 15))
                _app.Send(new LearnBuy(_learn.BuildingId, o.SpellId));
            y += rowH + 6;
        }
        EndPane(r, y);
    }

    /// <summary>A colour-coded plain reading of the world's event for a building panel: only the state the world is actually in, so the world being settled reads as exactly that.</summary>
    private static (string Label, Color Col)? EventPill(string e) => e switch
    {
        "brink" => ("AT THE BRINK", new Color(235, 120, 80, 255)),
        "convergence" => ("CONVERGENCE", new Color(110, 190, 210, 255)),
        "hunt" => ("SYSTEM HUNT", new Color(225, 190, 90, 255)),
        "sundering" => ("SUNDERING", new Color(190, 120, 220, 255)),
        _ => null,
    };

    /// <summary>A rank's colour: the guild's own ladder, so the light of a ruby contract is recognised before a word is read.</summary>
    private static Color RankColour(int r) => r switch
    {
        1 => new Color(150, 150, 156, 255), 2 => new Color(196, 120, 72, 255), 3 => new Color(205, 150, 80, 255),
        4 => new Color(200, 205, 215, 255), 5 => new Color(235, 196, 80, 255), 6 => new Color(170, 220, 215, 255),
        7 => new Color(225, 80, 90, 255), 8 => new Color(90, 130, 235, 255), _ => new Color(200, 235, 255, 255),
    };

    /// <summary>A chance's colour: good from seventy, amber from forty, bad below.</summary>
    private static Color OddsColour(int o) => o >= 70 ? Theme.Good : o >= 40 ? new Color(220, 190, 90, 255) : Theme.Bad;

    /// <summary>The guild, as its register reads: every known survivor by its rank, what it is and where it haunts, the guild's bounty and the clerk's account of the reward — and the contract offered per terror.</summary>
    private float DrawTerrors(BoardInfo b, float x, float y, float w, float top, float bottom, ref string tip)
    {
        TerrorRoll t = _terrors;
        // A roll belonging to another building is treated as not yet arrived.
        if (t is null || t.BuildingId != b.BuildingId) { y += Ui.Wrapped("Asking the guild's clerk for the roll…", x, y + 4, w, 15, Theme.Dim, true) + 10; return y; }
        y += Ui.Wrapped(t.Note, x, y, w, 13, Theme.Faint, true) + 8;
        if (t.Terrors.Length == 0) { y += Ui.Wrapped("The guild knows of no terror living.", x, y + 4, w, 15, Theme.Dim, true) + 10; return y; }
        foreach (var tr in t.Terrors)
        {
            // a border in the rank's light, a wash when hovered
            var cell = new Rectangle(x - 6, y - 4, w + 12, 114);
            // Entries sit on a 122 px pitch, with a 114 px cell.
            bool showing = y + 122 > top && y < bottom;
            bool hot = showing && Live && Raylib.CheckCollisionPointRec(In.Mouse, cell) && In.Mouse.Y > top && In.Mouse.Y < bottom;
            Raylib.DrawRectangleRec(cell, hot ? new Color(34, 24, 26, 230) : new Color(20, 14, 16, 210));
            // An unknown rank gives −1 and "None" gives 0. Both are raised to 1 below, so they
            // share Iron's colour.
            int ri = Array.IndexOf<string>(new[] { "None", "Iron", "Copper", "Bronze", "Silver", "Gold", "Opal", "Ruby", "Sapphire", "Diamond" }, tr.Rank);
            Raylib.DrawRectangle((int)cell.X, (int)cell.Y, 3, (int)cell.Height, RankColour(Math.Max(1, ri)));
            float right = x + w;
            float rankW = Ui.Measure(tr.Rank, 14).X;
            Ui.Text(tr.Rank, right - rankW, y + 2, 14, RankColour(Math.Max(1, ri)));
            Ui.Text(Fit(tr.Name, right - rankW - x - 10, StorySize), x, y, StorySize, tr.CanHunt ? Theme.Ink : Theme.Dim);
            Ui.Text(Fit($"{tr.Kind} · level {tr.Level} · {(tr.AtSea ? "at sea, " : "")}{tr.Where}", w, 13), x, y + 22, 13, Theme.Dim);
            Ui.Text(tr.BountyText, x, y + 40, 15, tr.Bounty > 0 ? Theme.Gold : Theme.Faint);
            float daysX = x + Ui.Measure(tr.BountyText, 15).X + 12;
            Ui.Text(Fit((tr.Days <= 1 ? "a day away" : $"about {tr.Days} days away") + (tr.Posted ? " · on the boards" : ""), x + w - daysX, 13), daysX, y + 42, 13, Theme.Faint);
            Ui.Text(Fit(tr.Deeds, w, 13), x, y + 62, 13, Theme.Dim);
            float by = y + 84;
            if (tr.CanHunt && showing)
            {
                bool wasBlocked = Ui.Blocked;
                // As on the roster, the button can't be clicked while the mouse is outside the
                // scrolled band.
                Ui.Blocked = wasBlocked || !Live || In.Mouse.Y <= top || In.Mouse.Y >= bottom;
                var (cells, size) = ButtonRow(x + w, by, 28, w, 124);
                if (Ui.Button(cells[0], "Hunt it…", true, size)) _app.Send(new TerrorHunt(b.BuildingId, tr.Id));
                Ui.Blocked = wasBlocked;
            }
            else if (!tr.CanHunt && tr.Locked != null) Ui.Text(Fit(tr.Locked, w, 12), x, by + 6, 12, Theme.Bad);
            if (hot)
            {
                var tipLines = new List<string> { $"{tr.Name} — {tr.Kind}, level {tr.Level} ({tr.Rank} rank)" };
                tipLines.Add("Haunts " + tr.Where + (tr.AtSea ? " (at sea: fought from a ship's deck)" : ""));
                // The deeds are wrapped at 380 px, within the tip's own 460 px limit, so the tip
                // keeps these line breaks.
                tipLines.AddRange(WrapLines(tr.Deeds, 380, 15));
                tipLines.Add(tr.Bounty > 0 ? "Bounty: " + tr.BountyText + ", shared among who bring it down" : "No bounty: its hoard and the glory are the reward");
                tip = string.Join("\n", tipLines);
            }
            y += 122;
        }
        return y;
    }

}
