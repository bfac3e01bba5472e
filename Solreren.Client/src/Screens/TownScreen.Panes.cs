/*
 * Draws the town screen's side panes: the place you stand in, a conversation, the deeds on offer
 * with a person, a shop's trade list and the travel list. Each Draw method lays its rows out
 * top-down by advancing a running y. When its data field is null it drops back to Pane.None.
 * Buttons only send protocol messages through _app.Send; the content these panes show comes from
 * fields such as _trade, _travel, _deeds and _talkLines, which are read here but never filled.
 * _paneScroll, _paneErr and _paneTip are shared by whichever pane is open, so each pane clamps the
 * scroll to its own content.
 */
using System.Numerics;
using Solreren.Client.Town;
using Solreren.Protocol;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

// On the ground, in the square. What there is to do here — trade, the quest
// board, leaving — and who is here.
public sealed partial class TownScreen : IScreen
{
    /// <summary>
    /// Builds the place pane from the top: name and district, a description, one button per service
    /// found here, deeds, people, then other players. The final y goes to EndPane.
    /// </summary>
    void DrawPlace(Rectangle r)
    {
        // Leaves an 18-pixel margin on each side, so the usable width is the pane width minus 36.
        float x = r.X + 18f, w = r.Width - 36f;
        float y = BeginPane(r);
        var district = _town.District(_here.District);
        Ui.Text(_here.Name, x, y, 24, Theme.Gold); y += 30;
        if (district is not null)
        {
            Rl.DrawRectangle((int)x, (int)y + 4, 10, 10, TownModel.Colour(district.Kind));
            Ui.Text(district.Name, x + 16, y, 15, Theme.Dim); y += 24;
        }
        // Ui.Wrapped returns the height it drew, and that height is added to y so the next row
        // starts below the wrapped text.
        y += Ui.Wrapped(TownModel.Describe(_here), x, y, w, 16f, Theme.Ink) + 8;
        if (_here.Count > 1)
            y += Ui.Wrapped($"There are {_here.Count} of these in the quarter; this is the nearest.",
                x, y, w, 14f, Theme.Faint) + 6;

        // Stay holds "home" for a home; any other value counts as a rented room.
        if (AtStay) { Ui.Text(_me.Stay == "home" ? "This is your home." : "You have a room here.", x, y, 15, Theme.Good); y += 22; }

        if (_here.Trades)
        {
            // Each service button takes 34 pixels plus a 10-pixel gap. The 44-pixel step happens
            // even when not Live, so the layout doesn't jump while input is off.
            if (Live && Ui.Button(new Rectangle(x, y, w, 34), "Trade here  (E)", true, StorySize)) OpenTrade();
            y += 44;
        }
        if (AtBoard)
        {
            if (Live && Ui.Button(new Rectangle(x, y, w, 34), "The quest board  (B)", true, StorySize)) OpenBoard();
            y += 44;
        }
        if (AtDeparture)
        {
            if (Live && Ui.Button(new Rectangle(x, y, w, 34), "Travel to another town  (J)", true, StorySize)) OpenTravel();
            y += 44;
        }
        if (AtHealers)
        {
            if (Live && Ui.Button(new Rectangle(x, y, w, 34), "The healers", true, StorySize)) OpenHealers();
            y += 44;
        }
        if (AtTeachers)
        {
            if (Live && Ui.Button(new Rectangle(x, y, w, 34), "Learn magic", true, StorySize)) OpenTeachers();
            y += 44;
        }
        // Lies down and gets up.
        if (AtStay)
        {
            if (Live && Ui.Button(new Rectangle(x, y, w, 34), _resting ? "Get up  (R)" : "Lie down and rest  (R)", true, StorySize))
                ToggleRest();
            y += 44;
        }
        // Runs only when deeds for this place exist and the list is non-empty. Any pane error is
        // shown just above the deed rows.
        if (_hereDeeds is { Deeds.Length: > 0 } dl)
        {
            if (_paneErr is not null) y += Ui.Wrapped(_paneErr, x, y, w, 14f, Theme.Bad) + 6;
            y = DeedRows(dl, x, y, w) + 8;
        }
        var people = PeopleHere();
        Ui.Text(people.Count == 0 ? "Nobody of note is here." : "People here", x, y,
            StorySize, people.Count == 0 ? Theme.Faint : Theme.Gold);
        y += 26;
        foreach (var n in people)
        {
            // The highlight box starts 3 pixels above the text and is 44 tall, inside the 48-pixel
            // step used below.
            var row = new Rectangle(r.X + 6, y - 3, r.Width - 12, 44);
            // Hover needs the mouse inside both the row and the pane rectangle, so a row lying
            // outside the pane never reacts.
            bool hover = Live && Rl.CheckCollisionPointRec(In.Mouse, row) && Rl.CheckCollisionPointRec(In.Mouse, r);
            if (hover) { Rl.DrawRectangleRounded(row, 0.2f, 6, Theme.ButtonHot); Ui.MouseTaken = true; }
            // You look at someone to find out who they are; a press on their
            // row says hello.
            Rl.DrawCircle((int)x + 6, (int)y + 10, 6f, Render.TownView.OccupationColor(n.Occupation));
            // Leaves 60 pixels on the right of the name for the "talk ›" hint that appears on
            // hover.
            Ui.Text(Fit((n.Title is { } t ? t + " " : "") + n.Name, w - 60, StorySize), x + 20, y, StorySize, hover ? Theme.Gold : Theme.Ink);
            Ui.Text(Fit(Seen(n), w - 20, 14f), x + 20, y + 20, 14f, Theme.Dim);
            if (hover)
            {
                Ui.Text("talk ›", r.X + r.Width - 60, y + 10, 15, Theme.Gold);
                // A click on the hovered row opens the talk with the "hello" topic.
                if (In.Click) Ask(n, "hello");
            }
            y += 48;
        }

        // Others playing here. Pressing one opens what can be done with them;
        // anyone in your own party is told apart.
        var others = PlayersHere();
        if (others.Count > 0)
        {
            y += 6;
            Ui.Text("Players here", x, y, StorySize, Theme.Accent);
            y += 24;
            // Party membership is checked by name. With no party the set is empty, so nobody gets
            // the party tag.
            var mine = _app.Party?.Members.Select(m => m.Name).ToHashSet() ?? new HashSet<string>();
            foreach (var o in others)
            {
                var row = new Rectangle(r.X + 6, y - 2, r.Width - 12, 22);
                bool hover = Live && Rl.CheckCollisionPointRec(In.Mouse, row)
                    && Rl.CheckCollisionPointRec(In.Mouse, r);
                Ui.Text(o.Name + (mine.Contains(o.Name) ? "  (your party)" : ""), x + 8, y, 16, hover ? Theme.Gold : Theme.Ink);
                if (hover)
                {
                    Ui.MouseTaken = true;
                    Ui.Text("›", r.X + r.Width - 30, y, 16, Theme.Gold);
                    // Opened with fromTalk false, so the deeds pane shows no "Back to talking"
                    // button for a player.
                    if (In.Click) OpenDeeds(o.Id, false);
                }
                y += 24;
            }
        }
        EndPane(r, y);
    }

    /// <summary>
    /// Splits the talk pane into a header, a scrolling conversation and a grid of topic buttons at
    /// the bottom.
    /// </summary>
    void DrawTalk(Rectangle r)
    {
        // Without a person to talk to, the pane closes itself.
        if (_talkNpc is null) { _pane = Pane.None; return; }
        var npc = _talkNpc;
        float size = 34f, gap = 6f;
        // Topics plus the free-form button, two per row and rounded up. With 5 topics that is
        // (5+2)/2 = 3 rows, so 3 × 40 + 10 = 130 pixels.
        float options = ((Topics.Length + 2) / 2) * (size + gap) + 10f;   // + one free-form row
        var lines = new Rectangle(r.X, r.Y, r.Width, r.Height - options);
        float x = r.X + 18, w = r.Width - 36f;
        Ui.Panel(r);

        // Who, and the mood they are in, as the server tells it.
        string mood = _talk?.Mood ?? "";
        // Reserves room for the mood word on the right so the name is cut before it.
        float mw = mood.Length > 0 ? Ui.Measure(mood, 14f).X + 12 : 0;
        Ui.Text(Fit((npc.Title is { } nt ? nt + " " : "") + npc.Name, w - mw, 22f), x, r.Y + 12, 22f, Theme.Gold);
        Ui.Text(Fit(Seen(npc), w, 14f), x, r.Y + 40f, 14f, Theme.Dim);
        if (mood.Length > 0)
        {
            float wx = r.X + r.Width - 18 - Ui.Measure(mood, 14).X;
            // Only "warm", "curt" and "haughty" get their own colours; any other mood is drawn
            // faint.
            Ui.Text(mood, wx, r.Y + 18, 14, mood is "warm" ? Theme.Good : mood is "curt" ? Theme.Bad : mood is "haughty" ? Theme.Rarity("Epic") : Theme.Faint);
        }

        // The conversation so far, with what you asked in your own colour.
        var area = new Rectangle(lines.X, lines.Y + 64, lines.Width, lines.Height - 64);
        Rl.DrawLine((int)x, (int)area.Y - 4, (int)(x + w), (int)area.Y - 4, Theme.PanelEdge);
        // Each line's wrapped height is worked out first, with 14 pixels after the player's own
        // questions and 6 after other lines. The total then sets where drawing starts.
        var heights = _talkLines.Select(l => Ui.Wrapped(Line(l), x, 0, w, 16, Theme.Ink,
            false) + (l.Kind == "ask" ? 14 : 6)).ToList();
        float total = heights.Sum();
        if (Rl.CheckCollisionPointRec(In.Mouse, area) && Live)
            _paneScroll = MathF.Max(0, _paneScroll + Rl.GetMouseWheelMove() * 40);
        // The scroll stops once the first line reaches the top. Example: total 500 in a 300-high
        // area caps the scroll at 216.
        _paneScroll = MathF.Min(_paneScroll, MathF.Max(0, total - area.Height + 16));
        // Bottom-aligns the conversation so the newest line sits 8 pixels above the box's lower
        // edge. With total 500, height 300 and scroll 0, drawing starts 208 pixels above the area.
        float yy = area.Y + area.Height - 8 + _paneScroll - total;
        if (total < area.Height - 16) yy = area.Y + 6;   // short talk, top of the box
        // Clips the lines to the conversation box so scrolled text doesn't draw over the header or
        // buttons.
        Rl.BeginScissorMode((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height);
        for (int i = 0; i < _talkLines.Count; i++)
        {
            var l = _talkLines[i];
            // Despite its name, indent shifts the player's lines down by 4 pixels, inside their
            // larger 14-pixel gap.
            float indent = l.Kind == "ask" ? 4f : 0f;
            var colour = l.Kind switch { "say" => TalkColour, "ask" => Theme.Accent, _ => NarrateColour };
            Ui.Wrapped(Line(l), x, yy + indent, w, 16, colour);
            yy += heights[i];
        }
        Rl.EndScissorMode();
        if (_talkLines.Count == 0) Ui.Text("…", x, area.Y + 8, 16, Theme.Faint);

        // Your side of it: what you might ask about, and worded your own way.
        // Numbered for the keys, two across to fit what is here.
        float top = r.Y + r.Height - options + 4;
        float colw = (w - gap) / 2;
        for (int i = 0; i < Topics.Length; i++)
        {
            // i % 2 picks the column and i / 2 the row, so topic 3 (index 2) lands in the left
            // column of the second row.
            var b = new Rectangle(x + i % 2 * (colw + gap), top + i / 2 * (size + gap), colw, size);
            if (Live && Ui.Button(b, $"{i + 1}  {Topics[i].Label}", true, 14)) Ask(npc, Topics[i].Id);
        }
        int n = Topics.Length;
        // The free-form button takes the next slot after the topics. With 5 topics that is the
        // right column of the third row.
        var free = new Rectangle(x + n % 2 * (colw + gap), top + n / 2 * (size + gap), colw, size);
        // Passes fromTalk true so the deeds pane can offer a way back to this talk.
        if (Live && Ui.Button(free, "Do something…  (D)", true, 14)) OpenDeeds(npc.Id, true);
    }

    // Asks for the deeds that can be done with a person, in a pane.
    void OpenDeeds(long personId, bool fromTalk)
    {
        // Clears the open choice list and the old error before asking. The fromTalk flag decides
        // later whether a back button appears.
        _deedsFromTalk = fromTalk; _openDeed = null; _paneErr = null;
        _app.Send(new DeedsAsk(-1, personId));
    }

    /// <summary>
    /// Draws the deed list for one person: title, note, error, an optional party invite, the rows
    /// and an optional way back.
    /// </summary>
    void DrawDeeds(Rectangle r)
    {
        var l = _deeds;
        if (l is null) { _pane = Pane.None; return; }
        float x = r.X + 18, w = r.Width - 36f;
        float y = BeginPane(r);
        Ui.Text(Fit(l.Title, w, 24), x, y, 24, Theme.Gold); y += 30;
        if (l.Note is not null) { Ui.Text(l.Note, x, y, 15, Theme.Good); y += 22; }
        if (_paneErr is not null) y += Ui.Wrapped(_paneErr, x, y, w, 14, Theme.Bad) + 6;

        // The player the deeds are for, if any: they may be asked into your
        // party.
        var who = _others.Values.FirstOrDefault(o => o.Id == l.PersonId);
        if (who is not null)
        {
            var mine = _app.Party?.Members.Select(m => m.Name).ToHashSet() ?? new HashSet<string>();
            // You count as leader when there is no party, the party has no members, or its leader
            // id is yours.
            bool leader = _app.Party is not { Members.Length: > 0 } p || p.Leader == _me.Id;
            // The invite appears only to a leader, and only for someone not already in the party
            // by name.
            if (leader && !mine.Contains(who.Name))
            {
                if (Live && Ui.Button(new Rectangle(x, y, w, 34f), "Ask them into your party")) _app.Send(new PartyInvite(who.Name));
                y += 42;
            }
        }
        y = DeedRows(l, x, y, w);
        // Back is offered only if the list came from the talk pane and the talk is still with the
        // same person.
        if (_deedsFromTalk && _talkNpc?.Id == l.PersonId)
        {
            y += 6;
            if (Live && Ui.Button(new Rectangle(x, y, 160f, 30f), "‹ Back to talking", true, 15f)) _pane = Pane.Talk;
            y += 38;
        }
        EndPane(r, y);
    }

    // A list of deeds — label, and what becomes of each press on it.
    float DeedRows(DeedList l, float x, float y, float w)
    {
        foreach (var d in l.Deeds)
        {
            // A deed that carries a Why reason is shown but can't be pressed.
            bool can = Live && d.Why is null;
            // Only one deed is open at a time, and only a deed that has choices can be open.
            bool open = _openDeed == d.Id && d.Choices is not null;
            string lab = d.Label + (d.Choices is not null ? (open ? "  ▼" : "  ›") : "");
            if (Ui.Button(new Rectangle(x, y, w, 32), lab, can))
            {
                _paneErr = null;
                // Deeds with choices toggle open and shut; deeds without them are sent at once.
                if (d.Choices is not null) _openDeed = open ? null : d.Id;
                else _app.Send(new DoDeed(d.Id, l.BuildingId, l.PersonId));
            }
            y += 36;
            // A reason for refusal takes the place of the deed's descriptive text.
            if (d.Why is { } why) y += Ui.Wrapped(why, x + 6, y, w - 6, 13, Theme.Bad) + 4;
            else if (d.Text is { } text) y += Ui.Wrapped(text, x + 6, y, w - 6, 13, Theme.Faint) + 4;
            if (open && d.Input is not null)
            {
                // Switching to another deed clears the text already typed.
                if (_deedWordsFor != d.Id) { _deedWordsFor = d.Id; _deedWords.Value = ""; }
                _deedWords.Hint = d.Input;
                // Remembers where the typed words should go, for SendDeedWords.
                _deedWordsSend = (d.Id, l.BuildingId, l.PersonId);
                _deedWords.Draw(new Rectangle(x + 10, y, w - 110, 28), 15);
                // Enabled only when the trimmed text has at least 3 characters, the same rule
                // SendDeedWords checks.
                if (Ui.Button(new Rectangle(x + w - 94, y, 94, 28), "Write it", Live && _deedWords.Value.Trim().Length >= 3, 14))
                    SendDeedWords();
                y += 34;
            }
            if (open)
            {
                float cx = x + 10;
                foreach (var c in d.Choices!)
                {
                    // A choice too wide for a row on its own is cut to fit,
                    // with the full sentence on mouse-over.
                    string cl = Ui.Measure(c.Label, 14f).X + 24 > w - 10 ? Fit(c.Label, w - 44, 14) : c.Label;
                    float cw = Ui.Measure(cl, 14f).X + 24;
                    // Choices flow left to right and wrap to a new 32-pixel line when the next one
                    // would pass the right edge.
                    if (cx + cw > x + w) { cx = x + 10; y += 32f; }
                    var cb = new Rectangle(cx, y, cw, 28f);
                    if (Ui.Button(cb, cl, Live && c.Why is null, 14)) { _paneErr = null; _app.Send(new DoDeed(d.Id, l.BuildingId, l.PersonId, c.Arg)); }
                    // The tooltip needs the mouse inside the pane too, and appears only when there
                    // is more to show than the button already shows.
                    if (Live && Rl.CheckCollisionPointRec(In.Mouse, cb) && Rl.CheckCollisionPointRec(In.Mouse, _paneRect) && (c.Why is not null || c.Text is not null || cl != c.Label))
                        _paneTip = string.Join("\n", (new[] { c.Label, c.Why, c.Text }).Where(t => t is not null));
                    cx += cw + 6;
                }
                y += 36f;
            }
            y += 4f;
        }
        return y;
    }

    /// <summary>
    /// Sends the typed words as the deed argument, prefixed with "t:", to the target stored by
    /// DeedRows. It then empties and unfocuses the field.
    /// </summary>
    void SendDeedWords()
    {
        string said = _deedWords.Value.Trim();
        // Does nothing if the text is too short or no target was stored yet.
        if (said.Length < 3 || _deedWordsSend is not (var deed, var building, var person)) return;
        _paneErr = null;
        _app.Send(new DoDeed(deed, building, person, "t:" + said));
        _deedWords.Value = ""; _deedWords.Focused = false;
    }

    /// <summary>
    /// Speech is put in quotes, the player's own questions get "You: ", and anything else is shown
    /// as it is.
    /// </summary>
    static string Line(TalkLine l) => l.Kind switch { "say" => $"“{l.Text}”", "ask" => "You: " + l.Text, _ => l.Text };

    /// <summary>
    /// Draws a shop: a scrolling stock area holding gear for sale, your gear to sell and goods,
    /// above a fixed purse and load box.
    /// </summary>
    void DrawTrade(Rectangle r)
    {
        var td = _trade; if (td is null) { _pane = Pane.None; return; }
        Ui.Panel(r);
        float x = r.X + 18, y = r.Y + 14, w = r.Width - 36f;
        Ui.Text(td.Title, x, y, 24, Theme.Gold); y += 32;
        if (td.Note is not null) y += Ui.Wrapped(td.Note, x, y, w, 14, Theme.Faint) + 8;

        // The lower 104 pixels of the pane are kept for the purse, weight bar and result message.
        float stockBottom = r.Y + r.Height - 104f;
        if (Rl.CheckCollisionPointRec(In.Mouse, r) && Live)
            _paneScroll = MathF.Max(0, _paneScroll - Rl.GetMouseWheelMove() * 40);
        Rl.BeginScissorMode((int)r.X, (int)y - 6, (int)r.Width, (int)(stockBottom - y + 6));
        // topY is kept unscrolled so rows can be tested against the visible strip.
        float topY = y; y -= _paneScroll;
        string? tip = null;
        if (td.Gear is not null)
        {
            y += 4; Ui.Text("On the shelf this week", x, y, 18, Theme.Gold); y += 26;
            if (td.Gear.Length == 0) { Ui.Text("Sold out until next week.", x + 8, y, 15, Theme.Faint); y += 24; }
            foreach (var g in td.Gear)
                y = GearRow(g, x, y, w, topY, stockBottom, td.Copper >= g.Price, "Buy", () => _app.Send(new GearBuy(td.BuildingId, g.Id)), ref tip);
        }
        if (td.YourGear is { Length: > 0 } own)
        {
            y += 4; Ui.Text("Yours to sell", x, y, 18, Theme.Gold); y += 26;
            foreach (var g in own)
                y = GearRow(g, x, y, w, topY, stockBottom, true, "Sell", () => _app.Send(new GearSell(td.BuildingId, g.Id)), ref tip);
        }
        // The "Goods" heading is shown only when there is a gear section to set the goods apart
        // from.
        if (td.Lines.Length > 0 && td.Gear is not null) { y += 4; Ui.Text("Goods", x, y, 18, Theme.Gold); y += 26; }
        foreach (var l in td.Lines)
        {
            // A card lifts off the parchment: a dark slab the whole row sits
            // on, the way a slot in an inventory is its own surface.
            Rl.DrawRectangleRec(new Rectangle(x - 6, y - 4, w + 12, 112), new Color(16, 15, 20, 200));

            Ui.Text(l.Good, x, y, 18, Theme.Ink);
            // The tooltip is taken only for a row inside the visible strip, so clipped rows don't
            // answer the mouse.
            if (l.What is not null && Live && y > topY - 10 && y < stockBottom
                && Rl.CheckCollisionPointRec(In.Mouse, new Rectangle(x - 6, y - 4, w + 12, 44)))
                tip = $"{l.Good}\n{l.What}";
            string unit = $"a {l.Unit}, {l.Weight:0.#} kg";
            Ui.Text(unit, x + w - Ui.Measure(unit, 14).X, y + 3, 14, Theme.Faint);
            y += 24;
            Ui.Text($"They sell at {Coins(l.Buy)}", x, y, 15, Theme.Dim);
            Ui.Text(l.Sell > 0 ? $"They buy at {Coins(l.Sell)}" : "They do not buy it", x + w / 2, y, 15, Theme.Dim);
            y += 20;
            // Stock of 10,000 or more is shown as "plenty" rather than a number.
            Ui.Text(l.Stock > 0 ? "In stock: " + (l.Stock >= 10_000 ? "plenty" : l.Stock.ToString("N0")) : "Sold out",
                x, y, 15, l.Stock > 0 ? Theme.Dim : Theme.Bad);
            Ui.Text($"You have {l.Have}", x + w / 2, y, 15, l.Have > 0 ? Theme.Ink : Theme.Faint);
            y += 24;

            float bw = (w - 18) / 4;
            bool canBuy = l.Stock > 0 && td.Copper >= l.Buy;
            bool canSell = l.Have > 0 && l.Sell > 0;
            // Buttons are drawn only while the row is within the strip, so a clipped button can't
            // be pressed.
            if (y > topY - 10 && y < stockBottom && Live)
            {
                if (Ui.Button(new Rectangle(x, y, bw, 30), "Buy 1", canBuy)) _app.Send(new Trade(td.BuildingId, l.Good, 1));
                if (Ui.Button(new Rectangle(x + bw + 6, y, bw, 30), "Buy 5", canBuy)) _app.Send(new Trade(td.BuildingId, l.Good, 5));
                if (Ui.Button(new Rectangle(x + 2 * (bw + 6), y, bw, 30), "Sell 1", canSell)) _app.Send(new Trade(td.BuildingId, l.Good, -1));
                // A negative count sells, so "Sell all" sends minus the amount held.
                if (Ui.Button(new Rectangle(x + 3 * (bw + 6), y, bw, 30), "Sell all", canSell)) _app.Send(new Trade(td.BuildingId, l.Good, -l.Have));
            }
            // Each goods row advances 24 + 20 + 24 + 52 = 120 pixels, and its card is 112 tall.
            y += 52;
        }
        Rl.EndScissorMode();
        if (tip is not null) Tip(tip);   // drawn above the playfield
        // y + _paneScroll is the content bottom before scrolling, and the scroll can go no further
        // than that minus stockBottom.
        _paneScroll = MathF.Min(_paneScroll, MathF.Max(0, y + _paneScroll - stockBottom));
        float boxY = r.Y + r.Height - 96f;
        Ui.Text($"Your purse: {td.Purse}", x, boxY, StorySize, Theme.Ink);
        // Guards against a zero capacity, which would otherwise divide by zero.
        Ui.Bar(x, boxY + 26, w, 16f, td.Capacity > 0 ? td.Carried / td.Capacity : 0, new Color(120, 100, 60, 255), $"Carrying {td.Carried:0.#} / {td.Capacity:0} kg");
        if (td.Result is not null) Ui.Wrapped(td.Result, x, boxY + 50, w, 14, Theme.Gold);
    }

    // One worn piece for sale, or in your own hands — the same row either way.
    float GearRow(GearLine g, float x, float y, float w, float top, float bottom, bool can, string verb, Action act, ref string? tip)
    {
        var row = new Rectangle(x - 6, y - 4, w + 12, 50);
        // A row counts as on screen only when its whole 40-pixel body lies above the bottom of the
        // strip.
        bool onscreen = y > top - 10 && y + 40 < bottom;
        bool hover = onscreen && Live && Rl.CheckCollisionPointRec(In.Mouse, row);
        Rl.DrawRectangleRec(row, hover ? new Color(30, 28, 38, 220) : new Color(16, 15, 20, 200));
        float bw = 74;
        Ui.Text(Fit(g.Name, w - bw - 90, 16), x, y, 16, Theme.Rarity(g.Rarity));
        string price = Coins(g.Price);
        // When buying, the price turns red if it can't be afforded.
        Ui.Text(price, x + w - bw - 10 - Ui.Measure(price, 15).X, y + 1, 15, verb == "Buy" && !can ? Theme.Bad : Theme.Ink);
        // The detail line turns red when the piece can't be worn.
        Ui.Text(Fit($"{g.Slot} · Lv {g.Level} · {g.Summary}", w - bw - 14, 13f), x, y + 22, 13f, g.CanWear ? Theme.Dim : Theme.Bad);
        if (onscreen && Live && Ui.Button(new Rectangle(x + w - bw, y + 4, bw, 30), verb, can, 15f)) act();
        if (hover) tip = SystemWindow.Describe(g, false) + (verb == "Buy" ? $"\nPrice {Coins(g.Price)}" : $"\nThey pay {Coins(g.Price)}");
        return y + 56;
    }

    /// <summary>
    /// Draws the travel list with its search field, unless a route has been chosen, in which case
    /// the route is drawn instead.
    /// </summary>
    void DrawTravel(Rectangle r)
    {
        var td = _travel; if (td is null) { _pane = Pane.None; return; }
        Ui.Panel(r);
        float x = r.X + 18, y = r.Y + 14, w = r.Width - 36;
        // A chosen route replaces the whole list until _route is cleared, as the Find button does.
        if (_route is { } ro) { DrawRoute(r, ro); return; }
        Ui.Text($"Travel from {td.Here}", x, y, 22, Theme.Gold); y += 30;
        if (td.Note is not null) y += Ui.Wrapped(td.Note, x, y, w, 13, Theme.Faint) + 6;
        var field = new Rectangle(x, y, w - 90, 32);
        bool wasBlocked = Ui.Blocked;
        // Blocks the search field and Find button while not Live, then puts the earlier blocked
        // state back.
        Ui.Blocked = wasBlocked || !Live;
        _find.Draw(field, 16f);
        if (Ui.Button(new Rectangle(x + w - 82, y, 82, 32), "Find", true, 15f))
        {
            _find.Focused = false;
            // An empty search sends null. Without travel data the place's Anchor stands in for the
            // building id.
            _route = null; _app.Send(new TravelAsk(_travel?.BuildingId ?? _here.Anchor, _find.Value.Trim().Length > 0 ? _find.Value.Trim() : null));
        }
        Ui.Blocked = wasBlocked;
        y += 42;
        if (_paneErr is not null) y += Ui.Wrapped(_paneErr, x, y, w, 14, Theme.Bad) + 6;
        // The list is longer than the box: scrolled like the goods list and
        // dialogue before it, clipped so nothing draws over the others.
        float listTop = y;
        float listBottom = r.Y + r.Height - 8;
        if (Rl.CheckCollisionPointRec(In.Mouse, r) && Live)
            _paneScroll = MathF.Max(0, _paneScroll - Rl.GetMouseWheelMove() * 40);
        Rl.BeginScissorMode((int)r.X, (int)listTop, (int)r.Width, (int)(listBottom - listTop));
        y -= _paneScroll;
        // An empty list is the result of a search that matched nothing reachable.
        if (td.Places.Length == 0)
        {
            Ui.Text("Nowhere by that name that you can reach.", x, y + 4, 15, Theme.Dim); y += 26;
        }
        foreach (var d in td.Places)
        {
            // Destinations with a warning get a taller row, 62 pixels instead of 46, to fit the
            // extra line.
            var row = new Rectangle(x - 6, y - 3, w + 12, d.Warn is null ? 46 : 62);
            // Checked only inside the visible list: a destination can scroll
            // under the box's own border, and a press there must not pick it.
            bool hover = Live && Rl.CheckCollisionPointRec(In.Mouse, row)
                && In.Mouse.Y > listTop && In.Mouse.Y < listBottom;
            Rl.DrawRectangleRec(row, hover ? new Color(34, 30, 42, 230) : new Color(16, 15, 20, 210));
            Ui.Text(Fit(d.Name, w - 130, StorySize), x, y, StorySize, hover ? Theme.Gold : Theme.Ink);
            string days = (d.Days == 1 ? "a day" : $"{d.Days} days") + " " + d.Way;
            Ui.Text(days, x + w - Ui.Measure(days, 14).X, y + 2, 14, d.Convoy ? Theme.Accent : Theme.Dim);
            Ui.Text(Fit($"{d.Kind} of {d.Realm} · {d.Population:N0}{(d.Convoy ? " · a convoy is leaving for it" : "")}", w, 13f), x, y + 22, 13f, Theme.Faint);
            if (d.Warn is not null) Ui.Text(Fit(d.Warn, w, 13f), x, y + 40, 13f, Theme.Bad);
            if (hover)
            {
                Ui.MouseTaken = true;
                if (In.Click) _app.Send(new RouteAsk(td.BuildingId, d.Id));
            }
            // Advances by the row's own height plus a 6-pixel gap, so rows with and without a
            // warning stack correctly.
            y += row.Height + 6;
        }
        Rl.EndScissorMode();
        // Clamps the scroll the same way the trade list does, against the bottom of the list area.
        _paneScroll = MathF.Min(_paneScroll, MathF.Max(0, y + _paneScroll - listBottom));
    }
}
