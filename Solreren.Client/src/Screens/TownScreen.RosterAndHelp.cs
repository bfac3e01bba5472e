/*
 * Draws several parts of the town screen: the companion roster for a quest, the town facts pane,
 * the keys help pane, the pause menu with its problem-report form, and a tooltip beside the mouse.
 * The roster reads `_roster`, keeps the player's choice in `_rosterPick`, and ends with a request
 * to the server. For quests marked `Far` it instead copies the picks into `_farPicks` and asks for
 * the ways; `SendFar` later reads `_far`, `_farWay`, `_farStay` and `_farPicks`. `RunFarScript`
 * and `ParseScript` drive the same far-journey flow and `_script` from text steps. `Coins`,
 * `WrapLines`, `KeyList` and `Tip` are shared text and layout helpers.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Solreren.Client.Town;
using Solreren.Protocol;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

public sealed partial class TownScreen : IScreen
{
    /// <summary>
    /// Needs `_roster` and `_rosterPick` to be set. The quest `q` may be null when the board no
    /// longer lists it; then only Back is offered, unless the roster is a far journey.
    /// </summary>
    void DrawRoster(Rectangle r, BoardInfo b)
    {
        var ro = _roster!;
        var q = b.Quests.FirstOrDefault(q => q.Id == ro.QuestId);
        // The panel is capped at 620 wide and centred. For example, r.Width 1000 gives w 620 and
        // cx r.X + 190.
        float w = MathF.Min(r.Width - 20, 620), cx = r.X + (r.Width - w) / 2, h = r.Height - 28;
        var panel = new Rectangle(cx, r.Y + 14, w, h);
        Rl.DrawRectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height, new Color(0, 0, 0, 120));
        Rl.DrawRectangleRec(panel, new Color(14, 13, 20, 250));
        Rl.DrawRectangleLinesEx(panel, 2f, Theme.Gold);
        float x = panel.X + 16, y = panel.Y + 12, tw = panel.Width - 32;
        Ui.Text(Fit(ro.Title, tw, 18), x, y, 18, Theme.Ink); y += 24;
        Ui.Text(Fit("The guild hall of " + ro.Hall + ": who goes with you", tw, 14), x, y, 14, Theme.Gold);
        y += 22;
        if (ro.Note is { }) y += Ui.Wrapped(ro.Note, x, y, tw, 12, Theme.Dim) + 6;

        // The count and the up-front sum are taken before the rows handle clicks, so a toggle made
        // this frame shows in the summary line only on the next frame.
        int chosen = _rosterPick!.Count;
        // Only fees of picked ids still present in `ro.People` are summed.
        long upFront = ro.People.Where(p => _rosterPick!.Contains(p.Id)).Sum(p => p.Fee);
        float listTop = y, listBottom = panel.Y + panel.Height - 92;
        // Here the scroll is only floored at 0; the upper limit is applied after the rows are laid
        // out, once the content height is known.
        if (Rl.CheckCollisionPointRec(In.Mouse, panel) && Live)
            _rosterScroll = MathF.Max(0, _rosterScroll - Rl.GetMouseWheelMove() * 40);
        // Clips the rows to the band between the header and the summary line.
        Rl.BeginScissorMode((int)panel.X, (int)listTop, (int)panel.Width, (int)(listBottom - listTop));
        float ry = listTop - _rosterScroll;
        if (ro.People.Length == 0) { Ui.Text("Nobody is free at the hall today.", x, ry + 6, 14, Theme.Dim); ry += 30; }
        foreach (var p in ro.People)
        {
            var row = new Rectangle(x - 4, ry, tw + 8, 42);
            // A row counts as visible if any part of its 46-pixel slot overlaps the band. Hover
            // also requires the mouse inside the band, because clipped rows keep their full
            // rectangles.
            bool vis = ry + 46 > listTop && ry < listBottom;
            bool sel = _rosterPick!.Contains(p.Id), hot = vis && Live
                && Rl.CheckCollisionPointRec(In.Mouse, row) && In.Mouse.Y > listTop && In.Mouse.Y < listBottom;
            Rl.DrawRectangleRec(row, sel ? new Color(40, 36, 26, 255) : hot ? new Color(28, 26, 34, 255) : new Color(20, 19, 26, 255));
            var box = new Rectangle(row.X + 8, ry + 12, 16, 16);
            // A gold box marks someone who can be picked; a faint box marks someone with a `Why`
            // reason against them.
            Rl.DrawRectangleLinesEx(box, 1f, p.Why is null ? Theme.Gold : Theme.Faint);
            if (sel) Rl.DrawRectangle((int)box.X + 3, (int)box.Y + 3, 10, 10, p.Retainer ? Theme.Good : Theme.Gold);

            // Suffix precedence: retainer first, then the `Bond` text, then the guild's pick, else
            // nothing.
            string bond = p.Retainer ? " · your retainer" : p.Bond is { } ? " · " + p.Bond : p.Picked ? " · the guild's pick" : "";
            // The 170 pixels held back leave room for the hire button. A level of 0 shows the name
            // alone.
            Ui.Text(Fit(p.Level > 0 ? $"{p.Name}, level {p.Level} {p.Class}{bond}" : p.Name + bond, tw - 170, 14), x + 26, ry + 4, 14,
                p.Why is null ? Theme.Ink : Theme.Dim);
            string terms = (p.Fee > 0 ? "asks " + Coins(p.Fee) + " up front · " : "")
                + $"{p.Rank} rank · {p.Role} · health {p.Health}%";
            // A `Why` reason replaces the terms line and turns it red.
            Ui.Text(Fit(p.Why ?? terms, tw - 170, 12), x + 26, ry + 23, 12, p.Why is { } ? Theme.Bad : p.Fee > 0 ? Theme.Gold : Theme.Faint);
            // The hire button appears only when the hall allows hiring, the person is neither a
            // retainer nor barred, and the row is in view.
            if (ro.CanHire && !p.Retainer && p.Why is null && vis)
            {
                var hb = new Rectangle(row.X + row.Width - 150, ry + 8, 142, 26);
                // `Ui.Blocked` is raised so the button ignores clicks when the screen is not live
                // or the mouse is outside the list band. It is restored to its earlier value right
                // after.
                bool wasBlocked = Ui.Blocked; Ui.Blocked = wasBlocked || !Live || In.Mouse.Y <= listTop || In.Mouse.Y >= listBottom;
                if (Ui.Button(hb, "Hire · " + Coins(p.Wage) + "/wk", true, 12)) _app.Send(new HireAsk(ro.BuildingId, ro.QuestId, p.Id));
                bool onHire = Rl.CheckCollisionPointRec(In.Mouse, hb); Ui.Blocked = wasBlocked;
                // Clearing `hot` stops a click on the hire button from also toggling the row's
                // pick below.
                if (onHire) hot = false;
            }
            // Retainers and barred people cannot be toggled. Adding is refused with a log line
            // once `MaxPicks` is reached.
            if (hot && In.Click && p.Why is null && !p.Retainer)
            {
                if (sel) _rosterPick!.Remove(p.Id);
                else if (_rosterPick!.Count < ro.MaxPicks) _rosterPick!.Add(p.Id);
                else Log($"You can take {ro.MaxPicks} at most.", Theme.Faint);
            }
            if (hot && p.Retainer) Tip("Your retainer goes with you on every job. Let them go from your sheet (C).");
            ry += 46;
        }

        Rl.EndScissorMode();
        // totalH is the content height minus the visible band. For example, listTop 100,
        // listBottom 400 and ten rows give 100 + 460 − 400 = 160, so the scroll is held to 0..160.
        // An empty list makes totalH negative, which clamps the scroll to 0.
        float totalH = ry + _rosterScroll - listBottom;
        _rosterScroll = MathF.Min(_rosterScroll, MathF.Max(0, totalH));
        float by = listBottom + 8;
        // The line turns red when the summed fees exceed the purse, the same test that disables
        // the go buttons.
        Ui.Text(Fit($"{chosen} of {ro.MaxPicks} chosen · up front: {(upFront > 0 ? Coins(upFront) : "nothing")} · your purse {Coins(ro.Purse)}", tw, 14),
            x, by, 14, upFront > ro.Purse ? Theme.Bad : Theme.Ink);
        by += 28;
        float right = panel.X + panel.Width - 16;

        // Back or Escape closes the roster and returns before any other button is drawn. The picks
        // in `_rosterPick` are left as they are.
        if (Ui.Button(new Rectangle(right - 90, by, 90, 30), "Back", true, 14) || In.Pressed(KeyboardKey.Escape)) { _roster = null; return; }
        // Buttons are laid out right to left, with an 8-pixel gap after each one.
        right -= 98;
        long[] picks = _rosterPick.ToArray();
        // Only the go buttons depend on the purse; Back stays enabled.
        bool canGo = upFront <= ro.Purse;
        // A far quest shows only "Choose the way…". It saves the picks for `SendFar`, switches the
        // board to the far view, closes the roster and asks the server for the ways.
        if (ro.Far)
        {
            if (Ui.Button(new Rectangle(right - 170, by, 170, 30), "Choose the way…", canGo, 14))
            {
                _farPicks = picks.ToList();
                _boardFar = true;
                _roster = null;
                _app.Send(new FarAsk(b.BuildingId, ro.QuestId));
            }
            return;
        }
        if (q is null) return;
        if (q.Playable)
        {
            // Negative quest ids and any `Kind` containing "ungeon" (either case of the first
            // letter) count as dungeons; this only changes the button label.
            bool dungeon = q.Id < 0 || q.Kind.Contains("ungeon");
            if (Ui.Button(new Rectangle(right - 150, by, 150, 30), dungeon ? "Delve yourself" : "Do it yourself", canGo, 14))
            {
                _roster = null;
                _app.Send(new DelveTake(b.BuildingId, ro.QuestId, picks));
                return;
            }
            right -= 158;
        }
        // Both labels send the same `TakeQuest`. Playable quests also get the separate delve
        // button above.
        if (Ui.Button(new Rectangle(right - 150, by, 150, 30), q.Playable ? "Send party" : "Take", canGo, 14))
        {
            _roster = null;
            _app.Send(new TakeQuest(b.BuildingId, ro.QuestId, picks));
        }
    }

    /// <summary>
    /// Sends the way at index `_farWay`. A convoy is passed only for the "spell" mode and is −1
    /// otherwise. If no picks were saved, a null array is sent.
    /// </summary>
    void SendFar(BoardInfo b, bool played)
    {
        var f = _far!; var w = f.Ways[_farWay];
        _app.Send(new TakeFar(b.BuildingId, f.QuestId, w.Mode,
            w.Mode == "spell" ? w.Convoy : -1, played, _farStay, _farPicks?.ToArray()));
    }

    /// <summary>
    /// Args are colon-separated: the first part names a way's `Mode`, and "stay" or "played"
    /// anywhere among the parts set those flags. For example, "spell:played" picks the first usable
    /// spell way, with stay false and played true.
    /// </summary>
    void RunFarScript(string args)
    {
        if (_far is null || _board is null) return;
        var parts = args.Split(':');
        var idx = Array.FindIndex(_far.Ways, w => w.Mode == parts[0] && w.Can);
        if (idx < 0) { Log("(script: no way " + parts[0] + ")", Theme.Bad); return; }
        _farWay = idx;
        _farStay = parts.Contains("stay");
        SendFar(_board, parts.Contains("played"));
    }

    /// <summary>Words, wrapped into lines no wider than the width at the given size.</summary>
    static IEnumerable<string> WrapLines(string text, float width, float size)
    {
        // A single word wider than the width still gets a line of its own, since a break needs a
        // non-empty line. Empty text yields no lines.
        string line = "";
        foreach (var word in text.Split(' '))
        {
            var next = line.Length == 0 ? word : line + " " + word;
            if (Ui.Measure(next, size).X > width && line.Length > 0) { yield return line; line = word; }
            else line = next;
        }
        if (line.Length > 0) yield return line;
    }

    /// <summary>Coppers, as the purse speaks them: 3g 2s, the coppers only while there is no gold.</summary>
    static string Coins(long c)
    {
        // Zero and negative amounts both read "0c".
        if (c <= 0) return "0c";
        // 10000 coppers make a gold and 100 a silver. For example, 32050 gives 3g 20s with the 50c
        // dropped because gold is present, 150 gives "1s 50c", and 10000 gives "1g".
        long gold = c / 10000, silver = c / 100 % 100, copper = c % 100;
        var parts = new List<string>();
        if (gold > 0) parts.Add($"{gold}g");
        if (silver > 0) parts.Add($"{silver}s");
        if (copper > 0 && gold == 0) parts.Add($"{copper}c");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Prefers the loaded `_info` for facts and news and falls back to the scene's own. Market
    /// prices come only from `_info`, so they are shown only when it has some.
    /// </summary>
    void DrawTown(Rectangle r)
    {
        float x = r.X + 18, w = r.Width - 36;
        float y = BeginPane(r);
        var scn = _town!.Scene;
        Ui.Text(scn.Name, x, y, 24, Theme.Gold);
        y += 32;
        foreach (string fact in _info?.Facts ?? scn.Facts) y += Ui.Wrapped(fact, x, y, w, 16, Theme.Ink) + 2;
        if (_info is { Prices.Length: > 0 })
        {
            y += 10;
            Ui.Text("At the market", x, y, StorySize, Theme.Gold); y += 24;
            foreach (var g in _info.Prices)
            {
                Ui.Text(g.Good, x + 8, y, 15, Theme.Dim);
                Ui.Text(g.Price, x + 130, y, 15, Theme.Ink);
                y += 19;
            }
        }
        y += 12;
        Ui.Text("The talk of the town", x, y, StorySize, Theme.Gold); y += 24;
        var news = _info?.News ?? scn.News;
        if (news.Length == 0) { Ui.Text("Nothing worth repeating.", x + 8, y, 15, Theme.Dim); y += 20; }
        foreach (var item in news)
        {
            Ui.Text(item.Heard + " · " + item.Via, x, y, 13, Theme.Faint); y += 16;
            // News of severity 2 or more is drawn in the brighter ink.
            y += Ui.Wrapped(item.Text, x + 6, y, w - 6, 15, item.Severity >= 2 ? Theme.Ink : Theme.Dim) + 6;
        }
        EndPane(r, y);
    }

    /// <summary>
    /// Lays out three key sections with `KeyList`, threading the running y through each call, then
    /// a closing note. `EndPane` receives the final y.
    /// </summary>
    void DrawHelp(Rectangle r)
    {
        float x = r.X + 18, w = r.Width - 36;
        float y = BeginPane(r);
        Ui.Text("Keys", x, y, 24, Theme.Gold);
        if (Ui.Button(new Rectangle(x + w - 200, y - 4, 200, 32), "Open the Player's Guide", true, 14)) OpenGuide();
        y += 40;

        y = KeyList(x, y, w, "In town", new[]
        {
            ("G or Tab", "the places: the town's map and its districts; click one to go there"),
            ("P", "this place: what can be done here (brew, forge, enchant, gather, cook, pray, name a piece…) and the people here; click a person to talk to them"),
            ("M", "the town's map, large"), ("O", "your world map: what you know of the world"),
            ("1 – 7", "ask, when talking to someone"), ("D", "while talking: do something — give, befriend, court, challenge…"),
            ("E", "trade, where there is trading"), ("B", "the quest board, at the Adventurers' Guild hall"),
            ("J", "travel to another town, from the gates, the piers or the square"), ("R", "rest at your room at the inn or at home (whole in half an hour), or get up"),
            ("U", "call for a healer among the players who are on (with a fee if you like), or stop calling"),
            ("C", "the System window: status, skills, spells, gear, titles, quests, years"),
            ("I", "the System window at your equipment"), ("K", "a level-up's choices, and what the world asks of you"),
            ("T", "the town: what's known, prices, news"), ("Enter", "say something to everyone in town (/invite Name, /join, /no, /leave for a party)"),
            ("Y / N", "join a party you are asked into, or say no"),
            ("Wheel", "scroll the story, the lists and panels"), ("F1 or H", "these keys"), ("Esc", "close what is open; the menu"),
        });
        y = KeyList(x, y, w, "The System window", new[]
        {
            ("1 – 7, Tab", "its tabs"), ("Shift + click +", "place five free points at once"), ("Esc, C or I", "close it"),
        });
        y = KeyList(x, y, w, "The battle map", new[]
        {
            ("Click", "walk; attack a foe in reach; open a chest, take a heap, bind the beaten, free a captive"),
            ("1 – 9, Tab", "an ability, a spell, a wand or a scroll (Tab: the next page of them); then click the target"),
            ("Right-click, Esc", "stop aiming"), ("Space", "end your turn"), ("D", "dash"), ("G", "defend"), ("P", "your draughts"), ("H", "drink your best healing draught"),
            ("R / C", "a short rest / camp, by a stair"),
            ("V", "go down"), ("T", "follow the leader"), ("X", "run for it (open ground)"),
            ("B", "bind the beaten"), ("F", "force the chest under the mouse"), ("L", "leave, slip away, give up"),
            ("Q / E", "turn the view"), ("Wheel", "zoom"), ("F1", "the Player's Guide, in your browser"),
        });

        y += Ui.Wrapped("Town life is told in words and pictures; fights are played turn by turn on the battle map. "
            + "Hover anything for what it does and costs. The Player's Guide has the rest (the button above, the Menu, or F1 anywhere but in town).", x, y, w, 15, Theme.Faint);
        EndPane(r, y);
    }

    /// <summary>
    /// Keys sit in a fixed 120-pixel column. Each row is at least 24 high and grows when the
    /// description wraps. The returned y includes a 14-pixel gap after the section.
    /// </summary>
    static float KeyList(float x, float y, float w, string head, (string Key, string What)[] keys)
    {
        Ui.Text(head, x, y, StorySize, Theme.Gold); y += 26;
        foreach (var (key, what) in keys)
        {
            Ui.Text(key, x, y, 16, Theme.Ink);
            y += MathF.Max(24, Ui.Wrapped(what, x + 120, y, w - 120, 15, Theme.Dim) + 5);
        }
        return y + 14;
    }

    void DrawMenu(int W, int H)
    {
        // The screen is dimmed first. While the report form is open it replaces the menu buttons.
        Rl.DrawRectangle(0, 0, W, H, new Color(0, 0, 0, 140));
        if (_reportOpen) { DrawReport(W, H); return; }
        var panel = new Rectangle(W / 2f - 160, H / 2f - 160, 320, 320);
        Ui.Panel(panel);
        Ui.TextCentered("Menu", W / 2f, panel.Y + 16, 24, Theme.Gold);
        if (Ui.Button(new Rectangle(panel.X + 30, panel.Y + 60, 260, 40), "Back to the game", true, 20)) _menu = false;
        if (Ui.Button(new Rectangle(panel.X + 30, panel.Y + 110, 260, 40), "Player's Guide", true, 20)) { OpenGuide(); _menu = false; }
        // Opening the form clears any earlier text and focuses the field, so typing starts at
        // once.
        if (Ui.Button(new Rectangle(panel.X + 30, panel.Y + 160, 260, 40), "Report a problem", true, 20))
        { _reportOpen = true; _reportText.Value = ""; _reportText.Focused = true; }
        // Sends `Quit` to the server, which differs from quitting the whole game on the last
        // button; that one only sets `_app.Quit`.
        if (Ui.Button(new Rectangle(panel.X + 30, panel.Y + 210, 260, 40), "Leave (characters)", true, 20))
        { _app.Send(new Quit()); _menu = false; }
        if (Ui.Button(new Rectangle(panel.X + 30, panel.Y + 260, 260, 40), "Quit the game", true, 20)) _app.Quit = true;
    }

    void DrawReport(int W, int H)
    {
        var r = new Rectangle(W / 2f - 300, H / 2f - 130, 600, 260);
        Ui.Panel(r);
        Ui.TextCentered("Report a problem", W / 2f, r.Y + 16, 24, Theme.Gold);
        float y = r.Y + 56;
        y += Ui.Wrapped("Say what went wrong. The last few minutes of the game's own log go with it (what screens you were on, what the server said); nothing else from your computer.",
            r.X + 24, y, r.Width - 48, 14, Theme.Dim) + 12;
        _reportText.Draw(new Rectangle(r.X + 24, y, r.Width - 48, 38), 16);
        var send = new Rectangle(r.X + r.Width - 24 - 160, r.Y + r.Height - 58, 160, 40);
        // Enter sends only while the field has focus, so Enter pressed elsewhere does not submit.
        if (Ui.Button(send, "Send", true, 20)
            || (_reportText.Focused && (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter))))
        {
            // The report text and the send callback go to `Diag.PlayerReport`, which builds and
            // sends the report.
            Diag.PlayerReport(_reportText.Value, _app.Send);
            Log("Your report is on its way to the world's keeper. Thank you.", Theme.Faint);
            // A sent report closes both the form and the menu, whereas Cancel below closes only
            // the form and returns to the menu.
            _reportOpen = false; _menu = false; _reportText.Focused = false;
            return;
        }

        if (Ui.Button(new Rectangle(r.X + 24, r.Y + r.Height - 58, 140, 40), "Cancel", true, 20))
        { _reportOpen = false; _reportText.Focused = false; }
    }

    /// <summary>A hovering note: words laid out to the width they need, beside the mouse; off the edge is pulled back.</summary>
    static void Tip(string text)
    {
        // Each '\n' starts a new paragraph, and each paragraph is wrapped at 460 pixels. An empty
        // paragraph still adds an empty line.
        var m = In.Mouse;
        const float size = 15, pad = 8;
        var lines = new List<string>();
        foreach (var para in text.Split('\n'))
        {
            string line = "";
            foreach (var word in para.Split(' '))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Ui.Measure(next, size).X > 460) { lines.Add(line); line = word; }
                else line = next;
            }
            lines.Add(line);
        }
        // For example, three lines make h = 3 × 19 + 8 = 65, and w is the widest line plus 16.
        float w = lines.Max(l => Ui.Measure(l, size).X) + 2 * pad, h = lines.Count * (size + 4) + pad;
        var r = new Rectangle(m.X + 16, m.Y + 12, w, h);
        // Past the right edge the tip flips to the left of the mouse but stays at least 4 from the
        // left edge. Past the bottom it moves above the mouse with no top clamp.
        if (r.X + r.Width > Rl.GetScreenWidth()) r.X = MathF.Max(4, m.X - w - 8);
        if (r.Y + r.Height > Rl.GetScreenHeight()) r.Y = m.Y - h - 8;
        Rl.DrawRectangleRec(r, new Color(20, 18, 24, 235));
        Rl.DrawRectangleLinesEx(r, 1f, Theme.PanelEdge);
        // The first line is drawn as a heading in ink; the rest are dimmer.
        for (int i = 0; i < lines.Count; i++)
            Ui.Text(lines[i], r.X + pad, r.Y + 5 + i * (size + 4), size, i == 0 ? Theme.Ink : Theme.Dim);
    }

    /// <summary>A script of steps, ';' between: "wait:seconds" moves the clock on, any other step is kept at its moment.</summary>
    void ParseScript(string s)
    {
        // Steps start at 0.5, and each kept step adds 0.1. For example, "a;wait:2;b" schedules a
        // at 0.5 and b at 2.6. Wait values parse with the invariant culture, so "1.5" reads the
        // same in any locale. Steps are appended to `_script` without clearing it.
        double t = 0.5;
        foreach (var step in s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = step.Split(':');
            if (p[0] == "wait") t += double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
            else { _script.Add((t, step)); t += 0.1; }
        }
    }
}
