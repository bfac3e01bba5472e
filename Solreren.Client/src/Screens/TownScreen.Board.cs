using System;
using System.Collections.Generic;
using System.Linq;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// Solreren's guild town: a menu of the guild's services (Rest, the board, a spar), and the board's work.
/// </summary>
public sealed partial class TownScreen : IScreen
{
    /// <summary>Which of the far choice's ways is picked.</summary>
    private int _farWay;

    /// <summary>
    /// The board itself, drawn at the body rectangle the caller lays out. Re-asks a moment after a turn-in changes
    /// what it holds.
    /// </summary>
    private void DrawBoard(Rectangle r)
    {
        // With no board there is nothing to draw, so the pane closes itself rather than drawing an
        // empty frame.
        if (_board == null) { _pane = Pane.None; return; }
        // A zero _reaskAt means no re-ask is pending. It is cleared before sending, so the ask
        // goes out once and not every frame after the deadline.
        if (_reaskAt > 0 && GetTime() >= _reaskAt) { _reaskAt = 0; _app.Send(new BoardAsk(_board.BuildingId)); }
        Ui.Panel(r);

        // While the choice of way or the roster chooser is up, this listing sits behind it, unclickable,
        // until the choice is answered.
        bool farUp = _far != null && _boardFar && !_boardTerrors;
        // The far choice takes precedence: the roster chooser only counts as up when the choice of
        // way is not.
        bool rosterUp = _roster != null && !farUp;
        // The caller's Blocked is kept so it can be restored before an overlay draws. The
        // overlay's own buttons would otherwise stay dead.
        bool blocked = Ui.Blocked; if (farUp || rosterUp) Ui.Blocked = true;

        float x = r.X + 18, y = r.Y + 14, w = r.Width - 36;
        Ui.Text("Quest board", x, y, 24, Theme.Gold);
        Ui.Text("Your rank: " + _board.YourRank, x + w - Ui.Measure("Your rank: " + _board.YourRank, 15).X, y + 6, 15, Theme.Dim);
        y += 32;
        if (_board.Note != null) y += Ui.Wrapped(_board.Note, x, y, w, 13, Theme.Faint) + 6;
        if (_boardErr != null) y += Ui.Wrapped(_boardErr, x, y, w, 14, Theme.Bad) + 6;

        // The work scrolls: the heading keeps its place.
        float listTop = y;
        float listBottom = r.Y + r.Height - 10;
        // The wheel only scrolls while the mouse is over this pane. The floor here is zero; the
        // end is capped after the list is drawn.
        if (CheckCollisionPointRec(In.Mouse, r) && Live)
            _paneScroll = MathF.Max(0, _paneScroll - GetMouseWheelMove() * 40f);
        // The clip begins 4 above listTop because every row's rectangle starts 4 above its text.
        BeginScissorMode((int)r.X, (int)listTop - 4, (int)r.Width, (int)(listBottom - listTop + 4));
        // Only what follows scrolls: the heading, note and error were placed before this shift.
        y -= _paneScroll;

        string? hover = null; bool overAlone = false;
        // Visible when any part of the 40-high strip falls inside the list band.
        bool sparVis = y + 40 > listTop && y < listBottom;

        // A button disables while it is scrolled out of the list, else it would fire outside it.
        var sparR = new Rectangle(x, y, w, 34);
        if (sparVis)
        {
            bool wasBlocked = Ui.Blocked;
            // Clicks are refused while the pointer is above or below the band, where the scissor
            // hides the button. The outer state is restored right after.
            Ui.Blocked = wasBlocked || !Live || In.Mouse.Y <= listTop || In.Mouse.Y >= listBottom;
            // The spar button is only enabled while no spar is on; once one is, it just labels the
            // yard.
            if (Ui.Button(sparR, _board.Spar == null ? $"Spar in the practice yard  ({_board.SparLeft} left today)" : "The practice yard", _board.Spar == null, 15))
                _app.Send(new SparAsk(_board.BuildingId));
            Ui.Blocked = wasBlocked;
            if (Live && CheckCollisionPointRec(In.Mouse, sparR))
                hover = _board.Spar ?? "A blunted bout with one of the guild's own of about your level. Nobody dies; a little experience, more if you win.";
        }
        y += 44;

        // The guild's own standing orders first: a cull or a town errand, done now on the battle map.
        if ((_board.Work?.Length ?? 0) > 0)
        {
            Ui.Text("Newcomer's work", x, y, 18, Theme.Gold);
            Ui.Text("done now, on the battle map", x + Ui.Measure("Newcomer's work", 18).X + 10, y + 4, 13, Theme.Faint);
            y += 26;
            foreach (var lw in _board.Work!)
            {
                var wr = new Rectangle(x - 6, y - 4, w + 12, 88);
                // Visibility uses the 96 stride, not the 88-high box, so the gap below a row
                // counts too.
                bool wvis = y + 96 > listTop && y < listBottom;
                bool wHover = wvis && Live && CheckCollisionPointRec(In.Mouse, wr) && In.Mouse.Y > listTop && In.Mouse.Y < listBottom;
                Raylib.DrawRectangleRec(wr, wHover ? new Color(30, 28, 38, 230) : new Color(16, 15, 20, 210));
                Raylib.DrawRectangle((int)wr.X, (int)wr.Y, 3, (int)wr.Height, lw.Kind == "cull" ? new Color(120, 170, 90, 255) : new Color(180, 150, 90, 255));
                string wk = lw.Kind == "cull" ? "Guild cull" : "Town errand";
                Ui.Text(wk, x + w - Ui.Measure(wk, 13).X, y + 2, 13, Theme.Dim);
                Ui.Text(Fit(lw.Title, w - Ui.Measure(wk, 13).X - 12, StorySize), x, y, StorySize, lw.Can ? Theme.Ink : Theme.Dim);
                Ui.Text(Fit($"level {lw.Lo}–{lw.Hi} · {lw.With}", w, 13), x, y + 22, 13, Theme.Dim);
                Ui.Text("Pays " + lw.Pay, x, y + 42, 15, Theme.Gold);
                var wbr = new Rectangle(x + w - 96, y + 38, 96, 30);
                if (lw.Can && wvis)
                {
                    bool wasBlocked = Ui.Blocked;
                    Ui.Blocked = wasBlocked || !Live || In.Mouse.Y <= listTop || In.Mouse.Y >= listBottom;
                    if (Ui.Button(wbr, "Go", true, 15)) _app.Send(new WorkTake(_board.BuildingId, lw.Id));
                    Ui.Blocked = wasBlocked;
                }
                else if (lw.Locked != null) Ui.Text(Fit(lw.Locked, w - 110, 12), x, y + 64, 12, Theme.Faint);
                // The tip is the title, then the text wrapped to 380 wide at size 15.
                if (wHover) hover = string.Join("\n", new[] { lw.Title }.Concat(WrapLines(lw.Text, 380f, 15f)));
                y += 96;
            }
            y += 6;
            Ui.Text("The guild's board", x, y, 18, Theme.Gold);
            y += 26;
        }

        // The halves of the listing: here is what is within reach; farther afield is offered by the other
        // guild halls of your realm and the world's great work.
        int here = _board.Quests.Count(q => !q.Far), far = _board.Quests.Length - here;
        // Each tab is a third of the width less two 6-wide gaps, capped at 180. For example, w =
        // 500 gives 162.7; w = 600 would give 196, so it is capped to 180.
        float thirdsW = Math.Min(180f, (w - 12) / 3);
        var btnHere = new Rectangle(x, y, thirdsW, 28);
        var btnFar = new Rectangle(x + thirdsW + 6, y, thirdsW, 28);
        var btnTerrors = new Rectangle(x + 2 * (thirdsW + 6), y, thirdsW, 28);
        if (y + 28 > listTop && y < listBottom)
        {
            bool wasBlocked = Ui.Blocked;
            Ui.Blocked = wasBlocked || !Live || In.Mouse.Y <= listTop || In.Mouse.Y >= listBottom;
            float thirdFont = thirdsW < 150 ? 12 : 14; // a third this narrow steps the label to a smaller size, no elision.
            // A tab's button is only enabled when it is not the current tab. Every switch resets
            // the scroll, since the lists differ in length.
            if (Ui.Button(btnHere, $"Here ({here})", _boardFar || _boardTerrors, thirdFont)) { _boardFar = false; _boardTerrors = false; _far = null; _paneScroll = 0; }
            if (Ui.Button(btnFar, $"Farther afield ({far})", !_boardFar || _boardTerrors, thirdFont)) { _boardFar = true; _boardTerrors = false; _paneScroll = 0; }
            // Terrors drops any far choice and roster, which would otherwise draw over it, and
            // asks the guild for the roll afresh.
            if (Ui.Button(btnTerrors, "Terrors", !_boardTerrors, thirdFont)) { _boardTerrors = true; _far = null; _roster = null; _paneScroll = 0; _app.Send(new TerrorsAsk(_board.BuildingId)); }
            Ui.Blocked = wasBlocked;
            // Terrors is tested first because _boardFar may still be set while it is shown.
            Raylib.DrawRectangleLinesEx(_boardTerrors ? btnTerrors : _boardFar ? btnFar : btnHere, 2, Theme.Gold);
            if (Live && CheckCollisionPointRec(In.Mouse, btnTerrors)) hover = "The guild's roll of the terrors it knows of, nearest first: what each is, where it haunts, what it has done,\nand the price on it. Go after one from here — a quiet one with no bounty too, for its hoard and the glory.";
            if (Live && CheckCollisionPointRec(In.Mouse, btnFar)) hover = "Work posted by the other guild halls of your realm, and the world's great work wherever it is: terrors, rifts, the Tower,\ndragons' hoards, Gold rank and up, and in a Convergence its dungeons. You go to the hall that posted it — your choice of way —\nand its own adventurers go with you.";
        }
        y += 38;
        // DrawTerrors hands back where the listing below should continue.
        if (_boardTerrors) y = DrawTerrors(_board, x, y, w, listTop, listBottom, ref hover);
        // On the Terrors tab no quest rows are drawn at all.
        var shown = _boardTerrors ? new List<QuestOffer>() : _board.Quests.Where(q => q.Far == _boardFar).ToList();
        if (shown.Count == 0 && !_boardTerrors) y += Ui.Wrapped(_boardFar ? "Nothing from farther afield for now." : "Nothing on the board for now. The guild posts new work every week.", x, y + 4, w, 15, Theme.Dim) + 10;

        foreach (var q in shown)
        {
            var qr = new Rectangle(x - 6, y - 4, w + 12, 124);
            bool vis = y + 132 > listTop && y < listBottom;
            bool qHover = vis && Live && CheckCollisionPointRec(In.Mouse, qr) && In.Mouse.Y > listTop && In.Mouse.Y < listBottom;
            Raylib.DrawRectangleRec(qr, qHover ? new Color(30, 28, 38, 230) : new Color(16, 15, 20, 210));
            // This stripe is the rank's colour; an event pill repaints it with its own tint.
            Raylib.DrawRectangle((int)qr.X, (int)qr.Y, 3, (int)qr.Height, RankColour(q.RankIndex));
            if (q.Id == _focusQuest) Raylib.DrawRectangleLinesEx(qr, 2, Theme.Gold);
            // The rank of what is asked, right-aligned — moved left when an event pill sits beside it, and the
            // title fitted to what is left so the two never overlap.
            string rank = q.Rank; float rkX = x + w - Ui.Measure(rank, 14).X;
            Ui.Text(rank, rkX, y + 2, 14, RankColour(q.RankIndex));
            // The event pill beside the rank, with its tint up the left edge too.
            var eventPill = EventPill(q.Event);
            if (eventPill is { } ep)
            {
                float epW = Ui.Measure(ep.Label, 12).X + 12;
                // rkX now marks the pill's left edge, so the title fitted below stops short of
                // both the pill and the rank.
                rkX -= epW + 8;
                Raylib.DrawRectangle((int)qr.X, (int)qr.Y, 3, (int)qr.Height, ep.Col);
                Raylib.DrawRectangleRounded(new Rectangle(rkX, y + 1, epW, 18), 0.4f, 4, new Color(ep.Col.R, ep.Col.G, ep.Col.B, (byte)60));
                Ui.Text(ep.Label, rkX + 6, y + 3, 12, ep.Col);
            }
            Ui.Text(Fit(q.Title, rkX - x - 10, StorySize), x, y, StorySize, q.CanTake ? Theme.Ink : Theme.Dim);
            Ui.Text(Fit($"{q.Kind} · level {q.Level} · {q.Where}", w, 13), x, y + 22, 13, Theme.Dim);
            Ui.Text(q.RewardText, x, y + 40, 15, Theme.Gold);
            float rewardEnd = x + Ui.Measure(q.RewardText, 15).X + 12;
            // The days remaining, fitted to what the reward leaves so the two never run together.
            Ui.Text(Fit((q.Far ? "posted at " + q.Board + " · " : "") + (q.Days <= 1 ? "a day away" : $"{q.Days} days away") + " · " + (q.DaysLeft >= 3000 ? "no time limit" : $"{q.DaysLeft} days left"), x + w - rewardEnd, 13), rewardEnd, y + 42, 13, Theme.Faint);

            // The odds, a coloured bar with the number — computed at the guild for the party that would go.
            float barY = y + 62f;
            Raylib.DrawRectangle((int)x, (int)barY + 3, 90, 10, Theme.Field);
            bool reckoning = q.OddsHow == "reckoning";
            // The fill is Odds out of 100 of a 90-wide bar, truncated. For example, 45% is 40.5,
            // drawn as 40. While the odds are still reckoning, the bar stays empty.
            if (!reckoning) Raylib.DrawRectangle((int)x, (int)barY + 3, (int)(90 * q.Odds / 100f), 10, OddsColour(q.Odds));
            Ui.Text(reckoning ? "…" : $"{q.Odds}%", x + 96, barY - 1, 15, reckoning ? Theme.Faint : OddsColour(q.Odds));
            // The party that would go — with you here, or sent by its own hall for a quest far off.
            string partyText;
            // Each party entry is comma-separated, and only its first field, the name, goes on
            // this line. The tip shows them whole.
            if (q.Party.Length != 0) partyText = (q.Far ? "its hall would send" : "with") + $" {q.Party.Length}: " + string.Join(", ", q.Party.Select(p => p.Split(',')[0]));
            else partyText = q.Far ? "its hall has nobody of its level free today" : "alone: nobody of its level is free";
            Ui.Text(Fit(partyText, w - 142, 13), x + 142, barY + 1, 13, Theme.Dim);

            // Take / Set out: a two-beat click on the same listing, the deciding one dressed "Set out?" and
            // asked again only while within the window.
            float ay = y + 86f; // the actions row
            if (q.CanTake && vis)
            {
                bool wasBlocked = Ui.Blocked;
                Ui.Blocked = wasBlocked || !Live || In.Mouse.Y <= listTop || In.Mouse.Y >= listBottom;
                // A negative id, or a kind containing "ungeon", reads as a delve and gets the
                // delve wording.
                bool delve = q.Id < 0 || q.Kind.Contains("ungeon");
                bool pending = _confirmQuest == q.Id && GetTime() < _confirmUntil;
                // The solo confirm is stored as -Id - 1_000_000 so it cannot match the party
                // confirm of the same listing. For example, id 12 becomes -1000012, and a delve id
                // of -1 becomes -999999.
                bool pendingAlone = _confirmQuest == -q.Id - 1_000_000 && GetTime() < _confirmUntil;
                // The buttons share one font size fitted to their widths — never wrapped, never clipped.
                var (actBtns, actFont) = q.Far ? ButtonRow(x + w, ay, 28, w, 124, 160)
                                       : !q.Playable ? ButtonRow(x + w, ay, 28, w, 124, 104)
                                       : ButtonRow(x + w, ay, 28, w, 124, 150, 104);
                // The Companions label is capped at 13 because it is the longest text in the
                // smallest cell.
                if (Ui.Button(actBtns[0], "Companions…", true, Math.Min(13f, actFont)))
                    _app.Send(new RosterAsk(_board.BuildingId, q.Id));
                if (q.Far)
                {
                    // A far quest is taken in front of the way: which one and who you bring, then it is sent.
                    if (Ui.Button(actBtns[1], "Choose the way…", true, actFont))
                    {
                        // Picks from an earlier far choice are cleared so the new answer starts
                        // without them.
                        _farPicks = null;
                        _app.Send(new FarAsk(_board.BuildingId, q.Id));
                    }
                }
                else
                {
                    bool doAlone = false;
                    if (q.Playable)
                    {
                        var aloneBox = actBtns[1];
                        string aloneTxt = !pendingAlone ? (_app.Party?.Members is { Length: > 1 } ? (delve ? "Delve with party" : "Go with party") : (delve ? "Delve yourself" : "Do it yourself")) : (delve ? "Go down?" : "Set out?");
                        doAlone = Ui.Button(aloneBox, aloneTxt, true, actFont);
                        // This is set even when the click is blocked, so the tip below explains
                        // the solo button whenever it is pointed at.
                        if (CheckCollisionPointRec(In.Mouse, actBtns[1])) overAlone = true;
                    }
                    var withBox = actBtns[actBtns.Length - 1];
                    bool doWith = Ui.Button(withBox, pending ? "Set out?" : (q.Playable ? "Send party" : "Take"), true, actFont);
                    // The first click arms the confirm for 4 seconds and the second sends. Sending
                    // clears the confirm so a third click does not send again.
                    if (doWith && pending) { _confirmQuest = int.MinValue; _app.Send(new TakeQuest(_board.BuildingId, q.Id, null)); }
                    else if (doWith) { _confirmQuest = q.Id; _confirmUntil = GetTime() + 4.0; }
                    if (doAlone && pendingAlone) { _confirmQuest = int.MinValue; _app.Send(new DelveTake(_board.BuildingId, q.Id, null)); }
                    else if (doAlone) { _confirmQuest = -q.Id - 1_000_000; _confirmUntil = GetTime() + 4.0; }
                }
                Ui.Blocked = wasBlocked;
            }
            else if (!q.CanTake && q.Locked != null) Ui.Text(Fit(q.Locked, w, 12), x, ay + 6, 12, Theme.Bad);

            // One tip at a time: what playing it yourself means, or the listing's own sheet.
            if (qHover && overAlone) { hover = "Do it yourself: go with the guild's party and play it — a dungeon's floors, a nest, an outlaws' camp,\na hunt, a captive to bring out — turn by turn: you play yourself, they fight beside you.\nAnyone can die. Send party: they go, you hear how it went."; overAlone = false; }
            else if (qHover)
            {
                var lines = new List<string> { q.Title };
                lines.AddRange(WrapLines(q.Text, 380f, 15f));
                lines.Add($"Posted at {q.Board}; {q.Rank} rank; level {q.Level}");
                if (q.Party.Length != 0) { lines.Add("The guild would send:"); lines.AddRange(q.Party.Select(p => "  " + p)); }
                lines.Add(q.OddsHow switch
                {
                    "played" => $"The System's odds: {q.Odds}% — its floors played through with this party, a dozen times (you may do better at the keys)",
                    "reckoning" => "The System's odds: being worked out (its floors played through with this party)",
                    _ => $"The System's odds: {q.Odds}%",
                });
                hover = string.Join("\n", lines);
            }
            y += 132;
        }
        EndScissorMode();
        // y + _paneScroll is where the content ends unscrolled, so the most scroll is that less
        // listBottom. For example, content ending at 900 with listBottom at 700 allows 200. Short
        // content clamps it to 0.
        _paneScroll = MathF.Min(_paneScroll, MathF.Max(0, y + _paneScroll - listBottom)); // never scroll past the end
        // The choice of way and who goes, in front of the listing.
        if (farUp) { Ui.Blocked = blocked; DrawFar(r, _board); return; }
        // The roster chooser, in front of the listing.
        if (rosterUp) { Ui.Blocked = blocked; DrawRoster(r, _board); return; }
        // The tip is held back while the map or menu covers the board.
        if (hover != null && !_mapOpen && !_menu) Tip(hover);
    }

    /// <summary>
    /// The farther-afield choice in front of the board: which way to go to the posting hall, whether to come home or
    /// stay there afterwards, then playing it yourself or sending the party.
    /// </summary>
    private void DrawFar(Rectangle r, BoardInfo b)
    {
        var fi = _far!;
        // The panel height is 150 above the ways, 36 per way and 150 below. For example, three
        // ways give 408. It is clamped to the body height less 40, and its top never rises above
        // r.Y + 20.
        float pw = MathF.Min(r.Width - 30, 560), ph = 150 + fi.Ways.Length * 36 + 150;
        var pr = new Rectangle(r.X + (r.Width - pw) / 2, MathF.Max(r.Y + 20, r.Y + (r.Height - ph) / 2), pw, MathF.Min(ph, r.Height - 40));
        // The whole body is dimmed so the listing behind reads as inactive.
        Raylib.DrawRectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height, new Color(0, 0, 0, 120));
        Raylib.DrawRectangleRec(pr, new Color(14, 13, 20, 250));
        Raylib.DrawRectangleLinesEx(pr, 2, Theme.Gold);
        float x = pr.X + 18, y = pr.Y + 14, w = pr.Width - 36;
        Ui.Text(Fit(fi.Title, w, 19), x, y, 19, Theme.Ink); y += 28;
        if (fi.Note != null) y += Ui.Wrapped(fi.Note, x, y, w, 13, Theme.Dim) + 10;
        if (_farPicks != null)
        {
            Ui.Text(Fit(_farPicks.Count == 0 ? "Companions: nobody but your own" : $"Companions you chose: {_farPicks.Count} (those still free when you get there)", w, 13), x, y, 13, Theme.Dim);
            y += 20;
        }
        Ui.Text("To the guild hall of " + fi.Hall + ":", x, y, 15, Theme.Gold); y += 24;
        if (fi.Ways.Length == 0) { Ui.Text("There is no way there from here.", x, y, 14, Theme.Bad); y += 24; }
        for (int i = 0; i < fi.Ways.Length; i++)
        {
            var way = fi.Ways[i]; var wr = new Rectangle(x, y, w, 32);
            bool on = i == _farWay, hover = Live && CheckCollisionPointRec(In.Mouse, wr);
            Raylib.DrawRectangleRec(wr, on ? new Color(46, 40, 30, 255) : hover && way.Can ? new Color(30, 28, 38, 255) : new Color(20, 19, 26, 255));
            if (on) Raylib.DrawRectangleLinesEx(wr, 1, Theme.Gold);
            string days = way.Days <= 0 ? "at once" : way.Days == 1 ? "a day" : $"{way.Days} days";
            string pay = way.Price > 0 ? Coins(way.Price) : "free";
            Ui.Text(Fit(way.Label, w - 190, 14), wr.X + 10, wr.Y + 8, 14, way.Can ? Theme.Ink : Theme.Faint);
            Ui.Text(days + " · " + pay, wr.X + w - 10 - Ui.Measure(days + " · " + pay, 14).X, wr.Y + 8, 14, way.Can ? Theme.Gold : Theme.Faint);
            if (hover && !way.Can && way.Why != null) Tip(way.Why);
            // Only a way that can be taken can be picked; one that cannot just explains why in its
            // tip.
            if (hover && way.Can && In.Click) _farWay = i;
            y += 36;
        }
        y += 6;
        Ui.Text("Afterwards:", x, y + 6, 15, Theme.Gold);
        var here = new Rectangle(x + 110, y, 170, 30); var there = new Rectangle(x + 288, y, MathF.Min(260, w - 288), 30);
        if (Ui.Button(here, "Come home (" + (fi.HomeDays <= 1 ? "a day" : $"{fi.HomeDays} days") + ")", _farStay, 13)) _farStay = false;
        if (Ui.Button(there, Fit("Stay in " + fi.Hall, there.Width - 16, 13), !_farStay, 13)) _farStay = true;
        Raylib.DrawRectangleLinesEx(_farStay ? there : here, 2, Theme.Gold);
        y += 44;
        // _farWay is -1 when no way could be taken, and it may fall out of range if a new answer
        // has fewer ways. Both leave the send buttons disabled.
        bool send = _farWay >= 0 && _farWay < fi.Ways.Length && fi.Ways[_farWay].Can;
        float bx = pr.X + pr.Width - 18;
        var cancel = new Rectangle(bx - 100, pr.Y + pr.Height - 44, 100, 30);
        // Back clears the picks with the choice. The return stops the rest of the panel drawing
        // against a null _far.
        if (Ui.Button(cancel, "Back", true, 14)) { _far = null; _farPicks = null; return; }
        bx -= 108;
        if (fi.Playable)
        {
            if (Ui.Button(new Rectangle(bx - 150, cancel.Y, 150, 30), _app.Party?.Members is { Length: > 1 } ? "Go with party" : "Do it yourself", send, 14)) SendFar(b, true);
            bx -= 158;
        }
        // A played-only quest offers no way to send the party alone.
        if (!fi.PlayedOnly && Ui.Button(new Rectangle(bx - 150, cancel.Y, 150, 30), "Send the party", send, 14)) SendFar(b, false);
        // Escape closes the choice but, unlike Back, keeps the companions picked.
        if (In.Pressed(KeyboardKey.Escape)) _far = null;
    }
}
