using System.IO.Compression;
using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;

namespace Solreren.Client.Screens;

/// <summary>the world as the player knows it</summary>
public sealed class WorldMapWindow
{
    // the geography: what the player knows of the ground
    private static readonly Color Parchment = new(222, 205, 166, 255);
    private static readonly Color Ink = new(62, 44, 30, 255);
    private static readonly Color InkDim = new(110, 88, 64, 255);
    private static readonly Color Red = new(150, 44, 36, 255);

    /// <summary>what the ground is in the world's own language</summary>
    private static readonly Color[] Land =
    [
        new(62, 92, 112, 255), new(82, 116, 134, 255),   // deep water, water
        new(112, 146, 156, 255),                          // ice
        new(214, 196, 148, 255),                          // sand
        new(176, 178, 110, 255),                          // scrub
        new(150, 170, 98, 255),                           // grass
        new(96, 128, 78, 255), new(70, 104, 64, 255),     // woods
        new(66, 112, 70, 255),                            // marsh
        new(190, 176, 104, 255), new(222, 198, 140, 255), // badlands
        new(186, 132, 96, 255),                           // drylands
        new(156, 146, 104, 255),                          // rock
        new(136, 122, 104, 255), new(196, 192, 186, 255), // highlands
        new(104, 116, 86, 255), new(100, 124, 98, 255),   // grove, grove edge
        new(176, 178, 162, 255), new(226, 232, 234, 255), // ash, snow
        new(112, 84, 78, 255),  new(150, 132, 186, 255),  // blight, crystal
        new(120, 108, 116, 255), new(96, 132, 150, 255),  // tar, kelp
        new(120, 110, 100, 255), new(132, 104, 140, 255), // silt, bloom
        new(124, 156, 176, 255), new(156, 82, 60, 255),   // mist, heat
        new(60, 80, 104, 255), new(70, 64, 60, 255),      // trench, vent
        new(30, 24, 34, 255),                             // adamant
    ];

    private readonly App _app;
    public bool Open;
    private bool _deep;
    private bool _asked;
    private bool _justOpened;
    private WorldMapInfo? _map;
    private byte[] _cells = [];
    private Texture2D _tex;
    private bool _hasTex;
    /// <summary>look-at point in reaches</summary>
    private float _cx, _cy;
    private float _zoom = -1f;            // -1: fit, settled properly once the map is seen
    private float _reach;
    private Vector2 _drag;
    private bool _dragging;
    private float _chartScroll;

    private readonly List<(string Text, Vector2 At, float Size, Color C)> _labels = [];

    public WorldMapWindow(App app) { _app = app; }

    public void Toggle()
    {
        if (Open) { Open = false; return; }
        Open = true;
        _justOpened = true;
        _chartScroll = 0;
        Ask();
    }

    private void Ask()
    {
        _asked = true;
        _app.Send(new WorldMapAsk(_deep));
    }

    public void Take(WorldMapInfo m)
    {
        // Refit only when the grid's width or the surface/deep choice changes; a fresh copy of the
        // same map keeps the player's view and zoom.
        var newWorld = _map == null || _map.W != m.W || _map.Deep != m.Deep;
        _map = m;
        _asked = false;
        try
        {
            // Cells arrive as base64 of gzip, one byte per square, row by row.
            using var ms = new MemoryStream(Convert.FromBase64String(m.Cells));
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var o = new MemoryStream();
            gz.CopyTo(o);
            _cells = o.ToArray();
        }
        catch { _cells = new byte[m.W * m.H]; }
        // A short payload is padded with zeros (unknown), so y * W + x never reads past the end.
        if (_cells.Length < m.W * m.H) Array.Resize(ref _cells, m.W * m.H);
        Paint();
        _reach = Reach(m);
        if (newWorld || _zoom < 0)
        {
            _zoom = -1;          // refit
            if (m.HereX >= 0)
            {
                // HereX and HereY count in finer units, Scale of them to a square: with Scale 4,
                // HereX 40 is square 10.
                _cx = m.HereX / (float)m.Scale;
                _cy = m.HereY / (float)m.Scale;
            }
            else
            {
                _cx = m.W / 2f;
                _cy = m.H / 2f;
            }
        }
    }

    /// <summary>how far, in reaches, the known land goes from where you stand</summary>
    private float Reach(WorldMapInfo m)
    {
        // No position known: measure from the middle of the map instead.
        var hx = m.HereX >= 0 ? m.HereX / (float)m.Scale : m.W / 2f;
        var hy = m.HereY >= 0 ? m.HereY / (float)m.Scale : m.H / 2f;
        float r = 0;
        for (var y = 0; y < m.H; y++)
            for (var x = 0; x < m.W; x++)
                if (_cells[y * m.W + x] != 0)
                {
                    // the world is a ring: east and west meet, so measure around it
                    var dxw = MathF.Abs(x - hx);
                    // Example: W 100, standing at x 5, known land at x 95 is 10 squares away, not
                    // 90.
                    dxw = MathF.Min(dxw, m.W - dxw);
                    // The larger of the two distances, so the reach is a square around you, not a
                    // circle. Nothing known gives 0.
                    r = MathF.Max(r, MathF.Max(dxw, MathF.Abs(y - hy)));
                }
        return r;
    }

    /// <summary>
    /// t = 0 gives a and t = 1 gives b. The result is always opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, float t) => new(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t), (byte)255);

    /// <summary>
    /// The same square always gets the same value, from 0 to 1 in steps of 1/1023, so the speckle
    /// is the same on every repaint.
    /// </summary>
    private static float Hash(int x, int y)
    {
        var h = x * 374761393 + y * 668265263;
        h = (h ^ (h >>> 13)) * 1274126177;
        return ((uint)((h ^ (h >>> 16)) & 1023)) / 1023f;
    }

    /// <summary>
    /// Value noise: corner values on a lattice of cell squares, blended with smoothstep. Example:
    /// cell 24, x 30 is lattice 1, fx 0.25, smoothed to 0.156.
    /// </summary>
    private static float Noise(int x, int y, int cell)
    {
        var cx = x / cell;
        var cy = y / cell;
        float fx = (x % cell) / (float)cell, fy = (y % cell) / (float)cell;
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        float a = Hash(cx, cy), b = Hash(cx + 1, cy), c = Hash(cx, cy + 1), d = Hash(cx + 1, cy + 1);
        // The bilinear blend of the four corners, written out.
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
    }

    /// <summary>turn the known squares into pixels: parchment everywhere, ink on the edge of the known</summary>
    private void Paint()
    {
        var m = _map!;
        // the world wraps east to west and the deep comes up again beyond the bottom,
        // so a reach off the edge is still real ground: wrap it rather than read it as
        // being beyond the world
        bool Known(int x, int y) => (uint)y < (uint)m.H
            && _cells[y * m.W + ((x % m.W) + m.W) % m.W] != 0;
        var px = new Color[m.W * m.H];
        // where the ground stops being known
        for (var y = 0; y < m.H; y++)
            for (var x = 0; x < m.W; x++)
            {
                var c = _cells[y * m.W + x];
                // the parchment is drawn from noise, not as one flat colour
                var n = Noise(x, y, 24) * 0.55f + Noise(x, y, 6) * 0.3f + Hash(x, y) * 0.15f;
                var parch = Mix(Parchment, new Color(196, 176, 134, 255), n * 0.45f);
                if (c == 0)
                {
                    px[y * m.W + x] = parch;
                    continue;
                }
                // The low five bits hold terrain + 1, and bits 32, 64 and 128 are flags. An id
                // outside Land falls back to Parchment.
                var id = (c & 31) - 1;          // terrain 0 has none
                var col = (uint)id < (uint)Land.Length ? Land[id] : Parchment;
                // the painted colours are bright; keep them to the map's palette
                col = Mix(col, parch, 0.28f);
                // what it has become: water is blue, ruin dark and warm, blight red
                if ((c & 32) != 0 && id > 2 && id != 22) col = Mix(col, new Color(58, 98, 140, 255), 0.65f);
                if ((c & 64) != 0 && id > 2) col = Mix(col, new Color(120, 86, 56, 255), 0.2f);
                if ((c & 128) != 0) col = Mix(col, Red, 0.55f);
                // darken where it meets the unknown, so the known shape reads as a shape
                if (!Known(x - 1, y) || !Known(x + 1, y) || !Known(x, y - 1) || !Known(x, y + 1))
                    col = Mix(col, Ink, 0.35f);
                px[y * m.W + x] = col;
            }
        // Remake the texture only when the grid size changes; UpdateTexture needs exactly W*H
        // pixels.
        if (_hasTex && (_tex.Width != m.W || _tex.Height != m.H))
        {
            Raylib.UnloadTexture(_tex);
            _hasTex = false;
        }
        if (!_hasTex)
        {
            var img = Raylib.GenImageColor(m.W, m.H, Parchment);
            _tex = Raylib.LoadTextureFromImage(img);
            Raylib.UnloadImage(img);
            Raylib.SetTextureFilter(_tex, TextureFilter.Bilinear);
            _hasTex = true;
        }
        Raylib.UpdateTexture(_tex, px);
    }

    /// <summary>
    /// True when the window used the key. While it is open every key counts as used.
    /// </summary>
    public bool Keys()
    {
        if (!Open) return false;
        if (In.Pressed(KeyboardKey.Escape) || In.Pressed(KeyboardKey.O)) { Open = false; return true; }
        if (In.Pressed(KeyboardKey.D) || In.Pressed(KeyboardKey.Tab))
        {
            _deep = !_deep;
            // -1 asks Draw to fit the zoom again once the new map is seen.
            _zoom = -1;
            Ask();
            return true;
        }
        // home: back to where you stand
        if (In.Pressed(KeyboardKey.Home))
        {
            var m = _map;
            // A missing map makes the comparison false, so Home does nothing until there is one.
            if (m?.HereX >= 0) { _cx = m.HereX / (float)m.Scale; _cy = m.HereY / (float)m.Scale; return true; }
        }
        // Not clamped here; Draw clamps it. While _zoom is still -1 these keep it negative, so the
        // fit still happens.
        if (In.Pressed(KeyboardKey.Equal) || In.Pressed(KeyboardKey.KpAdd)) { _zoom *= 1.5f; return true; }
        if (In.Pressed(KeyboardKey.Minus) || In.Pressed(KeyboardKey.KpSubtract)) { _zoom /= 1.5f; return true; }
        return true;        // a map is modal: nothing else takes the key
    }

    // -------------------------------------------------------------------------
    public void Draw(int W, int H)
    {
        if (!Open) return;
        // The click that opened the window must not count as a click outside it, which would close
        // it again.
        var click = In.Click && !_justOpened;
        _justOpened = false;
        Raylib.DrawRectangle(0, 0, W, H, new Color(0, 0, 0, 190));

        const float side = 300;
        var frame = new Rectangle(30, 56, W - 60 - side - 14, H - 86);
        var info = new Rectangle(frame.X + frame.Width + 14, frame.Y, side, frame.Height);
        Ui.TextCentered(_deep ? "The deep, as you know it" : "The world, as you know it",
            frame.X + frame.Width / 2f, 18, 24, Theme.Gold);
        Ui.Panel(info);
        Raylib.DrawRectangleRec(frame, Parchment);

        if (_map == null || !_hasTex)
        {
            Ui.TextCentered(_asked ? "Unrolling the map…" : "No map yet.", frame.X + frame.Width / 2f,
                frame.Y + frame.Height / 2f - 10, 20, Ink);
            Ui.MouseTaken = true;
            return;
        }
        var m = _map;
        // Pixels per square at which the whole map fits the frame.
        var fitZoom = MathF.Min(frame.Width / m.W, frame.Height / m.H);
        var maxZoom = MathF.Max(fitZoom * 24, 28f * m.Scale);     // a square to a reach is nearly a mile
        if (_zoom < 0)
            _zoom = _reach > 0 ? MathF.Min(frame.Width, frame.Height) / (2.6f * (_reach + 1)) : fitZoom * 3;
        _zoom = Math.Clamp(_zoom, fitZoom, maxZoom);

        // ---- wheel: zoom about the mouse, so what is under it stays under it
        var over = Raylib.CheckCollisionPointRec(In.Mouse, frame);
        var wheel = Raylib.GetMouseWheelMove();
        if (over && wheel != 0)
        {
            var before = ToMap(In.Mouse, frame);
            _zoom = Math.Clamp(_zoom * MathF.Pow(1.18f, wheel), fitZoom, maxZoom);
            var after = ToMap(In.Mouse, frame);
            // Move the look-at point by the drift, so the square under the mouse stays under it.
            _cx += before.X - after.X;
            _cy += before.Y - after.Y;
        }
        // ---- drag: move the look-at point
        if (over && In.Click) { _dragging = true; _drag = In.Mouse; }
        var dragged = false;
        if (_dragging)
        {
            // A drag lasts until the button is released, even if the mouse leaves the frame.
            if (!Raylib.IsMouseButtonDown(MouseButton.Left)) _dragging = false;
            else
            {
                var d = In.Mouse - _drag;
                // Pixels over zoom gives squares.
                if (d.LengthSquared() > 0) { _cx -= d.X / _zoom; _cy -= d.Y / _zoom; _drag = In.Mouse; dragged = true; }
            }
        }
        // a WORLD wraps to itself east and west; a deep only up and down
        _cx = (_cx % m.W + m.W) % m.W;
        // Half the frame's height, in squares.
        var across = frame.Height / 2f / _zoom;
        // a deep's map is copies of itself below and above, forever; look past the
        // copies and every hillside turns into a star, so keep the view inside the world
        _cy = across * 2 >= m.H ? m.H / 2f : Math.Clamp(_cy, across, m.H - across);

        Raylib.BeginScissorMode((int)frame.X, (int)frame.Y, (int)frame.Width, (int)frame.Height);
        var ox = frame.X + frame.Width / 2f - _cx * _zoom;
        var oy = frame.Y + frame.Height / 2f - _cy * _zoom;
        var span = m.W * _zoom;
        // the world wraps east and west, so draw it three times
        for (var k = -1; k <= 1; k++)
        {
            var at = ox + k * span;
            // Skip a copy that lies wholly outside the frame.
            if (at > frame.X + frame.Width || at + span < frame.X) continue;
            Raylib.DrawTexturePro(_tex, new Rectangle(0, 0, m.W, m.H),
                new Rectangle(at, oy, span, m.H * _zoom), Vector2.Zero, 0, Color.White);
        }

        // ---- the places, and whatever the cursor is over
        string? tip = null;
        // Screen pixels per unit of the towns' coordinates.
        var detail = _zoom / m.Scale;
        float ScrYOf(float wy) => oy + wy / m.Scale * _zoom;
        IEnumerable<Vector2> Copies(float wx, float wy)
        {
            // the place's nearest screen x, in whichever copy of the world it is in
            var sx = ox + wx / m.Scale * _zoom;
            for (var k = -1; k <= 1; k++)
            {
                var x = sx + k * span;
                if (x >= frame.X - 60 && x <= frame.X + frame.Width + 60)
                    yield return new(x, ScrYOf(wy));
            }
        }
        // the names of the places, put where they do not land on one another.
        // A name that cannot be placed is left out.
        var placed = new List<Rectangle>();
        // First come, first placed; towns are sorted largest first, so the larger names win.
        bool Place(Rectangle r)
        {
            foreach (var q in placed) if (Raylib.CheckCollisionRecs(q, r)) return false;
            placed.Add(r);
            return true;
        }
        var towns = m.Towns.OrderByDescending(t => t.Size).ToList();
        var drawn = new List<(Vector2 At, MapTown T, float S)>();
        foreach (var t in towns)
        {
            // the smaller the place, the nearer you must look to see it
            if (t.Size == 1 && detail < 3.5f) continue;
            if (t.Size == 2 && detail < 2.2f) continue;
            if (t.Size == 3 && detail < 0.6f) continue;
            foreach (var p in Copies(t.X, t.Y))
            {
                var size = t.Size switch { 4 => 5.5f, 3 => 4.2f, 2 => 3.2f, _ => 2.2f };
                drawn.Add((p, t, size));
                // near enough that a name lands with its place
                if (t.Size != 4 && !(t.Size == 3 && detail >= 1.6f)
                    && !(t.Size == 2 && detail >= 4) && detail < 7) continue;
                var fs = t.Size >= 3 ? 15 : 13;
                var nm = Ui.Measure(t.Name, fs);
                var nameAt = new Rectangle(p.X - nm.X / 2 - 2, p.Y + size + 1, nm.X + 4, nm.Y + 2);
                // the crown's seat is worth a small line above its name when there is room
                var hasRealm = t.Realm.Length > 0 && detail >= 0.35f;
                var rSize = hasRealm ? Ui.Measure(t.Realm.ToUpperInvariant(), 12f) : default;
                var realmAt = new Rectangle(p.X - rSize.X / 2 - 2, p.Y - size - 17, rSize.X + 4, 15);
                // The name must fit first; the realm line is dropped on its own if it collides.
                if (!Place(nameAt)) continue;
                if (hasRealm && Place(realmAt))
                    _labels.Add((t.Realm.ToUpperInvariant(), new(p.X - rSize.X / 2, p.Y - size - 16), 12f, Red));
                _labels.Add((t.Name, new(p.X - nm.X / 2, p.Y + size + 2), fs, t.Heard ? InkDim : Ink));
            }
        }
        // Reversed, so the larger places are drawn last, over the smaller ones.
        foreach (var (p, t, size) in drawn.AsEnumerable().Reverse())
        {
            if (t.Size == 4 && t.Heard)
            {
                // a crown's seat you have only heard of: a hollow square
                Raylib.DrawRectanglePro(new Rectangle(p.X, p.Y, size * 2, size * 2), new Vector2(size, size), 45, InkDim);
                Raylib.DrawRectanglePro(new Rectangle(p.X, p.Y, size * 1.5f, size * 1.5f),
                    new Vector2(size * .75f, size * .75f), 45, Parchment);
            }
            else if (t.Size == 4)
            {
                // a seat of a crown
                Raylib.DrawRectanglePro(new Rectangle(p.X, p.Y, size * 2, size * 2), new Vector2(size, size), 45, Ink);
                Raylib.DrawRectanglePro(new Rectangle(p.X, p.Y, size * 1.1f, size * 1.1f),
                    new Vector2(size * .55f, size * .55f), 45, Theme.Gold);
            }
            else if (t.Heard)
            {
                Raylib.DrawCircleLinesV(p, size, InkDim);
                Raylib.DrawCircleLinesV(p, size - .6f, InkDim);
            }
            else
            {
                Raylib.DrawCircleV(p, size, Ink);
                Raylib.DrawCircleV(p, size - 1.2f, t.Port ? new(170, 200, 220, 255) : new(236, 222, 190, 255));
            }
            // A later match overwrites the tip: a larger town beats a smaller one, lost places
            // beat towns, and you beat everything.
            if (over && Vector2.Distance(In.Mouse, p) <= size + 4)
                tip = t.Name + (t.Realm.Length > 0 ? "\nthe seat of the " + t.Realm : "")
                    + (t.Port ? "\na port" : "") + (t.Heard ? "\n(you know of it, but have never been there)" : "");
        }
        // the names, on top of the marks
        foreach (var (s, p, size, c) in _labels)
        {
            Ui.Text(s, p.X + 1, p.Y + 1, size, new Color(236, 222, 190, 200));
            Ui.Text(s, p.X, p.Y, size, c);
        }
        _labels.Clear();
        // the lost places, marked with an X
        foreach (var lost in m.Lost)
        {
            foreach (var p in Copies(lost.X, lost.Y))
            {
                var mark = lost.Plundered ? InkDim : Red;
                Raylib.DrawLineEx(p - new Vector2(6, 6), p + new Vector2(6, 6), 2.6f, mark);
                Raylib.DrawLineEx(p - new Vector2(6, -6), p + new Vector2(6, -6), 2.6f, mark);
                if (_zoom / m.Scale >= .8f)
                {
                    var nm = Ui.Measure(lost.Name, 13);
                    Ui.Text(lost.Name, p.X - nm.X / 2, p.Y + 8, 13, mark);
                }
                if (over && Vector2.Distance(In.Mouse, p) <= 9)
                    tip = lost.Name + "\n" + lost.Text + (lost.Plundered ? "\n(stripped already)" : "\n(nobody has stripped it yet)");
            }
        }
        // and you, if you have found yourself
        if (m.HereX >= 0)
        {
            foreach (var p in Copies(m.HereX, m.HereY))
            {
                var r = 9 + 3 * MathF.Sin((float)Raylib.GetTime() * 4);
                Raylib.DrawCircleLinesV(p, r, Red);
                Raylib.DrawCircleLinesV(p, r + 1, Red);
                Raylib.DrawCircleV(p, 2.5f, Red);
                if (over && Vector2.Distance(In.Mouse, p) <= 10) tip = "You are here: " + m.HereName;
            }
        }
        if ((m.Deep ? m.DeepKnown : m.Known) == 0)
            Ui.TextCentered(m.Deep ? "You know nothing of the deep: nobody has shown you the way down."
                : "You know nothing of the world.", frame.X + frame.Width / 2f, frame.Y + frame.Height / 2f - 10, 20, InkDim);
        Raylib.EndScissorMode();
        Raylib.DrawRectangleLinesEx(frame, 3, Ink);

        // ---- compass
        var cc = new Vector2(frame.X + 44, frame.Y + frame.Height - 46);
        Raylib.DrawTriangle(cc + new Vector2(0, -26), cc + new Vector2(-6, 0), cc + new Vector2(6, 0), Ink);
        Raylib.DrawTriangle(cc + new Vector2(0, 26), cc + new Vector2(6, 0), cc + new Vector2(-6, 0), InkDim);
        Ui.TextCentered("N", cc.X, cc.Y - 44, 16, Ink);

        // ---- the side: what you know
        float y = info.Y + 14, x = info.X + 16, w = info.Width - 32;
        // Guard: Of of zero gives 0%.
        var pct = m.Of > 0 ? (int)Math.Round(100.0 * m.Known / m.Of) : 0;
        if (m.HereName.Length > 0) y += Ui.Wrapped("You: " + m.HereName, x, y, w, 16, Theme.Ink, true) + 8;
        Ui.Text($"The surface: {m.Known:N0} of {m.Of:N0} reaches ({pct}%)", x, y, 15, Theme.Dim); y += 20;
        Ui.Text(m.DeepKnown > 0 ? $"The deep: {m.DeepKnown:N0} reaches" : "The deep: nothing", x, y, 15, Theme.Dim); y += 26;
        if (m.Note != null) y += Ui.Wrapped(m.Note, x, y, w, 14, Theme.Faint, true) + 8;
        if (Ui.Button(new Rectangle(x, y, w / 2 - 4, 30), "Surface", _deep, 16f)) { _deep = false; _zoom = -1; Ask(); }
        if (Ui.Button(new Rectangle(x + w / 2 + 4, y, w / 2 - 4, 30), "The deep", !_deep, 16f)) { _deep = true; _zoom = -1; Ask(); }
        y += 42;
        void Legend(string what, Action<Vector2> mark)
        {
            var cp = new Vector2(x + 8, y + 8);
            mark(cp);
            Ui.Text(what, x + 24, y, 14, Theme.Dim);
            y += 20;
        }
        Legend("a crown's seat", p => Raylib.DrawRectanglePro(new Rectangle(p.X, p.Y, 10, 10), new Vector2(5, 5), 45, Theme.Gold));
        Legend("a town; blue, a port", p => Raylib.DrawCircleV(p, 4, new(236, 222, 190, 255)));
        Legend("hollow: heard of, never seen", p => Raylib.DrawCircleLinesV(p, 4, new(236, 222, 190, 255)));
        Legend("a lost place (grey: stripped)", p => { Raylib.DrawLineEx(p - new Vector2(5, 5), p + new Vector2(5, 5), 2.4f, Theme.Bad); Raylib.DrawLineEx(p - new Vector2(5, -5), p + new Vector2(5, -5), 2.4f, Theme.Bad); });
        Legend("where you are", p => Raylib.DrawCircleLinesV(p, 6, Theme.Bad));
        Legend("red lines: the crowns' borders", p => Raylib.DrawLineEx(p - new Vector2(6, 0), p + new Vector2(6, 0), 2.4f, new(190, 70, 60, 255)));
        y += 8;
        Ui.Text(m.Charts.Length > 0 ? $"Your charts ({m.Charts.Length})" : "You carry no charts.", x, y, 17, Theme.Gold); y += 24;
        var listBox = new Rectangle(x, y, w, info.Y + info.Height - y - 40);
        if (Raylib.CheckCollisionPointRec(In.Mouse, listBox) && wheel != 0) _chartScroll = Math.Max(0, _chartScroll - wheel * 30);
        Raylib.BeginScissorMode((int)listBox.X, (int)listBox.Y, (int)listBox.Width, (int)listBox.Height);
        var chartY = listBox.Y - _chartScroll;
        foreach (var ch in m.Charts)
        {
            var how = ch.How switch { "survey" => "your survey", "stolen" => "stolen", _ => "bought" };
            var used = Ui.Wrapped(ch.Name, x, chartY, w, 14, Theme.Ink, true);
            chartY += used + 2;
            Ui.Text($"{ch.Tiles} reaches · {how} · {ch.Day}", x, chartY, 12, Theme.Faint);
            chartY += 20;
        }
        Raylib.EndScissorMode();
        // Once the list's end rises above the box's bottom, pull the scroll back. Example: 300 px
        // of charts, a 200 px box, scroll 150 becomes 100.
        if (chartY - listBox.Y < listBox.Height) _chartScroll = Math.Max(0, Math.Min(_chartScroll, chartY + _chartScroll - listBox.Y - listBox.Height));
        Ui.Text("Wheel: zoom · drag: look about · Home: you · D: surface/deep · O or Esc: close", frame.X, frame.Y + frame.Height + 8, 14, Theme.Faint);

        // ---- tip
        if (tip != null && !dragged)
        {
            var lines = tip.Split('\n');
            var tw = lines.Max(l => Ui.Measure(l, 15).X) + 16;
            var th = lines.Length * 19 + 10;
            // Keep the tip 4 px inside the screen's right and bottom edges.
            var tx = Math.Min(In.Mouse.X + 16, W - tw - 4);
            var ty = Math.Min(In.Mouse.Y + 16, H - th - 4);
            Raylib.DrawRectangleRec(new Rectangle(tx, ty, tw, th), new(28, 24, 20, 240));
            Raylib.DrawRectangleLinesEx(new Rectangle(tx, ty, tw, th), 1, Theme.PanelEdge);
            for (var i = 0; i < lines.Length; i++)
                Ui.Text(lines[i], tx + 8, ty + 5 + i * 19, 15, i == 0 ? Theme.Gold : Theme.Ink);
        }
        // A click on neither the map nor the side panel closes the window.
        if (click && !over && !Raylib.CheckCollisionPointRec(In.Mouse, info)) Open = false;
        Ui.MouseTaken = true;
    }

    /// <summary>the world coordinate under a screen point</summary>
    private Vector2 ToMap(Vector2 screen, Rectangle frame)
        => new(_cx + (screen.X - (frame.X + frame.Width / 2)) / _zoom,
               _cy + (screen.Y - (frame.Y + frame.Height / 2)) / _zoom);
}
