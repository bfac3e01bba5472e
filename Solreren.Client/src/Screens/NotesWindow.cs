/*
 * Shows release notes as a modal, scrollable panel. Show stores the notes from a ReleaseNotesMsg
 * and opens the window. Draw runs each frame while open: it rebuilds every note's lines through
 * Lines and measures them with Ui.Wrapped without drawing. It then applies wheel, key and
 * scroll-bar input and draws only the rows inside a scissor area. Close sends NotesRead only when
 * the notes came flagged unread.
 */
using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;

namespace Solreren.Client.Screens;

/// <summary>
/// "What's new" — the release notes on a real panel, drawn with Ui.Text / Ui.Wrapped.
/// </summary>
public sealed class NotesWindow
{
    public bool Open { get; private set; }
    private readonly App _app;
    private ReleaseNote[] _notes = [];
    /// <summary>
    /// Set from the message; it picks the heading text and decides whether Close reports the notes
    /// as read.
    /// </summary>
    private bool _unread;
    /// <summary>
    /// _scroll is the pixel offset from the top of the content; _contentH is the total row height,
    /// recomputed in every Draw.
    /// </summary>
    private float _scroll, _contentH;
    private bool _dragging;
    /// <summary>
    /// The mouse Y and the scroll offset at the moment a drag starts; drag movement is measured
    /// relative to both.
    /// </summary>
    private float _dragFrom, _scrollFrom;

    public NotesWindow(App app) => _app = app;

    public void Show(ReleaseNotesMsg m)
    {
        // An empty list never opens the window, and the "no notes" message is said only when the
        // message is not flagged unread.
        if (m.Notes.Length == 0) { if (!m.Unread) _app.Say("There are no release notes yet."); return; }
        _notes = m.Notes; _unread = m.Unread; _scroll = 0f; Open = true;
    }

    private void Close()
    {
        Open = false;
        // Sending only the highest Id covers every note shown in a single message.
        if (_unread && _notes.Length > 0) _app.Send(new NotesRead(_notes.Max(n => n.Id)));
        _unread = false;
    }

    /// <summary>One line: word-wrapped text at a size and indent, with a small gap above it.</summary>
    private readonly record struct Line(string Text, float Size, Color Colour, float Indent, float Before, bool Bullet = false);

    /// <summary>
    /// Example: the body "- a\n  - b\nmore" gives bullet "a" at indent 4, then "  - b" with lead
    /// 2/2 = 1 and indent 24. "more" is neither blank, heading nor bullet, so it is appended to the
    /// pending bullet, giving "b more".
    /// </summary>
    private static IEnumerable<Line> Lines(ReleaseNote n)
    {
        yield return new(n.Title, 26f, Theme.Gold, 0, 0);
        if (n.Date.Length > 0) yield return new(n.Date, 15f, Theme.Faint, 0, 2);
        // Bodies are Markdown: "#" headings, "-"/"*" bullets and **bold** runs. Raylib has no markup, so the basics are
        // rendered here.
        string[] parts = n.Body.Split('\n');
        Line? pending = null;
        for (int li = 0; li < parts.Length; li++)
        {
            string row = parts[li].Replace("**", "");   // strip the emphasis markers, keep the words
            string t = row.Trim();
            bool head = t.StartsWith("### ") || t.StartsWith("## "), bullet = t.StartsWith("- ") || t.StartsWith("* ");
            bool blank = t.Length == 0;
            // A wrapped paragraph is split across several source lines, and Raylib cannot wrap across lines (each
            // is measured on its own), so consecutive plain lines are joined into one before being wrapped.
            if ((blank || head || bullet) && pending is { } p) { yield return p; pending = null; }
            if (blank) { yield return new("", 6f, Theme.Ink, 0, 0); continue; }
            // Only "## " and "### " prefixes count as headings; the text after the first space is
            // kept, so "## Fixes" becomes "Fixes".
            if (head) { yield return new(t[(t.IndexOf(' ') + 1)..], 20f, Theme.Accent, 0, 10); continue; }
            if (bullet)
            {
                int lead = (row.Length - row.TrimStart().Length) / 2;   // a nested bullet is indented two spaces
                pending = new(t[2..], 17f, Theme.Ink, 4 + lead * 20, 4f, true);
            }
            else pending = pending is { } q ? q with { Text = q.Text + " " + t } : new(t, 17f, Theme.Ink, 0, 4);
        }
        if (pending is { } last) yield return last;
        // A trailing 26-pixel spacer separates one note from the next.
        yield return new("", 26f, Theme.Ink, 0, 0);
    }

    public bool Draw()
    {
        if (!Open) return false;
        float sw = Raylib.GetScreenWidth(), sh = Raylib.GetScreenHeight();
        Raylib.DrawRectangle(0, 0, (int)sw, (int)sh, new Color(0, 0, 0, 160));
        // The panel is capped at 820 by 640; on an 800 by 600 screen it is 740 by 520.
        float w = MathF.Min(820, sw - 60), h = MathF.Min(640, sh - 80);
        var r = new Rectangle((sw - w) / 2, (sh - h) / 2, w, h);
        Ui.Panel(r, Theme.Panel); Raylib.DrawRectangleLinesEx(r, 2, Theme.Gold);
        Ui.Text(_unread ? "What's new since you were last here" : "What's new", r.X + 24, r.Y + 16, 24, Theme.Gold);

        // The area leaves 14 pixels on the right for the scroll bar and 70 below for the hint and
        // the button.
        var area = new Rectangle(r.X + 24, r.Y + 56, w - 48 - 14, h - 56 - 70);
        // Wrap and measure once, so the scroll range and the draw agree on where each line is.
        float wrapW = area.Width - 8;
        var rows = new List<(Line L, float Y, float H)>();
        float y = 0;
        foreach (var n in _notes)
            foreach (var L in Lines(n))
            {
                y += L.Before;
                float bullet = L.Bullet ? 18 : 0;
                // A blank spacer's height is its Size; any other row's height comes from
                // Ui.Wrapped with draw: false.
                float ht = L.Text.Length == 0 ? L.Size : Ui.Wrapped(L.Text, 0, 0, wrapW - L.Indent - bullet, L.Size, L.Colour, draw: false);
                rows.Add((L, y, ht));
                y += ht + 2;
            }
        _contentH = y;
        // For example, content 1000 high in an area 494 high gives maxS 506.
        float maxS = MathF.Max(0, _contentH - area.Height);
        if (Raylib.CheckCollisionPointRec(In.Mouse, r)) _scroll -= Raylib.GetMouseWheelMove() * 48;
        if (In.Repeat(KeyboardKey.Down)) _scroll += 40;
        if (In.Repeat(KeyboardKey.Up)) _scroll -= 40;
        if (In.Repeat(KeyboardKey.PageDown) || In.Repeat(KeyboardKey.Space)) _scroll += area.Height - 40;
        if (In.Repeat(KeyboardKey.PageUp)) _scroll -= area.Height - 40;
        if (In.Pressed(KeyboardKey.Home)) _scroll = 0;
        if (In.Pressed(KeyboardKey.End)) _scroll = maxS;

        // Draggable scroll bar.
        var bar = new Rectangle(area.X + area.Width + 6, area.Y, 8, area.Height);
        if (maxS > 0)
        {
            // The thumb is proportional to the visible share: 494 * 494 / 1000 is about 244, never
            // under 30.
            float thumb = MathF.Max(30, area.Height * area.Height / _contentH);
            float ty = bar.Y + (bar.Height - thumb) * (_scroll / maxS);
            var tr = new Rectangle(bar.X, ty, bar.Width, thumb);
            // The hit box is 6 pixels wider than the bar on each side.
            if (In.Click && Raylib.CheckCollisionPointRec(In.Mouse, new Rectangle(bar.X - 6, bar.Y, bar.Width + 12, bar.Height)))
            {
                _dragging = true; _dragFrom = In.Mouse.Y; _scrollFrom = _scroll;
                if (!Raylib.CheckCollisionPointRec(In.Mouse, tr))
                { _scroll = (In.Mouse.Y - bar.Y - thumb / 2) / (bar.Height - thumb) * maxS; _scrollFrom = _scroll; }   // a click on the groove jumps there
            }
            if (_dragging)
            {
                // Movement along the groove's travel (bar height minus thumb) maps onto the whole
                // scroll range; Max(1, …) keeps the divisor positive.
                if (Raylib.IsMouseButtonDown(MouseButton.Left)) _scroll = _scrollFrom + (In.Mouse.Y - _dragFrom) * maxS / MathF.Max(1, bar.Height - thumb);
                else _dragging = false;
            }
            // Clamping comes after all input, so the wheel, keys and drag may overshoot first.
            _scroll = Math.Clamp(_scroll, 0, maxS);
            ty = bar.Y + (bar.Height - thumb) * (_scroll / maxS);
            Raylib.DrawRectangleRec(bar, Theme.Field);
            Raylib.DrawRectangleRec(new Rectangle(bar.X, ty, bar.Width, thumb), _dragging ? Theme.Gold : Theme.PanelEdge);
        }
        else _scroll = 0;

        Raylib.BeginScissorMode((int)area.X, (int)area.Y, (int)area.Width + 2, (int)area.Height);
        foreach (var (L, yy0, hh) in rows)
        {
            float yy = area.Y + yy0 - _scroll;
            // Rows wholly outside the area and blank spacers are skipped.
            if (yy + hh < area.Y || yy > area.Y + area.Height || L.Text.Length == 0) continue;
            float bullet = L.Bullet ? 18 : 0;
            if (L.Bullet) Ui.Text("•", area.X + L.Indent, yy, L.Size, Theme.Gold);
            Ui.Wrapped(L.Text, area.X + L.Indent + bullet, yy, wrapW - L.Indent - bullet, L.Size, L.Colour, draw: true);
        }
        Raylib.EndScissorMode();

        // The hint disappears within 2 pixels of the bottom.
        if (maxS > 0 && _scroll < maxS - 2) Ui.TextCentered("more below — scroll", r.X + w / 2, area.Y + area.Height + 6, 14, Theme.Faint);

        if (Ui.Button(new Rectangle(r.X + w - 24 - 160, r.Y + h - 56, 160, 40), "Got it") || In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.Escape)) Close();

        Ui.MouseTaken = true;              // a modal: nothing underneath it gets the click
        return true;
    }
}
