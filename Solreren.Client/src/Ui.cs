using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;
using Rectangle = Raylib_cs.Rectangle;

namespace Solreren.Client;

/// The print on the walls: the one font, panels, buttons. Every screen draws only from here.
public static class Ui
{
    public static Font Font;
    /// <summary>
    /// Only a font loaded here is unloaded; the default font stays with raylib.
    /// </summary>
    static bool OwnFont;

    /// Some screen had the pointer, so nothing under it (town tiles, walk clicks) must win it too.
    public static bool MouseTaken;

    /// A dialog is open: buttons behind it must not react.
    public static bool Blocked;

    public static void LoadFont()
    {
        string[] files = [
            "C:\\Windows\\Fonts\\segoeui.ttf", "C:\\Windows\\Fonts\\arial.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/TTF/DejaVuSans.ttf",
            "/System/Library/Fonts/Supplemental/Arial.ttf",
        ];
        List<int> cp = [];
        // Only these codepoints are baked into the atlas: printable ASCII, U+00A0 to U+017F, and
        // the dashes, quotes, bullet, ellipsis and arrows below.
        for (int c = 32; c < 127; c++) cp.Add(c);
        for (int c = 0xA0; c < 384; c++) cp.Add(c);        // Latin-1 + Latin Extended-A
        cp.AddRange([0x2014, 0x2013, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2026, 0x00B7, 0x2039, 0x203A, 0x25B2, 0x25BC]);
        foreach (string f in files)
        {
            if (!File.Exists(f)) continue;
            // The glyphs are baked at 48 pixels and scaled at draw time, which is why the bilinear
            // filter is set.
            Font font = LoadFontEx(f, 48, cp.ToArray(), cp.Count);
            // A texture id of 0 means the load failed, so the next file is tried.
            if (font.Texture.Id == 0) continue;
            SetTextureFilter(font.Texture, TextureFilter.Bilinear);
            Font = font; OwnFont = true;
            return;
        }
        Font = GetFontDefault();
    }

    public static void UnloadFont() { if (OwnFont) Raylib.UnloadFont(Font); }

    /// <summary>
    /// The spacing is fixed for a loaded TTF and grows with size for the default bitmap font.
    /// </summary>
    public static float Spacing(float size) => OwnFont ? 0.5f : size / 10f;   // bitmap fonts run tight

    public static Vector2 Measure(string s, float size) => MeasureTextEx(Font, s, size, Spacing(size));

    public static void Text(string s, float x, float y, float size, Color c) =>
        DrawTextEx(Font, s, new Vector2(MathF.Round(x), MathF.Round(y)), size, Spacing(size), c);

    public static void TextCentered(string s, float cx, float y, float size, Color c) =>
        Text(s, cx - Measure(s, size).X / 2, y, size, c);

    /// Wraps lines onto the width and returns how far down the text went (one space between words).
    public static float Wrapped(string s, float x, float y, float width, float size, Color c,
                                bool draw = true)
    {
        float lineH = size * 1.25f;
        float yy = y;
        foreach (string para in s.Split('\n'))
        {
            string line = "";
            foreach (string word in para.Split(' '))
            {
                string test = line.Length == 0 ? word : line + " " + word;
                // A word wider than the width is still put on a line of its own, uncut. Runs of
                // spaces yield empty words.
                if (Measure(test, size).X > width && line.Length > 0)
                {
                    if (draw) Text(line, x, yy, size, c);
                    yy += lineH;
                    line = word;
                }
                else line = test;
            }
            if (draw) Text(line, x, yy, size, c);
            yy += lineH;
        }
        // The height is one line per wrapped line. Two lines at size 20 give 50. An empty string
        // still counts one line.
        return yy - y;
    }

    /// A parchment panel with a slightly darker rim.
    public static void Panel(Rectangle r, Color? fill = null)
    {
        DrawRectangleRec(r, fill ?? Theme.Panel);
        DrawRectangleLinesEx(r, 1.5f, Theme.PanelEdge);
        // A panel claims the pointer even while a dialog blocks input.
        if (CheckCollisionPointRec(In.Mouse, r)) MouseTaken = true;
    }

    /// A button; true when it was pressed this frame.
    public static bool Button(Rectangle r, string label, bool enabled = true, float size = 20)
    {
        bool hot = enabled && !Blocked && CheckCollisionPointRec(In.Mouse, r);
        if (hot) MouseTaken = true;
        DrawRectangleRounded(r, 0.25f, 6, hot ? Theme.ButtonHot : Theme.Button);
        DrawRectangleRoundedLinesEx(r, 0.25f, 6, 1.5f, hot ? Theme.Gold : Theme.PanelEdge);
        TextCentered(label, r.X + r.Width / 2, r.Y + (r.Height - size) / 2,
                     size, enabled ? Theme.Ink : Theme.Faint);
        // True only on the frame of the click, and only when enabled and not blocked.
        return hot && In.Click;
    }

    /// Health / mana bars.
    public static void Bar(float x, float y, float w, float h, float frac, Color c, string label)
    {
        DrawRectangle((int)x, (int)y, (int)w, (int)h, Theme.Field);
        // The fill is clamped, so a value under 0 or over 1 draws an empty or full bar.
        DrawRectangle((int)x, (int)y, (int)(w * Math.Clamp(frac, 0f, 1f)), (int)h, c);
        DrawRectangleLines((int)x, (int)y, (int)w, (int)h, Theme.PanelEdge);
        TextCentered(label, x + w / 2, y + (h - 15) / 2, 15, Theme.Ink);
    }
}

/// A click-to-focus text box. Holds its own text.
public sealed class TextField
{
    public string Value = "";
    public int Max = 40;
    public string Hint = "";
    public bool Focused;
    public bool Password;

    public void Draw(Rectangle r, float size = 20)
    {
        bool hot = !Ui.Blocked && CheckCollisionPointRec(In.Mouse, r);
        if (hot) Ui.MouseTaken = true;
        // Any click decides focus, so clicking elsewhere unfocuses this field and only the clicked
        // field keeps it.
        if (In.Click && !Ui.Blocked) Focused = hot;
        DrawRectangleRec(r, Theme.Field);
        DrawRectangleLinesEx(r, 1.5f, Focused ? Theme.Gold : Theme.PanelEdge);

        if (Focused)
        {
            foreach (char ch in In.Typed())
                if (Value.Length < Max) Value += ch;
            if (In.Repeat(KeyboardKey.Backspace) && Value.Length > 0) Value = Value[..^1];
        }
        // The bullet, U+2022, is one of the extra codepoints LoadFont bakes.
        string shown = Password ? new string('•', Value.Length) : Value;
        if (shown.Length == 0 && !Focused) Ui.Text(Hint, r.X + 8, r.Y + (r.Height - size) / 2, size, Theme.Faint);

        // Cut from the front what does not fit: the end of the text is what you are typing.
        while (shown.Length > 0 && Ui.Measure(shown, size).X > r.Width - 18) shown = shown[1..];
        Ui.Text(shown, r.X + 8, r.Y + (r.Height - size) / 2, size, Theme.Ink);
        // The caret is on for half a second and off for half a second.
        if (Focused && (int)(GetTime() * 2) % 2 == 0)   // the blinking caret
            DrawRectangle((int)(r.X + 9 + Ui.Measure(shown, size).X), (int)(r.Y + 6),
                          2, (int)(r.Height - 12), Theme.Gold);
    }
}
