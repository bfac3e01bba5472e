using Raylib_cs;

namespace Solreren.Client.Screens;

/// <summary>
/// The game's own voice. A "[TAG] text" line is taken out of the chat log and drawn as what it is:
/// the system speaking, with its own frame, on screen for a few seconds and skippable.
/// </summary>
public sealed class SystemNotice
{
    private readonly Queue<(string Tag, string Text)> _waiting = new();
    private (string Tag, string Text)? _shown;
    private double _since;

    private const double Shown = 6.5, Fade = 0.4;

    private static readonly Color Frame = new(150, 200, 255, 255);
    private static readonly Color Fill = new(14, 24, 40, 236);
    private static readonly Color Glow = new(150, 200, 255, 60);

    public bool Take(string line)
    {
        if (line.Length < 4 || line[0] != '[') return false;
        int close = line.IndexOf(']');
        // The tag must be 1 to 23 characters; a longer bracket stays in the chat log.
        if (close < 2 || close > 24) return false;
        string tag = line[1..close];
        // A chat line is "[Name]: ...": a tag with any lowercase letter is a player, so it stays in the log.
        if (tag.Any(char.IsLower)) return false;
        // Notices are shown in turn, in order; only the latest eight wait.
        _waiting.Enqueue((tag, line[(close + 1)..].Trim()));
        while (_waiting.Count > 8) _waiting.Dequeue();
        return true;
    }

    public void Draw(int width)
    {
        double now = Raylib.GetTime();
        if (_shown is null || now - _since > Shown)
        {
            _shown = _waiting.Count > 0 ? _waiting.Dequeue() : null;
            _since = now;
            if (_shown is null) return;
        }
        var (tag, text) = _shown.Value;
        // Fades in over the first 0.4 s and out over the last: at age 0.2 alpha is 0.5, and at 6.3
        // it is (6.5 − 6.3) / 0.4 = 0.5.
        float age = (float)(now - _since), alpha = age < Fade ? age / (float)Fade : age > Shown - Fade ? (float)((Shown - age) / Fade) : 1;

        float w = Math.Min(620, width - 40), x = (width - w) / 2, y = 54;
        // Wrapped runs twice: here its height sizes the box, and again once the box is filled, so
        // the text lands on top.
        float h = 40 + Ui.Wrapped(text, x + 18, y + 34, w - 36, 18, Theme.Ink, false);
        var box = new Rectangle(x, y, w, h);
        Raylib.DrawRectangleRec(new Rectangle(x - 3, y - 3, w + 6, h + 6), F(Glow));
        Raylib.DrawRectangleRec(box, F(Fill));
        Raylib.DrawRectangleLinesEx(box, 2, F(Frame));
        // The tag's tint: red for a problem, gold for good news, and otherwise the box's own frame colour.
        var tint = tag.Contains("WARNING") || tag.Contains("MARK") || tag.Contains("FAILED") ? Theme.Bad
            : tag.Contains("COMPLETE") || tag.Contains("LEVEL") || tag.Contains("TITLE") || tag.Contains("EVOLUTION") ? Theme.Gold
            : Frame;
        Ui.TextCentered("— " + tag + " —", x + w / 2, y + 9, 18, F(tint));
        Ui.Wrapped(text, x + 18, y + 34, w - 36, 18, F(Theme.Ink), true);
        // Backdating the start by a full Shown makes the next frame's check pass, so the next
        // notice takes over.
        if (In.Click && Raylib.CheckCollisionPointRec(In.Mouse, box)) _since = now - Shown;     // click to dismiss

        Color F(Color c) => new(c.R, c.G, c.B, (byte)(c.A * alpha));
    }
}
