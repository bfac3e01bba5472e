/*
 * Walks the player through the server's life questions one at a time. Each choice is stored by
 * question index in an answers array, where -1 means still open. When finished, a copy of the
 * answers goes to a class screen and another is sent with the character as a class offer request.
 * A row is chosen by click or number key, and Back steps to the previous question or returns to
 * character creation. Deciding fills every open answer at random and then finishes. With no
 * questions, the character is sent at once and frames draw nothing.
 */
using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// Questions about a life before the guild, one at a time. The answers go with the new
/// character to ask for a class offer; whatever is left open can be answered at random.
/// Going back keeps what was answered.
/// </summary>
public sealed class LifeScreen : IScreen
{
    private readonly App _app;
    private readonly CreateCharacter _who;
    private readonly LifeQuestion[] _qs;
    private readonly int[] _answers;
    private int _at, _frames;

    public LifeScreen(App app, CreateCharacter who, int[]? answers = null)
    {
        _app = app;
        _who = who;
        _qs = app.Options?.Questions ?? [];
        // A passed-in answers array is used as it is, so coming back with earlier answers keeps
        // them; otherwise every slot starts at -1 for unanswered.
        _answers = answers ?? Enumerable.Repeat(-1, _qs.Length).ToArray();
        if (_qs.Length == 0) _app.Send(who);   // a server without the questions decides on its own
    }

    private void Answer(int k)
    {
        _answers[_at] = k;
        // Answering the last question finishes at once. An earlier question moves on to the next
        // one, even if it was revisited with Back.
        if (_at < _qs.Length - 1) _at++;
        else Done();
    }

    private void Decide()
    {
        for (var i = 0; i < _qs.Length; i++)
            if (_answers[i] < 0) _answers[i] = Random.Shared.Next(_qs[i].Answers.Length);
        Done();
    }

    private void Done()
    {
        _app.Say("The System weighs your life...");
        // Each side gets its own copy, so later changes to this array reach neither the class
        // screen nor the sent request.
        _app.Screen = new ClassScreen(_app, _who, (int[])_answers.Clone());
        _app.Send(new ClassOfferAsk(_who, (int[])_answers.Clone()));
    }

    public void Frame()
    {
        if (_qs.Length == 0) return;
        _frames++;
        // In auto mode, while the last answer is still open, the rest are decided at random. With
        // createshots it waits past frame 90, so the frame-60 screenshot is taken first.
        if (_app.Auto && _answers[^1] < 0 &&
            (!_app.Args.ContainsKey("createshots") || _frames > 90)) { Decide(); return; }

        var w = GetScreenWidth();
        var h = GetScreenHeight();
        ClearBackground(new(10, 12, 20, 255));
        var pw = MathF.Min(860f, w - 60);
        var ph = MathF.Min(660f, h - 60);
        var panel = new Rectangle((w - pw) / 2, (h - ph) / 2, pw, ph);
        SystemStyle.Frame(panel);
        var x = panel.X + 32;
        var cw = panel.Width - 64;
        var y = panel.Y + 22;
        Ui.Text("[ BEFORE THE SYSTEM ]", x, y, 18, SystemStyle.Cyan);
        var counter = $"Question {_at + 1} of {_qs.Length}";
        Ui.Text(counter, x + cw - Ui.Measure(counter, 15).X, y + 2, 15, SystemStyle.Dim);
        y += 30;
        DrawRectangle((int)x, (int)y, (int)cw, 4, new(10, 22, 44, 255));
        // Bar width grows with the current index, and Math.Max keeps the divisor at least 1. For
        // example, index 2 of 10 questions fills a fifth of the width.
        DrawRectangle((int)x, (int)y, (int)(cw * _at / Math.Max(1, _qs.Length)), 4, SystemStyle.Cyan);
        y += 24;
        Ui.Wrapped($"{_who.FirstName}, before you came to the guild, before the System gave you a class, " +
                   "you lived a life. Tell it.", x, y, cw, 15, SystemStyle.Faint);
        y += 46;
        var q = _qs[_at];
        y += Ui.Wrapped(q.Text, x, y, cw, 26, SystemStyle.Text) + 18;
        for (var i = 0; i < q.Answers.Length; i++)
        {
            var row = new Rectangle(x, y, cw, 40);
            var hover = CheckCollisionPointRec(In.Mouse, row);
            var chosen = _answers[_at] == i;
            DrawRectangleRec(row, hover ? SystemStyle.RowHot : SystemStyle.Row);
            DrawRectangleLinesEx(row, 1, hover || chosen ? SystemStyle.Edge : SystemStyle.EdgeDim);
            Ui.Text($"{i + 1}", row.X + 14, row.Y + 10, 17, SystemStyle.Cyan);
            Ui.Text(q.Answers[i], row.X + 44, row.Y + 10, 17, chosen ? SystemStyle.Cyan : SystemStyle.Text);
            // Returning right after an answer stops drawing rows against a question index that may
            // have just changed.
            if (hover && In.Click) { Answer(i); return; }
            if (In.Pressed(KeyboardKey.One + i) ||
                In.Pressed(KeyboardKey.Kp1 + i)) { Answer(i); return; }
            y += 46;
        }
        var by = panel.Y + panel.Height - 62;
        if (Ui.Button(new(x, by, 150, 40), "Back"))
        {
            if (_at > 0) _at--;
            else _app.Screen = new CreateScreen(_app);
        }
        if (Ui.Button(new(x + cw - 280, by, 280, 40), "Let the System decide"))
            Decide();
        Ui.Text("The rest answered at random.",
            x + cw - 280 - Ui.Measure("The rest answered at random.", 13).X - 14, by + 13, 13, SystemStyle.Faint);
        if (_frames == 60 && _app.Args.ContainsKey("createshots"))
        { Rlgl.DrawRenderBatchActive(); TakeScreenshot("life.png"); }
    }
}
