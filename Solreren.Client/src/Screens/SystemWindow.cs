/*
 * Draws a full-screen character sheet with seven tabs from a CharacterSheet and its StatusInfo,
 * and turns clicks on it into protocol messages sent through App. Keys handles the keyboard while
 * the screen is open; Draw paints it and reacts to the mouse in the same pass. Draw lays out the
 * frame and tab strip and stores the scrolling body in _body. It then calls one Draw* method,
 * which returns the bottom y of its content, and that value clamps _scroll. Hover text is gathered
 * into _tip while a page draws and painted after clipping ends. Casting on someone else goes
 * through _picking, a modal list drawn on top that blocks hover and outside-click closing until a
 * target or Cancel is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Solreren.Client;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

// The character screen. The server decides what is there; this only draws it, and while it
// is open every key it owns is caught here.
public sealed class SystemWindow
{
    /// <summary>
    /// The order matters. A tab's index is its number key minus one (1 for Status through 7 for
    /// Years), it is the value held in Tab, and it is the case chosen by Draw's switch. YearsTab
    /// must stay equal to the position of "Years".
    /// </summary>
    public static readonly string[] Tabs = { "Status", "Skills", "Spells", "Equipment", "Titles", "Quests", "Years" };
    private readonly App _app;
    /// <summary>
    /// Public so other code can read or set it; while it is false, Keys and Draw return at once.
    /// </summary>
    public bool Open;
    /// <summary>
    /// Index into Tabs. Any value that is not 0 to 5 draws the Years page, through the switch's
    /// default case.
    /// </summary>
    public int Tab;
    /// <summary>
    /// Pixels the body content is pushed up. It is never set below 0, and it is clamped to the
    /// content's height at the end of each Draw.
    /// </summary>
    private float _scroll;
    /// <summary>
    /// Red message shown at the bottom of the frame until _flashUntil, which is a GetTime value in
    /// seconds.
    /// </summary>
    private string? _flash;
    private double _flashUntil;
    private const int YearsTab = 6;
    // Set from outside when the chronicle arrives.
    public YearsInfo? Years;
    private Rectangle _body;
    /// <summary>
    /// Set by Toggle so that Draw skips the click-outside-to-close check on the first frame after
    /// opening.
    /// </summary>
    private bool _justOpened;
    /// <summary>
    /// Called when a cast begins and again every frame while the picker is up, so the list stays
    /// current. Each entry's Target string goes back in CastMagic, and "player" changes how the row
    /// is drawn.
    /// </summary>
    public Func<List<(string Target, long Id, string Name)>>? Targets;
    // Where a chosen spell goes to be placed.
    public Action<int, int, string>? OnMove;
    /// <summary>
    /// Non-null while the target picker is showing. Src is 1 for skills and 0 for spells, as
    /// MagicCard is called; Id and Name belong to what is being cast.
    /// </summary>
    private (int Src, int Id, string Name)? _picking;
    /// <summary>
    /// Keeps the click that opened the picker from also choosing a row in it on the same frame.
    /// </summary>
    private bool _pickJustOpened;
    /// <summary>
    /// Hover text for the current frame. Whichever element sets it last wins, and Draw clears it
    /// after painting.
    /// </summary>
    private string? _tip;
    /// <summary>
    /// Shared palette. Row and RowHot are the resting and hovered fills reused by rows and buttons;
    /// Good and Bad tint helpful and harmful values.
    /// </summary>
    private static readonly Color Back = new(7, 16, 34, 240);
    private static readonly Color Edge = new(96, 196, 255, 255);
    private static readonly Color EdgeDim = new(42, 92, 140, 255);
    private static readonly Color Text = new(222, 236, 255, 255);
    private static readonly Color Dim = new(132, 162, 204, 255);
    private static readonly Color Faint = new(84, 110, 150, 255);
    private static readonly Color Cyan = new(118, 214, 255, 255);
    private static readonly Color Row = new(14, 30, 58, 220);
    private static readonly Color RowHot = new(26, 52, 92, 240);
    private static readonly Color Good = new(130, 230, 160, 255);
    private static readonly Color Bad = new(255, 130, 120, 255);

    // Slot numbers as SlotName reads them, one row of the doll each.
    private static readonly int[][] Doll =
    {
        new[] { 2, 6 },
        new[] { 0, 3, 1 },
        new[] { 4, 5 },
        new[] { 7, 8 },
    };

    public SystemWindow(App app) { _app = app; }

    /// <summary>
    /// Only the lower bound is applied here; the next Draw clamps the upper end against the content
    /// height.
    /// </summary>
    public void ScriptScroll(float px) => _scroll = MathF.Max(0, px);

    /// <summary>
    /// With no tab (-1), this acts as a plain open/close toggle. Asking for the tab that is already
    /// showing also closes the screen. Asking for a different tab while open switches to it and
    /// stays open.
    /// </summary>
    public void Toggle(int tab = -1)
    {
        if (Open && (tab < 0 || tab == Tab)) { Open = false; return; }
        Open = true;
        // Each opening starts at the top of the page and sends a fresh SheetAsk. YearsAsk is sent
        // only when the page shown is Years.
        _scroll = 0;
        _justOpened = true;
        if (tab >= 0) Tab = tab;
        _app.Send(new SheetAsk());
        if (Tab == YearsTab) _app.Send(new YearsAsk());
    }

    /// <summary>
    /// The message stays for four seconds, whatever tab is open.
    /// </summary>
    public void Flash(string text) { _flash = text; _flashUntil = Raylib.GetTime() + 4.0; }

    /// <summary>
    /// Shared by the number keys, the Tab key and clicks on the tab strip. It resets the scroll so
    /// the new page starts at its top, and it asks for the chronicle again every time Years is
    /// chosen.
    /// </summary>
    private void Picked(int k)
    {
        Tab = k;
        _scroll = 0;
        if (k == YearsTab) _app.Send(new YearsAsk());
    }

    // Hover counts only inside the scrolling body, and not while a target is being picked.
    private bool Hot(Rectangle r) => _picking == null && CheckCollisionPointRec(In.Mouse, r) && CheckCollisionPointRec(In.Mouse, _body);

    /// <summary>
    /// Any rarity not listed, "Common" included, falls back to the ordinary text colour.
    /// </summary>
    private static Color RarityColour(string r) => r switch
    {
        "Uncommon" => new Color(120, 230, 130, 255),
        "Rare" => new Color(100, 170, 255, 255),
        "Epic" => new Color(196, 130, 255, 255),
        "Legendary" => new Color(255, 176, 70, 255),
        "Mythical" => new Color(255, 96, 96, 255),
        _ => Text,
    };

    // Returns true when the screen is open: the keys are ours.
    public bool Keys()
    {
        if (!Open) return false;
        // While the picker is up the keys are still swallowed here. Escape is read by DrawPicker,
        // which then cancels only the picker, not the whole screen.
        if (_picking != null) return true;
        if (In.Pressed(KeyboardKey.Escape) || In.Pressed(KeyboardKey.C) || In.Pressed(KeyboardKey.I)) { Open = false; return true; }
        // KeyboardKey.One + k relies on the number keys being consecutive in the enum, so tab k
        // answers to key k+1.
        for (var k = 0; k < Tabs.Length; k++) if (In.Pressed(KeyboardKey.One + k)) Picked(k);
        // Wraps around, so pressing Tab on Years (6) goes back to Status (0).
        if (In.Pressed(KeyboardKey.Tab)) Picked((Tab + 1) % Tabs.Length);
        return true;
    }

    public void Draw(CharacterSheet me)
    {
        if (!Open) return;
        var sw = GetScreenWidth();
        var sh = GetScreenHeight();
        DrawRectangle(0, 0, sw, sh, new Color(0, 0, 0, 150));

        // The frame is at most 1060 by 720, with at least 30 px of margin on each side on smaller
        // screens. On a 1280×720 window it comes out 1060×660, placed at (110, 30).
        var w = MathF.Min(1060, sw - 60);
        var h = MathF.Min(720, sh - 60);
        var r = new Rectangle((sw - w) / 2, (sh - h) / 2, w, h);
        DrawRectangleRec(r, Back);
        DrawRectangleLinesEx(r, 2f, Edge);
        DrawRectangleLinesEx(new Rectangle(r.X + 5, r.Y + 5, r.Width - 10, r.Height - 10), 1f, EdgeDim);
        Corners(r);
        // Raised every frame the screen is open, so the shared Ui state treats the mouse as taken.
        Ui.MouseTaken = true;
        // A click outside the frame closes the screen. This check is skipped on the frame it was
        // opened and while the picker is up, because the picker lies partly outside the frame.
        if (In.Click && !_justOpened && _picking == null && !CheckCollisionPointRec(In.Mouse, r)) { Open = false; return; }
        _justOpened = false;

        const float pad = 24f;
        var tabX = r.X + pad;
        var tabY = r.Y + 18f;
        for (var k = 0; k < Tabs.Length; k++)
        {
            var on = k == Tab;
            // The active tab is shown in capitals inside brackets. Its measured width is used both
            // for its hit box and to place the next tab 26 px further on.
            var label = on ? $"[ {Tabs[k].ToUpperInvariant()} ]" : Tabs[k];
            var s = Ui.Measure(label, 19f);
            var hit = new Rectangle(tabX - 6, tabY - 4, s.X + 12, 30);
            var here = CheckCollisionPointRec(In.Mouse, hit);
            Ui.Text(label, tabX, tabY, 19f, on ? Cyan : here ? Text : Dim);
            if (here && In.Click) Picked(k);
            tabX += s.X + 26;
        }
        Ui.Text("C or Esc to close", r.X + r.Width - pad - Ui.Measure("C or Esc to close", 13).X, r.Y + 24, 13, Faint);
        DrawLine((int)r.X + 16, (int)(r.Y + 54), (int)(r.X + r.Width - 16), (int)(r.Y + 54), EdgeDim);

        // The scrolling area starts 64 px below the frame top, under the divider, and stops 18 px
        // above the bottom. A 1060-wide frame leaves a 1012-wide body after 24 px padding on each
        // side.
        var body = new Rectangle(r.X + pad, r.Y + 64, r.Width - pad * 2, r.Height - 64 - 18);
        // Stored before any page draws, because Hot tests the mouse against it so rows scrolled
        // out of sight cannot be hovered or clicked.
        _body = body;
        // Only while the mouse is over the body.
        if (CheckCollisionPointRec(In.Mouse, body))
            _scroll = MathF.Max(0, _scroll - GetMouseWheelMove() * 40);

        var sys = me.System;
        // The clip is widened by 4 px on each side so that row highlights drawn at x - 4 are not
        // cut off.
        BeginScissorMode((int)body.X - 4, (int)body.Y, (int)body.Width + 8, (int)body.Height);
        float used = Tab switch { 0 => DrawStatus(body, me, sys), 1 => DrawSkills(body, sys), 2 => DrawSpells(body, sys), 3 => DrawEquipment(body, me, sys), 4 => DrawTitles(body, me, sys), 5 => DrawQuests(body, sys), _ => DrawYears(body) };
        EndScissorMode();
        // used is the content bottom after the scroll offset, so used + _scroll is the unscrolled
        // bottom. If that is 900 and the body ends at 700, the scroll is capped at 210, which
        // leaves 10 px of slack. The cap applies only after this frame has drawn.
        _scroll = MathF.Min(_scroll, MathF.Max(0, used + _scroll - (body.Y + body.Height) + 10));

        if (_flash != null && GetTime() < _flashUntil) Ui.TextCentered(_flash, r.X + r.Width / 2, r.Y + r.Height - 30, 15, Bad);
        // The tooltip is painted after clipping ends so it can spill outside the body. It is
        // hidden while the picker is open, and cleared so stale text does not linger.
        if (_tip != null && _picking == null) DrawTip(_tip);
        _tip = null;
        // Drawn last so the picker lies over everything else, tooltip included.
        DrawPicker();
    }

    /// <summary>
    /// Draws an 18 px, 4 px thick L-shaped bracket centred on each corner of the frame. The sign
    /// pairs pick which way each arm runs from its corner.
    /// </summary>
    private static void Corners(Rectangle r)
    {
        const int len = 18;
        foreach (var (cx, cy, dx, dy) in new[] { (r.X, r.Y, 1, 1), (r.X + r.Width, r.Y, -1, 1), (r.X, r.Y + r.Height, 1, -1), (r.X + r.Width, r.Y + r.Height, -1, -1) })
        {
            DrawRectangle((int)(dx > 0 ? cx - 2 : cx - len + 2), (int)(dy > 0 ? cy - 2 : cy - 2), len, 4, Edge);
            DrawRectangle((int)(dx > 0 ? cx - 2 : cx - 2), (int)(dy > 0 ? cy - 2 : cy - len + 2), 4, len, Edge);
        }
    }

    private static void Heading(string text, float x, float y) => Ui.Text($"[ {text} ]", x, y, 16f, Cyan);

    // A field: a dim label with its value beside it.
    private static void Field(string label, string value, float x, float y, float labelW = 92, Color? c = null)
    {
        Ui.Text(label, x, y, 16f, Dim);
        Ui.Text(value, x + labelW, y, 16f, c ?? Text);
    }

    /// <summary>
    /// frac is clamped to 0..1, so overfull or negative values still draw within the bar. The label
    /// is centred on the assumption that its text is about 14 px tall.
    /// </summary>
    private static void Bar(float x, float y, float w, float h, float frac, Color c, string label)
    {
        DrawRectangle((int)x, (int)y, (int)w, (int)h, new Color(10, 22, 44, 255));
        DrawRectangle((int)x, (int)y, (int)(w * Math.Clamp(frac, 0, 1)), (int)h, c);
        DrawRectangleLinesEx(new Rectangle(x, y, w, h), 1, EdgeDim);
        Ui.TextCentered(label, x + w / 2, y + (h - 14) / 2, 14f, Text);
    }

    /// <summary>
    /// Lays out two columns that flow independently from the same top. It returns the lower of
    /// their two bottoms so the scroll clamp in Draw covers both.
    /// </summary>
    private float DrawStatus(Rectangle b, CharacterSheet me, StatusInfo? sys)
    {
        const float label = 92f;   // where a value starts clear of its label
        var y = b.Y + 6 - _scroll;
        // Leaves a 30 px gutter: a 1012 px body gives two columns 491 px wide, and the second
        // starts at b.X + 521.
        var colW = (b.Width - 30) / 2;
        var x = b.X;
        var col2 = b.X + colW + 30;
        var y2 = y;

        // Left column: who they are.
        Heading("STATUS", x, y2); y2 += 30;
        Field("Name", me.Name, x, y2); y2 += 24;
        Field("Race", me.Race + " " + me.Sex, x, y2);
        // Age shares the Race row, placed 62% of the way across with a narrower 40 px label.
        Field("Age", $"{me.Age}", x + colW * 0.62f, y2, 40); y2 += 24;
        // The System's class list, one row per class, is used when present. Otherwise a single
        // Class row comes from the sheet.
        if (sys != null && sys.Classes is { Length: > 0 })
            foreach (var cl in sys.Classes)
            {
                // Shortens the server's ordinal wording to fit the 92 px label width; any other
                // wording is shown as sent.
                var which = cl.Which switch
                {
                    "First class" => "Class",
                    "Second class" => "2nd class",
                    "Third class" => "3rd class",
                    _ => cl.Which,
                };
                Ui.Text(which, x, y2, 16f, Dim);
                Ui.Text(cl.Name, x + label, y2, 16f, RarityColour(cl.Rarity));
                Ui.Text($"[{cl.Rarity}]", x + label + 8 + Ui.Measure(cl.Name, 16f).X, y2 + 1, 14f, RarityColour(cl.Rarity));
                var band = new Rectangle(x, y2 - 2, colW, 22);
                // The hover band spans the whole column width and yields a two-line tip: the first
                // line is the name, rarity and role, the second the description.
                if (Hot(band)) _tip = $"{cl.Name} ({cl.Rarity} {cl.Role.ToLowerInvariant()})\n{cl.Description}";
                y2 += 24;
            }
        else
        {
            Field("Class", me.Class, x, y2);
            y2 += 24;
        }
        Field("Level", $"{me.Level}", x, y2);
        y2 += 24;
        // A zero XpNext gives an empty bar rather than a division by zero.
        Bar(x, y2, colW, 16, me.XpNext > 0 ? me.Xp / (float)me.XpNext : 0, new Color(60, 150, 220, 255), $"{me.Xp:N0} / {me.XpNext:N0} XP");
        y2 += 28;
        if (sys != null)
        {
            Field("Rank", sys.Rank, x, y2); y2 += 24;
            if (sys.RankToward != null)
                y2 += Ui.Wrapped(sys.RankToward, x + label, y2 - 4, colW - label, 13f, Dim) + 2;
            // A title of the realm takes the Title row. Failing that, the last entry of the
            // System's titles is shown.
            if (sys.Noble != null)
            {
                Field("Title", sys.Noble, x, y2, c: new Color(255, 214, 120, 255));
                y2 += 24;
            }
            else if (sys.Titles.Length > 0)
            {
                Field("Title", sys.Titles[^1].Name, x, y2, c: new Color(255, 214, 120, 255));
                y2 += 24;
            }
            Field("Renown", $"{sys.Renown:N0}", x, y2); y2 += 24;
        }
        Field("Calling", me.Occupation, x, y2); y2 += 24;
        Field("Faith", me.Faith, x, y2); y2 += 24;
        if (me.People != null) { Field("People", me.People, x, y2); y2 += 24; }
        if (me.Welcome != null) { Field("Here", me.Welcome, x, y2, c: me.WelcomeGood ? Good : Bad); y2 += 24; }
        Field("Home", me.Home, x, y2); y2 += 24;
        Field("Purse", me.Purse, x, y2); y2 += 24;
        if (sys?.Companion != null) { Field("Companion", sys.Companion, x, y2, c: Good); y2 += 24; }
        if (sys?.Affliction != null) { Field("Affliction", sys.Affliction, x, y2, c: Bad); y2 += 24; }
        if (me.Wound != null) { Field("Wound", me.Wound, x, y2, c: Bad); y2 += 24; }
        Field("Condition", me.Status, x, y2); y2 += 24;

        // Each optional section below appears only when its array is non-empty, and each adds its
        // own 6 px gap and heading.
        var retainers = sys?.Retainers;
        if (retainers is { Length: > 0 })
        {
            y2 += 6;
            Heading("RETAINERS", x, y2); y2 += 26;
            foreach (var a in retainers)
            {
                // The text is cut 90 px short of the column edge, leaving room for the 76 px "Let
                // go" button at the right.
                Ui.Text(Fit($"{a.Name}, level {a.Level} {a.Class}", colW - 90, 15), x + 8, y2, 15, Text);
                var btn = new Rectangle(x + colW - 78, y2 - 3, 76, 22);
                var here = Hot(btn);
                DrawRectangleRec(btn, here ? new Color(60, 30, 30, 255) : new Color(30, 20, 24, 255));
                DrawRectangleLinesEx(btn, 1, here ? Bad : EdgeDim);
                Ui.TextCentered("Let go", btn.X + btn.Width / 2, btn.Y + 4, 13, Text);
                // Dismissal is requested by the retainer's Id; the list shown changes only when a
                // later sheet from the server drops it.
                if (here && In.Click) _app.Send(new Dismiss(a.Id));
                y2 += 20;
                // The second line carries the weekly wage, days to the next payment (singular at
                // 1), health, and the place if one is given.
                Ui.Text(Fit($"{Coins(a.Wage)} a week (next in {a.NextPay} {(a.NextPay == 1 ? "day" : "days")}) · health {a.Health}%{(a.Where.Length > 0 ? " · " + a.Where : "")}", colW - 8, 13), x + 8, y2, 13, Dim);
                y2 += 22;
            }
        }
        var living = sys?.Living;
        if (living is { Length: > 0 })
        {
            y2 += 6;
            Heading("LIVELIHOOD", x, y2); y2 += 26;
            foreach (var line in living)
                y2 += Ui.Wrapped(line, x + 8, y2, colW - 8, 15, Text) + 2;
        }
        var rel = sys?.Relics;
        if (rel is { Length: > 0 })
        {
            y2 += 6;
            Heading("RELICS", x, y2); y2 += 26;
            foreach (var line in rel)
                y2 += Ui.Wrapped(line, x + 8, y2, colW - 8, 15, new Color(255, 214, 120, 255)) + 2;
        }
        var hist = sys?.Life;
        if (hist is {Length: > 0 })
        {
            y2 += 6;
            Heading("HISTORY", x, y2); y2 += 26;
            foreach (var line in hist)
                y2 += Ui.Wrapped(line, x + 8, y2, colW - 8, 14, Dim) + 2;
        }
        // The left column's bottom is kept so y2 can be reused for the right column, which starts
        // from the same top.
        var leftBottom = y2;

        // Right column: numbers.
        y2 = y;
        Heading("VITALS", col2, y2); y2 += 30;
        Bar(col2, y2, colW, 20, me.HpMax > 0 ? me.Hp / (float)me.HpMax : 0, new Color(196, 56, 60, 255), $"HP  {me.Hp} / {me.HpMax}"); y2 += 26;
        Bar(col2, y2, colW, 20, me.MpMax > 0 ? me.Mp / (float)me.MpMax : 0, new Color(56, 104, 214, 255), $"MP  {me.Mp} / {me.MpMax}"); y2 += 26;
        Bar(col2, y2, colW, 20, me.StMax > 0 ? me.St / (float)me.StMax : 0, new Color(56, 160, 92, 255), $"SP  {me.St} / {me.StMax}"); y2 += 34;
        Heading("ATTRIBUTES", col2, y2);
        // Free points also decide, further down, whether each stat row gets a "+" button.
        var free = sys?.FreePoints ?? 0;
        if (free > 0) Ui.Text($"{free} free point{(free == 1 ? "" : "s")}", col2 + colW - Ui.Measure($"{free} free points", 15).X, y2 + 1, 15f, Good);
        y2 += 30;

        for (var k = 0; k < me.Stats.Length; k++)
        {
            var s = me.Stats[k];
            // GearBonus and Boosts hold one entry per stat in the order of me.Stats, followed by
            // armour at index 8 and damage at 9. Short arrays count as 0.
            var gear = sys is { GearBonus: { } } && k < sys.GearBonus.Length ? sys.GearBonus[k] : 0;
            var bst = sys?.Boosts is { } bs && k < bs.Length ? bs[k] : 0;
            var tot = gear + bst;
            var row = new Rectangle(col2 - 4, y2 - 3, colW + 8, 26);
            if (Hot(row)) DrawRectangleRec(row, Row);
            Ui.Text(s.Short, col2, y2, 17f, Cyan);
            Ui.Text(s.Name, col2 + 46, y2 + 1, 15f, Dim);
            // The big number includes both bonuses, and the bracket shows the base and the total
            // added. Value 12 with gear 2 and boost 1 reads "15 (12 +3)".
            var txt = $"{s.Value + tot}";
            var x2 = col2 + colW * 0.62f;
            Ui.Text(txt, x2, y2, 17f, Text);
            if (tot != 0)
            {
                var extra = $"({s.Value} +{tot})";
                var ex = x2 + Ui.Measure(txt, 17).X + 8;
                // Cyan when a positive boost is part of the addition, green when it comes from
                // gear alone.
                Ui.Text(extra, ex, y2 + 2, 13f, sys?.Boosts is { } ab && k < ab.Length && ab[k] > 0 ? Cyan : Good);
            }
            if (free > 0)
            {
                var plus = new Rectangle(col2 + colW - 26, y2 - 2, 26, 22);
                var here = Hot(plus);
                DrawRectangleRec(plus, here ? RowHot : Row);
                DrawRectangleLinesEx(plus, 1f, here ? Edge : EdgeDim);
                Ui.TextCentered("+", plus.X + plus.Width / 2, plus.Y + 1, 18f, here ? Cyan : Text);
                // Shift spends up to five points, but never more than are free: with 3 free, Shift
                // sends 3. The stat is sent by its index k.
                if (here && In.Click) _app.Send(new SpendPoints(k, In.Down(KeyboardKey.LeftShift) ? Math.Min(5, free) : 1));
            }
            y2 += 26;
        }
        if (free > 0)
        {
            Ui.Text("Click + to place a point (Shift: five).", col2, y2 + 2, 13, Faint);
            y2 += 20;
        }

        if (sys != null)
        {
            y2 += 10;
            Heading("COMBAT", col2, y2); y2 += 30;
            Field("Attack", $"{sys.Attack}", col2, y2, 90);
            Field("Defence", $"{sys.Defence}", col2 + colW / 2, y2, 80); y2 += 24;
            // Armour and damage are the extra slots 8 and 9 of the bonus arrays, from gear and
            // boosts added together.
            var armor = (sys.GearBonus.Length > 8 ? sys.GearBonus[8] : 0) + (sys.Boosts is { Length: > 8 } ab8 ? ab8[8] : 0);
            var damage = (sys.GearBonus.Length > 9 ? sys.GearBonus[9] : 0) + (sys.Boosts is { Length: > 9 } ab9 ? ab9[9] : 0);
            Field("Armour", $"{armor}", col2, y2, 90);
            Field("Damage", $"{damage}", col2 + colW / 2, y2, 80); y2 += 24;
            // Named things acting on you right now, with what they do and how long they have.
            if (sys.Effects is { Length: > 0 } effects)
            {
                y2 += 10;
                Heading("EFFECTS", col2, y2); y2 += 28;
                foreach (var fx in effects)
                {
                    Ui.Text(fx.Name, col2, y2, 15f, Cyan);
                    Ui.Text(fx.What, col2 + 8 + Ui.Measure(fx.Name, 15f).X, y2 + 1, 14f, Good);
                    // Time left is shown right-aligned in minutes as sent by the server.
                    var left = $"{fx.MinutesLeft} min";
                    Ui.Text(left, col2 + colW - Ui.Measure(left, 14f).X, y2 + 1, 14f, Dim);
                    y2 += 22;
                }
            }
        }
        return MathF.Max(leftBottom, y2);
    }

    /// <summary>
    /// A single-column page. It returns the y just below the last thing drawn, whichever sections
    /// were present.
    /// </summary>
    private float DrawSkills(Rectangle b, StatusInfo? sys)
    {
        var y = b.Y + 6 - _scroll;
        var x = b.X;
        var colW = b.Width;
        Heading("SKILLS", x, y); y += 32;
        // With nothing listed, none of the later sections are drawn either, even if the System
        // sent them.
        if (sys == null || sys.Abilities.Length == 0)
        {
            Ui.Text("The System lists no skills.", x, y, 16f, Dim);
            return y + 24;
        }

        // Abilities are grouped under their From value. LINQ's GroupBy keeps the groups in the
        // order each value first appears.
        foreach (var family in sys.Abilities.GroupBy(s => s.From))
        {
            Ui.Text(family.Key, x, y, 16f, Cyan); y += 26;
            foreach (var s in family)
            {
                // Active skills show their SP cost; passive ones get no use button, because
                // MagicCard leaves it out when passive is true.
                var cost = s.Passive ? "Passive" : $"Active · {s.Cost} SP";
                // Src 1 marks a skill for CastMagic and the OnMove callback; spells pass 0.
                y = MagicCard(x, y, colW, s.Name, LevelTag(s.Level, s.Standing, s.Progress), cost + " · " + s.Stat, s.Passive ? Dim : Good, s.Description, s.Effects, s.CanUse, s.Why, s.Passive, 1, s.Id, s.Self, s.Moves, "Use");
            }
            y += 8;
        }

        var growing = sys.General;
        if (growing is { Length: > 0 })
        {
            y += 6;
            Heading("GROWN BY DOING", x, y); y += 30;
            y += Ui.Wrapped("Skills grow with use, to level 100: every blow, day's work, ride and deal is practice. At 10 a skill costs less, at 25 it works harder, at 50 it evolves, at 75 it costs less again, at 100 it is mastered.", x, y, colW, 13, Dim) + 8;
            foreach (var s in growing)
            {
                Ui.Text(s.Name, x, y, 16f, Text);
                var lvl = $"Lv {s.Level} · {s.Standing}";
                Ui.Text(lvl, x + colW - Ui.Measure(lvl, 15).X, y + 1, 15f, Cyan); y += 22;
                // A negative Progress means no bar. A skill at level 100 gets none either, since
                // it has nothing left to grow toward.
                if (s.Progress >= 0 && s.Level < 100)
                {
                    DrawRectangle((int)x, (int)y, (int)(colW * 0.5f), 4, new Color(30, 44, 66, 255));
                    DrawRectangle((int)x, (int)y, (int)(colW * 0.5f * Math.Clamp(s.Progress, 0, 1)), 4, new Color(90, 170, 230, 255));
                    y += 8;
                }
                // Each entry ends with its family and what it does; the 8 px after each wrapped
                // block separates entries.
                y += Ui.Wrapped(s.Family + ". " + s.Does, x, y, colW, 13, Faint) + 8;
            }
        }

        var race = sys.Race;
        if (race != null)
        {
            y += 6;
            Heading("RACE", x, y); y += 30;
            Ui.Text(race.Name, x, y, 16f, Text);
            var tier = $"{race.Tier} · lives about {race.Span} years";
            // The lifespan line turns gold for any tier other than "Tier G" or for a High form.
            Ui.Text(tier, x + colW - Ui.Measure(tier, 15).X, y + 1, 15f, race.Tier != "Tier G" || race.High ? Theme.Gold : Cyan); y += 24;
            y += Ui.Wrapped(race.Note, x, y, colW, 13, Dim) + 8;
            foreach (var t in race.Traits)
            {
                // Traits the character does not hold are still listed, but in fainter colours.
                Ui.Text(t.High ? t.Name + " (High form)" : t.Name, x, y, 15f, t.Held ? Text : Faint);
                y += 20;
                y += Ui.Wrapped(t.Text, x, y, colW, 13, t.Held ? Faint : new Color(90, 100, 120, 255)) + 6;
            }
        }

        var tongues = sys.Languages;
        if (tongues is { Length: > 0 })
        {
            y += 6;
            Heading("LANGUAGES", x, y); y += 30;
            y += Ui.Wrapped("Everyone speaks Common and their own people's tongue. Up to four more can be learned: lessons (an inn, a school, a temple, a tower, a dock) or a speaker's teaching to 60, living where it is spoken and using it the rest of the way. At 30 you can make yourself understood — needed to trade, talk and take work where Common is hardly spoken.", x, y, colW, 13, Dim) + 8;
            foreach (var t in tongues)
            {
                Ui.Text(t.Name, x, y, 16f, Text);
                // A native tongue reads "Native". Others show the level and the first word of
                // Words, capitalised, so a level of 34 might read "34 · Conversant".
                var lvl = t.Own ? "Native" : $"{t.Level} · {char.ToUpperInvariant(t.Words[0])}{t.Words[1..]}";
                // Cyan from level 30 on, the threshold the explanation above gives for being
                // understood.
                Ui.Text(lvl, x + colW - Ui.Measure(lvl, 15).X, y + 1, 15f, t.Own || t.Level >= 30 ? Cyan : Dim); y += 22;
                if (!t.Own)
                {
                    DrawRectangle((int)x, (int)y, (int)(colW * 0.5f), 4, new Color(30, 44, 66, 255));
                    // The fill is Level / 100, clamped to 0..1, so a level of 45 fills 45% of the
                    // half-width bar.
                    DrawRectangle((int)x, (int)y, (int)(colW * 0.5f * Math.Clamp(t.Level / 100f, 0, 1)), 4, new Color(90, 170, 230, 255));
                    y += 8;
                }
                y += Ui.Wrapped(t.Note, x, y, colW, 13, Faint) + 8;
            }
        }
        return y;
    }

    /// <summary>
    /// With no standing the tag is just the level. At 100 and above, or with a negative progress,
    /// no percentage is shown. Otherwise progress is truncated: level 12, "Adept", 0.456 gives "Lv
    /// 12 · Adept · 45%".
    /// </summary>
    private static string LevelTag(int level, string? standing, float progress) => standing == null
        ? $"Lv {level}"
        : level >= 100
            ? $"Lv {level} · {standing}"
            : progress >= 0
                ? $"Lv {level} · {standing} · {(int)(progress * 100)}%"
                : $"Lv {level} · {standing}";

    /// <summary>
    /// Without a spellbook only an explanation is drawn and the library is skipped. Otherwise the
    /// carried book's spells come first, then the shelf.
    /// </summary>
    private float DrawSpells(Rectangle b, StatusInfo? sys)
    {
        var y = b.Y + 6 - _scroll;
        var x = b.X;
        var colW = b.Width;
        Heading("SPELLS", x, y); y += 32;
        if (sys?.Spellbook == null)
        {
            y += Ui.Wrapped("You carry no spellbook. A mage tower, an academy or an enchanter will sell you one; then they, a school or a temple will teach you the spells your class can learn.", x, y, colW, 16, Dim);
            return y + 10;
        }
        // The book name arrives in lower case at its start and is shown with its first letter
        // capitalised.
        Ui.Text($"Spellbook: {char.ToUpperInvariant(sys.Spellbook[0])}{sys.Spellbook[1..]}", x, y, 16f, Text);
        if (sys.Studying != null)
            Ui.Text("Studying " + sys.Studying, x + colW - Ui.Measure("Studying " + sys.Studying, 15).X, y + 1, 15f, Cyan);
        y += 30;
        if (sys.Spells.Length == 0) { Ui.Text("Its pages are empty.", x, y, 16f, Dim); y += 24; }
        // Spells carry their level tag only when Level is above 0, and always pass src 0 and the
        // verb "Cast".
        foreach (var s in sys.Spells)
            y = MagicCard(x, y, colW, s.Name, (s.Level > 0 ? LevelTag(s.Level, s.Standing, s.Progress) + " · " : "") + $"{s.School} · tier {s.Tier} · {s.Kind}",
                $"{s.Mana} MP", new Color(120, 160, 255, 255), s.Description, s.Effects, s.CanUse, s.Why, false, 0, s.Id, s.Self, s.Moves, "Cast");
        return DrawLibrary(x, y, colW, sys);
    }

    /// <summary>
    /// Manages books kept at the lodging. Swaps and moves are allowed only when LibraryHere is
    /// true; otherwise the buttons are drawn disabled with a reason in their tooltip.
    /// </summary>
    private float DrawLibrary(float x, float y, float w, StatusInfo sys)
    {
        var shelf = sys.Library;
        // With no shelf the section is skipped and y comes back unchanged.
        if (shelf is not { Length: > 0 }) return y;
        y += 10;
        Heading("YOUR LIBRARY", x, y); y += 28;
        y += Ui.Wrapped(sys.LibraryWhere + (sys.LibraryHere ? " You are there: carry another book, or move a spell between your books." : " You can change books only there, at your lodging."), x, y, w, 14, Dim) + 8;
        var atLodging = sys.LibraryHere;
        // Away from the lodging, and only if the server sent a label, a button asks for the whole
        // shelf to be carried to the current town. It sends LibrarySwap(-2) rather than a book
        // index.
        if (!atLodging && sys.LibrarySend is { } call)
        {
            var btn = new Rectangle(x, y, MathF.Min(w, Ui.Measure(call, 14).X + 30), 26);
            var near = Hot(btn);
            DrawRectangleRec(btn, near ? new Color(40, 90, 140, 255) : new Color(20, 44, 76, 255));
            DrawRectangleLinesEx(btn, 1, near ? Edge : EdgeDim);
            Ui.TextCentered(call, btn.X + btn.Width / 2, btn.Y + 6, 14f, Text);
            if (near) _tip = "A carrier brings your whole shelf to the town you lodge in now; until it arrives you cannot change books.";
            if (near && In.Click && _picking == null) _app.Send(new LibrarySwap(-2));
            y += 34;
        }
        var free = Array.FindIndex(shelf, b => b.Spells.Length < b.Capacity);   // the first shelf book with room
        foreach (var book in shelf)
        {
            DrawRectangleRec(new Rectangle(x, y - 4, w, 30), Row);
            Ui.Text(book.Name, x + 10, y, 16f, Text);
            Ui.Text($"{book.Spells.Length} of {book.Capacity} spells", x + 18 + Ui.Measure(book.Name, 16).X, y + 2, 14f, Cyan);
            // Swapping sends that shelf book's own Index, not its position in this array.
            if (SmallButton(new Rectangle(x + w - 130, y - 1, 120, 24), "Carry this one", atLodging, atLodging ? "Put this book in your hand; the one you carry goes on the shelf." : "Only at your lodging."))
                _app.Send(new LibrarySwap(book.Index));
            y += 32;
            foreach (var spell in book.Spells)
            {
                Ui.Text(spell.Name, x + 18, y, 15f, Text);
                Ui.Text($"{spell.School} · tier {spell.Tier} · {spell.Kind}", x + 26 + Ui.Measure(spell.Name, 15).X, y + 1, 13f, Dim);
                // Copying a spell into the carried book needs the player at the lodging and room
                // in the carried book, as HandCapacity reckons it. -1 as the destination means the
                // hand.
                if (SmallButton(new Rectangle(x + w - 100, y - 2, 90, 22), "To hand", atLodging && sys.Spells.Length < HandCapacity(sys), atLodging
                        ? sys.Spells.Length < HandCapacity(sys) ? "Copy it into the book you carry." : "The book you carry is full: move a spell out of it first."
                        : "Only at your lodging."))
                    _app.Send(new LibraryMove(spell.Id, -1));
                y += 24;
            }
            if (book.Spells.Length == 0) { Ui.Text("Empty.", x + 18, y, 14f, Faint); y += 22; }
            y += 6;
        }
        if (sys.Spells.Length > 0)
        {
            Ui.Text("From the book you carry:", x, y, 14f, Dim); y += 22;
            foreach (var spell in sys.Spells)
            {
                Ui.Text(spell.Name, x + 18, y, 15f, Text);
                // free is the first shelf book with room, found once before the loops. The button
                // can fire only when free >= 0, so shelf[free] is read only when such a book
                // exists. Every spell moved this frame would target that same book.
                if (SmallButton(new Rectangle(x + w - 100, y - 2, 90, 22), "To shelf", atLodging && free >= 0, atLodging
                        ? free >= 0 ? "Set it down in " + shelf[free].Name.ToLowerInvariant() + " on your shelf." : "Every book on your shelf is full."
                        : "Only at your lodging."))
                    _app.Send(new LibraryMove(spell.Id, shelf[free].Index));
                y += 24;
            }
        }
        // The 8 px tail keeps the last row clear of the body's bottom edge once scrolled to the
        // end.
        return y + 8;
    }

    // What the book you carry holds: the server's figure where it sends one, else by the book's kind.
    private static int HandCapacity(StatusInfo sys) => sys.BookCapacity > 0
        ? sys.BookCapacity
        : sys.Spellbook switch
        {
            null => 0,
            var s when s.Contains("apprentice") => 6,
            var s when s.Contains("journeyman") => 9,
            var s when s.Contains("master") => 12,
            _ => 16,
        };

    // One skill or spell: name, level and cost on top, what it does below, and a button
    // where it can be used.
    private float MagicCard(float x, float y, float w, string name, string tag, string cost, Color costColour, string desc, string? effects, bool canUse, string? why, bool passive, int src, int id, bool self, bool moves, string verb)
    {
        // The button is 84 px wide and reserves 96 px of text width when present.
        const float btnW = 84;
        // A button is drawn only for non-passive entries that have an effects line and a
        // non-negative id.
        var hasBtn = !passive && effects != null && id >= 0;
        var left = w - 36 - (hasBtn ? btnW + 12 : 0);
        // These calls are made at 0,0 with the last argument false and are used only for the
        // heights they return, so the card's background can be drawn first and the text over it.
        var descH = Ui.Wrapped(desc, 0, 0, left, 14, Dim, false);
        var effectsH = effects != null ? Ui.Wrapped(effects, 0, 0, left, 14, Cyan, false) + 2 : 0;
        // The card height is 26 for the name row, plus the effects and description heights, plus 6
        // of padding. The returned y adds 6 more between cards.
        var h = 26 + effectsH + descH + 6;
        DrawRectangleRec(new Rectangle(x, y - 4, w, h), Row);
        Ui.Text(name, x + 10, y, 17f, Text);
        Ui.Text(tag, x + 18 + Ui.Measure(name, 17).X, y + 2, 14f, Cyan);
        Ui.Text(cost, x + w - 12 - Ui.Measure(cost, 14).X, y + 2, 14f, costColour);
        var ty = y + 22;
        if (effects != null)
        {
            Ui.Wrapped(effects, x + 18, ty, left, 14, new Color(150, 220, 255, 255));
            ty += effectsH;
        }
        Ui.Wrapped(desc, x + 18, ty, left, 14, Dim);
        if (hasBtn)
        {
            // The button sits just under the name row, and its hover goes through Hot, so it is
            // dead while scrolled out of the body or while the picker is up.
            var btn = new Rectangle(x + w - btnW - 10, y + 22, btnW, 28);
            var here = Hot(btn);
            DrawRectangleRec(btn, canUse ? (here ? new Color(40, 90, 140, 255) : new Color(20, 44, 76, 255)) : new Color(16, 26, 44, 255));
            DrawRectangleLinesEx(btn, 1, canUse ? (here ? Edge : EdgeDim) : new Color(50, 60, 76, 255));
            Ui.TextCentered(verb, btn.X + btn.Width / 2, btn.Y + 6, 15f, canUse ? Text : Faint);
            // A disabled button explains itself through the server's reason, when one is given.
            if (here && !canUse && why != null) _tip = why;
            if (here && canUse && In.Click && _picking == null) Begin(src, id, name, self, moves);
        }
        return y + h + 6;
    }

    /// <summary>
    /// Chooses how a cast starts. Entries that move the player close this screen and hand off to
    /// OnMove. Self-only casts, or casts with no one else around, are sent at once on "self".
    /// Anything else opens the picker.
    /// </summary>
    private void Begin(int src, int id, string name, bool self, bool moves)
    {
        if (moves) { Open = false; OnMove?.Invoke(src, id, name); return; }
        // Targets() is called here only to see whether anyone is around; the picker calls it again
        // each frame for the actual list.
        if (self || Targets == null || Targets().Count == 0) { _app.Send(new CastMagic(src, id, "self", -1, -1)); return; }
        _picking = (src, id, name);
        _pickJustOpened = true;
    }

    private void DrawPicker()
    {
        if (_picking is not { } picked) return;
        var (src, id, name) = picked;
        // The click is read once before any row is drawn, and the opening frame's click is
        // dropped, so the click that pressed Cast does not also choose a target.
        var clicked = In.Click && !_pickJustOpened;
        _pickJustOpened = false;
        // "Yourself" always heads the list with id -1; the entries from Targets follow in their
        // own order.
        var items = new List<(string target, long id, string name)> { ("self", -1, "Yourself") };
        if (Targets != null) items.AddRange(Targets());
        var sw = GetScreenWidth();
        var sh = GetScreenHeight();
        var w = 380f;
        // 64 px of header, 34 per row and 44 for Cancel. Three targets give four rows and a wanted
        // height of 244, capped at the screen height minus 80.
        var wantH = 64 + (items.Count * 34) + 44;
        var rect = new Rectangle((sw - w) / 2, MathF.Max(40, (sh - wantH) / 2), w, MathF.Min(wantH, sh - 80));
        DrawRectangle(0, 0, sw, sh, new Color(0, 0, 0, 110));
        DrawRectangleRec(rect, new Color(6, 14, 30, 252));
        DrawRectangleLinesEx(rect, 2, Edge);
        Ui.Text($"{name}: on whom?", rect.X + 16, rect.Y + 14, 18f, Cyan);
        var y = rect.Y + 50;
        foreach (var it in items)
        {
            // Rows stop 80 px above the bottom so they never cover the Cancel button; on a short
            // screen the extra targets are simply not shown.
            if (y > rect.Y + rect.Height - 80) break;
            var row = new Rectangle(rect.X + 12, y, rect.Width - 24, 30);
            var here = CheckCollisionPointRec(In.Mouse, row);
            DrawRectangleRec(row, here ? RowHot : Row);
            // Player targets are green and labelled "player"; any other non-self target is
            // labelled "of the town".
            Ui.Text(it.name, row.X + 10, row.Y + 6, 16f, it.target == "player" ? Good : Text);
            if (it.target != "self") Ui.Text(it.target == "player" ? "player" : "of the town", row.X + row.Width - 10 - Ui.Measure(it.target == "player" ? "player" : "of the town", 13).X, row.Y + 8, 13f, Faint);
            // Choosing a row sends the cast with that row's target kind and id and closes the
            // picker at once.
            if (here && clicked) { _app.Send(new CastMagic(src, id, it.target, it.id, -1)); _picking = null; return; }
            y += 34;
        }
        var cancel = new Rectangle(rect.X + rect.Width - 112, rect.Y + rect.Height - 40, 100, 28);
        var overCancel = CheckCollisionPointRec(In.Mouse, cancel);
        DrawRectangleRec(cancel, overCancel ? RowHot : Row);
        Ui.TextCentered("Cancel", cancel.X + 50, cancel.Y + 6, 15f, Text);
        // Escape cancels here because Keys swallows keys without acting while the picker is open.
        if ((overCancel && clicked) || In.Pressed(KeyboardKey.Escape)) _picking = null;
    }

    /// <summary>
    /// Equipment on the left (the worn-slot doll, gear totals and supplies) and the bag on the
    /// right. Both start at the same y and grow separately, and the lower bottom is returned.
    /// </summary>
    private float DrawEquipment(Rectangle b, CharacterSheet me, StatusInfo? sys)
    {
        var y = b.Y + 6 - _scroll;
        var x = b.X;
        // Until the System's data arrives only an ellipsis is drawn.
        if (sys == null) { Ui.Text("…", x, y, 16f, Dim); return y + 20; }

        // The left side takes 56% of the body, at most 560 px; the bag column gets the rest after
        // a 24 px gap.
        var left = MathF.Min(560, b.Width * 0.56f);
        var right = x + left + 24;
        var rightW = b.Width - left - 24;
        Heading("EQUIPPED", x, y);
        Heading("BAG", right, y);
        var burden = $"{me.Carried:0.#} / {me.Capacity:0} kg";
        Ui.Text(burden, right + rightW - Ui.Measure(burden, 14).X, y + 2, 14f, Dim);
        y += 32;

        var doll = y;
        foreach (var row in Doll)
        {
            // Cells in a row share the width equally with 8 px gaps. A row of three in 560 px
            // gives cells about 181 px wide.
            var w = (left - (row.Length - 1) * 8) / row.Length;
            for (var k = 0; k < row.Length; k++)
            {
                var slot = row[k];
                // A slot past the end of Equipped is treated as empty.
                var worn = slot < sys.Equipped.Length ? sys.Equipped[slot] : null;
                var cell = new Rectangle(x + k * (w + 8), doll, w, 66);
                var here = Hot(cell);
                DrawRectangleRec(cell, here && worn != null ? RowHot : Row);
                DrawRectangleLinesEx(cell, 1, worn != null ? EdgeDim : new Color(30, 54, 86, 255));
                Ui.Text(SlotName(slot), cell.X + 8, cell.Y + 6, 13f, Faint);
                if (worn != null)
                {
                    Ui.Text(Fit(worn.Name, cell.Width - 16, 15), cell.X + 8, cell.Y + 24, 15f, RarityColour(worn.Rarity));
                    Ui.Text(Fit(worn.Summary, cell.Width - 16, 13), cell.X + 8, cell.Y + 44, 13f, Dim);
                    if (here)
                    {
                        _tip = Describe(worn, true);
                        // Clicking a worn piece sends UnequipSlot with the slot number, not the
                        // item.
                        if (In.Click) _app.Send(new UnequipSlot(slot));
                    }
                }
                else Ui.Text("—", cell.X + 8, cell.Y + 28, 16f, Faint);
            }
            doll += 74;
        }

        doll += 6;
        var gear = sys.GearBonus;
        var parts = new List<string>();
        // Only the first eight bonus entries are listed as stat gains; entries 8 and 9 are shown
        // on the armour and damage line below.
        for (var k = 0; k < 8 && k < gear.Length; k++)
            if (gear[k] != 0) parts.Add($"+{gear[k]} {me.Stats[k].Short}");
        Ui.Text("Gear adds", x, doll, 15f, Dim);
        Ui.Wrapped(parts.Count == 0 ? "nothing yet" : string.Join(", ", parts), x + 90, doll, left - 90, 15f, parts.Count == 0 ? Faint : Good);
        doll += 24;
        Ui.Text($"Armour {(gear.Length > 8 ? gear[8] : 0)}  ·  Damage {(gear.Length > 9 ? gear[9] : 0)}  ·  Attack {sys.Attack}  ·  Defence {sys.Defence}", x, doll, 15f, Text);
        doll += 26;
        Ui.Text("Click a piece you wear to take it off; click Wear in the bag to put one on.", x, doll, 13f, Faint);
        doll += 26;

        // Supplies are stacked under the doll in the left column, continuing from its y.
        var goods = me.Goods;
        if (goods is { Length: > 0 })
        {
            Heading("SUPPLIES", x, doll); doll += 28;
            foreach (var g in goods)
            {
                var cell = new Rectangle(x, doll, left, 30);
                DrawRectangleRec(cell, Row);
                Ui.Text(Fit($"{g.Count} × {g.Good}", left - 90, 15), cell.X + 8, cell.Y + 6, 15f, Text);
                // Weights under 0.05 kg are left blank; with the "0.#" format they would print as
                // "0 kg".
                var weight = g.Weight >= 0.05f ? $"{g.Weight:0.#} kg" : "";
                if (weight.Length > 0)
                    Ui.Text(weight, cell.X + cell.Width - (g.Use != null ? 82 : 8) - Ui.Measure(weight, 12).X, cell.Y + 8, 12f, Faint);
                if (Hot(cell))
                    _tip = $"{g.Good} — {g.Count} {g.Unit}{(g.Count == 1 ? "" : "s")}, {g.Weight:0.##} kg{(g.What != null ? "\n" + g.What : "")}";
                if (g.Use != null)
                {
                    var btn = new Rectangle(cell.X + cell.Width - 74, cell.Y + 2, 66, 26);
                    var here = Hot(btn);
                    DrawRectangleRec(btn, here ? new Color(40, 90, 140, 255) : new Color(20, 44, 76, 255));
                    DrawRectangleLinesEx(btn, 1, here ? Edge : EdgeDim);
                    Ui.TextCentered(g.Use, btn.X + 33, btn.Y + 5, 14f, Text);
                    // Using an item is requested by the good's name.
                    if (here && In.Click) _app.Send(new UseItem(g.Good));
                }
                doll += 34;
            }
        }

        // The bag column restarts at the top shared with the doll, not below it.
        var bag = y;
        if (sys.Bag.Length == 0)
            bag += Ui.Wrapped("Your bag holds no gear. Weaponsmiths, armourers, fletchers, jewellers, enchanters, tailors and leatherworkers sell it: walk up and trade (E).", right, bag, rightW, 15, Dim);
        foreach (var g in sys.Bag)
        {
            var row = new Rectangle(right, bag, rightW, 58);
            var here = Hot(row);
            DrawRectangleRec(row, here ? RowHot : Row);
            Ui.Text(Fit(g.Name, rightW - 100, 15), row.X + 8, row.Y + 6, 15f, RarityColour(g.Rarity));
            // The slot, level and summary line turns red when the piece cannot be worn.
            Ui.Text(Fit($"{g.Slot} · Lv {g.Level} · {g.Summary}", rightW - 100, 13), row.X + 8, row.Y + 28, 13f, g.CanWear ? Dim : Bad);

            var btn = new Rectangle(row.X + row.Width - 80, row.Y + 14, 70, 28);
            // Only wearable pieces have a live button. Others show the required level in its
            // place, though hovering the row still shows the tooltip.
            var ok = g.CanWear && Hot(btn);
            DrawRectangleRec(btn, ok ? new Color(40, 90, 140, 255) : new Color(20, 44, 76, 255));
            DrawRectangleLinesEx(btn, 1, g.CanWear ? (ok ? Edge : EdgeDim) : new Color(60, 60, 70, 255));
            Ui.TextCentered(g.CanWear ? "Wear" : $"Lv {g.Level}", btn.X + btn.Width / 2, btn.Y + 6, 15f, g.CanWear ? Text : Faint);
            if (here) _tip = Describe(g, false);
            if (ok && In.Click) _app.Send(new EquipItem(g.Id));
            bag += 64;
        }

        return MathF.Max(doll, bag);
    }

    /// <summary>
    /// Index 7 and any higher index read as "Ring", so slots 7 and 8 both show that name.
    /// </summary>
    private static string SlotName(int slot) => slot switch
    {
        0 => "Main hand", 1 => "Off hand", 2 => "Head", 3 => "Body",
        4 => "Hands", 5 => "Feet", 6 => "Neck", _ => "Ring",
    };

    /// <summary>
    /// Builds a multi-line tooltip: the name first (which DrawTip colours cyan), then only the
    /// lines that apply to this piece.
    /// </summary>
    public static string Describe(GearLine g, bool worn)
    {
        var lines = new List<string> { g.Name };
        lines.Add($"{g.Rarity} · tier {g.Tier} · {g.Slot}{(g.TwoHanded ? ", two-handed" : "")}" + (g.Class.Length > 0 ? " · " + g.Class : ""));
        if (g.Damage > 0) lines.Add($"Damage {g.Damage}");
        if (g.Armor > 0) lines.Add($"Armour {g.Armor}");
        // Short names for the first eight bonus entries, in the same order as the stat indices
        // used elsewhere on this screen.
        var stats = new[] { "STR", "DEX", "VIT", "INT", "WIS", "CHA", "PER", "LUK" };
        for (var k = 0; k < g.Bonus.Length && k < 8; k++)
            if (g.Bonus[k] != 0) lines.Add($"+{g.Bonus[k]} {stats[k]}");
        if (g.Enchants != null)
            foreach (var e in g.Enchants) lines.Add(e);
        if (g.Fight != null) lines.Add(g.Fight);
        if (g.Charges != null) lines.Add("Charged: " + g.Charges + " charges");
        // At 0 or below the piece is broken. Under 100 the repair percentage is shown, with a
        // warning added under 50: a condition of 40 reads "In 40% repair — it does less until
        // mended".
        if (g.Condition <= 0) lines.Add("BROKEN: it does nothing until a smith mends it");
        else if (g.Condition < 100) lines.Add($"In {g.Condition}% repair{(g.Condition < 50 ? " — it does less until mended" : "")}");
        if (g.Maker != null) lines.Add("Made by " + g.Maker);
        if (g.Relic) lines.Add("A named relic of the world's: its gift is yours while you carry it, worn or not. Not sold over a counter; a town's hall buys it for the crown.");
        lines.Add($"Requires level {g.Level}");
        // Weight to two decimals, value through Coins.
        lines.Add($"{g.Weight:0.##} kg · worth {Coins(g.Value)}");
        if (worn) lines.Add("Click to take it off.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The amount is in copper, where 100 copper make a silver and 10000 make a gold. Copper is
    /// dropped once gold is present: 23456 gives "2g 34s", 500 gives "5s", 5 gives "5c", and zero
    /// or below gives "0c".
    /// </summary>
    public static string Coins(long c)
    {
        if (c <= 0) return "0c";
        var g = c / 10000;
        var s = c / 100 % 100;
        var k = c % 100;
        var parts = new List<string>();
        if (g > 0) parts.Add($"{g}g");
        if (s > 0) parts.Add($"{s}s");
        if (k > 0 && g == 0) parts.Add($"{k}c");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// A realm title, if any, is listed first. The System's titles follow, each with what it grants
    /// (right-aligned) and the deed and time below.
    /// </summary>
    private float DrawTitles(Rectangle b, CharacterSheet me, StatusInfo? sys)
    {
        var y = b.Y + 6 - _scroll;
        var x = b.X;
        var colW = b.Width;
        Heading("TITLES", x, y); y += 32;
        if (sys?.Noble != null) { Ui.Text(sys.Noble, x, y, 17f, new Color(255, 214, 120, 255)); Ui.Text("a title of the realm", x + 18 + Ui.Measure(sys.Noble, 17).X, y + 2, 14f, Dim); y += 28; }
        // The realm title can still be drawn above this message when the System's list is empty.
        if (sys == null || sys.Titles.Length == 0)
        {
            y += Ui.Wrapped("The System has granted you no titles yet. It grants them for deeds: slaying a terror or a dragon, a thousand dungeons, a tourney won, a floor of the Tower, a rift sealed, a world first.", x, y, colW, 16, Dim);
            return y + 10;
        }
        foreach (var t in sys.Titles)
        {
            DrawRectangleRec(new Rectangle(x, y - 4, colW, 50), Row);
            Ui.Text(t.Name, x + 10, y, 17f, new Color(255, 214, 120, 255));
            if (t.Grants.Length > 0) Ui.Text(t.Grants, x + colW - 12 - Ui.Measure(t.Grants, 15).X, y + 2, 15f, Good);
            Ui.Text(t.For + " · " + t.When, x + 18, y + 22, 14f, Dim);
            y += 56;
        }
        return y;
    }

    /// <summary>
    /// Shows the yearly chronicle in the Years field, which is filled in from outside once the
    /// server answers YearsAsk.
    /// </summary>
    private float DrawYears(Rectangle b)
    {
        var y = b.Y + 6 - _scroll;
        var x = b.X;
        var colW = b.Width;
        Heading("YEAR BY YEAR", x, y); y += 32;
        // Null means no answer has arrived yet, so a waiting line is drawn instead.
        var log = Years;
        if (log == null)
        {
            Ui.Text("Asking the chroniclers…", x + 10, y, 16f, Dim);
            return y + 30;
        }
        if (log.Note is { } note) y += Ui.Wrapped(note, x + 10, y, colW - 20, 14, Faint) + 8;
        if (log.Years.Length == 0)
        {
            y += Ui.Wrapped("Your first year is under way. When the world's year turns, the chroniclers of your realm write it down: what you did, where you went, what became of you.", x + 10, y, colW - 20, 16, Dim);
            return y + 10;
        }
        foreach (var yr in log.Years)
        {
            var top = y;
            // The state sets the colour: "written" in cyan, "now" in green, anything else dim.
            var colour = yr.State == "written" ? Cyan : yr.State == "now" ? Good : Dim;
            Ui.Text(yr.Year.ToString(), x + 10, y, 20f, colour);
            Ui.Text(Fit(yr.Title, colW - 110, 18), x + 84, y + 1, 18f, yr.State == "written" ? Text : Dim);
            y += 30;
            // The body is split into paragraphs on blank lines, and empty pieces are dropped after
            // trimming.
            foreach (var para in yr.Body.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                y += Ui.Wrapped(para, x + 18, y, colW - 36, 15, yr.State == "written" ? Text : Dim) + 8;
            // The coloured bar at the left runs the full height of the entry, measured from where
            // it started.
            DrawRectangleRec(new Rectangle(x, top - 4, 3, y - top), colour);
            y += 14;
        }
        return y;
    }

    /// <summary>
    /// Each quest is a header and a detail line, then either its full story or a one-line outcome.
    /// A coloured bar down the left marks each entry.
    /// </summary>
    private float DrawQuests(Rectangle b, StatusInfo? sys)
    {
        var y = b.Y + 6 - _scroll;
        var x = b.X;
        var colW = b.Width;
        Heading("QUEST LOG", x, y); y += 32;
        // A missing System or quest list is treated as an empty one.
        var quests = sys?.Quests ?? Array.Empty<QuestLogLine>();
        if (quests.Length == 0)
        {
            y += Ui.Wrapped("No quests yet. The Adventurers' Guild hall has a quest board (B when you stand there): take work of your rank, and the guild sends adventurers of the job's level with you.", x, y, colW, 16, Dim);
            return y + 10;
        }
        foreach (var q in quests)
        {
            // Matching on state text: a quest is active when its state starts with "Under way" or
            // mentions "coming home".
            var active = q.State.StartsWith("Under way") || q.State.Contains("coming home");
            // Green for "Done", red for "Failed", cyan for "Under way", and dim otherwise,
            // including "coming home".
            var colour = q.State.StartsWith("Done") ? Good : q.State.StartsWith("Failed") ? Bad : q.State.StartsWith("Under way") ? Cyan : Dim;
            var top = y;
            Ui.Text(q.Title, x + 10, y, 17f, Text);
            Ui.Text($"[{q.Rank}]", x + 18 + Ui.Measure(q.Title, 17).X, y + 2, 14f, Dim);
            Ui.Text(q.State, x + colW - 12 - Ui.Measure(q.State, 15).X, y + 2, 15f, colour);
            y += 22;
            Ui.Text(Fit($"{q.Kind} · from {q.Board} · taken {q.Taken}{(q.Ended != null ? " · ended " + q.Ended : "")}{(q.Paid > 0 ? " · paid " + Coins(q.Paid) : "")}", colW - 20, 13), x + 10, y, 13f, Faint);
            y += 20;
            // The full story is shown for active quests and always for the first quest in the
            // list; the others show only their outcome, cut to one line.
            if (active || ReferenceEquals(q, quests[0]))
            {
                if (q.Party.Length > 0)
                    y += Ui.Wrapped("With " + string.Join("; ", q.Party), x + 18, y, colW - 36, 14, Dim) + 4;
                foreach (var line in q.Story)
                    y += Ui.Wrapped(line, x + 18, y, colW - 36, 14, Text) + 3;
            }
            else if (q.Outcome.Length > 0)
            {
                Ui.Text(Fit(q.Outcome, colW - 36, 14), x + 18, y, 14f, Dim);
                y += 20;
            }
            DrawRectangleRec(new Rectangle(x, top - 6, 3, y - top + 6), colour);
            y += 14;
        }
        return y;
    }

    /// <summary>
    /// Wraps text at the mouse and keeps it on screen: a box that would pass the right or bottom
    /// edge is moved to the other side of the cursor.
    /// </summary>
    private static void DrawTip(string text)
    {
        var mouse = In.Mouse;
        var lines = text.Split('\n');
        // The width is the widest raw line plus 20, at most 420; longer lines wrap within it.
        var w = MathF.Min(420, lines.Max(l => Ui.Measure(l, 15).X) + 20);
        // Each line is measured as wrapped, so the height matches what the loop below draws.
        var h = lines.Sum(l => Ui.Wrapped(l, 0, 0, w - 20, 15, Text, false)) + 12;
        var r = new Rectangle(mouse.X + 18, mouse.Y + 14, w, h);
        if (r.X + r.Width > GetScreenWidth()) r.X = mouse.X - w - 10;
        if (r.Y + r.Height > GetScreenHeight()) r.Y = mouse.Y - h - 10;
        DrawRectangleRec(r, new Color(6, 14, 30, 250));
        DrawRectangleLinesEx(r, 1, Edge);
        var ty = r.Y + 6;
        for (var k = 0; k < lines.Length; k++)
            ty += Ui.Wrapped(lines[k], r.X + 10, ty, w - 20, 15, k == 0 ? Cyan : Text);
    }

    /// <summary>
    /// Cuts text to a pixel width, one character at a time, until text plus "…" fits or only one
    /// character is left. Trailing spaces are trimmed before the ellipsis. Text that already fits
    /// comes back unchanged.
    /// </summary>
    internal static string Fit(string text, float width, float size)
    {
        if (Ui.Measure(text, size).X <= width) return text;
        while (text.Length > 1 && Ui.Measure(text + "…", size).X > width)
            text = text[..^1];
        return text.TrimEnd() + "…";
    }

    // A small button that draws itself and answers whether it was clicked while allowed.
    private bool SmallButton(Rectangle r, string label, bool can, string? tip = null)
    {
        // Uses Hot, so it is inert outside the body and while the picker is up.
        var here = Hot(r);
        DrawRectangleRec(r, can ? (here ? new Color(40, 90, 140, 255) : new Color(20, 44, 76, 255)) : new Color(16, 26, 44, 255));
        DrawRectangleLinesEx(r, 1, can ? (here ? Edge : EdgeDim) : new Color(50, 60, 76, 255));
        Ui.TextCentered(label, r.X + r.Width / 2, r.Y + (r.Height - 13) / 2, 13f, can ? Text : Faint);
        // The tip shows whether or not the button is enabled, so a disabled button can still say
        // why.
        if (here && tip != null) _tip = tip;
        // A click counts only when the button is enabled; the _picking test repeats what Hot
        // already checks.
        return here && can && In.Click && _picking == null;
    }
}
