/*
 * Draws the town screen's layout with raylib: the caption over the scene picture, the story log,
 * the row of action buttons and the say field, the left rail of icon buttons, the full-screen town
 * map, the places drawer, and the begin/end pair for scrolling panes. Each method paints and
 * handles input in the same frame. Input is gated by Live, which is false while the map, menu,
 * system, choices or world overlay is open. Scroll offsets persist across frames: wheel input
 * moves them before drawing, and afterwards they are clamped against the content height measured
 * that frame.
 */
using System.Numerics;
using Solreren.Client.Render;
using Solreren.Client.Town;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

public sealed partial class TownScreen : IScreen
{
    // ----------------------------------------------------------------------- Draw

    /// <summary>The place's name and district, and the time, season and weather, along the
    /// bottom of the picture.</summary>
    private void DrawPictureCaption(Rectangle r)
    {
        // A 56-row gradient darkens the bottom of the picture under the caption, with alpha rising
        // from 0 on the top row to 176 (55 × 3.2) on the bottom one.
        for (var i = 0; i < 56; i++)
            DrawRectangle((int)r.X, (int)(r.Y + r.Height - 56 + i), (int)r.Width, 1, new Color((byte)0, (byte)0, (byte)0, (byte)(i * 3.2)));
        // Time, season and weather are always in the caption
        var district = _town!.District(_here!.District);
        Ui.Text(_here.Name, r.X + 16, r.Y + r.Height - 40, 26, Theme.Gold);
        // The district name starts after the measured width of the place name at size 26. Its y is
        // lower than the name's so the smaller text shares the same line.
        if (district != null) Ui.Text(district.Name, r.X + 20 + Ui.Measure(_here.Name, 26).X + 10, r.Y + r.Height - 33, 17, Theme.Ink);
        if (_clock is { } clock)
        {
            // The hour is taken mod 24 and banded: 0–4 Night, 5–7 Dawn, 8–11 Morning, 12–13
            // Midday, 14–17 Afternoon, 18–20 Evening, 21–23 Night. For example, hour 30 becomes 6,
            // which is Dawn.
            var tod = clock.Hour % 24 < 5 ? "Night" : clock.Hour % 24 < 8 ? "Dawn" : clock.Hour % 24 < 12 ? "Morning" : clock.Hour % 24 < 14 ? "Midday" : clock.Hour % 24 < 18 ? "Afternoon" : clock.Hour % 24 < 21 ? "Evening" : "Night";
            // The parts are joined with " · ". Festival and sky are optional, and the temperature
            // is only added after the weather words, so it never shows without a sky.
            var when = $"{tod} · {clock.Season}" + (clock.Festival != null ? $" · {clock.Festival}" : "")
                     + (clock.Sky != null ? $" · {Weather.Words(clock.Sky)}{(clock.TempC is {} c ? $", {c}°C" : "")}" : "");
            // This line is right-aligned 16 px from the edge, and it turns gold while a festival
            // is on.
            Ui.Text(when, r.X + r.Width - Ui.Measure(when, 17).X - 16, r.Y + r.Height - 33, 17, clock.Festival != null ? Theme.Gold : Theme.Dim);
            if (clock.Plague is { } sick)
            {
                var said = char.ToUpperInvariant(sick[0]) + sick[1..] + " holds the town";
                // If the plague text carries a " · " after its first character, " holds the town"
                // goes before that separator and the tail is kept. For example, "fever ·
                // spreading" becomes "Fever holds the town · spreading".
                var sep = sick.IndexOf(" · ", StringComparison.Ordinal);
                if (sep > 0) said = char.ToUpperInvariant(sick[0]) + sick[1..sep] + " holds the town" + sick[sep..];
                // The banner in the top-left corner is sized to the measured text plus 16 px
                // padding on each side.
                DrawRectangle((int)r.X, (int)r.Y, (int)(Ui.Measure(said, 17).X + 32), 38, new Color(10, 6, 8, 190));
                Ui.Text(said, r.X + 16, r.Y + 10, 17, new Color(240, 128, 110, 255));
            }
            // The moons, when it's dark
            if (clock.Moons is { } m && (clock.Hour % 24 < 6 || clock.Hour % 24 >= 19))
            {
                // The moons line shows only for hours 0–5 and 19–23. It sits right-aligned just
                // above the time line.
                var word = char.ToUpperInvariant(m[0]) + m[1..];
                Ui.Text(word, r.X + r.Width - Ui.Measure(word, 15).X - 16, r.Y + r.Height - 52, 15, Theme.Faint);
            }
        }
    }

    /// <summary>
    /// Draws the newest entry at the bottom and walks backward through _log. _logScroll 0 pins the
    /// view to the newest entry, and larger values reveal older ones.
    /// </summary>
    private void DrawLog(Rectangle r)
    {
        // Scrolling the wheel up (positive) raises _logScroll and moves the view toward older
        // entries.
        if (Live && !Ui.Blocked && CheckCollisionPointRec(In.Mouse, r))
            _logScroll = MathF.Max(0, _logScroll + GetMouseWheelMove() * 40);
        const float size = 17;
        var x = r.X + 6;
        var w = MathF.Min(r.Width - 12, 980);
        var top = r.Y + r.Height - 4;
        BeginScissorMode((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        var y = top + _logScroll;
        float total = 0;
        for (var i = _log.Count - 1; i >= 0; i--)
        {
            var (t, c) = _log[i];
            // The first call, with its last argument false, is only used for the entry's height.
            // The call at 66, with true, puts it on screen.
            var h = Ui.Wrapped(t, x, 0, w, size, c, false);
            y -= h + 5; total += h + 5;
            // An entry whose top still lies below the bottom edge has been scrolled out below. It
            // is skipped but still adds to total.
            if (y > top) continue;
            // Once entries pass above the top, nothing older can show. When unscrolled, the loop
            // stops early, because the clamp at 73 yields 0 anyway. When scrolled, it keeps going
            // so total covers every entry.
            if (y + h < r.Y) { if (_logScroll == 0) break; else continue; }
            Ui.Wrapped(t, x, y, w, size, c, true);
        }
        EndScissorMode();

        // Fade the top edge of the story into the background
        for (var i = 0; i < 18; i++)
            DrawRectangle((int)r.X, (int)r.Y + i, (int)r.Width, 1, new Color(Theme.Back.R, Theme.Back.G, Theme.Back.B, (byte)(220 - i * 12)));
        // Keeps the oldest entry from scrolling past the top. For example, total 900 in a 400 px
        // area allows at most 516.
        _logScroll = MathF.Min(_logScroll, MathF.Max(0, total - r.Height + 16));
        if (_logScroll > 0)
            Ui.Text("▼ newer below", r.X + r.Width - 120, r.Y + r.Height - 20, 13, Theme.Faint);
    }

    /// <summary>The verbs. They're the things the buildings and the square let you do,
    /// so standing somewhere tells you what's on offer.</summary>
    private void DrawActions(Rectangle r)
    {
        // Buttons are laid left to right, and x advances by each width plus an 8 px gap. Only the
        // buttons whose condition holds take space.
        float x = r.X, h = r.Height;
        var choices = _me.System?.Choices ?? 0;
        if (choices > 0)
        {
            var ask = choices == 1 ? "Choose  · K" : $"Choose ({choices})  · K";
            var w = Ui.Measure(ask, 16).X + 34;
            // Ui.Button is only called while Live, but x advances either way, so the later buttons
            // keep their places when an overlay is open.
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), ask, true, 16)) _choices.Ask();
            x += w + 8;
        }
        if (_here?.Trades == true)
        {
            const float w = 150;
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), "Trade  · E", true, 16)) OpenTrade();
            x += w + 8;
        }
        if (AtBoard)
        {
            const float w = 190;
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), "Quest board  · B", true, 16)) OpenBoard();
            x += w + 8;
        }
        if (AtDeparture)
        {
            const float w = 130;
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), "Travel  · J", true, 16)) OpenTravel();
            x += w + 8;
        }
        if (AtHealers)
        {
            const float w = 120;
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), "Healers", true, 16)) OpenHealers();
            x += w + 8;
        }
        if (AtTeachers)
        {
            const float w = 150;
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), "Learn magic", true, 16)) OpenTeachers();
            x += w + 8;
        }
        // The button also shows while resting, even away from a place to stay, so "Get up" stays
        // reachable.
        if (AtStay || _resting)
        {
            const float w = 130;
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), _resting ? "Get up  · R" : "Rest  · R", true, 16)) ToggleRest();
            x += w + 8;
        }
        if (Calling || Hurt)
        {
            var call = Calling ? "Calling for a healer…  · U" : "Call for a healer  · U";
            var w = Ui.Measure(call, 16).X + 34;
            if (Live && Ui.Button(new Rectangle(x, r.Y, w, h), call, true, 16)) ToggleCall();
            // Hovering over the button shows a tip that depends on whether the call is already on.
            if (Live && CheckCollisionPointRec(In.Mouse, new Rectangle(x, r.Y, w, h)))
                Tip(Calling ? "The players in town hear you, and your party wherever they are. Press again to stop calling."
                            : "Ask the players who are on for healing: those in town hear you, and your party wherever they are. You can offer a fee.");
            x += w + 8;
        }

        var people = PeopleHere().Count;
        var players = PlayersHere().Count;
        // Deeds with no Why count as still to do, and with no _hereDeeds the count is 0.
        var todo = _hereDeeds?.Deeds.Count(d => d.Why == null) ?? 0;
        // For example, 2 people, 1 player and 3 open deeds give "People here (3) · 3 to do  · P".
        var placeLabel = (people + players == 0 ? "This place" : $"People here ({people + players})") + (todo > 0 ? $" · {todo} to do" : "") + "  · P";
        var pw = Ui.Measure(placeLabel, 16).X + 34;
        if (Live && Ui.Button(new Rectangle(x, r.Y, pw, h), placeLabel, true, 16)) Toggle(Pane.Place);
        x += pw + 8;

        // The say field takes whatever width is left up to the right edge of the row.
        var field = new Rectangle(x, r.Y, r.X + r.Width - x, h);
        // While typing, the text input draws itself in the field and nothing else is drawn.
        if (_typing) { _say.Focused = true; _say.Draw(field, StorySize); return; }
        DrawRectangleRec(field, Theme.Field);
        var over = Live && !Ui.Blocked && CheckCollisionPointRec(In.Mouse, field);
        DrawRectangleLinesEx(field, 1, over ? Theme.Gold : new Color(60, 54, 48, 255));
        Ui.Text("Say something to the town…  · Enter", field.X + 12, field.Y + 10, 15, Theme.Faint);
        // A click on the placeholder switches to typing and focuses the input.
        if (over) { Ui.MouseTaken = true; if (In.Click) { _typing = true; _say.Focused = true; } }
    }

    // --------------------------------------------------------------------- Rail

    private void DrawRail(Rectangle r)
    {
        DrawRectangleRec(r, new Color(18, 16, 22, 255));
        DrawLine((int)(r.X + r.Width), (int)r.Y, (int)(r.X + r.Width), (int)(r.Y + r.Height), new Color(48, 42, 38, 255));
        float y = r.Y + 12;
        if (RailButton(r, ref y, Icon.Places, "Places", "G", _places)) TogglePlaces();
        // Recording the frame lets DrawBigMap ignore the very click that opened the map.
        if (RailButton(r, ref y, Icon.Map, "Map", "M", _mapOpen)) { _mapOpen = !_mapOpen; _mapOpenedFrame = _frame; }
        if (RailButton(r, ref y, Icon.World, "World", "O", _world.Open)) OpenWorld();
        if (RailButton(r, ref y, Icon.Me, "You", "C", _sys.Open)) _sys.Toggle();
        if (RailButton(r, ref y, Icon.Town, "Town", "T", _pane == Pane.Town)) Toggle(Pane.Town);

        // The bottom group of two buttons starts 132 px (2 × 66) above the bottom, less a 6 px
        // margin.
        y = r.Y + r.Height - 132 - 6;   // the bottom group
        if (RailButton(r, ref y, Icon.Keys, "Keys", "F1", _pane == Pane.Help)) Toggle(Pane.Help);
        if (RailButton(r, ref y, Icon.Menu, "Menu", "Esc", _menu)) _menu = !_menu;
    }

    private bool RailButton(Rectangle rail, ref float y, Icon icon, string label, string key, bool on)
    {
        var r = new Rectangle(rail.X + 6, y, rail.Width - 12, 60);
        y += 66;
        // Hover normally needs every overlay closed. The exceptions are the Menu button while the
        // menu is open and the Map button while the map is open, so each can close its own
        // overlay.
        var over = !_menu && !_mapOpen && !_sys.Open && !_world.Open && CheckCollisionPointRec(In.Mouse, r)
                   || ((_menu && icon == Icon.Menu || _mapOpen && icon == Icon.Map) && CheckCollisionPointRec(In.Mouse, r));
        if (on) DrawRectangleRounded(r, 0.18f, 6, new Color(70, 60, 40, 200));
        else if (over) DrawRectangleRounded(r, 0.18f, 6, Theme.ButtonHot);
        var c = on ? Theme.Gold : over ? Theme.Ink : Theme.Dim;
        DrawIcon(icon, r.X + r.Width / 2, r.Y + 20, c);
        Ui.TextCentered(label, r.X + r.Width / 2, r.Y + 37, 14, c);
        if (over)
        {
            Ui.MouseTaken = true;
            Tip($"{label}\n{key}");
            // The method reports a click only when the pointer is over this button. Each call
            // moves y down 66 px for the next one.
            if (In.Click) return true;
        }
        return false;
    }

    /// <summary>
    /// Each icon is built from raylib primitives centred on (cx, cy) in colour c.
    /// </summary>
    private static void DrawIcon(Icon icon, float cx, float cy, Color c)
    {
        switch (icon)
        {
            case Icon.Places:
                // A map pin
                DrawCircleV(new Vector2(cx, cy - 3), 7, c);
                DrawTriangle(new Vector2(cx - 6, cy), new Vector2(cx, cy + 10), new Vector2(cx + 6, cy), c);
                // The pin's hole is painted in the rail's background colour, the same one used at
                // 159.
                DrawCircleV(new Vector2(cx, cy - 3), 2.6f, new Color(18, 16, 22, 255));
                break;
            case Icon.Map:
                // The map icon is three folded panels. The middle one is shifted down 2 px and
                // drawn at alpha 150.
                for (var i = 0; i < 3; i++)
                    DrawRectangleV(new Vector2(cx - 11 + i * 7.3f, cy - 8 + (i == 1 ? 2 : 0)), new Vector2(6.6f, 15),
                        i == 1 ? new Color(c.R, c.G, c.B, (byte)150) : c);
                break;
            case Icon.World:
                DrawCircleLinesV(new Vector2(cx, cy), 10, c);
                DrawLineEx(new Vector2(cx - 10, cy), new Vector2(cx + 10, cy), 1.6f, c);
                DrawEllipseLines((int)cx, (int)cy, 4.5f, 10, c);
                DrawCircleV(new Vector2(cx - 3, cy - 4), 2.2f, c);
                DrawCircleV(new Vector2(cx + 4, cy + 4), 2.6f, c);
                break;
            case Icon.Me:
                DrawCircleV(new Vector2(cx, cy - 5), 5, c);
                // A half-disc below the head forms the shoulders.
                DrawCircleSector(new Vector2(cx, cy + 10), 10, 180, 360, 16, c);
                break;
            case Icon.Town:
                DrawTriangle(new Vector2(cx, cy - 10), new Vector2(cx - 11, cy - 1), new Vector2(cx + 11, cy - 1), c);
                DrawRectangleV(new Vector2(cx - 8, cy - 1), new Vector2(16, 10), c);
                // The door is cut out in the rail's background colour.
                DrawRectangleV(new Vector2(cx - 2, cy + 3), new Vector2(4, 6), new Color(18, 16, 22, 255));
                break;
            case Icon.Keys:
                DrawCircleLinesV(new Vector2(cx, cy), 9, c);
                Ui.TextCentered("?", cx, cy - 8, 16, c);
                break;
            case Icon.Menu:
                for (var i = -1; i <= 1; i++) DrawRectangleV(new Vector2(cx - 9, cy - 1 + i * 6), new Vector2(18, 2.4f), c);
                break;
        }
    }

    /// <summary>Where the other players are, for the maps.</summary>
    private IEnumerable<Vector2> OthersOnMap => _others.Values.Select(o => new Vector2(o.X, o.Z));

    // The whole-town map, over the rest of the screen
    private void DrawBigMap(int W, int H)
    {
        // The click that opened the map is ignored, so it can't also pick a place or close the
        // map.
        var clicked = In.Click && _mapOpenedFrame != _frame;
        DrawRectangle(0, 0, W, H, new Color(0, 0, 0, 170));
        // The map is square and fits the screen with 40 px side margins and room for the header.
        var size = MathF.Min(W - 80, H - 110);
        var r = new Rectangle((W - size) / 2, 70, size, size);
        Ui.TextCentered(_moveCast is var m && m != null ? $"{m.Value.Name}: click the place to go to (Esc to let it go)"
                                                        : $"{_town!.Scene.Name} — click a place to go there (M or Esc to close)",
            W / 2f, 40, 20, Theme.Gold);

        // TownMap.Draw returns the index of the hovered place, or a negative value when none is
        // hovered.
        var i = TownMap.Draw(_town!, r, _here!.Buildings, new Vector2(_x, _z), OthersOnMap, true, hoverable: true);
        if (i >= 0)
        {
            var p = _town!.PlaceOf(i);
            Tip($"{p.Name}\n{_town.District(p.District)?.Name}");
            if (clicked)
            {
                // While a move spell is pending, a click casts it at the place's anchor, clears
                // the pending spell and closes the map.
                if (_moveCast is var mv && mv != null)
                { _app.Send(new CastMagic(mv.Value.Spell, mv.Value.Magery, "self", -1, p.Anchor)); _moveCast = null; _mapOpen = false; }
                else if (clicked) { GoTo(p); _mapOpen = false; }
            }
        }
        else if (clicked && !CheckCollisionPointRec(In.Mouse, r)) _mapOpen = false;
        // The map claims the mouse every frame, so nothing underneath reacts to it.
        Ui.MouseTaken = true;
    }

    /// <summary>Where to go: the map, then the places behind it, grouped the way they
    /// are on it. The map is the main thing here.</summary>
    private void DrawPlacesDrawer(Rectangle r)
    {
        Ui.Panel(r, new Color(26, 24, 30, 250));
        var live = Live;
        float x = r.X + 14, w = r.Width - 28;
        Ui.Text("Where to go", x, r.Y + 12, 20, Theme.Gold);
        Ui.Text("G or Esc to close", x + w - Ui.Measure("G or Esc to close", 13).X, r.Y + 17, 13, Theme.Faint);

        // The map, at most half the drawer and drawn square
        var side = MathF.Min(w, r.Height * 0.42f);
        // The map is centred horizontally in the drawer, and labels are drawn only when it is at
        // least 280 px wide.
        var mr = new Rectangle(x + (w - side) / 2, r.Y + 42, side, side);
        var hover = TownMap.Draw(_town!, mr, _here!.Buildings, new Vector2(_x, _z), OthersOnMap,
                                 labels: side >= 280, hoverable: live);
        if (live && CheckCollisionPointRec(In.Mouse, mr))
        {
            Ui.MouseTaken = true;
            if (hover >= 0)
            {
                var p = _town!.PlaceOf(hover);
                Tip($"{p.Name}\n{_town.District(p.District)?.Name}");
                if (In.Click) GoTo(p);
            }
        }

        // What's here, by district, for the places the map is too small to carry
        var list = new Rectangle(r.X, mr.Y + mr.Height + 10, r.Width, r.Y + r.Height - (mr.Y + mr.Height + 10) - 6);
        var over = live && CheckCollisionPointRec(In.Mouse, list);
        // The sign is opposite to the log's: here a larger offset moves the content up.
        if (over) _listScroll = MathF.Max(0, _listScroll - GetMouseWheelMove() * 40);
        BeginScissorMode((int)list.X, (int)list.Y, (int)list.Width, (int)list.Height);
        const float rowH = 30;
        var y = list.Y + 4 - _listScroll;
        // With no district chosen, the current district is the open one. Collapsing sets an empty
        // string rather than null, so the current district does not reopen by default.
        var open = _openDistrict ?? _here.District;
        foreach (var d in _town!.Districts)
        {
            var here = d.Kind == _here.District;
            var expanded = d.Kind == open;
            var row = new Rectangle(r.X + 4, y, r.Width - 8, rowH - 2);
            var hRow = over && CheckCollisionPointRec(In.Mouse, row);
            if (hRow) DrawRectangleRounded(row, 0.20f, 6, Theme.ButtonHot);
            DrawRectangle((int)x, (int)y + 8, 12, 12, TownModel.Colour(d.Kind));
            Ui.Text(d.Name, x + 20, y + 5, 17, here ? Theme.Gold : hRow || expanded ? Theme.Ink : Theme.Dim);
            Ui.Text(expanded ? "▼" : "›", x + w - 10, y + 5, 15, Theme.Faint);
            // A click on a district row toggles it open or closed.
            if (hRow && In.Click) { _openDistrict = expanded ? "" : d.Kind; Ui.MouseTaken = true; }
            y += rowH;
            if (!expanded) continue;   // the rest of what's here pushes the rest down the drawer
            foreach (var p in _town.In(d.Kind))
            {
                var isHere = p == _here;
                var row2 = new Rectangle(r.X + 4, y, r.Width - 8, rowH - 6);
                var hPlace = over && CheckCollisionPointRec(In.Mouse, row2);
                if (isHere) DrawRectangleRounded(row2, 0.20f, 6, new Color(70, 60, 40, 200));
                else if (hPlace) DrawRectangleRounded(row2, 0.20f, 6, Theme.ButtonHot);
                if (p.Trades) DrawCircle((int)(x + 26), (int)y + 12, 3, Theme.Gold);
                // People with a negative At are counted at the town square.
                var peopleThere = _town.Scene.People.Count(n => (n.At >= 0 ? _town.PlaceOf(n.At) : _town.Square) == p);
                var among = _others.Values.Count(o => o.At >= 0 && _town.PlaceOf(o.At) == p);
                // More than one there names how many
                Ui.Text(p.Count > 1 ? $"{p.Name} ×{p.Count}" : p.Name, x + 36, y + 3, 15, isHere ? Theme.Gold : hPlace ? Theme.Ink : Theme.Dim);
                var tail = r.X + r.Width - 18;   // counts, in their own columns
                // The counts are right-aligned in columns from the drawer's edge: the players
                // count in the accent colour, with the people count to its left.
                if (among > 0) { var t = $"{among}"; tail -= Ui.Measure(t, 13).X; Ui.Text(t, tail, y + 5, 13, Theme.Accent); tail -= 8; }
                if (peopleThere > 0) { var t = $"{peopleThere}"; tail -= Ui.Measure(t, 13).X; Ui.Text(t, tail, y + 5, 13, Theme.Faint); }
                if (hPlace && In.Click) GoTo(p);
                // Place rows step by 24 px, which matches their highlight height (rowH − 6).
                y += 24;
            }
            y += 6;
        }
        EndScissorMode();
        // The scroll offset is added back to y to get the content's full height.
        var listH = y + _listScroll - list.Y;
        // This clamp keeps the last district within view. For example, 700 px of content in a 300
        // px list allows at most 406.
        _listScroll = MathF.Min(_listScroll, MathF.Max(0, listH - list.Height + 6));
    }

    /// <summary>Opens a scrolling drawer pane and returns where its content starts.</summary>
    private float BeginPane(Rectangle r)
    {
        // _paneRect keeps the rectangle for later use. Every BeginPane needs a matching EndPane,
        // because this opens a scissor region.
        _paneRect = r;
        Ui.Panel(r);
        if (CheckCollisionPointRec(In.Mouse, r) && Live) _paneScroll = MathF.Max(0, _paneScroll - GetMouseWheelMove() * 40);
        // The scissor is inset 1 px top and bottom so the pane's border stays visible.
        BeginScissorMode((int)r.X, (int)r.Y + 1, (int)r.Width, (int)r.Height - 2);
        return r.Y + 14 - _paneScroll;
    }

    private void EndPane(Rectangle r, float y)
    {
        EndScissorMode();
        // A tip saved while drawing the pane is passed to Tip after the scissor closes, then
        // cleared so it lasts one frame.
        if (_paneTip != null) { Tip(_paneTip); _paneTip = null; }
        var content = y + _paneScroll - r.Y;
        // Content height comes from the final y. The scroll is clamped so the end of the content
        // stays within 20 px of the bottom.
        _paneScroll = MathF.Min(_paneScroll, MathF.Max(0, content - r.Height + 20));
    }

    /// <summary>
    /// Live is true only when none of the five overlays is open, and it gates all the input on this
    /// screen.
    /// </summary>
    private bool Live => !_mapOpen && !_menu && !_sys.Open && !_choices.Open && !_world.Open;
}
