using System.Numerics;
using Raylib_cs;
using Solreren.Protocol;
using static Raylib_cs.Raylib;
using static Raylib_cs.Rlgl;

namespace Solreren.Client.Render;

// The torches are drawn as flames: a soft wide glow, the body of the flame and a hot
// core above it. Embers rise off each flame and drift away, dust drifts through the
// light, mist lies low in the dark places, and a few dormant eyes open and close on
// their own.
public static class DarkFx
{
    // The glow is a gradient made once and drawn as a soft round billboard.
    static Texture2D _glow;
    /// <summary>
    /// Draw and Vignette both call Make, so this guard keeps the glow texture to a single load.
    /// </summary>
    static bool _made;
    static float _last;
    static void Make()
    {
        if (_made) return;
        var img = GenImageGradientRadial(64, 64, 0f,
            new Color(255, 255, 255, 255), new Color(255, 255, 255, 0));
        _glow = LoadTextureFromImage(img);
        UnloadImage(img);
        SetTextureFilter(_glow, TextureFilter.Bilinear);
        _made = true;
    }

    // The stands the lamps burn on: a torch's bracket, a brazier's bowl, a campfire's
    // sticks and a lantern's post. A carried lamp has no stand; its tile stays bare.
    public static void Fixtures(DelveInfo d)
    {
        foreach (var l in Lighting.Lamps)
        {
            if (l.Who >= 0) continue; // carried
            switch (l.Kind)
            {
                case "torch":
                {
                    var f = Face(d, l);
                    Shapes.Box(f.X, 0.95f, f.Z, 0.08f, 0.08f, 0.08f, new Color(60, 56, 54, 255));
                    Shapes.Box(f.X, 0.98f, f.Z, 0.05f, 0.32f, 0.05f, new Color(84, 60, 40, 255));
                    break;
                }
                case "brazier":
                    DrawCylinder(new Vector3(l.X, 0, l.Z), 0.06f, 0.10f, 0.55f, 6, new Color(56, 52, 50, 255));
                    DrawCylinder(new Vector3(l.X, 0.55f, l.Z), 0.34f, 0.22f, 0.18f, 10, new Color(70, 62, 56, 255));
                    break;
                case "campfire":
                    // A heap of sticks with a logs' width at the base.
                    for (int k = 0; k < 4; k++)
                    {
                        var a = k * MathF.PI / 4;
                        Shapes.Box(
                            l.X + MathF.Cos(a) * 0.05f, 0.02f, l.Z + MathF.Sin(a) * 0.05f,
                            0.5f * MathF.Abs(MathF.Cos(a)) + 0.08f, 0.08f, 0.5f * MathF.Abs(MathF.Sin(a)) + 0.08f,
                            new Color(80, 56, 36, 255));
                    }
                    break;
                case "lantern":
                    DrawCylinder(new Vector3(l.X, 0, l.Z), 0.04f, 0.04f, 1.5f, 5, new Color(80, 60, 40, 255));
                    Shapes.Box(l.X, 1.45f, l.Z, 0.16f, 0.20f, 0.16f, new Color(90, 80, 60, 255));
                    break;
            }
        }
    }

    // Where a torch's bracket stands on its tile.
    static (float X, float Z) Face(DelveInfo d, Lighting.Lamp l) => (l.X, l.Z);

    // The lights themselves, drawn additively: each lamp's flame or glow, the embers
    // above them, the dust and the eyes, and last the mist.
    public static void Draw(DelveInfo d, Camera3D cam, IReadOnlyDictionary<int, Vector2> pos)
    {
        // Lighting off prints the raw maps; a flame there would be a light in the dark.
        if (!Lighting.On) return;
        Make();
        var t = (float)GetTime();
        // Clamped to 0..0.1 s, so the first frame (while _last is 0) or a stall does not fling
        // embers and dust.
        float dt = Math.Clamp(t - _last, 0f, 0.1f);
        _last = t;
        // rlgl batches geometry, so whatever was queued is flushed before the blend and depth
        // state change. Otherwise it would draw additively.
        DrawRenderBatchActive();

        // Glow is additive, but the block is opaque if it writes depth: a lamp, ember
        // or eye behind a wall would then hide both the wall and the light. Additive
        // mixing is order-independent, so depth testing stays and the glow still goes
        // behind rock.
        BeginBlendMode(BlendMode.Additive);
        DisableDepthMask();
        foreach (var l in Lighting.Lamps)
        {
            // Lamps on tiles not seen this frame are skipped, except carried lamps and torches,
            // which always draw.
            if (!(Lighting.SeenNow(d, (int)MathF.Floor(l.X), (int)MathF.Floor(l.Z)) ||
                  l.Who >= 0 || l.Kind == "torch"))
                continue;
            // The ratio of current to steady strength. For example, a torch at 1.38 over 1.15
            // gives 1.2, a flame 20% larger. The 0.01 floor guards the division.
            var breath = l.Strength / Math.Max(0.01f, BaseStrength(l.Kind));
            switch (l.Kind)
            {
                // This case must come before the plain "torch" case. Carried torches fall through
                // to that case.
                case "torch" when l.Who < 0:
                    // The world torch stands on its bracket and burns just above it.
                    Flame(cam, new Vector3(l.X, 1.32f, l.Z), .34f * breath, l.Colour, t, l.X + l.Z);
                    Spawn(new Vector3(l.X, 1.4f, l.Z), .08f);
                    break;
                case "torch":
                case "lantern":
                    // Only lanterns reach here with Who < 0, since world torches are taken above.
                    if (l.Who < 0)
                    {
                        // A standing lantern burns at the top of its post.
                        Flame(cam, new Vector3(l.X, 1.55f, l.Z), .3f * breath, l.Colour, t, l.X);
                        break;
                    }
                    {
                        // A carried lamp burns beside the one carrying it.
                        var at = new Vector3(l.X + .2f, l.Kind == "lantern" ? .95f : 1.35f, l.Z - .14f);
                        // Seeded by the carrier rather than the position, which moves with them.
                        Flame(cam, at, (l.Kind == "lantern" ? .28f : .4f) * breath, l.Colour, t, l.Who);
                        if (l.Kind == "torch") Spawn(at + new Vector3(0, .08f, 0), .05f);
                    }
                    break;
                case "brazier":
                    Flame(cam, new Vector3(l.X, .95f, l.Z), .62f * breath, l.Colour, t, l.X * 3 + l.Z);
                    Spawn(new Vector3(l.X, 1f, l.Z), .3f);
                    break;
                case "campfire":
                    Flame(cam, new Vector3(l.X, .35f, l.Z), .70f * breath, l.Colour, t, l.X * 3 + l.Z);
                    Spawn(new Vector3(l.X, .45f, l.Z), .4f);
                    break;
                case "fungus":
                    // Several caps in the flagstones, each a green glow of its own.
                    for (int k = 0; k < 7; k++)
                    {
                        // The caps are spread by steps of 2.399 rad, at radii 0.15, 0.37 or 0.59
                        // by k % 3. Each alpha breathes between 50 and 130.
                        float a = k * 2.399f + l.X, rr = 0.15f + (k % 3) * .22f;
                        var c = new Color((byte)60, (byte)230, (byte)170, (byte)(90 + 40 * MathF.Sin(t * 1.3f + k)));
                        DrawBillboard(cam, _glow, new Vector3(l.X + MathF.Cos(a) * rr, .06f, l.Z + MathF.Sin(a) * rr), .28f, c);
                    }
                    break;
                case "rune":
                {
                    // A marked floor: a ring of cool light that slowly pulses.
                    byte al = (byte)(120 + 80 * MathF.Sin(t * 1.7f + l.X));
                    DrawCircle3D(new Vector3(l.X, .02f, l.Z), .62f, Vector3.UnitX, 90,
                        new Color((byte)120, (byte)120, (byte)255, al));
                    DrawCircle3D(new Vector3(l.X, .02f, l.Z), .42f, Vector3.UnitX, 90,
                        new Color((byte)150, (byte)130, (byte)255, al));
                    DrawBillboard(cam, _glow, new Vector3(l.X, .10f, l.Z), .9f,
                        new Color((byte)90, (byte)90, (byte)255, (byte)(al / 3)));
                    break;
                }
                case "daylight":
                    // A shaft of pale light, its glows fading as they rise.
                    for (int k = 0; k < 5; k++)
                        DrawBillboard(cam, _glow, new Vector3(l.X, .4f + k * .55f, l.Z), 1.6f - k * .15f,
                            new Color((byte)120, (byte)130, (byte)150, (byte)(26 - k * 3)));
                    break;
                // Kinds not listed, such as "stair", draw nothing here.
                case "light" or "storm" or "fire": // a warm haze, no flame of their own
                    DrawBillboard(cam, _glow, new Vector3(l.X, .5f, l.Z), 2.6f, ToColor(l.Colour, .35f));
                    break;
            }
        }

        // Embers rise off each lit flame and drift away before fading.
        for (int i = _embers.Count - 1; i >= 0; i--)
        {
            var m = _embers[i];
            m.Life -= dt;
            if (m.Life <= 0) { _embers.RemoveAt(i); continue; }
            m.P += m.V * dt;
            m.V.X += MathF.Sin(t * 3 + i) * .2f * dt;
            // Mote is a struct, so the changed copy has to be written back.
            _embers[i] = m;
            // The fraction f runs from 1 to 0 over the ember's life. The size halves, the colour
            // cools from yellow to red, and the alpha fades out.
            float f = m.Life / m.Max;
            DrawBillboard(cam, _glow, m.P, m.Size * (.5f + .5f * f),
                new Color((byte)255, (byte)(120 + 80 * f), (byte)40, (byte)(220 * f)));
        }

        Dust(d, cam, dt, t);
        Eyes(d, cam, t);
        // The additive batch is flushed while depth writes are still off.
        DrawRenderBatchActive();
        EnableDepthMask();
        EndBlendMode();
        // Mist draws after the blend mode ends, so it uses normal alpha blending and handles its
        // own depth mask.
        Mist(d, cam, t);
    }

    // The strength each kind of lamp burns at when steady, so a flame breathes with
    // its lamp.
    static float BaseStrength(string kind) => kind switch
    {
        "torch" => 1.15f,
        "brazier" or "campfire" => 1.45f,
        "lantern" => 1.20f,
        "fungus" => .75f,
        "rune" => .65f,
        "daylight" => .95f,
        "stair" => .80f,
        _ => 1.90f,
    };

    /// <summary>
    /// Over-bright components above 1 are capped at 255. Alpha is not capped, so callers pass it
    /// below 1.
    /// </summary>
    static Color ToColor(Vector3 c, float a) => new((byte)Math.Min(255, c.X * 255),
        (byte)Math.Min(255, c.Y * 255), (byte)Math.Min(255, c.Z * 255), (byte)(a * 255));

    // A flame: a wide faint bloom, the body, a hot core above it and a bright point at
    // its heart, all on the glow texture and swaying with time.
    static void Flame(Camera3D cam, Vector3 p, float size, Vector3 colour, float t, float seed)
    {
        float dance = MathF.Sin(t * 9 + seed) * 0.025f;
        // The hot bed under the burning, drawn low and wide where the fire stands.
        DrawBillboard(cam, _glow, p + new Vector3(0, -0.02f, 0), size * 3.2f, ToColor(colour, 0.10f));
        // The body of the flame.
        DrawBillboard(cam, _glow, p + new Vector3(dance, 0.02f, 0), size * 1.2f, ToColor(colour, 0.75f));
        // The hot core, higher and smaller.
        DrawBillboard(cam, _glow, p + new Vector3(dance * 1.6f, size * 0.35f, 0), size * 0.8f,
            new Color(255, 200, 120, 200));
        // The point at its heart.
        DrawBillboard(cam, _glow, p + new Vector3(dance * 0.5f, -0.03f, 0), size * 0.5f,
            new Color(255, 245, 210, 230));
    }

    // Embers and dust motes, and the random they are scattered with.
    static readonly List<Mote> _embers = new();
    static readonly List<Mote> _dust = new();
    /// <summary>
    /// With a fixed seed, the scatter is the same on every run.
    /// </summary>
    static readonly Random _rng = new(1977);

    static void Spawn(Vector3 at, float spread)
    {
        // The total is capped at 220. Each lamp has a 12% chance per frame, so the ember rate
        // follows the frame rate.
        if (_embers.Count > 220 || _rng.NextDouble() > 0.12) return;
        float life = .8f + (float)_rng.NextDouble() * 1.2f;
        _embers.Add(new Mote
        {
            P = at + new Vector3((float)(_rng.NextDouble() - .5) * spread, 0,
                                  (float)(_rng.NextDouble() - .5) * spread),
            V = new Vector3((float)(_rng.NextDouble() - .5) * .2f, .5f + (float)_rng.NextDouble() * .5f,
                            (float)(_rng.NextDouble() - .5) * .2f),
            Life = life, Max = life, Size = .04f + (float)_rng.NextDouble() * .03f,
        });
    }

    // Drifting dust motes: the light-shafts you would see in a real cave or a cellar.
    static void Dust(DelveInfo d, Camera3D cam, float dt, float t)
    {
        if (d.Ambient == "night") return; // open air has no haze in it
        // The pool is topped up to 70 each frame, in a 16 × 12 box around the camera target,
        // between 0.2 and 2.0 high.
        while (_dust.Count < 70)
        {
            Vector3 c = cam.Target;
            _dust.Add(new Mote
            {
                P = new Vector3(c.X + (float)(_rng.NextDouble() - .5) * 16, .2f + (float)_rng.NextDouble() * 1.8f,
                                c.Z + (float)(_rng.NextDouble() - .5) * 12),
                V = new Vector3((float)(_rng.NextDouble() - .5) * .05f, (float)(_rng.NextDouble() - .5) * .03f,
                                (float)(_rng.NextDouble() - .5) * .05f),
                Life = 6 + (float)_rng.NextDouble() * 8, Max = 14, Size = .025f,
            });
        }
        for (int i = _dust.Count - 1; i >= 0; i--)
        {
            var m = _dust[i];
            m.Life -= dt;
            // Motes past 11 units from the target are dropped, and the top-up refills them near
            // the view.
            if (m.Life <= 0 || Vector2.Distance(new Vector2(m.P.X, m.P.Z),
                                                new Vector2(cam.Target.X, cam.Target.Z)) > 11)
            { _dust.RemoveAt(i); continue; }
            m.P += m.V * dt + new Vector3(MathF.Sin(t * .4f + i) * .01f * dt, 0f, 0f);
            _dust[i] = m;
            // A mote takes the tint of the light it is passing through: dust turns green
            // under the fungus and red under the magma, and stays dark in real black.
            var tint = Lighting.TintAt(m.P.X, m.P.Z, m.P.Y);
            int lum = (tint.R + tint.G + tint.B) / 3;
            // In darkness a mote stays alive but is not drawn.
            if (lum < 40) continue;
            // For example, lum 140 with over 1 s of life gives an alpha of 80. The alpha fades
            // over the mote's last second and never exceeds 120.
            byte a = (byte)Math.Min(120, (lum - 40) * Math.Min(1f, m.Life) * .8f);
            DrawBillboard(cam, _glow, m.P, m.Size * 2, new Color(tint.R, tint.G, tint.B, a));
        }
    }

    // A few eyes: two points of light at a dormant hunter, blinking from time to time.
    static void Eyes(DelveInfo d, Camera3D cam, float t)
    {
        // Eyes holds flat x,z pairs. A trailing odd value is ignored.
        if (d.Eyes == null || d.Eyes.Length < 2) return;
        // The camera's right vector keeps the two eyes side by side on screen from any angle.
        var right = Vector3.Normalize(Vector3.Cross(cam.Target - cam.Position, cam.Up));
        for (int k = 0; k + 1 < d.Eyes.Length; k += 2)
        {
            int cx = d.Eyes[k], cz = d.Eyes[k + 1];
            // Each pair has its own breathing and its own blink.
            float seed = cx * 13.7f + cz * 7.3f;
            // The sine tops 0.96 about 9% of each 9 s cycle, so each pair shuts for roughly 0.8 s.
            if (MathF.Sin(t * 0.7f + seed) > 0.96f) continue; // closed for a moment
            float height = 0.55f + (seed % 0.5f);
            // The colour is chosen by (cx + cz) % 3, so neighbouring cells differ.
            var colour = (cx + cz) % 3 == 0 ? new Color(255, 70, 50, 230)
                       : (cx + cz) % 3 == 1 ? new Color(255, 200, 60, 220)
                       : new Color(160, 255, 90, 210);
            var at = new Vector3(cx + 0.5f, height, cz + 0.5f);
            foreach (float side in new[] { -0.06f, 0.06f })
            {
                var p = at + right * side;
                DrawBillboard(cam, _glow, p, 0.12f, colour);
                DrawBillboard(cam, _glow, p, 0.05f, new Color(255, 255, 230, 255));
            }
        }
    }

    // Ground mist in the caverns and at night: slow, low tendrils.
    static void Mist(DelveInfo d, Camera3D cam, float t)
    {
        // Night counts here, unlike Dust, which skips night.
        bool indoors = d.Ambient is "cave" or "crypt" or "sewer" or "cellar" or "night";
        if (!indoors) return;
        var c = cam.Target;
        DisableDepthMask(); // soft and drifting; it never hides anything it sits behind
        for (int k = 0; k < 14; k++)
        {
            float a = k * 2.399f, rr = 1.5f + (k % 5) * 1.6f;
            float mx = c.X + MathF.Cos(a + t * .03f) * rr + MathF.Sin(t * .07f + k) * .8f;
            float mz = c.Z + MathF.Sin(a + t * .03f) * rr;
            // Mist takes the colour of the light under it, so the sewer reads green and
            // the vault's stair reads red instead of grey in a dark hall.
            var tint = Lighting.TintAt(mx, mz, .2f);
            byte al = (byte)(d.Ambient == "night" ? 20 : 26);
            DrawBillboard(cam, _glow, new Vector3(mx, .18f, mz), 3.2f,
                new Color((byte)Math.Min(255, 90 + tint.R / 3), (byte)Math.Min(255, 96 + tint.G / 3),
                          (byte)Math.Min(255, 104 + tint.B / 3), al));
        }
        // The mist batch is flushed before depth writes come back on.
        DrawRenderBatchActive();
        EnableDepthMask();
    }

    // The edges of the view darken, and while `hurt` is up they pulse red.
    public static void Vignette(float hurt)
    {
        // With lighting off you can see everything, so there is no dark to frame.
        if (!Lighting.On) return;
        Make();
        int w = GetScreenWidth(), h = GetScreenHeight();
        // Fading black along each edge, and nothing over the middle of the screen.
        DrawRectangleGradientV(0, 0, w, h / 4, new Color(0, 0, 0, 150), new Color(0, 0, 0, 0));
        // The bottom band is darker (170) than the other edges (150).
        DrawRectangleGradientV(0, h - h / 4, w, h / 4, new Color(0, 0, 0, 0), new Color(0, 0, 0, 170));
        DrawRectangleGradientH(0, 0, w / 5, h, new Color(0, 0, 0, 150), new Color(0, 0, 0, 0));
        DrawRectangleGradientH(w - w / 5, 0, w / 5, h, new Color(0, 0, 0, 0), new Color(0, 0, 0, 150));

        // Hurt reddens all four edges, pulsing faster the more it hurts.
        if (hurt > .01f)
        {
            // The pulse runs at 2 + 4 × hurt rad/s with a factor between 0.3 and 1. At hurt 1 the
            // alpha peaks at 160; the cap is 200.
            float a = 0.65f + 0.35f * MathF.Sin((float)GetTime() * (2f + hurt * 4));
            byte alpha = (byte)Math.Min(200, 160 * hurt * a);
            DrawRectangleGradientV(0, 0, w, h / 3, new Color((byte)120, (byte)0, (byte)0, alpha), new Color(120, 0, 0, 0));
            DrawRectangleGradientV(0, h - h / 3, w, h / 3, new Color(120, 0, 0, 0), new Color((byte)120, (byte)0, (byte)0, alpha));
            DrawRectangleGradientH(0, 0, w / 4, h, new Color((byte)120, (byte)0, (byte)0, alpha), new Color(120, 0, 0, 0));
            DrawRectangleGradientH(w - w / 4, 0, w / 4, h, new Color(120, 0, 0, 0), new Color((byte)120, (byte)0, (byte)0, alpha));
        }
    }

    struct Mote { public Vector3 P, V; public float Life, Max, Size; public Color C; }
}
