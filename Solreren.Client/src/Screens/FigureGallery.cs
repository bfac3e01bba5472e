using System.Globalization;
using System.Numerics;
using Solreren.Client.Render;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// Every fighter look, lined up. Each page is a party line-up, the peoples and what they
/// carry, or a foe family standing side by side, so the relative scale reads at a glance.
/// Keys <c>1-n</c> pick the page, Space steps the pose (a fixed cycle by default,
/// <c>anim=</c> to hold one), arrows turn and zoom. <c>yaw=</c>/<c>zoom=</c>/<c>look=</c>
/// set the camera, <c>t=</c> pins every pose at one clip time, <c>bare</c> drops the captions,
/// and <c>shot=</c> saves a screenshot and quits.
/// </summary>
public sealed class FigureGallery : IScreen
{
    private readonly App _app;
    private readonly List<(string, Look?)>[] _pages;
    private readonly Dictionary<int, Pose> _poses = [];
    private int _page;
    private float _yaw = 0.3f, _span = 7f, _look;
    private int _step;
    private double _stepAt, _start;
    private float _at = -1;           // scrub: pin every pose at clip time t
    private readonly string? _hold, _shot;
    private readonly bool _bare;       // no captions
    private readonly Color _bg = new(40, 44, 52, 255);

    private static readonly string[] Cycle =
        ["Idle", "Walking_A", "Running_A", "ATTACK", "Spellcast_Shoot", "Hit_A",
         "Block", "Dodge_Backward", "PickUp", "Cheer", "Sit_Floor_Down", "Lie_StandUp", "Death_A"];

    public FigureGallery(App app)
    {
        _app = app;
        _start = _stepAt = GetTime();
        app.Args.TryGetValue("anim", out _hold);
        app.Args.TryGetValue("shot", out _shot);
        _bare = app.Args.ContainsKey("bare");
        // Only six hex digits are taken, read as RRGGBB; any other value keeps the default
        // background.
        if (app.Args.TryGetValue("bg", out var bg) && bg.Length == 6
            && int.TryParse(bg, NumberStyles.HexNumber, null, out var c))
            _bg = new Color((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)255);
        _yaw = Cam("yaw", _yaw);
        _span = Cam("zoom", _span);
        _look = Cam("look", 0);
        // Negative means no scrub, so the default of -1 leaves poses running.
        _at = Cam("t", -1);
        // The page argument counts from 1. It is clamped once the pages exist, so out-of-range
        // values land on the first or last page.
        if (app.Args.TryGetValue("page", out var pg) && int.TryParse(pg, out var number)) _page = number - 1;

        // A page per sort of look: the party roles, the peoples and what a fighter carries,
        // the foe families, and a mixed line-up standing together at the same scale.
        _pages =
        [
            Page(Role("Warrior"), Role("Guardian"), Role("Skirmisher"), Role("Rogue"), Role("Ranger"),
                 Role("Mage", caster: true), Role("Divine", caster: true), Role("Monk"), Role("Craft")),
            Page(Role("Warrior", "Mountain Dwarf"), Role("Ranger", "Halfling"), Role("Warrior", "Orc"),
                 Role("Mage", "Goblin"), Role("Guardian", "Troll"), Role("Rogue", "Dark Elf"),
                 Role("Warrior", hands: "Greatsword|"), Role("Warrior", hands: "Longsword|Kite Shield"),
                 Role("Ranger", hands: "Longbow|")),
            Page(Foe("Undead", "Skeleton"), Foe("Undead", "Skeleton Archer", reach: 5),
                 Foe("Undead", "Skeleton Mage", caster: true),
                 Foe("Undead", "Zombie"), Foe("Undead", "Wraith"), Foe("Undead", "Death Knight"),
                 Foe("Undead", "Lich", boss: true), Foe("Undead", "Mummy"), Foe("Undead", "Vampire")),
            Page(Foe("Humanoid", "Feral Goblin"), Foe("Humanoid", "Goblin Shaman"), Foe("Humanoid", "Bandit"),
                 Foe("Humanoid", "Bandit", reach: 5), Foe("Humanoid", "Orc Marauder"), Foe("Humanoid", "Minotaur Brute"),
                 Foe("Humanoid", "Dark Cultist"), Foe("Humanoid", "Kobold Skulker"), Foe("Humanoid", "Gnoll Raider")),
            Page(Foe("Giant", "Cave Troll"), Foe("Giant", "Hill Giant"), Foe("Giant", "Frost Giant"),
                 Foe("Demon", "Imp"), Foe("Demon", "Pit Fiend"), Foe("Fey", "Dark Fae Knight"),
                 Foe("Construct", "Clockwork Knight"), Foe("Aquatic", "Sahuagin Raider"), Foe("Beast", "Dire Wolf")),
            Page(Role("Warrior"), Foe("Humanoid", "Feral Goblin"), Foe("Humanoid", "Goblin Shaman", caster: true),
                 Foe("Humanoid", "Goblin Warchief", boss: true), Foe("Humanoid", "Bandit"),
                 Foe("Humanoid", "Bandit", reach: 7), Foe("Humanoid", "Bandit Lord", boss: true)),
        ];
        _page = Math.Clamp(_page, 0, _pages.Length - 1);

        float Cam(string k, float d) =>
            app.Args.TryGetValue(k, out var v) && float.TryParse(v, CultureInfo.InvariantCulture, out var f) ? f : d;
    }

    // Role, people, what's in the hands, and whether it casts: what the look is picked from.
    internal static DelveFighter Role(string role, string race = "Human", string? hands = null, bool caster = false)
        => new(0, role, "person", "party", 1, 0, 0, 1, 1, 0, 0, 0, 0, true, true, false, false, 0, null, "Humanoid",
            Reach: 1, Hands: hands, Caster: caster, Role: role, Race: race);

    internal static DelveFighter Foe(string family, string kin, bool caster = false, int reach = 1, bool boss = false)
        => new(0, kin, "monster", "foe", 1, 0, 0, 1, 1, 0, 0, 0, 0, true, true, boss, false, 0, null, family,
            Reach: reach, Caster: caster, Kin: kin);

    // Each fighter with its caption and the look drawn for it.
    internal static List<(string, Look?)> Page(params DelveFighter[] fs) =>
        fs.Select(f => ((string, Look?))((f.Kin ?? (f.Race == "Human" ? f.Role! : f.Race + " " + f.Role)), Looks.Of(f))).ToList();

    public void Frame()
    {
        var now = GetTime();
        if (IsKeyPressed(KeyboardKey.Escape)) _app.Quit = true;
        if (IsKeyDown(KeyboardKey.Left)) _yaw -= GetFrameTime() * 1.5f;
        if (IsKeyDown(KeyboardKey.Right)) _yaw += GetFrameTime() * 1.5f;
        // Zoom is the orthographic view height, kept between 2 and 30 world units.
        if (IsKeyDown(KeyboardKey.Up)) _span = Math.Max(2, _span - GetFrameTime() * 6);
        if (IsKeyDown(KeyboardKey.Down)) _span = Math.Min(30, _span + GetFrameTime() * 6);
        for (var i = 0; i < _pages.Length; i++)
            if (IsKeyPressed(KeyboardKey.One + i)) { _page = i; _poses.Clear(); }
        // Space always steps. Otherwise the pose advances every 2.4 seconds unless anim= holds one
        // clip.
        var stepping = IsKeyPressed(KeyboardKey.Space) || (_hold == null && now - _stepAt > 2.4);
        var page = _pages[_page];
        // An empty pose table forces a rebuild, which covers the first frame and the frame after a
        // page change even without a step.
        if (stepping || _poses.Count == 0)
        {
            if (stepping) { _step = (_step + 1) % Cycle.Length; _stepAt = now; }
            for (var i = 0; i < page.Count; i++)
            {
                var look = page[i].Item2;
                if (look == null) continue;
                // Poses are keyed by slot index on the page, which is why a page change clears
                // them: a slot would otherwise keep another fighter's pose.
                var pose = _poses.TryGetValue(i, out var p) ? p : _poses[i] = new Pose { Anim = look.Idle };
                var anim = _hold ?? Cycle[_step];
                // ATTACK and Idle are placeholders swapped for the look's own clips, and the
                // attack can vary with the step.
                if (anim == "ATTACK") anim = look.Attack(_step);
                if (anim == "Idle") anim = look.Idle;
                Figures.Play(pose, anim, anim is "Walking_A" or "Running_A" || anim == look.Idle,
                    anim == "Death_A", anim == "Sit_Floor_Down" ? "Sit_Floor_Idle" : null);
                // With t set, each pose is kept from looping or rolling on, so the pinned time
                // alone decides the frame.
                if (_at >= 0) { pose.Loop = false; pose.Hold = true; pose.Prev = null; }
            }
        }
        // The start time is reset every frame to now minus t, so the clip clock stays pinned at t
        // however long the screen runs.
        if (_at >= 0)  // scrub: every pose sits at the same clip time, so the camera can read the progression
            foreach (var p in _poses.Values) { p.Start = now - _at; p.Since = -100; }

        var cam = new Camera3D(new(_look + MathF.Sin(_yaw) * 12f, 7.6f, MathF.Cos(_yaw) * 12f),
            new(_look, 0.6f, 0), Vector3.UnitY, _span, CameraProjection.Orthographic);
        ClearBackground(_bg);
        BeginMode3D(cam);
        const float gap = 1.25f;
        // Centres the row on x = 0; nine figures give x0 = -8 × 1.25 / 2 = -5, so they stand from
        // -5 to 5.
        var x0 = -(page.Count - 1) * gap / 2;
        for (var i = 0; i < page.Count; i++)
        {
            var at = new Vector3(x0 + i * gap, 0, 0);
            DrawCylinder(at - new Vector3(0, 0.05f, 0), 0.5f, 0.5f, 0.05f, 16, new(70, 76, 88, 255));
            // Every slot with a look has a pose from the rebuild above, so the lookup holds. A
            // slot with no look, or one that fails to draw, gets a grey block.
            if (page[i].Item2 is not { } look || !Figures.Draw(look, _poses[i], at, 0, new(255, 255, 255, 255)))
                DrawCube(at + new Vector3(0, 0.3f, 0), 0.5f, 0.6f, 0.5f, new(120, 120, 130, 255));
        }
        EndMode3D();
        for (var i = 0; i < page.Count; i++)
        {
            // Captions are projected just below and in front of each plinth and drawn after the 3D
            // pass.
            var s = GetWorldToScreen(new(x0 + i * gap, -0.15f, 0.6f), cam);
            if (!_bare)
            {
                Ui.TextCentered(page[i].Item1, s.X, s.Y, 14, Theme.Ink);
                if (page[i].Item2 is { } look)
                    Ui.TextCentered($"{look.Rig} · {look.Main ?? "-"} · {look.Off ?? "-"}", s.X, s.Y + 16, 11, Theme.Dim);
            }
        }
        if (!_bare)
            Ui.Text($"Figure gallery · page {_page + 1}/{_pages.Length} (1-{_pages.Length}) · {_hold ?? Cycle[_step]} · Space next · arrows turn/zoom · Esc quits",
                12, 10, 16, Theme.Ink);
        // Fires 2.2 seconds after the screen opens, before the first automatic step at 2.4, so the
        // shot shows the first pose. The active batch is flushed first so this frame's draws are
        // in the image.
        if (_shot != null && now - _start > 2.2)
        { Rlgl.DrawRenderBatchActive(); TakeScreenshot(_shot); _app.Quit = true; }
    }
}
