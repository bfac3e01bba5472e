namespace Solreren.Client.Render;

using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;
using static Raylib_cs.Rlgl;

// <summary>
// Torchlight, in the delve. No fog-of-war ENGINE; instead a light map PER TILE: every lamp is lit on the CPU (brightness,
// smooth falloff, wall shadows) at four samples per TILE, so its penumbra reaches a doorway's CORNER and not her head.
// </summary>
// <remarks>
// Why per tile and not per fragment. A per-fragment pass over the world with a FRESH light list every frame is costly on most
// PCs. So each LAMP is lit once per bake: the whole map's light is a 4x4-per-tile byte texture, and the shader only SAMPLES it.
//
// What she can be SHOWN: the sight the server swept rides in the same texture's alpha: inside her arc she sees her light; in
// the memory it is the memory, greyed; what the sweep never saw does not draw at all.
// </remarks>
public static class Lighting
{
    // four samples per tile: a quarter of a tile, and a porch's light does not stop at its own door
    public const int Per = 4;

    /// <summary>
    /// worldPos is the vertex position exactly as submitted, and the light map lookup divides it by
    /// the map size in tiles.
    /// </summary>
    const string Vs = """
        #version 330
        in vec3 vertexPosition;
        in vec2 vertexTexCoord;
        in vec4 vertexColor;
        uniform mat4 mvp;
        out vec2 fragTexCoord;
        out vec4 fragColor;
        out vec3 worldPos;
        void main()
        {
            fragTexCoord = vertexTexCoord;
            fragColor = vertexColor;
            worldPos = vertexPosition;
            gl_Position = mvp * vec4(vertexPosition, 1.0);
        }
        """;

    // ONE sample in a fragment shader since the CPU does the work above; what stays here is the mood (lit colour; the memory's
    // grey-and-dimmed), height (lower lit more than up), and markings laid over the floor, which stay visible in the dark.
    const string Fs = """
        #version 330
        in vec2 fragTexCoord;
        in vec4 fragColor;
        in vec3 worldPos;
        uniform sampler2D texture0;
        uniform vec4 colDiffuse;
        uniform sampler2D lightMap;
        uniform vec2 mapSize;
        uniform vec3 ambient;
        uniform vec3 memory;
        uniform float time;
        out vec4 finalColor;
        void main()
        {
            vec4 base = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
            vec4 L = texture(lightMap, vec2(worldPos.x / mapSize.x, worldPos.z / mapSize.y));
            // a marking laid over the floor (where you can step, where a blow will fall): never lost in the dark
            if (base.a < 0.99) { finalColor = vec4(base.rgb, base.a * smoothstep(0.02, 0.2, L.a + 0.15)); return; }
            float h = clamp(worldPos.y / 1.8, 0.0, 1.0);
            vec3 light = ambient + L.rgb * 1.2 * mix(1.0, 0.72, h);
            vec3 lit = base.rgb * light;
            float grey = dot(base.rgb, vec3(0.3, 0.59, 0.11));
            vec3 mem = mix(vec3(grey), base.rgb, 0.3) * memory;
            float now = smoothstep(0.55, 0.95, L.a);
            float seen = smoothstep(0.04, 0.32, L.a);
            finalColor = vec4(mix(mem * seen, lit, now), base.a);
        }
        """;

    public static bool On { get; private set; }

    static byte[] _px = [];                  // 4x4-per-tile, RGBA: rgb light, a sight (255 ahead, 100 remembered)
    static float[] _acc = [];                // the rebake's accumulator, reused
    static void Load()
    {
        // A load failure is permanent and is never retried.
        if (_loaded || _failed) return;
        try
        {
            _shader = LoadShaderFromMemory(Vs, Fs);
            if (_shader.Id == 0 || !IsShaderValid(_shader)) { _failed = true; return; }
            _locMap = GetShaderLocation(_shader, "lightMap");
            _locSize = GetShaderLocation(_shader, "mapSize");
            _locAmbient = GetShaderLocation(_shader, "ambient");
            _locMemory = GetShaderLocation(_shader, "memory");
            _locTime = GetShaderLocation(_shader, "time");
            _loaded = true;
        }
        catch { _failed = true; }
    }
    static Shader _shader;
    static bool _loaded, _failed;
    static int _locMap, _locSize, _locAmbient, _locMemory, _locTime;
    public readonly record struct Lamp(float X, float Z, int Tx, int Ty, float R, Vector3 Colour, float Strength, string Kind, int Who);
    static readonly List<Lamp> _lamps = new();
    static string[] _map = [];
    public static IReadOnlyList<Lamp> Lamps => _lamps;
    static (Vector3 ambient, Vector3 memory) Mood(string place) => place switch
    {
        "crypt" => (new(0.045f, 0.06f, 0.07f), new(0.26f, 0.32f, 0.36f)),
        "cave" => (new(0.05f, 0.045f, 0.04f), new(0.29f, 0.27f, 0.26f)),
        "mine" => (new(0.055f, 0.05f, 0.045f), new(0.30f, 0.29f, 0.26f)),
        "sewer" or "cellar" => (new(0.04f, 0.055f, 0.045f), new(0.25f, 0.31f, 0.26f)),
        "tower" => (new(0.06f, 0.05f, 0.08f), new(0.31f, 0.29f, 0.39f)),
        "manor" or "gaol" => (new(0.06f, 0.055f, 0.05f), new(0.32f, 0.31f, 0.29f)),
        "night" => (new(0.14f, 0.17f, 0.26f), new(0.26f, 0.30f, 0.41f)),
        _ => (new(0.055f, 0.05f, 0.05f), new(0.29f, 0.29f, 0.31f)),
    };
    // the ball each LAMP is lit as: its hue and how much stronger than the plain torch
    static (Vector3 c, float k) Hue(string kind) => kind switch
    {
        "torch" => (new(1f, 0.62f, 0.3f), 1.15f),
        "brazier" or "campfire" => (new(1f, 0.52f, 0.22f), 1.45f),
        "lantern" => (new(1f, 0.8f, 0.52f), 1.20f),
        "fungus" => (new(0.30f, 0.95f, 0.75f), 0.75f),
        "rune" => (new(0.50f, 0.50f, 1f), 0.65f),
        "daylight" => (new(0.72f, 0.80f, 0.95f), 0.95f),
        "stair" => (new(1f, 0.80f, 0.45f), 0.8f),
        "fire" => (new(1f, 0.50f, 0.18f), 1.9f),
        "light" => (new(1f, 0.95f, 0.72f), 1.9f),
        "storm" => (new(0.6f, 0.72f, 1f), 1.9f),
        _ => (new(1f, 0.7f, 0.4f), 1f),
    };
    static float Flicker(string kind, int seed, float t)
    {
        // Still sources only breathe, between 0.84 and 1.0; the others waver between 0.68 and 1.0.
        if (kind is "fungus" or "rune" or "daylight" or "stair") return 0.92f + 0.08f * MathF.Sin(t * 0.9f + seed);
        var s = seed * 1.7f;
        return 0.84f + 0.07f * MathF.Sin(t * 7.3f + s) + 0.05f * MathF.Sin(t * 13.1f + s * 2.3f) + 0.04f * MathF.Sin(t * 2.1f + s * 0.7f);
    }
    // the tiles light may not pass
    static bool Solid(char c) => c is '#' or ' ' or 'T' or 'R' or 'H' or 'M' or 'o' or '~' or 'P';
    /// <summary>
    /// Anything outside the map counts as closed. Each map row must be at least _w long.
    /// </summary>
    static bool OpenAt(int x, int y) => x >= 0 && y >= 0 && x < _w && y < _h && !Solid(_map[y][x]);
    // a line from tile to tile; a diagonal step squeezing between two walls is blocked
    static bool Sees(int x0, int y0, int x1, int y1)
    {
        int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0), sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, e = dx - dy;
        int x = x0, y = y0;
        for (; ; )
        {
            // The target is accepted before its own tile is tested, so a wall at the end of the
            // line is lit on its face. The lamp's own tile is never tested.
            if (x == x1 && y == y1) return true;
            if ((x != x0 || y != y0) && !OpenAt(x, y)) return false;
            int e2 = 2 * e, rx = x, ry = y;
            if (e2 > -dy) { e -= dy; x += sx; }
            if (e2 < dx) { e += dx; y += sy; }
            // A diagonal step between two closed tiles is blocked, even when the tile it lands on
            // is open.
            if (x != rx && y != ry && !OpenAt(x, ry) && !OpenAt(rx, y)) return false;
        }
    }
    public static bool Begin(DelveInfo d, IReadOnlyDictionary<int, Vector2> pos)
    {
        On = false;
        // Without a sight row per map row, lighting stays off. Shade then does nothing, TintAt
        // returns white and SeenNow is always true.
        if (!d.Dark || d.Sight == null || d.Sight.Length != d.H) return false;
        Load(); if (!_loaded) return false;
        _w = d.W; _h = d.H; _map = d.Map;
        (_ambient, _memory) = Mood(d.Ambient);
        var (pw, ph) = (_w * Per, _h * Per);
        // The texture and both buffers are rebuilt only when the map size changes, so _px and _acc
        // always match _texW and _texH.
        if (_tex.Id == 0 || _texW != pw || _texH != ph)
        {
            if (_tex.Id != 0) UnloadTexture(_tex);
            _px = new byte[pw * ph * 4]; _acc = new float[pw * ph * 3];
            // R8G8B8A8 gives four bytes per texel, which is the layout _px is filled in.
            var img = GenImageColor(pw, ph, Color.Black); ImageFormat(ref img, PixelFormat.UncompressedR8G8B8A8);
            _tex = LoadTextureFromImage(img); UnloadImage(img);
            // Bilinear filtering blends the samples across tile edges; clamping stops the border
            // from wrapping to the opposite side.
            SetTextureFilter(_tex, TextureFilter.Bilinear);
            SetTextureWrap(_tex, TextureWrap.Clamp);
            _texW = pw; _texH = ph;
        }
        // the lamps: a carried lamp follows its bearer; everything else stands where it stands (a lamp inside a wall is
        // pushed onto the first open neighbouring floor instead of burning through the stone)
        var t = (float)GetTime();
        _lamps.Clear();
        foreach (var ln in d.Lights ?? [])
        {
            var gx = ln.X + 0.5f; var gz = ln.Y + 0.5f;
            var (tx, ty) = (ln.X, ln.Y);
            if (ln.Who >= 0 && pos.TryGetValue(ln.Who, out var at)) { gx = at.X; gz = at.Y; tx = (int)MathF.Floor(at.X); ty = (int)MathF.Floor(at.Y); }
            var (c, k) = Hue(ln.Kind);
            if (!OpenAt(tx, ty))
                foreach (var (ddx, ddz) in new[] { (0, 1), (0, -1), (1, 0), (-1, 0) })
                    if (OpenAt(tx + ddx, ty + ddz)) { tx += ddx; ty += ddz; gx += ddx * 0.45f; gz += ddz * 0.45f; break; }
            // The radius grows by half a tile. Flicker is sampled once per Begin, so it changes
            // only as often as the bake runs.
            _lamps.Add(new(gx, gz, tx, ty, ln.R + 0.5f, c, k * Flicker(ln.Kind, ln.X * 31 + ln.Y * 17 + ln.Who * 7, t), ln.Kind, ln.Who));
        }
        // THE BAKE: every lamp lit once, at four samples per tile, smooth falloff, shadows by a line from the lamp's tile;
        // packed with her sight: ahead 255, the memory 100, nothing else at all
        System.Array.Clear(_acc);
        foreach (var L in _lamps)
        {
            // One tile beyond ceil(R) still covers every sample within R when a carried lamp sits
            // off its tile centre.
            var span = (int)MathF.Ceiling(L.R) + 1;
            for (var fy = L.Ty - span; fy <= L.Ty + span; fy++)
                for (var fx = L.Tx - span; fx <= L.Tx + span; fx++)
                {
                    // Void tiles (' ') take no light at all, and they are also excluded from the
                    // wall borrowing below.
                    if (fx < 0 || fy < 0 || fx >= _w || fy >= _h || _map[fy][fx] == ' ' || !Sees(L.Tx, L.Ty, fx, fy)) continue;
                    for (var sy = 0; sy < Per; sy++)
                        for (var sx = 0; sx < Per; sx++)
                        {
                            var (x, z) = (fx + (sx + 0.5f) / Per, fy + (sy + 0.5f) / Per);
                            var dist = MathF.Sqrt((x - L.X) * (x - L.X) + (z - L.Z) * (z - L.Z));
                            if (dist >= L.R) continue;
                            var q = 1 - dist / L.R;
                            // This is a smoothstep falloff. Half the radius away gives q = 0.5 and
                            // weight 0.5; a quarter away gives q = 0.75 and weight 0.84, falling
                            // to zero at R.
                            q = q * q * (3 - 2 * q);
                            var o = ((fy * Per + sy) * pw + fx * Per + sx) * 3;
                            _acc[o] += L.Colour.X * q * L.Strength;
                            _acc[o + 1] += L.Colour.Y * q * L.Strength;
                            _acc[o + 2] += L.Colour.Z * q * L.Strength;
                        }
                }
        }
        for (var ty = 0; ty < _h; ty++)
        {
            var row = d.Sight[ty];
            for (var tx = 0; tx < _w; tx++)
            {
                // Sight packs into alpha as 'v' 255, 'r' 100, anything else 0. In the shader, 255
                // gives now = 1 (fully lit), and 100 (0.39) gives now = 0 but seen = 1 (the
                // memory), while 0 leaves the fragment black.
                var s0 = row[tx] == 'v' ? (byte)255 : row[tx] == 'r' ? (byte)100 : (byte)0;
                var solid = !OpenAt(tx, ty) && _map[ty][tx] != ' ';
                for (var sy = 0; sy < Per; sy++)
                    for (var sx = 0; sx < Per; sx++)
                    {
                        var o = ((ty * Per + sy) * pw + tx * Per + sx) * 3;
                        var l = new Vector3(_acc[o], _acc[o + 1], _acc[o + 2]);
                        var s = s0;
                        // wall cells borrow light and sight from the first open neighbour
                        if (solid)
                        {
                            // Each wall sample looks first to the neighbour on its own side (left
                            // or right half, top or bottom half), so a wall's two faces can carry
                            // different light.
                            var nx = tx + (sx < 2 ? -1 : 1); var ny = ty + (sy < 2 ? -1 : 1);
                            foreach (var (nx2, ny2) in new[] { (nx, ty), (tx, ny), (tx, ty + 1), (tx, ty - 1), (tx + 1, ty), (tx - 1, ty) })
                                if (OpenAt(nx2, ny2))
                                {
                                    // Sample (2,2) is the sample just past the neighbour tile's
                                    // centre. Like the sx < 2 split above, it assumes Per is 4.
                                    var o0 = ((ny2 * Per + 2) * pw + nx2 * Per + 2) * 3;
                                    // A wall face gets at most 0.85 of its floor's light, and
                                    // never less than what already reached it.
                                    l = Vector3.Max(l, new Vector3(_acc[o0], _acc[o0 + 1], _acc[o0 + 2]) * 0.85f);
                                    var c = d.Sight[ny2][nx2] == 'v' ? (byte)255 : d.Sight[ny2][nx2] == 'r' ? (byte)100 : (byte)0;
                                    // The borrowed sight only raises this sample's alpha, never
                                    // lowers it.
                                    if (c > s) s = c;
                                    break;
                                }
                        }
                        var p = (ty * Per + sy) * pw + tx * Per + sx;
                        _px[p * 4] = Tone(l.X);
                        _px[p * 4 + 1] = Tone(l.Y);
                        _px[p * 4 + 2] = Tone(l.Z);
                        _px[p * 4 + 3] = s;
                    }
            }
        }
        UpdateTexture(_tex, _px);
        On = true; return true;
    }
    static int _w, _h;
    static Vector3 _ambient, _memory;
    // the tone curve, baked per sample: dark stays dark, a lamp headroom
    static byte Tone(float l) => (byte)(255 * (1 - MathF.Exp(-1.5f * l)));
    public static void Shade()
    {
        if (!On) return;
        // This flushes what was batched before the shader changes, so earlier draws are not shaded
        // with it. Every Shade needs an Unshade.
        DrawRenderBatchActive();
        BeginShaderMode(_shader);
        SetShaderValueTexture(_shader, _locMap, _tex);
        SetShaderValue(_shader, _locSize, new Vector2(_w, _h), ShaderUniformDataType.Vec2);
        SetShaderValue(_shader, _locAmbient, _ambient, ShaderUniformDataType.Vec3);
        SetShaderValue(_shader, _locMemory, _memory, ShaderUniformDataType.Vec3);
        SetShaderValue(_shader, _locTime, (float)GetTime(), ShaderUniformDataType.Float);
    }
    public static void Unshade()
    {
        if (!On) return;
        DrawRenderBatchActive();
        EndShaderMode();
    }
    /// <summary>What the light says at a point <i>right now</i>: the baked map, falling off with height, so a thing at a height neither vanishes into the dark nor blazes like the floor.</summary>
    public static Color TintAt(float x, float z, float height = 0.6f)
    {
        if (!On) return Color.White;
        // One world unit is one tile, so x * Per is the sample column, clamped to the texture.
        var gx = Math.Clamp((int)(x * Per), 0, _texW - 1); var gy = Math.Clamp((int)(z * Per), 0, _texH - 1);
        var o = (gy * _texW + gx) * 4;
        // This matches the shader's 1.2 * mix(1.0, 0.72, h). At the default height 0.6, h = 0.33
        // and the factor is 0.91.
        var g = 1.2f / 255 * (1 - 0.28f * Math.Clamp(height / 1.8f, 0f, 1f));
        var (ar, ag, ab) = (_ambient.X + _px[o] * g, _ambient.Y + _px[o + 1] * g, _ambient.Z + _px[o + 2] * g);
        return new((byte)Math.Min(255, ar * 255), (byte)Math.Min(255, ag * 255), (byte)Math.Min(255, ab * 255), (byte)255);
    }
    static Texture2D _tex;
    static int _texW, _texH;
    public static bool SeenNow(DelveInfo d, int x, int y) => !On || (d.Sight is { } s && y >= 0 && y < s.Length && x >= 0 && x < s[y].Length && s[y][x] == 'v');
}
