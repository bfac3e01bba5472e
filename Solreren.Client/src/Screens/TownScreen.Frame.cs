/*
 * Runs one frame of the town screen: it reads keys, moves the sliding panels, lays out the
 * rectangles, then draws the picture, log, action strip, overlays, pane, places drawer, rail and
 * windows in a fixed back-to-front order. The Open… and Toggle… helpers either close a pane that
 * is already shown or send a request to the server. They set `_pane` directly only when closing,
 * except for `Toggle`. `Ui.Blocked` is shared across the draw calls: it is raised while windows or
 * drawers cover the mouse, narrowed to the world map for the top bar, panes and rail, and cleared
 * for the windows.
 */
using System.Numerics;
using Solreren.Client.Render;
using Solreren.Client.Town;
using Solreren.Protocol;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// The whole experience, fullscreen. Picture over the top, one log down the
/// middle, an action strip under that.
/// </summary>
public sealed partial class TownScreen : IScreen
{
    /// <summary>
    /// Pressing again closes the trade pane. Otherwise a request goes out only when the current
    /// place trades, and this method never sets the pane to Trade itself.
    /// </summary>
    void OpenTrade()
    {
        if (_pane == Pane.Trade) { _pane = Pane.None; return; }
        if (!_here.Trades) { Log("Nobody trades here. Go to a shop, a stall or a counter first (G for places).", Theme.Faint); return; }
        _app.Send(new TradeAsk(_here.Anchor));
    }

    /// <summary>
    /// Decided by the place name alone, with case-sensitive matching: any name containing "Heal",
    /// "Hospice" or "Infirmary", or starting with "Temple of", counts. A "Temple of …" place counts
    /// for teachers as well.
    /// </summary>
    bool AtHealers =>
        _here.Name.Contains("Heal") || _here.Name.Contains("Hospice") || _here.Name.Contains("Infirmary") ||
        _here.Name.StartsWith("Temple of", StringComparison.Ordinal);

    /// <summary>
    /// The `is … or …` pattern binds before `||`, so this is true for one of the listed exact
    /// names, for a building of kind "tower", or for any "Temple of …" place.
    /// </summary>
    bool AtTeachers =>
        _here.Name is "Mage Tower" or "Academy of the Arcane" or "Academy" or "War College" or "Schoolhouse"
            or "School" or "Enchanter's Atelier" or "Hall of the Arcane Collegium" ||
        _here.Building?.Kind == "tower" ||
        _here.Name.StartsWith("Temple of", StringComparison.Ordinal);

    /// <summary>
    /// When a stay index is known (&gt;= 0), it is compared with the current place index. Otherwise
    /// the stay text is used: null or "home" never matches, and any other text matches when it ends
    /// with this place's name.
    /// </summary>
    bool AtStay => _me.StayAt >= 0
        ? _at == _me.StayAt
        : _me.Stay is { } stay && stay != "home" && stay.EndsWith(_here.Name);

    /// <summary>
    /// Journeys may start from places of kind gates, piers or square, or from inside a building of
    /// kind gate, dock or well.
    /// </summary>
    bool AtDeparture =>
        _here.Kind is "gates" or "piers" or "square" ||
        _here.Building?.Kind is "gate" or "dock" or "well";

    /// <summary>
    /// The pane closes only while it shows travel with no route chosen. With a route on screen, J
    /// asks again and clears the route, so the list comes back fresh.
    /// </summary>
    void OpenTravel()
    {
        if (_pane == Pane.Travel && _route == null) { _pane = Pane.None; return; }
        if (!AtDeparture) { Log("Journeys start at the town's gates, its piers or the square. Go to one first (G for places).", Theme.Faint); return; }
        _route = null;
        _paneScroll = 0;
        // A blank or whitespace-only search is sent as null rather than as an empty string.
        _app.Send(new TravelAsk(_here.Anchor, _find.Value.Trim() is { Length: > 0 } v ? v : null));
    }

    void OpenHealers()
    {
        // The place check comes before the close check. So away from healers this key neither
        // opens nor closes the pane, and it logs nothing.
        if (!AtHealers) return;
        if (_pane == Pane.Heal) { _pane = Pane.None; return; }
        _paneScroll = 0;
        _app.Send(new HealAsk(_here.Anchor));
    }

    void OpenTeachers()
    {
        // Same order as for healers: away from a teaching place the key does nothing at all,
        // including closing an open Learn pane.
        if (!AtTeachers) return;
        if (_pane == Pane.Learn) { _pane = Pane.None; return; }
        _paneScroll = 0;
        _app.Send(new LearnAsk(_here.Anchor));
    }

    void ToggleRest()
    {
        // Getting up is always allowed, wherever you are; only lying down needs `AtStay`.
        if (_resting) { _app.Send(new RestAsk(false)); return; }
        if (!AtStay)
        {
            Log(_me.Stay == "home" ? "You can lie down at home: go there first (the lanes)." : "You can lie down at your room at the inn: go there first.", Theme.Faint);
            return;
        }
        _app.Send(new RestAsk(true));
    }

    /// <summary>
    /// Only a guild whose name starts with "Adventurers'" holds the quest board.
    /// </summary>
    bool AtBoard => _here.Kind == "guild" && _here.Name.StartsWith("Adventurers'", StringComparison.Ordinal);

    void OpenBoard()
    {
        if (_pane == Pane.Board) { _pane = Pane.None; return; }
        if (!AtBoard) { Log("The quest board is at the Adventurers' Guild hall. Go there first (G for places).", Theme.Faint); return; }
        _paneScroll = 0;
        // `_confirmQuest` is reset to int.MinValue before the board is asked for, so no earlier
        // value carries into the new board.
        _confirmQuest = int.MinValue;
        _app.Send(new BoardAsk(_here.Anchor));
    }

    /// <summary>The townsfolk at the place you are in; those without a place stand in the square.</summary>
    List<Npc> PeopleHere() =>
        _town.Scene.People.Where(n => ReferenceEquals(n.At >= 0 ? _town.PlaceOf(n.At) : _town.Square, _here)).ToList();

    /// <summary>The other players at the place you are in; those without a place count where they stand.</summary>
    List<OtherP> PlayersHere() =>
        _others.Values.Where(o => o.At >= 0
            ? ReferenceEquals(_town.PlaceOf(o.At), _here)
            : ReferenceEquals(_town.Nearest(o.X, o.Z), _here)).ToList();

    /// <summary>
    /// Builds every rectangle from the screen size and the slide progress of the two drawers. For
    /// example, at W=1280 the pane is 460 wide and its X is 810 + 472·(1−Ease(t)): 1282 when
    /// closed, just off the right edge, and 810 when fully open.
    /// </summary>
    Frames Lay(int W, int H)
    {
        var f = default(Frames);
        f.Rail = new Rectangle(0, 36, RailW, H - Top + 8);
        float left = 86;                                 // right of the rail
        float width = W - left - 12;
        // The picture is capped at half its own width and at 60% of the height below the top bar,
        // whichever is smaller.
        float picH = MathF.Min(width * 0.5f, (H - Top) * 0.6f);
        f.Picture = new Rectangle(left, Top, width, picH);
        f.Actions = new Rectangle(left, H - 50, width, 38);
        // The log fills the space from 8 px under the picture down to 58 px above the bottom. That
        // leaves room for the 38 px action strip placed at H−50.
        f.Log = new Rectangle(left, Top + picH + 8, width, H - (Top + picH + 8) - 58);
        float placesW = MathF.Min(360, W * 0.32f);
        // The places drawer slides in from under the rail. At t=0 its right edge sits at RailW; at
        // t=1 its left edge does.
        f.Places = new Rectangle(RailW - placesW * (1 - Ease(_placesT)), 40, placesW, H - Top - 4);
        float paneW = MathF.Min(460, W * 0.38f);
        f.Pane = new Rectangle(W - 10 - paneW + (paneW + 12) * (1 - Ease(_paneT)), 40, paneW, H - Top - 4);
        return f;
    }

    /// <inheritdoc />
    public void Frame()
    {
        // While the counter is positive, each call decrements it and throws before anything is
        // drawn. A value of N makes the next N frames fail.
        if (_faultFrames > 0) { _faultFrames--; throw new InvalidOperationException("A test fault from the script (fault:N)."); }
        _frame++;
        RunScript();
        int W = Rl.GetScreenWidth(), H = Rl.GetScreenHeight();
        // A timed close of the talk pane: −1 disarms it. The pane closes only if it still shows
        // Talk when the time passes.
        if (_closeTalkAt > 0 && Rl.GetTime() > _closeTalkAt) { _closeTalkAt = -1; if (_pane == Pane.Talk) _pane = Pane.None; }
        HandleKeys();
        // Choices advance only when none of the system window, menu, town map or world map is
        // open.
        _choices.Tick(!_sys.Open && !_menu && !_mapOpen && !_world.Open);
        if (_worldIn != null) { _world.Take(_worldIn); _worldIn = null; }   // a map that came meanwhile
        if (!_mapOpen && _moveCast != null) _moveCast = null;   // the map closed: the pending cast goes with it
        // The frame time is capped at 0.05 s so a stall doesn't jump the panels. At speed 7 a full
        // slide takes at least 1/7 s, about 0.14 s.
        float dt = MathF.Min(0.05f, Rl.GetFrameTime());
        const float SlideSpeed = 7f;                                          // how fast a panel comes down
        _placesT = Math.Clamp(_placesT + (_places ? dt : -dt) * SlideSpeed, 0, 1);
        _paneT = Math.Clamp(_paneT + (_pane != Pane.None ? dt : -dt) * SlideSpeed, 0, 1);
        // `_shownPane` keeps the last open pane, so its contents are still drawn while it slides
        // out after `_pane` becomes None.
        if (_pane != Pane.None) _shownPane = _pane;
        var F = Lay(W, H);
        bool paneShown = _paneT > 0, placesShown = _placesT > 0;
        Rl.ClearBackground(Theme.Back);
        // While the picture, log and strips are drawn, widgets under an open window or under a
        // visible drawer's rectangle must not react to the mouse.
        Ui.Blocked = _world.Open || _sys.Open || _choices.Open ||
            (placesShown && Rl.CheckCollisionPointRec(In.Mouse, F.Places)) ||
            (paneShown && Rl.CheckCollisionPointRec(In.Mouse, F.Pane));
        // Without a clock the picture is lit as at noon; a clock hour of 26 becomes 2.
        float hour = _clock is { Hour: var h24 } ? h24 % 24 : 12;
        _picture.Draw(F.Picture, _view, _here, _town.Scene.People,
            _others.Values.Select(o => (new Vector2(o.X, o.Z), o.Facing)), new Vector2(_x, _z), _facing, hour);
        Weather.Draw(F.Picture, _clock?.Sky, (float)Rl.GetTime());
        DrawPictureCaption(F.Picture);
        if (_resting)
        {
            Rl.DrawRectangleRec(F.Picture, new Color(4, 6, 14, 170));
            // Seconds are rounded up to whole minutes, with at least 1: 61 s shows 2 min, 30 s
            // shows 1 min.
            string mins = _restSecs > 0 ? $"Resting… whole in about {Math.Max(1, (_restSecs + 59) / 60)} min" : "Resting…";
            Ui.TextCentered(mins, F.Picture.X + F.Picture.Width / 2, F.Picture.Y + F.Picture.Height / 2 - 20, 24, Theme.Ink);
            Ui.TextCentered("R or anything you do gets you up", F.Picture.X + F.Picture.Width / 2, F.Picture.Y + F.Picture.Height / 2 + 14, 15, Theme.Dim);
        }
        DrawLog(F.Log);
        DrawActions(F.Actions);
        DrawParty(F.Picture);
        DrawCalls(F.Picture);            // over the log: a call to heal wants noticing
        // From here the drawers and panes take the mouse themselves; only the world map still
        // blocks them.
        Ui.Blocked = _world.Open;
        DrawTopBar(W);

        if (paneShown)
        {
            DrawShadow(F.Pane, left: true);
            Rl.DrawRectangleRec(F.Pane, Drawer);
            // Switches on `_shownPane`, not `_pane`, so a closing pane keeps its contents while it
            // slides away.
            switch (_shownPane)
            {
                case Pane.Place: DrawPlace(F.Pane); break;
                case Pane.Talk: DrawTalk(F.Pane); break;
                case Pane.Trade: DrawTrade(F.Pane); break;
                case Pane.Town: DrawTown(F.Pane); break;
                case Pane.Help: DrawHelp(F.Pane); break;
                case Pane.Board: DrawBoard(F.Pane); break;
                case Pane.Deeds: DrawDeeds(F.Pane); break;
                case Pane.Heal: DrawHeal(F.Pane); break;
                case Pane.Learn: DrawLearn(F.Pane); break;
                case Pane.Travel: DrawTravel(F.Pane); break;
            }
        }
        if (placesShown)
        {
            DrawShadow(F.Places, left: false);
            Rl.DrawRectangleRec(F.Places, Drawer);
            DrawPlacesDrawer(F.Places);
        }

        // The rail is drawn after the places drawer, so the drawer appears to slide out from
        // underneath it.
        DrawRail(F.Rail);
        if (_mapOpen) DrawBigMap(W, H);
        _sys.Draw(_me);
        _choices.Draw();
        Ui.Blocked = false;              // the windows' own buttons are theirs again
        _notice.Draw(W);                 // survives every window opening
        _world.Draw(W, H);               // the world map
        if (_menu) DrawMenu(W, H);
        if (_shot != null)
        {
            // The frame is drawn and batched but not presented yet; flush so the
            // screenshot is of this frame, not the one before.
            Rlgl.DrawRenderBatchActive();
            // `_shot` is cleared after one capture, so each request yields a single screenshot.
            Rl.TakeScreenshot(_shot);
            _shot = null;
        }
    }

    /// <summary>
    /// Draws the party box in the picture's top-right corner, then any pending invitation centred
    /// over the picture. Nothing is drawn without a party.
    /// </summary>
    void DrawParty(Rectangle pic)
    {
        var party = _app.Party;
        if (party == null) return;
        // The party, if there is one.
        if (party.Members.Length > 0)
        {
            // Height is 34 for the heading, 20 per member and 30 for the button: three members
            // give 124.
            float w = 230f, h = 34 + party.Members.Length * 20 + 30;
            var box = new Rectangle(pic.X + pic.Width - w - 10, pic.Y + 10, w, h);
            Rl.DrawRectangleRec(box, new Color(10, 12, 20, 210));
            Rl.DrawRectangleLinesEx(box, 1, Theme.PanelEdge);
            Ui.Text("[ PARTY ]", box.X + 10, box.Y + 8, 14, new Color(118, 214, 255, 255));
            float ly = box.Y + 30;
            foreach (var m in party.Members)
            {
                // The leader is marked "(leads)" even when away; other absent members are marked
                // "(not here)".
                string tag = m.Id == party.Leader ? " (leads)" : !m.Here ? " (not here)" : "";
                Ui.Text(Fit($"{m.Name}{tag}", w - 60, 14), box.X + 12, ly, 14,
                    m.Id == _me.Id ? Theme.Gold : m.Here ? Theme.Ink : Theme.Faint);
                Ui.Text($"L{m.Level}", box.X + w - 42, ly, 13, Theme.Dim);
                ly += 20;
            }
            if (Ui.Button(new Rectangle(box.X + 10, ly + 2, 100, 22), "Leave party", size: 13))
                _app.Send(new PartyLeave());
            // The hover tip differs depending on whether you lead.
            if (Rl.CheckCollisionPointRec(In.Mouse, box))
                Tip(party.Leader == _me.Id
                    ? "You lead: take a dungeon to delve yourself at the guild's board, and the party goes down with you."
                    : "Your leader takes the party into a dungeon from the guild's board.");
        }
        // An invitation waiting for your answer, whoever else is in the party.
        if (party.InviteFrom != null)
        {
            float w = 420, h = 110;
            var box = new Rectangle(pic.X + (pic.Width - w) / 2, pic.Y + pic.Height / 2 - h / 2, w, h);
            Rl.DrawRectangleRec(box, new Color(7, 16, 34, 240));
            Rl.DrawRectangleLinesEx(box, 2, new Color(96, 196, 255, 255));
            Ui.TextCentered($"{party.InviteFrom} asks you to join their party.", box.X + w / 2, box.Y + 16, StorySize, Theme.Ink);
            Ui.TextCentered("When they take a dungeon, you go down with them.", box.X + w / 2, box.Y + 40, 13, Theme.Dim);
            // These buttons send the same answers as the Y and N keys in `HandleKeys`.
            if (Ui.Button(new Rectangle(box.X + w / 2 - 150, box.Y + 64, 140, 32), "Join  · Y", size: 15))
                _app.Send(new PartyAnswer(true));
            if (Ui.Button(new Rectangle(box.X + w / 2 + 10, box.Y + 64, 140, 32), "No thanks  · N", size: 15))
                _app.Send(new PartyAnswer(false));
        }
    }

    /// <summary>
    /// A call of your own stands while `Calls.Mine` is non-null.
    /// </summary>
    bool Calling => _app.Calls?.Mine != null;
    /// <summary>
    /// Counts as hurt when below full health or carrying any wound.
    /// </summary>
    bool Hurt => _me.Hp < _me.HpMax || _me.Wound != null;

    /// <summary>
    /// Call the healers in town to you (U). Calling again while your call
    /// stands takes it back.
    /// </summary>
    void ToggleCall()
    {
        // Withdrawing sends a fee of 0 with the first flag false.
        if (Calling) { _app.Send(new HealCallAsk(false, 0)); return; }
        // Nobody is called when you are not hurt.
        if (!Hurt) { Log("You are as whole as you can be: there is nothing for a healer to do.", Theme.Faint); return; }
        _app.Send(new HealCallAsk(false, -1));          // the server offers fees in its order
    }

    /// <summary>
    /// The fee panel is dropped before sending, so it closes the moment a fee is chosen.
    /// </summary>
    void OfferFee(long fee) { _feeOffer = null; _app.Send(new HealCallAsk(true, fee)); }

    /// <summary>
    /// The calls for a healer, here and in other towns, and the fees on offer
    /// for your own call.
    /// </summary>
    void DrawCalls(Rectangle pic)
    {
        // Draws up to four healing calls in the picture's top-left, then the fee panel for your
        // own call if one is on offer.
        var list = _app.Calls?.Calls ?? Array.Empty<HealCallLine>();
        // A missing calls list is treated as empty.
        if (list.Length > 0)
        {
            int shown = Math.Min(4, list.Length);
            // At most four rows, plus 18 px for "and N more": six calls give 34+160+18 = 212.
            float w = 330, h = 34 + shown * 40 + (list.Length > shown ? 18 : 0);
            var box = new Rectangle(pic.X + 10, pic.Y + 44, w, h);
            Rl.DrawRectangleRec(box, new Color(10, 12, 20, 215));
            Rl.DrawRectangleLinesEx(box, 1, new Color(196, 120, 120, 255));
            Ui.Text("[ CALLS FOR A HEALER ]", box.X + 10, box.Y + 8, 14, new Color(255, 160, 150, 255));
            float y = box.Y + 30;
            for (int i = 0; i < shown; i++)
            {
                var c = list[i];
                var r = new Rectangle(box.X + 6, y, w - 12, 36);
                // A row lights up only when the mouse is over it and nothing blocks it.
                bool hot = !Ui.Blocked && Rl.CheckCollisionPointRec(In.Mouse, r);
                if (hot) Rl.DrawRectangleRec(r, new Color(40, 30, 36, 255));
                string what = c.Wound != null ? $"{c.Health}%, {c.Wound}" : $"{c.Health}% health";
                Ui.Text(Fit($"{c.Name}{(c.Party ? " (party)" : "")} · {what}", w - 24, 14), r.X + 6, r.Y + 2, 14, c.Here ? Theme.Ink : Theme.Dim);
                string place = c.Here ? "here in town" : $"in {c.Town}";
                string fee = c.Fee > 0 ? $" · offers {Coins(c.Fee)}" : "";
                // Minutes below zero are shown as 0; rows with a fee use gold.
                Ui.Text(Fit($"{place}{fee} · {Math.Max(0, c.Minutes)} min", w - 24, 13), r.X + 6, r.Y + 19, 13, c.Fee > 0 ? Theme.Gold : Theme.Faint);
                if (hot)
                {
                    Ui.MouseTaken = true;
                    Tip(c.Here
                        ? $"Click to open your spells: cast a heal or a mend, and choose {c.Name} — from anywhere in town."
                        : $"{c.Name} is in {c.Town}: you would have to go there to heal them.");
                    // Only calls in this town react to a click, by opening the system window at
                    // page 2. Rows in other towns show a tip only.
                    if (In.Click && c.Here)
                    {
                        _sys.Toggle(2);
                        Log($"Choose a heal or a mend, and {c.Name} as the one it falls on (abilities are on the Skills page).", Theme.Faint);
                    }
                }
                y += 40;
            }
            if (list.Length > shown) Ui.Text($"and {list.Length - shown} more", box.X + 12, y, 13, Theme.Faint);
        }
        // The fees to offer for your own call, in a panel of their own.
        if (_feeOffer is { } fees)
        {
            // Shows at most three fees. Three fees give a height of 70+114+72 = 256.
            float w = 460, h = 70 + Math.Min(3, fees.Length) * 38 + 72;
            var box = new Rectangle(pic.X + (pic.Width - w) / 2, pic.Y + pic.Height / 2 - h / 2, w, h);
            Rl.DrawRectangleRec(box, new Color(7, 16, 34, 245));
            Rl.DrawRectangleLinesEx(box, 2, new Color(255, 160, 150, 255));
            Ui.TextCentered("Call for a healer", box.X + w / 2, box.Y + 14, 18, Theme.Ink);
            Ui.TextCentered("The players in town hear you, and your party wherever they are.", box.X + w / 2, box.Y + 40, 13, Theme.Dim);
            float fy = box.Y + 66;
            for (int i = 0; i < fees.Length && i < 3; i++)
            {
                // Labels go by position: index 0 is "No fee", index 1 is half the healers' price,
                // index 2 is the full price.
                string label = i == 0 ? "No fee" : i == 1 ? $"Half the healers' price: {Coins(fees[i])}" : $"The healers' price: {Coins(fees[i])}";
                // A fee above your copper disables its button. After choosing, the method returns
                // so the rest of the panel isn't drawn this frame.
                if (Ui.Button(new Rectangle(box.X + 30, fy, w - 60, 32), $"{label}  · {i + 1}", enabled: fees[i] <= _me.Copper, size: 15))
                { OfferFee(fees[i]); return; }
                fy += 38;
            }
            Ui.TextCentered("A fee is paid from your purse to whoever heals you, when they do.", box.X + w / 2, fy + 2, 13, Theme.Faint);
            // Cancel only drops the offer on this side; no message is sent.
            if (Ui.Button(new Rectangle(box.X + w - 120, box.Y + h - 38, 100, 28), "Cancel  · Esc", size: 13))
                _feeOffer = null;
        }
    }

    /// <summary>
    /// Draws 14 one-pixel strips whose alpha falls from 70 to 5 moving away from the edge. With
    /// `left` they go left of the rectangle (the right-hand pane); otherwise they go right of it
    /// (the places drawer).
    /// </summary>
    static void DrawShadow(Rectangle r, bool left)
    {
        for (int i = 0; i < 14; i++)
        {
            byte alpha = (byte)(70 - i * 5);
            int x = left ? (int)r.X - 1 - i : (int)(r.X + r.Width) + i;
            Rl.DrawRectangle(x, (int)r.Y, 1, (int)r.Height, new Color((byte)0, (byte)0, (byte)0, alpha));
        }
    }

    // ---------- keys ----------

    void HandleKeys()
    {
        // The search field keeps focus only while the travel pane is open.
        if (_pane != Pane.Travel) _find.Focused = false;
        bool wordsPageClosed = _deedWords.Focused && (_openDeed != _deedWordsFor || _pane is not (Pane.Place or Pane.Deeds));
        if (wordsPageClosed) _deedWords.Focused = false;                // its page closed: nothing is unsaved, the server holds the words
        // A focused text field takes every key. The early returns keep hotkeys such as R or U from
        // firing while typing, and the deed words come first, then the search, then the say line.
        if (_deedWords.Focused)
        {
            if (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter)) SendDeedWords();
            else if (In.Pressed(KeyboardKey.Escape)) _deedWords.Focused = false;
            return;
        }
        if (_find.Focused)
        {
            if (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter))
            {
                _find.Focused = false;
                _route = null;
                // The search asks from the travel reply's building when there is one, else from
                // the current place.
                _app.Send(new TravelAsk(_travel?.BuildingId ?? _here.Anchor, _find.Value.Trim() is { Length: > 0 } v ? v : null));
            }
            else if (In.Pressed(KeyboardKey.Escape))
                _find.Focused = false;
            return;
        }
        if (_typing)
        {
            if (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter))
            {
                string text = _say.Value.Trim();
                // "/invite " takes the name after its eight characters; the other commands must
                // match exactly, ignoring case. Any other non-empty text is said aloud, even
                // "/invite" with no name, and empty text is dropped.
                if (text.StartsWith("/invite ", StringComparison.OrdinalIgnoreCase))
                    _app.Send(new PartyInvite(text[8..].Trim()));
                else if (text.Equals("/join", StringComparison.OrdinalIgnoreCase) || text.Equals("/accept", StringComparison.OrdinalIgnoreCase))
                    _app.Send(new PartyAnswer(true));
                else if (text.Equals("/no", StringComparison.OrdinalIgnoreCase))
                    _app.Send(new PartyAnswer(false));
                else if (text.Equals("/leave", StringComparison.OrdinalIgnoreCase))
                    _app.Send(new PartyLeave());
                else if (text.Length > 0) _app.Send(new Say(text));
                _say.Value = ""; _typing = false; _say.Focused = false;
            }
            else if (In.Pressed(KeyboardKey.Escape))
            {
                _typing = false; _say.Focused = false; _say.Value = "";
            }
            return;
        }
        // The world map, choices and system window each get the keys first while the menu is
        // closed; a true result means the key was used.
        if (!_menu && _world.Keys()) return;
        if (!_menu && _choices.Keys()) return;
        if (!_menu && _sys.Keys()) return;
        // A healer has been called for and offered fees: one to accept, or let go.
        if (_feeOffer != null && !_menu)
        {
            // Keys 1–3, top row or keypad, pick a fee. Esc or U drops the offer and returns, so
            // that U press doesn't also toggle the call.
            for (int i = 0; i < _feeOffer.Length && i < 3; i++)
                if (In.Pressed(KeyboardKey.One + i) || In.Pressed(KeyboardKey.Kp1 + i))
                { OfferFee(_feeOffer[i]); return; }
            if (In.Pressed(KeyboardKey.Escape) || In.Pressed(KeyboardKey.U)) { _feeOffer = null; return; }
        }
        if (_app.Party?.InviteFrom != null && !_menu)
        {
            if (In.Pressed(KeyboardKey.Y)) { _app.Send(new PartyAnswer(true)); return; }
            if (In.Pressed(KeyboardKey.N)) { _app.Send(new PartyAnswer(false)); return; }
        }
        // Escape closes one thing per press, in this order: the town map (dropping a pending
        // cast), the report inside the menu, the menu, the places drawer, the pane. With nothing
        // open it opens the menu.
        if (In.Pressed(KeyboardKey.Escape))
        {
            if (_mapOpen) { _mapOpen = false; if (_moveCast != null) { _moveCast = null; Log("You let the spell go unspoken.", Theme.Faint); } }
            else if (_menu && _reportOpen) { _reportOpen = false; _reportText.Focused = false; }
            else if (_menu) _menu = false;
            else if (_places) _places = false;
            else if (_pane != Pane.None) _pane = Pane.None;
            else _menu = true;
        }
        // While the menu is open no other hotkey acts.
        if (_menu) return;
        if (In.Pressed(KeyboardKey.O)) { OpenWorld(); return; }
        if (In.Pressed(KeyboardKey.M)) _mapOpen = !_mapOpen;
        // With the town map open, only Escape, O and M reach it.
        if (_mapOpen) return;
        // Enter starts typing. One `GetCharPressed` call takes a character off Raylib's queue
        // before the say field reads it.
        if (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter)) { _typing = true; _say.Focused = true; Rl.GetCharPressed(); return; }
        // The hotkeys below are independent checks, so several pressed in one frame all act.
        if (In.Pressed(KeyboardKey.G) || In.Pressed(KeyboardKey.Tab)) TogglePlaces();
        if (In.Pressed(KeyboardKey.P)) Toggle(Pane.Place);
        if (In.Pressed(KeyboardKey.C)) _sys.Toggle(-1);
        if (In.Pressed(KeyboardKey.I)) _sys.Toggle(3);
        if (In.Pressed(KeyboardKey.K)) _choices.Ask();
        if (In.Pressed(KeyboardKey.T)) Toggle(Pane.Town);
        // D opens the deeds of whoever you are talking to.
        if (In.Pressed(KeyboardKey.D) && _pane == Pane.Talk && _talkNpc != null) OpenDeeds(_talkNpc.Id, true);
        if (In.Pressed(KeyboardKey.F1) || In.Pressed(KeyboardKey.H)) Toggle(Pane.Help);
        if (In.Pressed(KeyboardKey.E)) OpenTrade();
        if (In.Pressed(KeyboardKey.B)) OpenBoard();
        if (In.Pressed(KeyboardKey.R)) ToggleRest();
        if (In.Pressed(KeyboardKey.U)) ToggleCall();
        if (In.Pressed(KeyboardKey.J)) OpenTravel();
        // Number keys 1–9 ask the talk topics in order, only with the Talk pane open on someone.
        if (_pane == Pane.Talk && _talkNpc != null)
            for (int i = 0; i < Topics.Length && i < 9; i++)
                if (In.Pressed(KeyboardKey.One + i) || In.Pressed(KeyboardKey.Kp1 + i))
                    Ask(_talkNpc, Topics[i].Id);
    }

    /// <summary>Who has signed here: asked again while their page is open, at most once every
    /// <paramref name="gap"/> seconds.</summary>
    void RefreshHereDeeds(double gap = 1.5)
    {
        // A place with a negative anchor has nothing to ask about.
        if (_here.Anchor < 0) return;
        double now = Rl.GetTime();
        // A throttle: with the default gap, a request at 10.0 s blocks one at 11.0 s, and one at
        // 11.6 s goes through.
        if (now - _deedsAskedAt < gap) return;
        _deedsAskedAt = now;
        _app.Send(new DeedsAsk(_here.Anchor, -1));
    }

    // ---------- panes and drawers ----------

    static float Ease(float t) => 1 - (1 - t) * (1 - t);    // settle, do not snap

    /// <summary>One window at a time: opening the world map closes the town map and the
    /// system window.</summary>
    void OpenWorld()
    {
        // Only opening the world map closes the others; closing it just toggles it.
        if (!_world.Open) { _mapOpen = false; if (_sys.Open) _sys.Toggle(-1); }
        _world.Toggle();
    }

    /// <summary>
    /// Choosing the same pane again closes it, and the scroll always resets. The Place page re-asks
    /// who signed, subject to the throttle, and the Town page sends a fresh request.
    /// </summary>
    void Toggle(Pane p) { _pane = _pane == p ? Pane.None : p; _paneScroll = 0; if (_pane == Pane.Place) RefreshHereDeeds(); if (_pane == Pane.Town) _app.Send(new TownAsk()); }   // reopening a place's page is how you look again

    void TogglePlaces()
    {
        _places = !_places;
        // Opening the drawer shows the district you are in, scrolled to the top.
        if (_places) { _openDistrict = _here.District; _listScroll = 0; }
    }

    void DrawTopBar(int W)
    {
        // The bar is the one part of this screen that may not wrap: the scene line
        // and the purse are the game, and everything squeezes around them.
        Rl.DrawRectangle(0, 0, W, 36, new Color(16, 14, 20, 235));
        // The bar is laid out right to left: the date sits 14 px from the edge, the purse 28 px
        // left of the date, and the scene name at the left.
        SceneInfo scene = _town.Scene;
        Ui.Text(scene.Name, 14, 7, 21, Theme.Gold);
        float left = 14 + Ui.Measure(scene.Name, 21).X + 12;
        // A realm containing " of " gets "the " in front, so the line reads as "<kind> of the
        // <realm>".
        string realm = scene.Realm.Contains(" of ") ? "the " + scene.Realm : scene.Realm;
        string ctx = $"{scene.Kind} of {realm}";
        string purse = $"{_me.Name} · Lv {_me.Level} · {_me.Purse}";
        // The weekday leads the date when given; without a clock the date is empty.
        string date = _clock is { } c ? (c.Weekday != null ? c.Weekday + ", " + c.Date : c.Date) : "";
        float rightEdge = W - Ui.Measure(date, 16).X - 14;
        Ui.Text(date, rightEdge, 10, 16, Theme.Dim);
        float right = rightEdge - Ui.Measure(purse, 16).X - 28;
        Ui.Text(purse, right, 10, 16, Theme.Ink);
        // the line that gives way is the middle one: the purse outranks it
        if (right > left + Ui.Measure(ctx, 16).X + 20)
            Ui.Text(ctx, left, 10, 16, Theme.Faint);
    }
}
