/*
 * Gathers a new character's name, race, sex and arrival town, then hands them on to the life
 * screen. On its first frame it asks the server once for the creation options. Until the app holds
 * those options it shows only a waiting line. After that, each frame draws the left panel (name
 * fields, race cycler with traits, sex) and a scrollable town list on the right. The Next button
 * stays disabled until the given name has at least two non-space characters and a town is picked.
 * Make then builds the request, and in automatic runs Make is also called once with fixed values.
 */
using System;
using System.Linq;
using Raylib_cs;
using Solreren.Protocol;

namespace Solreren.Client.Screens;

/// <summary>
/// Name, race, sex and the town a newcomer arrives in. The life they lived before comes
/// next, on its own screen.
/// </summary>
public sealed class CreateScreen : IScreen
{
    readonly App _app;
    readonly TextField _first = new() { Hint = "given name", Max = 20, Focused = true };
    readonly TextField _family = new() { Hint = "family name (optional)", Max = 20 };
    /// <summary>
    /// Index into the options' race list; the arrow buttons keep it wrapping within that list.
    /// </summary>
    int _race = 0;
    /// <summary>
    /// 0 is Female and 1 is Male, matching the two buttons below.
    /// </summary>
    int _sex = 1;
    /// <summary>
    /// -1 means no town is picked yet, which keeps Next disabled.
    /// </summary>
    int _town = -1;
    float _townScroll;
    /// <summary>
    /// Set on the first frame so the options request goes out once per screen instance, not every
    /// frame.
    /// </summary>
    bool _asked;
    /// <summary>
    /// Keeps the automatic run from calling Make on every frame.
    /// </summary>
    bool _autoSent;

    public CreateScreen(App app) => _app = app;

    public void Frame()
    {
        if (!_asked) { _asked = true; _app.Send(new CreateOptionsAsk()); }
        var o = _app.Options;
        var sw = Raylib.GetScreenWidth();
        var sh = Raylib.GetScreenHeight();
        Ui.TextCentered("A newcomer arrives", sw / 2f, 34, 36, Theme.Gold);
        if (o == null) { Ui.TextCentered("Asking the world...", sw / 2f, 120, 20, Theme.Dim); return; }

        // Left: name, race and sex.
        var left = new Rectangle(40, 90, sw / 2f - 60, sh - 190);
        Ui.Panel(left);
        float lx = left.X + 20, ly = left.Y + 18, lw = left.Width - 40;
        Ui.Text("Name", lx, ly, 16, Theme.Dim);
        _first.Draw(new Rectangle(lx, ly + 20, lw / 2 - 6, 34), 20);
        _family.Draw(new Rectangle(lx + lw / 2 + 6, ly + 20, lw / 2 - 6, 34), 20);
        // Tab only moves focus forward, from the given name to the family name, and nothing here
        // moves it back.
        if (_first.Focused && In.Pressed(KeyboardKey.Tab)) { _first.Focused = false; _family.Focused = true; }
        ly += 70;
        Ui.Text("Race", lx, ly, 16, Theme.Dim);
        var r = o.Races[Math.Clamp(_race, 0, o.Races.Length - 1)];
        // Adding the count before subtracting keeps the result non-negative: with 4 races at index
        // 0, (0 + 4 - 1) % 4 = 3, the last race.
        if (Ui.Button(new Rectangle(lx, ly + 20, 40, 34), "‹", true, 20)) _race = (_race + o.Races.Length - 1) % o.Races.Length;
        Ui.TextCentered(r.Name, lx + lw / 2, ly + 26, 22, Theme.Ink);
        if (Ui.Button(new Rectangle(lx + lw - 40, ly + 20, 40, 34), "›", true, 20)) _race = (_race + 1) % o.Races.Length;
        ly += 64;
        ly += Ui.Wrapped(r.Blurb, lx, ly, lw, 17, Theme.Dim) + 4;
        Ui.Text("Leanings: " + r.Mods, lx, ly, 16, Theme.Faint);
        ly += 22;
        Ui.Text($"They live about {r.Lifespan} years at Tier G, where everyone begins.", lx, ly, 16, Theme.Faint);
        ly += 22;
        var traits = r.Traits;
        if (traits != null && traits.Length > 0)
        {
            // High traits are left out of this line; only the first High trait, if any, is
            // mentioned as an addition.
            var tl = "Traits: " + string.Join(" · ", traits.Where(t => !t.High).Select(t => t.Name));
            var high = traits.FirstOrDefault(t => t.High);
            if (high != null) tl += "   (the High form adds " + high.Name + ")";
            ly += Ui.Wrapped(tl, lx, ly, lw, 15, Theme.Faint);
            foreach (var t in traits.Where(t => !t.High)) ly += Ui.Wrapped(t.Name + ": " + t.Text, lx, ly, lw, 13, Theme.Faint);
        }
        ly += 12;
        Ui.Text("Sex", lx, ly, 16, Theme.Dim);
        if (Ui.Button(new Rectangle(lx, ly + 20, lw / 2 - 6, 34), _sex == 0 ? "• Female" : "Female", true, 20)) _sex = 0;
        if (Ui.Button(new Rectangle(lx + lw / 2 + 6, ly + 20, lw / 2 - 6, 34), _sex == 1 ? "• Male" : "Male", true, 20)) _sex = 1;
        ly += 74;
        Ui.Wrapped("You arrive young and untried, at level 1, with a few silver to your name, and sign on with the Adventurers' Guild at Iron rank. Next, the System asks about the life you lived before, and offers you a choice of classes: most are Common; a lucky few are more.", lx, ly, lw, 16, Theme.Faint);

        // Right: town chooser.
        var right = new Rectangle(sw / 2f + 20, 90, sw / 2f - 60, sh - 190);
        Ui.Panel(right);
        Ui.Text("Arrive in", right.X + 20, right.Y + 14, 16, Theme.Dim);
        var viewport = new Rectangle(right.X + 10, right.Y + 40, right.Width - 20, right.Height - 50);
        if (Raylib.CheckCollisionPointRec(In.Mouse, viewport)) _townScroll -= Raylib.GetMouseWheelMove() * 40;
        var h = 50f; var content = o.Towns.Length * h;
        // Limits scrolling to the overflow: 10 towns at 50 each make 500, so a 400-high viewport
        // allows 0 to 100; when everything fits, the limit is 0.
        _townScroll = Math.Clamp(_townScroll, 0, Math.Max(0, content - viewport.Height));
        Raylib.BeginScissorMode((int)viewport.X, (int)viewport.Y, (int)viewport.Width, (int)viewport.Height);
        for (int i = 0; i < o.Towns.Length; i++)
        {
            var t = o.Towns[i];
            var rec = new Rectangle(viewport.X, viewport.Y + i * h - _townScroll, viewport.Width, h - 4);
            // Rows wholly above or below the viewport are skipped, neither drawn nor clickable.
            if (rec.Y + rec.Height < viewport.Y || rec.Y > viewport.Y + viewport.Height) continue;
            // Requires the mouse inside the viewport too, so the scissored-off part of a
            // half-visible row cannot be hovered or clicked.
            var hot = Raylib.CheckCollisionPointRec(In.Mouse, rec) && Raylib.CheckCollisionPointRec(In.Mouse, viewport);
            Raylib.DrawRectangleRec(rec, i == _town ? Theme.ButtonHot : hot ? Theme.Button : Theme.Field);
            Ui.Text(t.Name ?? "", rec.X + 10, rec.Y + 5, 19, i == _town ? Theme.Gold : Theme.Ink);
            Ui.Text($"{t.Kind} of {t.Realm} · {t.Population:N0} · {t.Land} · {t.Biome}", rec.X + 10, rec.Y + 27, 14, Theme.Dim);
            if (hot && In.Click) _town = i;
        }
        Raylib.EndScissorMode();

        bool go = _first.Value.Trim().Length >= 2 && _town >= 0;
        float by = sh - 82;
        if (Ui.Button(new Rectangle(sw / 2f - 230, by, 220, 44), "Next: your life", go, 20)) Make();
        if (Ui.Button(new Rectangle(sw / 2f + 10, by, 220, 44), "Back", true, 20)) _app.Screen = new CharactersScreen(_app);
        // Automatic runs make a character of their own and go straight on.
        if (_app.Auto && !_autoSent && o.Towns.Length > 0)
        {
            _autoSent = true;
            // Fixed name, the first town and the first race; sex keeps its default of 1.
            _first.Value = "Wren"; _family.Value = "Ashby";
            _town = 0; _race = 0;
            Make();
        }
    }

    void Make()
    {
        var o = _app.Options;
        // The life they lived before comes next.
        _app.Screen = new LifeScreen(_app, new CreateCharacter(_first.Value.Trim(), _family.Value.Trim(), o!.Races[_race].Id, _sex, o.Towns[_town].Id, null, -1), null);
    }
}
