/*
 * Shows the class offer the server sends during character creation and sends back the player's
 * pick. OnMessage stores each ClassOfferMsg, and Frame stays on a waiting line until one arrives.
 * After that, Frame draws the scrollable life story on the left and one row per choice on the
 * right; rows are picked by click or number key. Choose sends the creation record with the answers
 * and the chosen class id. _sent then locks the buttons until an Error message clears it, so a
 * failed request can be retried.
 */
using Raylib_cs;
using Solreren.Protocol;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>We ask to be told what we will have become, and then we choose. The world wants to show us what we
/// are, for one chance. After that you are that.</summary>
public sealed class ClassScreen : IScreen
{
    private readonly App _app;
    private readonly CreateCharacter _who;
    private readonly int[] _answers;
    /// <summary>
    /// Null until the first ClassOfferMsg; while null, Frame draws only the heading and the waiting
    /// text, and Choose does nothing.
    /// </summary>
    private ClassOffer _offer;
    /// <summary>
    /// Index into _offer.Choices, or -1 for no selection; the accept button and Enter stay inactive
    /// at -1.
    /// </summary>
    private int _sel = -1;
    /// <summary>
    /// How far, in pixels, the life text is shifted up; Frame keeps it between 0 and the amount the
    /// text overflows its region.
    /// </summary>
    private float _lifeScroll;
    /// <summary>
    /// Set by Choose once the request is sent; it blocks further sends and disables both buttons,
    /// and any Error message resets it.
    /// </summary>
    private bool _sent;
    /// <summary>
    /// Counts frames, but only in "createshots" mode, to time the screenshot and the automatic
    /// choice.
    /// </summary>
    private int _frames;

    public ClassScreen(App app, CreateCharacter who, int[] answers) { _app = app; _who = who; _answers = answers; }

    public void OnMessage(Msg m)
    {
        if (m is ClassOfferMsg o)
        {
            _offer = o.Offer;
            // A fresh offer may list different choices, so an old index is dropped rather than
            // carried over.
            _sel = -1;
            // For screenshots of this screen, keep it open so there is something to show.
            if (_app.Auto && !_sent && o.Offer.Choices.Length > 0 && !_app.Args.ContainsKey("createshots")) { _sel = 0; Choose(); }
        }
        // Any server error reopens the choice, so the player can pick again or press Enter to
        // resend.
        if (m is Error) _sent = false;
    }

    private void Choose()
    {
        if (_offer is null || _sel < 0 || _sent) return;
        _sent = true;
        var c = _offer.Choices[_sel];
        _app.Say($"You accept the class of {c.Name}.", false);
        // The with-expression builds a copy of the creation record with Answers and ClassId filled
        // in; _who itself keeps its old values for "Answer again".
        _app.Send(_who with { Answers = _answers, ClassId = c.ClassId });
    }

    public void Frame()
    {
        int w = GetScreenWidth(), h = GetScreenHeight();
        ClearBackground(new Color(10, 12, 20, 255));
        // The card is at most 1180 by 780, and shrinks to leave 20 px each side on smaller
        // windows.
        float cw = MathF.Min(1180, w - 40), ch = MathF.Min(780, h - 40);
        var card = new Rectangle((w - cw) / 2, (h - ch) / 2, cw, ch);
        SystemStyle.Frame(card);
        float x = card.X + 28, y = card.Y + 22;
        Ui.Text("[ CLASS SELECTION ]", x, y, 18, SystemStyle.Cyan);
        if (_offer is null) { Ui.Text("The System weighs your life...", x, y + 50, 20, SystemStyle.Dim); return; }
        Ui.TextCentered("The System offers you a class. Choose one; it cannot be changed.", card.X + card.Width / 2, y + 2, 15, SystemStyle.Dim);
        y += 40;

        // Left: your life and what it produced. Right: the offers.
        float lw = MathF.Min(340, card.Width * 0.30f);
        Ui.Text("YOUR LIFE", x, y, 15, SystemStyle.Cyan);
        // The life region runs from under its heading to 140 px above the card's bottom, which
        // leaves room for the "Your upbringing added" lines.
        var life = new Rectangle(x - 4, y + 24, lw + 8, card.Y + card.Height - 140 - (y + 24));
        // The wheel scrolls 40 px per notch, and only while the mouse is over the region;
        // scrolling up stops at 0.
        if (CheckCollisionPointRec(In.Mouse, life)) _lifeScroll = MathF.Max(0, _lifeScroll - GetMouseWheelMove() * 40);
        BeginScissorMode((int)life.X, (int)life.Y, (int)life.Width, (int)life.Height);
        float ly = life.Y + 4 - _lifeScroll;
        foreach (string line in _offer.Life) ly += Ui.Wrapped(line, x, ly, lw, 14, SystemStyle.Text) + 4;
        EndScissorMode();
        // ly + _lifeScroll is where the text would end unscrolled, so the scroll is capped at the
        // overflow. With a region bottom at 600 and unscrolled text ending at 700, the cap is 100;
        // text that fits gives 0.
        _lifeScroll = MathF.Min(_lifeScroll, MathF.Max(0, ly + _lifeScroll - (life.Y + life.Height)));

        Ui.Text("Your upbringing added", x, card.Y + card.Height - 128, 14, SystemStyle.Dim);
        Ui.Wrapped(_offer.Grew, x, card.Y + card.Height - 108, lw, 16, SystemStyle.Good);

        float rx = x + lw + 30, rw = (card.X + card.Width - 28) - rx;
        // Splits the height between the heading and 90 px above the bottom evenly among the
        // choices, less an 8 px gap. For 500 px and 3 choices: 500/3 − 8 ≈ 158.7. Math.Max avoids
        // dividing by zero when no choices are offered.
        float rowH = ((card.Y + card.Height - 90) - y) / Math.Max(1, _offer.Choices.Length) - 8;
        for (int i = 0; i < _offer.Choices.Length; i++)
        {
            var c = _offer.Choices[i];
            var r = new Rectangle(rx, y + i * (rowH + 8), rw, rowH);
            bool hover = CheckCollisionPointRec(In.Mouse, r);
            bool sel = i == _sel;
            DrawRectangleRec(r, sel ? SystemStyle.RowHot : (hover ? new Color(18, 38, 70, 235) : SystemStyle.Row));
            DrawRectangleLinesEx(r, sel ? 2f : 1f, sel ? SystemStyle.Edge : SystemStyle.EdgeDim);
            DrawRectangle((int)r.X, (int)r.Y, 4, (int)r.Height, SystemStyle.RarityColour(c.Rarity));

            Ui.Text(c.Name, r.X + 16, r.Y + 8, 21, SystemStyle.RarityColour(c.Rarity));
            Ui.Text($"[{c.Rarity}]  {c.Role}{(c.Element != null ? " · " + c.Element : "")}",
                r.X + 24 + Ui.Measure(c.Name, 21).X, r.Y + 12, 14, SystemStyle.RarityColour(c.Rarity));
            string lean = "Grows " + c.Leans;
            Ui.Text(lean, r.X + r.Width - 14 - Ui.Measure(lean, 14).X, r.Y + 12, 14, SystemStyle.Dim);

            float ty = r.Y + 36;
            // Clips description text 4 px short of the row's bottom, so long text can't spill into
            // the next row.
            BeginScissorMode((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height - 4);
            ty += Ui.Wrapped(c.Description, r.X + 16, ty, r.Width - 32, 14, SystemStyle.Text) + 2;
            if (c.Abilities.Length > 0)
                Ui.Wrapped("Draws on: " + string.Join(", ", c.Abilities), r.X + 16, ty, r.Width - 32, 13, SystemStyle.Faint);
            EndScissorMode();

            if (hover && In.Click) _sel = i;
            // Key 1 picks row 0, key 2 picks row 1, and so on. Both the top-row digits and the
            // keypad digits work.
            if (In.Pressed(KeyboardKey.One + i) || In.Pressed(KeyboardKey.Kp1 + i)) _sel = i;
        }

        // For the shoot: hold the card out for the camera before choosing.
        if (_app.Args.ContainsKey("createshots") && !_sent)
        {
            _frames++;
            if (_frames > 60)
            {
                // On frame 62 the first row is selected, and the pending draws are flushed so the
                // screenshot holds this frame's card. Choose follows from frame 91.
                if (_frames == 62) { _sel = 0; Rlgl.DrawRenderBatchActive(); TakeScreenshot("classes.png"); }
                if (_frames > 90) Choose();
            }
        }

        float by = card.Y + card.Height - 62;
        // Goes back to the questions with the same record and answers. It is unavailable once a
        // choice has been sent.
        if (Ui.Button(new Rectangle(rx, by, 200, 42), "Answer again", enabled: !_sent)) _app.Screen = new LifeScreen(_app, _who, _answers);
        string ok = _sel >= 0 ? "Become a " + _offer.Choices[_sel].Name : "Choose a class";
        // Enter accepts only when a row is selected; Choose itself refuses a repeat while _sent is
        // set.
        if (Ui.Button(new Rectangle(rx + rw - 360, by, 360, 42), ok, enabled: _sel >= 0 && !_sent) || (_sel >= 0 && (In.Pressed(KeyboardKey.Enter) || In.Pressed(KeyboardKey.KpEnter))))
            Choose();
    }
}
