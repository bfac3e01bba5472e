using System.Numerics;
using Solreren.Client.Render;
using Solreren.Client.Town;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// The dungeon, and any fight off the streets: the map in 3D from above your fighter, everyone on it,
/// and at the side what you have and what you can do. The server moves everything; this screen shows
/// its snapshot and sends what the player asks. Once the delve is over it holds the server's next
/// message until the player leaves, so the result can be read first.
/// </summary>
public sealed class DelveScreen : IScreen
{
    private readonly App _app;
    private DelveInfo? _d;
    private Msg? _held;
    private readonly List<Msg> _after = new();     // the clock and who is there, sent since the end, for the town after
    private bool _asked;
    private int _pick = -1;                 // the action being aimed, by its key
    private int _throw = -1;                // the draught being thrown, by its key
    private int _page;                      // which nine of the actions the keys 1-9 and the buttons are
    private bool _draughts;                 // the draughts shown in place of the actions
    private float _yaw, _zoom = 1;          // the view turned about you, and drawn nearer or farther
    private float _scroll;                  // the log, scrolled up from its newest line
    private readonly List<(int At, string Text)> _notes = new();    // own lines, placed after so many of the server's
    private readonly Dictionary<int, Vector2> _pos = new();         // where each fighter is drawn, eased toward its tile
    private readonly Dictionary<int, Body> _bodies = new();
    private const float Side = 360;

    // A fighter's figure, when there is art for it, with its pose and the way it faces.
    private sealed class Body { public Look? Look; public readonly Pose Pose = new(); public float Face; }

    public DelveScreen(App app) { _app = app; }

    public bool Finished => _d?.Result != null;

    public void Show(DelveInfo d)
    {
        _d = d;
        // When the turn passes to another fighter, any aim in progress is dropped.
        if (!d.YourTurn) _pick = _throw = -1;
    }

    public void Hold(Msg m) => _held = m;

    /// <summary>
    /// A note is anchored to the log's current length. Log places it after that many server lines;
    /// for example, At = 5 puts it after the fifth line, ahead of any newer ones.
    /// </summary>
    public void Note(string text) => _notes.Add((_d?.Log.Length ?? 0, text));

    public void OnMessage(Msg m)
    {
        // Once the delve is over, the clock and presence messages are queued for the town. Leave
        // replays them after the held message.
        if (m is DelveMsg dm) Show(dm.Delve);
        else if (m is Error e) Note(e.Text);
        else if (Finished && m is Clock or Presence) _after.Add(m);
    }

    /// <summary>Out of a finished delve: the message held since the end goes on to the app now, then the clock and
    /// who is there, in the order they came.</summary>
    public void Leave()
    {
        // Leave does nothing until a message is held. The held one is routed first, then the
        // queued clock and presence messages, in the order they arrived.
        if (_held is not { } m) return;
        _held = null;
        _app.Route(m);
        foreach (var a in _after) _app.Route(a);
        _after.Clear();
    }

    // What the screen asks of the server, every kind of it here.
    private void Ask() => _app.Send(new DelveAsk());
    private void Move(int x, int y) => _app.Send(new DelveMove(x, y));
    private void Act(int key, int x, int y) { _pick = -1; _app.Send(new DelveDo("act", key, x, y)); }
    private void EndTurn() => _app.Send(new DelveDo("end"));
    private void Potion() => _app.Send(new DelveDo("potion"));
    private void Draught(int key, int x = -1, int y = -1) { _throw = -1; _app.Send(new DelveDo("draught", key, x, y)); }
    private void Loot(int id) => _app.Send(new DelveDo("loot", id));
    private void Out() => _app.Send(new DelveDo("leave"));
    private void GiveUp() => _app.Send(new DelveDo("giveup"));
    private void Dash() => _app.Send(new DelveDo("dash"));
    private void Defend() => _app.Send(new DelveDo("defend"));
    private void Rest(bool camp) => _app.Send(new DelveDo(camp ? "camp" : "rest"));
    private void Down() => _app.Send(new DelveDo("down"));
    private void Follow() => _app.Send(new DelveDo("follow"));
    private void Run() => _app.Send(new DelveDo("run"));
    private void Bind(int id) => _app.Send(new DelveDo("bind", id));
    private void Free(int id) => _app.Send(new DelveDo("free", id));
    private void Force(int id) => _app.Send(new DelveDo("force", id));

    public void Frame()
    {
        int w = GetScreenWidth(), h = GetScreenHeight();
        if (_d is not { } d)
        {
            if (!_asked) { _asked = true; Ask(); }
            Ui.TextCentered("Going in...", w / 2f, h / 2f, 22, Theme.Dim);
            return;
        }
        var you = d.Fighters.FirstOrDefault(f => f.Id == d.You);
        bool outdoors = d.Land != null;
        // The step is capped at 0.1 s, so a stalled frame does not fling the figures across the
        // map.
        float dt = MathF.Min(GetFrameTime(), 0.1f);
        foreach (var f in d.Fighters) Ease(f, dt);

        // The camera stands behind and above you, shifted so you are in the middle of the part the side leaves;
        // Q / E turn it around you, and the wheel over the map draws it nearer or farther.
        if (In.Pressed(KeyboardKey.Q)) _yaw -= MathF.PI / 4;
        if (In.Pressed(KeyboardKey.E)) _yaw += MathF.PI / 4;
        // Each wheel notch scales the view by 1.15, held between 0.5 and 2. This only happens
        // while the mouse is over the map, so the log can still be scrolled.
        if (In.Mouse.X < w - Side) _zoom = Math.Clamp(_zoom * MathF.Pow(1.15f, -GetMouseWheelMove()), 0.5f, 2f);
        var focus = you != null ? _pos[you.Id] : new Vector2(d.W / 2f, d.H / 2f);
        float up = 14f * _zoom, back = 9.5f * _zoom;
        // This shift puts you in the middle of the map left of the side panel. Half the panel's
        // width in pixels is turned into world units at the camera's distance; a 45° view spans
        // 2·dist·tan(π/8) across h pixels. For example, up 14 and back 9.5 give dist ≈ 16.92; with
        // Side 360 and h 900, shift ≈ 360·16.92·0.414/900 ≈ 2.8 tiles.
        float shift = Side * MathF.Sqrt(up * up + back * back) * MathF.Tan(MathF.PI / 8) / h;
        var right = new Vector3(MathF.Cos(_yaw), 0, -MathF.Sin(_yaw));
        var behind = new Vector3(MathF.Sin(_yaw), 0, MathF.Cos(_yaw));
        var target = new Vector3(focus.X, 0, focus.Y) + right * shift;
        var cam = new Camera3D(target + Vector3.UnitY * up + behind * back, target, Vector3.UnitY, 45, CameraProjection.Perspective);

        // What is under the mouse: a fighter's body first, else the tile on the ground.
        DelveFighter? over = null;
        (int X, int Y)? tile = null;
        if (In.Mouse.X < w - Side)
        {
            var ray = GetScreenToWorldRay(In.Mouse, cam);
            float best = float.MaxValue;
            foreach (var f in d.Fighters)
            {
                // Dead or unseen fighters cannot be picked, though a tile under one still can.
                if (!f.Alive || !Seen(d, f)) continue;
                var hit = GetRayCollisionSphere(ray, new(_pos[f.Id].X, 0.6f, _pos[f.Id].Y), 0.45f);
                if (hit.Hit && hit.Distance < best) { best = hit.Distance; over = f; }
            }
            if (over != null) tile = (over.X, over.Y);
            else if (ray.Direction.Y < 0)
            {
                // This is where the ray meets the ground plane y = 0. It is only done when the ray
                // points down; otherwise it never meets the ground.
                var g = ray.Position - ray.Direction * (ray.Position.Y / ray.Direction.Y);
                // Floor, not a cast, so a point just off the map's low edge becomes -1 and is
                // refused. A cast would truncate it to 0.
                int tx = (int)MathF.Floor(g.X), ty = (int)MathF.Floor(g.Z);
                if (tx >= 0 && ty >= 0 && tx < d.W && ty < d.H) tile = (tx, ty);
            }
        }

        Shapes.Daylight = outdoors ? TownPicture.Daylight(d.Hour) : 1f;
        // The order matters. The ground, plain-shape fighters and fixtures are drawn between Shade
        // and Unshade. Figure models have their own shaders, so they are drawn after Unshade and
        // given the light as a tint.
        Lighting.Begin(d, _pos);
        BeginMode3D(cam);
        Lighting.Shade();
        World(d, outdoors);
        foreach (var l in d.Loot ?? [])
            if (Lighting.SeenNow(d, l.X, l.Y)) LootAt(l);
        if (tile is (int hx, int hy) && d.Result == null)
            Shapes.Flat(hx, hy, hx + 1, hy + 1, 0.02f, _pick >= 0 || _throw >= 0 ? new Color(240, 90, 60, 110) : new Color(255, 230, 150, 80));
        foreach (var f in d.Fighters)
        {
            if (!Seen(d, f)) continue;
            if (f.Id == d.TurnOf && f.Alive) Ring(_pos[f.Id], 0.46f, Theme.Gold);
            // Only fighters with no figure art are drawn in plain shapes here; the others are
            // drawn after Unshade.
            if (_bodies[f.Id].Look == null) Monster(f, _pos[f.Id], 0.5f, _pick >= 0 && f == over);
        }
        DarkFx.Fixtures(d);
        Lighting.Unshade();
        // Figures are models with shaders of their own: the light they stand in is laid on as a tint.
        foreach (var f in d.Fighters)
        {
            if (!Seen(d, f) || _bodies[f.Id] is not { Look: { } look } b) continue;
            var at = _pos[f.Id];
            if (_pick >= 0 && f == over) Ring(at, 0.46f, new Color(240, 80, 60, 255));
            Figures.Draw(look, b.Pose, new(at.X, 0, at.Y), b.Face, Lighting.TintAt(at.X, at.Y, 1f));
        }
        DarkFx.Draw(d, cam, _pos);
        EndMode3D();

        if (outdoors) Weather.Draw(new Rectangle(0, 0, w - Side, h), d.Sky, (float)GetTime());
        Overlays(d, cam, over, tile);
        // The vignette grows with missing health. The HpMax > 0 pattern keeps it from dividing by
        // zero.
        DarkFx.Vignette(you is { HpMax: > 0 } ? 1 - (float)you.Hp / you.HpMax : 0);
        SidePanel(d, you, w, h);

        if (d.Result == null)
        {
            string hint = _throw >= 0 ? $"Choose where to throw: {d.Draughts?.FirstOrDefault(x => x.Key == _throw)?.Name}  (Esc: none)"
                : _pick >= 0 ? $"Choose where: {d.Actions.FirstOrDefault(a => a.Key == _pick)?.Name}  (Esc: none)"
                : d.YourTurn ? "Click: go, attack, open · 1-9, Tab: an action · Space: end the turn · H: drink · P: draughts · Q / E: turn · wheel: zoom" : "";
            Ui.Text(hint, 16, h - 30, 15, Theme.Ink);
            // The page count is the number of actions divided by nine, rounded up; for example, 20
            // actions give (20 + 8) / 9 = 3 pages. Tab wraps back to the first.
            if (In.Pressed(KeyboardKey.Tab) && d.Actions.Length > 9) _page = (_page + 1) % ((d.Actions.Length + 8) / 9);
            if (In.Pressed(KeyboardKey.P)) _draughts = !_draughts;
            if (In.Pressed(KeyboardKey.Escape) || IsMouseButtonPressed(MouseButton.Right)) _pick = _throw = -1;
            if (In.Pressed(KeyboardKey.T)) Follow();
            // Leave is sent wherever you stand; the server judges whether you are at a way out. In
            // a spar, L gives up instead.
            if (In.Pressed(KeyboardKey.L)) { if (d.Kind == "spar") GiveUp(); else Out(); }
            if (d.YourTurn)
            {
                if (In.Pressed(KeyboardKey.Space)) EndTurn();
                if (In.Pressed(KeyboardKey.H)) Potion();
                if (In.Pressed(KeyboardKey.D)) Dash();
                if (In.Pressed(KeyboardKey.G)) Defend();
                if (In.Pressed(KeyboardKey.R)) Rest(false);
                if (In.Pressed(KeyboardKey.C)) Rest(true);
                if (In.Pressed(KeyboardKey.V)) Down();
                if (In.Pressed(KeyboardKey.X)) Run();
                if (In.Pressed(KeyboardKey.B)) Bind(Beside(d, you, "beaten")?.Id ?? -1);
                // With no chest under the mouse, -1 is sent and the server answers why nothing
                // happened.
                if (In.Pressed(KeyboardKey.F)) Force(tile is (int fx, int fy) && d.Loot?.FirstOrDefault(l => l.X == fx && l.Y == fy) is { } chest ? chest.Id : -1);
                for (int i = 0; i < 9; i++)
                    if (In.Pressed(KeyboardKey.One + i) && d.Actions.ElementAtOrDefault(_page * 9 + i) is { Can: true } a) Pick(a, you);
                // Ui.MouseTaken keeps a click on a button from also acting on the map.
                if (In.Click && !Ui.MouseTaken && tile is (int cx, int cy)) Click(d, you, cx, cy);
            }
            return;
        }
        // The end: what came of it, and the way on once the server has sent it.
        float pw = 460, ph = 210;
        var r = new Rectangle((w - Side - pw) / 2, (h - ph) / 2, pw, ph);
        Ui.Panel(r, new Color(30, 28, 36, 245));
        Ui.TextCentered(d.Result, r.X + pw / 2, r.Y + 20, 26, Theme.Gold);
        Ui.Wrapped(d.Next ?? "", r.X + 24, r.Y + 62, pw - 48, 16, Theme.Ink);
        // "Go on" waits for the server's next message to be held. Leaving earlier would route
        // nothing.
        bool ready = _held != null;
        if (Ui.Button(new Rectangle(r.X + (pw - 260) / 2, r.Y + ph - 56, 260, 38), ready ? "Go on  (Enter)" : "Waiting for the way on...", ready, 17)
            || (ready && In.Pressed(KeyboardKey.Enter)))
            Leave();
    }

    private static bool Seen(DelveInfo d, DelveFighter f) => f.Id == d.You || Lighting.SeenNow(d, f.X, f.Y);

    /// <summary>A fighter's drawn place eases toward its tile, facing the way it goes; its figure walks,
    /// stands or falls with it.</summary>
    private void Ease(DelveFighter f, float dt)
    {
        var to = new Vector2(f.X + 0.5f, f.Y + 0.5f);
        if (!_bodies.TryGetValue(f.Id, out var b))
        {
            var look = Figures.Any ? Looks.Of(f) : null;
            _bodies[f.Id] = b = new Body { Look = look != null && Figures.Has(look) ? look : null };
            _pos[f.Id] = to;
        }
        var step = to - _pos[f.Id];
        float len = step.Length();
        // A jump of more than three tiles snaps into place, as on a new floor, rather than
        // walking.
        if (len > 3) _pos[f.Id] = to;                       // a new floor, not a walk
        else if (len > 0.01f) { b.Face = MathF.Atan2(step.X, step.Y); _pos[f.Id] += step * MathF.Min(1, 5 * dt / len); }
        if (b.Look is not { } lk) return;
        // Death is started once and held. The check keeps it from restarting every frame.
        if (!f.Alive) { if (b.Pose.Anim != "Death_A") Figures.Play(b.Pose, "Death_A", hold: true); }
        else Figures.Play(b.Pose, len > 0.05f ? "Walking_A" : lk.Idle, loop: true);
    }

    private void Pick(DelveAction a, DelveFighter? you)
    {
        // An action on yourself goes at once; any other waits for its tile or fighter.
        if (!a.OnFoe && !a.OnFriend && !a.OnTile) { if (you != null) Act(a.Key, you.X, you.Y); }
        else _pick = _pick == a.Key ? -1 : a.Key;
    }

    private void Click(DelveInfo d, DelveFighter? you, int x, int y)
    {
        if (_throw >= 0) { Draught(_throw, x, y); return; }
        if (_pick >= 0) { Act(_pick, x, y); return; }
        if (you == null) return;
        int far = Far(you, x, y);
        // Ordering by !Alive puts a living fighter ahead of a corpse on the same tile.
        var there = d.Fighters.Where(f => f.X == x && f.Y == y && f.Id != you.Id).OrderBy(f => !f.Alive).FirstOrDefault();
        // A foe in reach is struck with the first action that can fall on a foe; when none can now, the server says why.
        if (there is { Side: "foe", Alive: true } && far <= Math.Max(1, you.Reach) && d.Actions.Where(a => a.OnFoe).OrderBy(a => !a.Can).FirstOrDefault() is { } hit)
            Act(hit.Key, x, y);
        else if (far <= 1 && there?.State == "beaten") Bind(there.Id);
        else if (far <= 1 && there?.State == "captive") Free(there.Id);
        else if (far <= 1 && d.Loot?.FirstOrDefault(l => l.X == x && l.Y == y) is { } loot) Loot(loot.Id);
        else if (d.Moves > 0 && far > 0 && "# TRHMoP~".IndexOf(At(d, x, y)) < 0) Move(x, y);
    }

    // One beside you in a state: a beaten foe to bind.
    private static DelveFighter? Beside(DelveInfo d, DelveFighter? you, string state) => you == null ? null
        : d.Fighters.FirstOrDefault(f => f.State == state && f.Id != you.Id && Far(you, f.X, f.Y) <= 1);

    // Steps from you to a tile, diagonals counting one, as the server counts them.
    private static int Far(DelveFighter you, int x, int y) => Math.Max(Math.Abs(x - you.X), Math.Abs(y - you.Y));

    // ----- the map -----

    private static readonly Color Stone = new(112, 108, 102, 255), Rock = new(128, 124, 116, 255), Wood = new(110, 80, 50, 255),
        Track = new(146, 120, 84, 255), Water = new(52, 102, 140, 255), Thatch = new(170, 146, 90, 255), Daub = new(176, 160, 130, 255);

    // A stable scatter per tile, so the trees and stones keep their shapes between frames.
    private static float R(int x, int y) => (uint)((x * 73856093) ^ (y * 19349663)) % 1000 / 999f;

    /// <summary>The ground: the land's colour turned by the season and whitened by the snow; stone below ground.</summary>
    private static Color Ground(DelveInfo d, bool outdoors)
    {
        if (!outdoors) return new Color(92, 88, 84, 255);
        Color c = d.Land switch
        {
            "snow" => new(226, 232, 238, 255),
            "sand" => new(214, 192, 140, 255),
            "swamp" or "mud" => new(92, 108, 70, 255),
            "rock" => Rock,
            "dry" => new(176, 160, 96, 255),
            "blight" => new(92, 84, 90, 255),
            _ => new(104, 146, 74, 255),
        };
        c = d.Season switch
        {
            "autumn" => ColorLerp(c, new Color(164, 130, 70, 255), 0.35f),
            "winter" => ColorLerp(c, new Color(130, 126, 112, 255), 0.4f),
            "spring" => ColorLerp(c, new Color(112, 170, 84, 255), 0.2f),
            _ => c,
        };
        // Snow is held between 0 and 1 before blending, so an odd value cannot push the colour
        // past white or below the ground.
        return ColorLerp(c, new Color(230, 235, 240, 255), Math.Clamp(d.Snow, 0, 1));
    }

    private static char At(DelveInfo d, int x, int y) => y >= 0 && y < d.Map.Length && x >= 0 && x < d.Map[y].Length ? d.Map[y][x] : ' ';

    private static void World(DelveInfo d, bool outdoors)
    {
        var ground = Ground(d, outdoors);
        // With lighting off outdoors, a darker skirt reaches 40 tiles past the map. It sits at
        // -0.05, so the tiles always draw over it.
        if (outdoors && !Lighting.On) Shapes.Flat(-40, -40, d.W + 40, d.H + 40, -0.05f, ColorBrightness(ground, -0.25f));
        for (int y = 0; y < d.H; y++)
            for (int x = 0; x < d.W; x++)
            {
                char c = At(d, x, y);
                // in the dark, what you have never seen is not drawn; the light's shader dims what you only remember
                if (c == ' ' || (d.Dark && d.Sight is { } s && y < s.Length && x < s[y].Length && s[y][x] == ' ')) continue;
                Tile(d, c, x, y, ground, outdoors);
            }
    }

    private static void Tile(DelveInfo d, char c, int x, int y, Color ground, bool outdoors)
    {
        float cx = x + 0.5f, cz = y + 0.5f, r = R(x, y);
        bool down = x == d.DownX && y == d.DownY;
        // Walls and the stairs down get no floor; the stairs draw their own dark well.
        if (c != '#' && !down)
        {
            var floor = c == '=' ? Track : c == '~' ? Water : ground;
            // Water is sunk 0.04 below the ground. Each tile's brightness varies by up to ±4%, and
            // the same tile always keeps the same value.
            Shapes.Flat(x, y, x + 1, y + 1, c == '~' ? -0.04f : 0, ColorBrightness(floor, (r - 0.5f) * 0.08f));
        }
        // Models are not drawn through the light's shader: they take the light at their tile as a tint.
        Color? tint = Lighting.On ? Lighting.TintAt(cx, cz) : null;
        string? kind = c switch { '#' => "wall", 'T' => "tree", 'o' => "rock", 'P' => "palisade", 'H' => "hut", _ => null };
        // If Scenery has no model for a kind, or declines to draw it, the plain shapes below stand
        // in.
        if (kind == null || !Scenery.Draw(kind, x, y, cx, cz, 1f, tint: tint))
            switch (c)
            {
                case '#': Shapes.Box(cx, 0, cz, 1, outdoors ? 0.9f : 1.5f, 1, ColorBrightness(Stone, (r - 0.5f) * 0.12f)); break;
                case 'T':
                {
                    float th = 1.1f + 0.6f * r;
                    var leaf = d.Season switch { "autumn" => new Color(170, 112, 44, 255), "winter" => new Color(52, 84, 64, 255), "spring" => new Color(84, 150, 70, 255), _ => new Color(52, 112, 54, 255) };
                    Shapes.Box(cx, 0, cz, 0.14f, th * 0.4f, 0.14f, Wood);
                    Shapes.Pyramid(cx, th * 0.25f, cz, 0.9f, 0.9f, th * 0.5f, leaf);
                    Shapes.Pyramid(cx, th * 0.5f, cz, 0.65f, 0.65f, th * 0.5f, d.Snow > 0.3f ? new Color(228, 232, 236, 255) : leaf);
                    break;
                }
                case 'o': Shapes.Box(cx, 0, cz, 0.4f + 0.3f * r, 0.25f + 0.2f * r, 0.45f, Rock); break;
                case 'P':
                {
                    // stakes along the run the palisade makes
                    bool alongZ = At(d, x, y - 1) == 'P' || At(d, x, y + 1) == 'P';
                    for (int k = 0; k < 3; k++)
                    {
                        float sx = alongZ ? cx : x + 0.17f + k * 0.33f, sz = alongZ ? y + 0.17f + k * 0.33f : cz;
                        Shapes.Box(sx, 0, sz, 0.2f, 1.2f, 0.2f, Wood);
                        Shapes.Pyramid(sx, 1.2f, sz, 0.2f, 0.2f, 0.22f, Wood);
                    }
                    break;
                }
                case 'H':
                    Shapes.Box(cx, 0, cz, 0.85f, 0.7f, 0.85f, Daub);
                    Shapes.Pyramid(cx, 0.7f, cz, 1.1f, 1.1f, 0.65f, Thatch);
                    break;
            }
        if (c == '<' || (x == d.ExitX && y == d.ExitY)) Gate(cx, cz);
        if (down)
        {
            // the stairs down: a dark well with steps going into it
            Shapes.Flat(x, y, x + 1, y + 1, 0.005f, new Color(12, 10, 10, 255));
            for (int k = 0; k < 3; k++)
                Shapes.Flat(x + 0.15f, y + 0.1f + k * 0.28f, x + 0.85f, y + 0.22f + k * 0.28f, 0.01f, new Color(110 - k * 30, 104 - k * 30, 98 - k * 30, 255));
        }
    }

    // The way out: a frame of two posts and a beam.
    private static void Gate(float cx, float cz)
    {
        Shapes.Box(cx - 0.38f, 0, cz, 0.12f, 1.3f, 0.12f, Wood);
        Shapes.Box(cx + 0.38f, 0, cz, 0.12f, 1.3f, 0.12f, Wood);
        Shapes.Box(cx, 1.3f, cz, 0.96f, 0.12f, 0.16f, Wood);
        Shapes.Flat(cx - 0.45f, cz - 0.45f, cx + 0.45f, cz + 0.45f, 0.015f, new Color(120, 220, 140, 90));
    }

    private static void LootAt(DelveLootLine l)
    {
        float cx = l.X + 0.5f, cz = l.Y + 0.5f;
        if (l.Kind == "chest")
        {
            Shapes.Box(cx, 0, cz, 0.55f, 0.3f, 0.38f, Wood);
            Shapes.Box(cx, 0.3f, cz, 0.57f, 0.1f, 0.4f, l.Locked ? new Color(90, 92, 100, 255) : new Color(84, 58, 36, 255));
        }
        else DrawSphere(new Vector3(cx, 0.16f, cz), 0.17f, Shapes.Shade(Theme.Gold, 0.9f));
    }

    private static void Ring(Vector2 at, float r, Color c) => DrawCircle3D(new Vector3(at.X, 0.04f, at.Y), r, Vector3.UnitX, 90, c);

    /// <summary>A fighter's body in plain shapes, for a look with no figure art: upright for people and most
    /// foes, on four legs for beasts, a mound for slimes, lying down once dead. <paramref name="size"/> is
    /// about half its height; <paramref name="marked"/> rings its feet (the one being aimed at).</summary>
    public static void Monster(DelveFighter f, Vector2 at, float size, bool marked)
    {
        // Bosses are 1.3 times the size and elites 1.12.
        float s = size * (f.Boss ? 1.3f : f.Elite ? 1.12f : 1f);
        Color c = f.Side switch
        {
            "you" => new(220, 170, 60, 255),
            "friend" or "party" => new(60, 140, 200, 255),
            _ => f.Family switch
            {
                "Beast" => new(118, 96, 74, 255), "Undead" => new(206, 200, 180, 255), "Slime" => new(96, 184, 96, 255),
                "Demon" => new(176, 64, 52, 255), "Giant" => new(168, 150, 120, 255), "Insect" or "Vermin" => new(90, 76, 58, 255),
                "Dragon" => new(70, 124, 76, 255), "Construct" => new(132, 132, 142, 255), "Fey" => new(156, 124, 204, 255),
                "Aquatic" => new(70, 140, 150, 255), _ => new(150, 110, 80, 255),
            },
        };
        if (!f.Alive) c = ColorLerp(c, new Color(60, 56, 52, 255), 0.5f);
        var dark = ColorBrightness(c, -0.35f);
        var head = f.Family == "Humanoid" || f.Race != null ? new Color(226, 190, 156, 255) : ColorBrightness(c, 0.15f);
        if (marked) Ring(at, s * 0.95f, new Color(240, 80, 60, 255));
        Rlgl.PushMatrix();
        // A dead body is lifted a quarter of its size and laid on its side by a 90° turn about x.
        Rlgl.Translatef(at.X, f.Alive ? 0 : s * 0.25f, at.Y);
        if (!f.Alive) Rlgl.Rotatef(90, 1, 0, 0);
        if (f.Family is "Slime" or "Ooze")
        {
            Rlgl.PushMatrix();
            Rlgl.Scalef(1, 0.65f, 1);
            DrawSphere(new Vector3(0, s * 0.5f, 0), s * 0.7f, Shapes.Shade(c, 0.95f));
            Rlgl.PopMatrix();
        }
        else if (f.Family is "Beast" or "Animal" or "Insect" or "Vermin" or "Dragon")
        {
            // Beasts on the foe side face -x, others +x; the head and tail switch ends to match.
            float dir = f.Side == "foe" ? -1 : 1;
            for (int k = 0; k < 4; k++)
                Shapes.Box((k < 2 ? 0.4f : -0.4f) * s, 0, (k % 2 == 0 ? 0.16f : -0.16f) * s, 0.13f * s, 0.55f * s, 0.13f * s, dark);
            Shapes.Box(0, 0.5f * s, 0, 1.1f * s, 0.45f * s, 0.48f * s, c);
            Shapes.Box(0.68f * dir * s, 0.72f * s, 0, 0.38f * s, 0.34f * s, 0.34f * s, head);
            Shapes.Box(0.68f * dir * s, 1.06f * s, 0, 0.06f * s, 0.12f * s, 0.22f * s, dark);
            Shapes.Box(-0.64f * dir * s, 0.8f * s, 0, 0.3f * s, 0.08f * s, 0.08f * s, dark);
        }
        else
        {
            Shapes.Box(-0.13f * s, 0, 0, 0.17f * s, 0.9f * s, 0.2f * s, dark);
            Shapes.Box(0.13f * s, 0, 0, 0.17f * s, 0.9f * s, 0.2f * s, dark);
            Shapes.Box(0, 0.85f * s, 0, 0.52f * s, 0.82f * s, 0.32f * s, c);
            Shapes.Box(-0.34f * s, 0.95f * s, 0, 0.14f * s, 0.7f * s, 0.15f * s, c);
            Shapes.Box(0.34f * s, 0.95f * s, 0, 0.14f * s, 0.7f * s, 0.15f * s, c);
            DrawSphere(new Vector3(0, 1.92f * s, 0), 0.24f * s, Shapes.Shade(head, 0.95f));
            Shapes.Box(0, 1.86f * s, 0.24f * s, 0.08f * s, 0.08f * s, 0.08f * s, ColorBrightness(head, -0.3f));   // a nose: which way it faces
        }
        Rlgl.PopMatrix();
    }

    // ----- words over the map and at the side -----

    private void Overlays(DelveInfo d, Camera3D cam, DelveFighter? over, (int X, int Y)? tile)
    {
        foreach (var f in d.Fighters)
        {
            if (!f.Alive || !Seen(d, f)) continue;
            var p = GetWorldToScreen(new Vector3(_pos[f.Id].X, 1.5f, _pos[f.Id].Y), cam);
            float bw = 46;
            DrawRectangle((int)(p.X - bw / 2), (int)p.Y, (int)bw, 6, Theme.Field);
            // The fill is clamped to 0..1, and HpMax is taken as at least 1, so the bar never
            // divides by zero or overflows.
            DrawRectangle((int)(p.X - bw / 2), (int)p.Y, (int)(bw * Math.Clamp((float)f.Hp / Math.Max(1, f.HpMax), 0, 1)), 6, f.Side == "foe" ? Theme.Bad : Theme.Good);
            DrawRectangleLines((int)(p.X - bw / 2), (int)p.Y, (int)bw, 6, f.Id == d.TurnOf ? Theme.Gold : Theme.PanelEdge);
            if (f == over) Ui.TextCentered($"{f.Name}  ({f.Hp}/{f.HpMax})", p.X, p.Y - 20, 15, Theme.Ink);
        }
        if (over == null && tile is (int tx, int ty) && d.Loot?.FirstOrDefault(l => l.X == tx && l.Y == ty) is { } loot)
        {
            var p = GetWorldToScreen(new Vector3(tx + 0.5f, 0.6f, ty + 0.5f), cam);
            Ui.TextCentered(loot.Name + (loot.Locked ? " (locked)" : ""), p.X, p.Y - 20, 15, Theme.Gold);
        }
    }

    private void SidePanel(DelveInfo d, DelveFighter? you, int w, int h)
    {
        var panel = new Rectangle(w - Side, 0, Side, h);
        Ui.Panel(panel, new Color(30, 28, 36, 255));
        float x = panel.X + 16, cw = Side - 32, y = 14;
        y += Ui.Wrapped(d.Dungeon, x, y, cw, 21, Theme.Gold);
        Ui.Text($"{d.Rank} · level {d.Level}" + (d.Floors > 1 ? $" · floor {d.Depth} of {d.Floors}" : ""), x, y, 15, Theme.Dim); y += 22;
        var turn = d.Fighters.FirstOrDefault(f => f.Id == d.TurnOf);
        Ui.Text($"Round {d.Round} · " + (d.Result != null ? "over" : d.YourTurn ? "your turn" : turn != null ? $"{turn.Name}'s turn" : "no one's turn"), x, y, 16, d.YourTurn ? Theme.Good : Theme.Ink);
        y += 28;
        if (you != null)
        {
            Ui.Bar(x, y, cw, 19, (float)you.Hp / Math.Max(1, you.HpMax), new Color(168, 52, 44, 255), $"Health {you.Hp}/{you.HpMax}"); y += 23;
            Ui.Bar(x, y, cw, 19, (float)you.Mp / Math.Max(1, you.MpMax), new Color(58, 88, 176, 255), $"Mana {you.Mp}/{you.MpMax}"); y += 23;
            Ui.Bar(x, y, cw, 19, (float)you.Sp / Math.Max(1, you.SpMax), new Color(70, 136, 70, 255), $"Stamina {you.Sp}/{you.SpMax}"); y += 28;
        }
        Ui.Text($"Moves {d.Moves} · action {(d.ActionLeft ? "left" : "spent")} · bonus {(d.BonusLeft ? "left" : "spent")}", x, y, 14, Theme.Ink); y += 20;
        var lead = d.Following ? d.Fighters.FirstOrDefault(f => f.Id == d.Leader) : null;
        Ui.Text($"Potions: {d.Potions}" + (lead != null ? $" · following {lead.Name}" : ""), x, y, 14, Theme.Ink); y += 26;

        if (_draughts)
        {
            // Your draughts: one is drunk by a click; one to throw is aimed at a tile first.
            Ui.Text((d.Draughts?.Length ?? 0) == 0 ? "You carry no draughts." : "Your draughts  (P: your actions)", x, y, 15, Theme.Gold); y += 24;
            foreach (var dr in d.Draughts ?? [])
            {
                var b = new Rectangle(x, y, 150, 28);
                // Draughts need a bonus action left. A throwable one only arms the aim; the rest
                // are drunk at once.
                if (Ui.Button(b, $"{dr.Name} ×{dr.Count}", d.YourTurn && d.BonusLeft && d.Result == null, 14))
                    if (dr.Throw) _throw = dr.Key; else Draught(dr.Key);
                if (dr.Key == _throw) DrawRectangleLinesEx(b, 2, Theme.Gold);
                y += MathF.Max(32, Ui.Wrapped(dr.What ?? "", x + 158, y + 1, cw - 158, 12, Theme.Dim) + 6);
            }
        }
        else
        {
            // If the action list shrank under the current page, the page resets to the first.
            if (_page * 9 >= d.Actions.Length) _page = 0;
            var page = d.Actions.Skip(_page * 9).Take(9).ToArray();
            for (int i = 0; i < page.Length; i++)
            {
                var a = page[i];
                var b = new Rectangle(x, y, 150, 28);
                if (Ui.Button(b, $"{i + 1}  " + a.Name, a.Can && d.YourTurn, 14)) Pick(a, you);
                if (a.Key == _pick) DrawRectangleLinesEx(b, 2, Theme.Gold);
                var cost = (a.Mana > 0 ? $"{a.Mana} mana · " : "") + (a.Stamina > 0 ? $"{a.Stamina} stamina · " : "") + $"range {a.Range}" + (a.Bonus ? " · bonus" : "");
                Ui.Text(cost, x + 158, y + 1, 13, Theme.Dim);
                if (!a.Can) Ui.Text(SystemWindow.Fit(a.Why, cw - 158, 12), x + 158, y + 15, 12, Theme.Bad);
                y += 32;
            }
            if (d.Actions.Length > 9) { Ui.Text($"Tab: the next nine ({_page + 1} of {(d.Actions.Length + 8) / 9})", x, y, 13, Theme.Dim); y += 20; }
        }
        y += 4;

        // Each deed of the battle map's keys, lit when the snapshot allows it.
        bool mine = d.YourTurn && d.Result == null, spar = d.Kind == "spar";
        // Down is lit only on the stairs, and only while a deeper floor remains.
        bool onStair = you != null && you.X == d.DownX && you.Y == d.DownY && d.Depth < d.Floors;
        bool onWayOut = you != null && (At(d, you.X, you.Y) == '<' || (you.X == d.ExitX && you.Y == d.ExitY));
        var beaten = Beside(d, you, "beaten");
        var chest = you == null ? null : d.Loot?.FirstOrDefault(l => l.Locked && Far(you, l.X, l.Y) <= 1);
        var deeds = new (string Label, bool Lit, Action Do)[]
        {
            ("End turn (Space)", mine, EndTurn), ("Drink (H)", mine && d.BonusLeft && d.Potions > 0, Potion),
            ("Draughts (P)", mine && d.BonusLeft && (d.Draughts?.Length ?? 0) > 0, () => _draughts = !_draughts),
            ("Dash (D)", mine && d.ActionLeft, Dash), ("Defend (G)", mine && d.ActionLeft, Defend), ("Run (X)", mine && d.Edges && !d.NoRetreat, Run),
            ("Rest (R)", mine && d.ShortRest, () => Rest(false)), ("Camp (C)", mine && d.LongRest, () => Rest(true)), ("Down (V)", mine && onStair, Down),
            (d.Following ? "Unfollow (T)" : "Follow (T)", d.Result == null && d.Leader >= 0 && d.Leader != d.You, Follow),
            ("Bind (B)", mine && d.ActionLeft && beaten != null, () => Bind(beaten!.Id)),
            ("Force (F)", mine && d.ActionLeft && chest != null, () => Force(chest!.Id)),
            (spar ? "Give up (L)" : "Leave (L)", d.Result == null && (spar || onWayOut), spar ? GiveUp : Out),
        };
        float bw = (cw - 16) / 3;
        for (int i = 0; i < deeds.Length; i++)
            if (Ui.Button(new Rectangle(x + i % 3 * (bw + 8), y + i / 3 * 32, bw, 28), deeds[i].Label, deeds[i].Lit, 13)) deeds[i].Do();
        // The deeds take three to a row, rounded up; for example, 13 deeds give 5 rows, 5·32 + 10.
        y += (deeds.Length + 2) / 3 * 32 + 10;
        Log(d, new Rectangle(x, y, cw, h - y - 12));
    }

    /// <summary>The server's log with the screen's own notes where they came, then what just happened;
    /// the newest at the bottom, and the wheel scrolls back.</summary>
    private void Log(DelveInfo d, Rectangle r)
    {
        var lines = new List<(string Text, Color C)>();
        int n = 0;
        for (int i = 0; i < d.Log.Length; i++)
        {
            // Notes anchored at or before line i go ahead of it.
            for (; n < _notes.Count && _notes[n].At <= i; n++) lines.Add((_notes[n].Text, Theme.Accent));
            lines.Add((d.Log[i], Theme.Ink));
        }
        foreach (var e in d.Events)
            if (e.Text is { Length: > 0 } t && !d.Log.Contains(t)) lines.Add((t, Theme.Gold));
        // Notes anchored at or beyond the log's end come last, after the events.
        for (; n < _notes.Count; n++) lines.Add((_notes[n].Text, Theme.Accent));

        // Heights are measured without drawing, so the total is known before anything is placed.
        var heights = lines.Select(l => Ui.Wrapped(l.Text, 0, 0, r.Width, 14, l.C, false)).ToList();
        float total = heights.Sum();
        if (CheckCollisionPointRec(In.Mouse, r)) _scroll += GetMouseWheelMove() * 40;
        // The scroll counts up from the newest line, between 0 and the overhang.
        _scroll = Math.Clamp(_scroll, 0, MathF.Max(0, total - r.Height));
        BeginScissorMode((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        // If the text fits, it starts at the top of the box. If it overhangs, the start moves up
        // so the newest line sits at the bottom, and the scroll brings older lines down into view.
        float y = r.Y + MathF.Min(0, r.Height - total) + _scroll;
        // Only lines that reach into the box are drawn.
        for (int i = 0; i < lines.Count; y += heights[i], i++)
            if (y + heights[i] > r.Y && y < r.Y + r.Height) Ui.Wrapped(lines[i].Text, r.X, y, r.Width, 14, lines[i].C);
        EndScissorMode();
    }
}
