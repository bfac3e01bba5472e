/*
 * Builds a 3D town from one SceneInfo and answers whether a point on the ground can be walked on.
 * The constructor turns buildings into axis-aligned rectangles, finds the water band from the
 * water side, and then scatters trees; it needs Half and _water to be set before Trees runs.
 * DrawGround, DrawTrees and DrawBuildings each draw one layer and are called separately. Walkable
 * and Slide reuse the same rectangles for movement. Each textured draw looks up its picture
 * through Art.Get and falls back to a flat colour when no picture is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;

namespace Solreren.Client.Render;

/// <summary>
/// The town, in 3D: ground, roads, buildings and trees, and where one may walk in it.
/// </summary>
public sealed class TownView
{
    public readonly SceneInfo Scene;
    /// <summary>
    /// Half the town's side length; the town square runs from -Half to +Half on both x and z.
    /// </summary>
    public readonly float Half;

    public TownView(SceneInfo s)
    {
        // Half and _water must be assigned before Trees is called at the end, because Trees reads
        // both of them.
        Scene = s;
        Half = s.Size / 2f;
        // Each building is stored as (minX, minZ, maxX, maxZ), built from its centre and full
        // width and depth; for example X=10, W=4, Z=0, D=6 gives (8, -3, 12, 3). Rot is not used
        // here.
        _solid = s.Buildings.Where(b => b.Kind != "dock")
            .Select(b => (b.X - b.W / 2f, b.Z - b.D / 2f, b.X + b.W / 2f, b.Z + b.D / 2f)).ToArray();
        // Docks are kept apart from solid buildings so that Walkable can let them cross water
        // instead of blocking movement.
        _docks = s.Buildings.Where(b => b.Kind == "dock")
            .Select(b => (b.X - b.W / 2f, b.Z - b.D / 2f, b.X + b.W / 2f, b.Z + b.D / 2f)).ToArray();
        // The shore is 22 units inside the town edge; for example Half=50 puts it at 28 from the
        // centre.
        float shore = Half - 22;
        // The water band runs from the shore out to three times Half, well beyond the town. Any
        // WaterSide other than the four names gives null, which means the town has no water.
        _water = s.WaterSide switch
        {
            "south" => (-Half * 3, shore, Half * 3, Half * 3),
            "north" => (-Half * 3, -Half * 3, Half * 3, -shore),
            "east" => (shore, -Half * 3, Half * 3, Half * 3),
            "west" => (-Half * 3, -Half * 3, -shore, Half * 3),
            _ => null,
        };
        _trees = Trees();
    }

    // The four sides, in order: north, east, south, west. A neighbour that agrees with
    // us changes nothing; a neighbour that does not gets a strip the same depth.
    private string Side(int k) =>
        Scene.Around is { Length: 4 } a && !string.IsNullOrEmpty(a[k]) ? a[k] : Scene.Ground;

    /// <summary>
    /// Index k uses the same order as Side: 0 north (z &lt; -Half), 1 east, 2 south, 3 west. The
    /// north and south strips span the full width, corners included, while east and west cover only
    /// z in [-Half, Half], so no two strips overlap. With Half=50, north is (-150, -150, 150, -50).
    /// </summary>
    private (float x0, float z0, float x1, float z1) Strip(int k) => k switch
    {
        0 => (-Half * 3, -Half * 3, Half * 3, -Half),
        2 => (-Half * 3, Half, Half * 3, Half * 3),
        1 => (Half, -Half, Half * 3, Half),
        _ => (-Half * 3, -Half, -Half, Half),
    };

    // A hash of the position and the scene, so the forest is the same forest on every machine.
    private (float x, float z, float s, bool pine)[] Trees()
    {
        var list = new List<(float, float, float, bool)>();
        // Trees grow only on forest sides, so a scene without four neighbours gets an empty
        // forest.
        if (Scene.Around is not { Length: 4 }) return [];
        // In a taiga biome or on snow ground every tree is a pine; elsewhere about one tree in
        // four is a pine.
        bool pines = Scene.Biome == "Taiga" || Scene.Ground == "snow";
        for (int k = 0; k < 4; k++)
        {
            if (Side(k) != "forest") continue;
            var (x0, z0, x1, z1) = Strip(k);
            // The strip is sampled on a 15-unit grid, starting at the centre of each cell.
            for (float x = x0 + 7.5f; x < x1; x += 15)
            for (float z = z0 + 7.5f; z < z1; z += 15)
            {
                // The int products can overflow and wrap. That is harmless here, because only the
                // mixed bits matter and they come out the same each time.
                uint h = (uint)((int)x * 73856093 ^ (int)z * 19349663 ^ Scene.Id * 83492791);
                h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
                // This skips the two hash values in ten that end in 0 or 1, which leaves about 20%
                // of cells bare.
                if (h % 10 < 2) continue;
                // This jitters the tree within ±6 units of its cell centre (±0.5 × 15 × 0.8),
                // using different hash bits for x and z.
                float ox = x + ((h >> 4) % 100 / 100f - 0.5f) * 15 * 0.8f;
                float oz = z + ((h >> 11) % 100 / 100f - 0.5f) * 15 * 0.8f;
                // This keeps a 10-unit clear band around the town square. A tree is dropped only
                // if it lies inside that enlarged square on both axes.
                if (MathF.Abs(ox) < Half + 10 && MathF.Abs(oz) < Half + 10) continue;
                // Trees are kept 4 units back from the water rectangle.
                if (_water is { } w && ox > w.x0 - 4 && ox < w.x1 + 4 && oz > w.z0 - 4 && oz < w.z1 + 4) continue;
                bool onRoad = false;
                foreach (var r in Scene.Roads)
                {
                    float rw = r.Width / 2f;
                    // Each road is tested as its bounding box widened by half its width plus 5
                    // units. A diagonal road would clear a whole rectangle around it.
                    float rx0 = MathF.Min(r.X1, r.X2) - rw - 5, rx1 = MathF.Max(r.X1, r.X2) + rw + 5;
                    float rz0 = MathF.Min(r.Z1, r.Z2) - rw - 5, rz1 = MathF.Max(r.Z1, r.Z2) + rw + 5;
                    if (ox > rx0 && ox < rx1 && oz > rz0 && oz < rz1) { onRoad = true; break; }
                }
                if (onRoad) continue;
                // Scale falls between 0.8 and 1.295. For example, if (h >> 18) % 100 is 40, the
                // scale is 0.8 + 0.4 × 0.5 = 1.0.
                list.Add((ox, oz, 0.8f + (h >> 18) % 100 / 100f * 0.5f, pines || (h >> 25) % 4 == 0));
            }
        }
        return list.ToArray();
    }

    // One coat for a whole stretch of land.
    private (string art, Color look, bool keep) SideLook(string kind) => kind switch
    {
        "fields" => ("fields", C(246, 246, 240), true),
        "forest" => ("grass", C(70, 104, 56), false),
        "ley" => ("grass", C(132, 120, 168), false),
        "snow" => ("snow", C(214, 218, 222), true),
        "swamp" => ("mud", C(214, 218, 222), true),
        "sand" => ("sand", C(214, 192, 140), false),
        "rock" => ("rock", C(128, 124, 116), false),
        "dry" => ("dry", C(176, 160, 96), false),
        "blight" => ("blight", C(92, 84, 90), false),
        "water" => ("water", C(52, 102, 140), false),
        _ => ("grass", C(104, 146, 74), false),
    };

    private void DrawAround()
    {
        // Without four neighbour entries no side strips are drawn, and only the wide ground and
        // the town square show.
        if (Scene.Around is not { Length: 4 }) return;
        for (int k = 0; k < 4; k++)
        {
            string kind = Side(k);
            // A side that matches the town's ground is already covered by the wide ground beneath
            // it. Fields are drawn anyway, with their own picture.
            if (kind == Scene.Ground && kind != "fields") continue;
            var (x0, z0, x1, z1) = Strip(k);
            // Untinted colours are darkened per channel and then brightened by 1.3. For example,
            // (104, 146, 74) becomes (88, 128, 60) and then (114, 166, 78).
            var (art, color, tinted) = SideLook(kind);
            var tint = tinted ? color : Gain(new Color((byte)(color.R * 0.85f), (byte)(color.G * 0.88f),
                (byte)(color.B * 0.82f), (byte)255), 1.3f);
            // The strips sit at y = -0.015, between the wide ground (-0.02) and the town square
            // (0), so each layer shows over the one below.
            if (Art.Get("ground/" + art) is { } t)
                Shapes.FlatTextured(x0, z0, x1, z1, -0.015f, t, tint, kind == "fields" ? 160 : 8);
            else
                Shapes.Flat(x0, z0, x1, z1, -0.015f, kind == "swamp" ? C(92, 108, 70) : color);   // swamp's look is the mud picture's tint, not a fill
        }
    }

    public void DrawTrees()
    {
        // Each tree is a trunk box with a crown of two pyramids, all sized by the tree's scale s.
        foreach (var (x, z, s, pine) in _trees)
        {
            Shapes.Box(x, 0, z, 0.7f * s, 2.4f * s, 0.7f * s, C(92, 70, 48));
            if (pine)
            {
                // A pine stacks two narrowing pyramids on its trunk.
                Shapes.Pyramid(x, 1.6f * s, z, 6.4f * s, 6.4f * s, 7 * s, C(46, 82, 52));
                Shapes.Pyramid(x, 5.2f * s, z, 4.6f * s, 4.6f * s, 6 * s, C(52, 92, 58));
            }
            else
            {
                // A broadleaf tree draws two pyramids from the same base height, the first with a
                // negative height and the second with a positive one.
                Shapes.Pyramid(x, 4.6f * s, z, 7 * s, 7 * s, -2.6f * s, C(64, 100, 50));
                Shapes.Pyramid(x, 4.6f * s, z, 7 * s, 7 * s, +4.4f * s, C(76, 116, 58));
            }
        }
    }
    /// <summary>
    /// Blocking rectangles as (minX, minZ, maxX, maxZ), one for each non-dock building.
    /// </summary>
    private readonly (float x0, float z0, float x1, float z1)[] _solid;
    private readonly (float x0, float z0, float x1, float z1)[] _docks;
    /// <summary>
    /// Null when the scene has no water side.
    /// </summary>
    private readonly (float x0, float z0, float x1, float z1)? _water;
    private readonly (float x, float z, float s, bool pine)[] _trees;
    /// <summary>
    /// The walker's half-size: solid rectangles are widened by this much on every side when testing
    /// a point.
    /// </summary>
    public const float Radius = 0.35f;

    public bool Walkable(float x, float z)
    {
        // The walkable area ends 1 unit inside the town edge. With Half=50, |x| = 49.5 is refused.
        if (MathF.Abs(x) > Half - 1 || MathF.Abs(z) > Half - 1) return false;
        // A point within Radius of a building's rectangle is blocked, so a walker's centre stops
        // 0.35 short of the wall.
        foreach (var (x0, z0, x1, z1) in _solid)
            if (x > x0 - Radius && x < x1 + Radius && z > z0 - Radius && z < z1 + Radius) return false;
        // The water test has no margin, so the shoreline itself is walkable.
        if (_water is { } w && x > w.x0 && x < w.x1 && z > w.z0 && z < w.z1)
        {
            // Water is not walkable, except on a dock.
            foreach (var (x0, z0, x1, z1) in _docks)
                if (x > x0 && x < x1 && z > z0 - 1 && z < z1) return true;
            return false;
        }
        return true;
    }

    /// <summary>Slide along the wall instead of stopping dead.</summary>
    public (float x, float z) Slide(float x, float z, float dx, float dz)
    {
        // A position that is already blocked moves freely, so a walker that starts inside an
        // obstacle can get out instead of being frozen.
        if (!Walkable(x, z)) return (x + dx, z + dz);
        // The full move is tried first, then x alone, then z alone. For example, running
        // diagonally into a wall that lies along x keeps the x part of the move and drops the z
        // part. If all three are blocked, the position stays put.
        if (Walkable(x + dx, z + dz)) return (x + dx, z + dz);
        if (Walkable(x + dx, z)) return (x + dx, z);
        if (Walkable(x, z + dz)) return (x, z + dz);
        return (x, z);
    }

    // One colour per kind of ground.
    private static Color C(int r, int g, int b) => new(r, g, b, 255);
    /// <summary>
    /// These colours are used for the wide ground and the town square. They are the fallback when
    /// there is no ground picture, and the base of the tint when there is one.
    /// </summary>
    private Color GroundColor => Scene.Ground switch
    {
        "snow" => C(226, 232, 238),
        "sand" => C(214, 192, 140),
        "swamp" => C(92, 108, 70),
        "rock" => C(128, 124, 116),
        "dry" => C(176, 160, 96),
        "blight" => C(92, 84, 90),
        _ => C(104, 146, 74),
    };

    // The picture for each kind of ground; swamp is mud, and anything else is grass.
    private string GroundArt => Scene.Ground switch
    {
        "snow" or "sand" or "rock" or "dry" or "blight" => Scene.Ground,
        "swamp" => "mud",
        _ => "grass",
    };

    /// <summary>
    /// Only "plaza", "main" and "quay" get their own colour; any other road kind uses the default
    /// branch, which depends on whether the scene is a village or a rural district.
    /// </summary>
    private Color RoadColor(string kind) => kind switch
    {
        // A village road is a worn strip of earth or flagstone; a city street is stone.
        "plaza" => Scene.Kind is "City" or "Capital" ? C(170, 160, 146) : C(160, 138, 104),
        "main" => Scene.Kind is "Village" or "Rural District" ? C(150, 122, 86) : C(158, 148, 134),
        "quay" => C(150, 140, 126),
        _ => Scene.Kind is "Village" or "Rural District" ? C(140, 114, 80) : C(146, 136, 122),
    };

    public void DrawGround()
    {
        var c = GroundColor;
        // The ground outside the town is a darker patch of the town's colour, with the channels
        // scaled by 0.82, 0.86 and 0.8.
        var patch = new Color((byte)(c.R * 0.82f), (byte)(c.G * 0.86f), (byte)(c.B * 0.8f), (byte)255);
        // The wide ground past the edge first, then the sides, then the town's own
        // ground, which the roads lie on.
        if (Art.Get("ground/" + GroundArt) is { } gt)
        {
            // Snow and mud pictures are tinted near-white instead of by the ground colour; 214,
            // 218, 222 outside and pure white inside.
            bool cool = GroundArt is "snow" or "mud";
            // The wide ground covers three times Half in every direction and lies lowest, at y =
            // -0.02.
            Shapes.FlatTextured(-Half * 3, -Half * 3, Half * 3, Half * 3, -0.02f, gt, cool ? C(214, 218, 222) : Gain(patch, 1.3f), 8);
            DrawAround();
            // The town square is drawn at y = 0 over the side strips.
            Shapes.FlatTextured(-Half, -Half, Half, Half, 0, gt, cool ? C(255, 255, 255) : Gain(c, 1.3f), 8);
        }
        else
        {
            Shapes.Flat(-Half * 3, -Half * 3, Half * 3, Half * 3, -0.02f, patch);
            DrawAround();
            Shapes.Flat(-Half, -Half, Half, Half, 0, c);
        }
        if (_water is { } w)
        {
            if (Art.Get("ground/water") is { } wt)
            {
                // Water moves, so the texture does, slowly, sideways.
                float tm = (float)Raylib.GetTime();
                // The last two arguments grow with the clock at different rates; the water lies at
                // y = 0.01, above the town square.
                Shapes.FlatTextured(w.x0, w.z0, w.x1, w.z1, 0.01f, wt, Gain(C(52, 102, 140), 1.3f), 7,
                    false, tm * 0.012f, tm * 0.02f);
            }
            else
                Shapes.Flat(w.x0, w.z0, w.x1, w.z1, 0.01f, C(52, 102, 140));
        }
        foreach (var r in Scene.Roads)
        {
            float hw = r.Width / 2f;
            // The ends are sorted so that a road given from its far end to its near end still
            // produces a rectangle with min below max.
            float x0 = MathF.Min(r.X1, r.X2), x1 = MathF.Max(r.X1, r.X2);
            float z0 = MathF.Min(r.Z1, r.Z2), z1 = MathF.Max(r.Z1, r.Z2);
            // The plaza is a square, the roads are axis-aligned strips.
            if (r.Kind == "plaza")
            {
                float mx = (r.X1 + r.X2) / 2, mz = (r.Z1 + r.Z2) / 2;
                Paving(r.Kind, mx - hw, mz - hw, mx + hw, mz + hw, 0.03f);
            }
            else if (MathF.Abs(r.X1 - r.X2) < 0.01f) Paving(r.Kind, x0 - hw, z0, x0 + hw, z1, 0.02f);
            else Paving(r.Kind, x0, z0 - hw, x1, z0 + hw, 0.02f);
        }
    }

    // The first picture in the list that is there paves the road; a village's roads are dirt.
    private void Paving(string kind, float x0, float z0, float x1, float z1, float y)
    {
        bool dirt = Scene.Kind is "Village" or "Rural District";
        // The art names are '|'-separated lists tried in order. For example, a city plaza tries
        // flagstones and then cobbles.
        string art = kind switch
        {
            "plaza" when !dirt => "flagstones|cobbles",
            "plaza" => "dirt",
            "quay" => "quay|flagstones|cobbles",
            _ => dirt ? "dirt" : "cobbles",
        };
        // The road colour is brightened by 1.3 as the tint for a picture, or used as-is as the
        // flat fallback when none of the listed pictures is found.
        var color = RoadColor(kind);
        foreach (string n in art.Split('|'))
            if (Art.Get("ground/" + n) is { } t)
            {
                Shapes.FlatTextured(x0, z0, x1, z1, y, t, Gain(color, 1.3f), 6);
                return;
            }
        Shapes.Flat(x0, z0, x1, z1, y, color);
    }

    public void DrawBuildings(int highlight)
    {
        // Exactly one building is drawn lifted, the one whose Id equals highlight; a value
        // matching no Id lifts none.
        foreach (var b in Scene.Buildings) DrawBuilding(b, b.Id == highlight);
    }

    // Every building of the same kind is the same shape, so without this a street is
    // a wall of clones. The variety is chosen from the id, so it does not flicker.
    private static Color Pick(int id, params Color[] cs) => cs[(int)((uint)(id * 2654435761L) % (uint)cs.Length)];

    private static Color Lift(Color c, bool on) =>
        on ? new Color((byte)Math.Min(255, c.R + 40), (byte)Math.Min(255, c.G + 40), (byte)Math.Min(255, c.B + 30), c.A) : c;

    private void DrawBuilding(Building b, bool hot)
    {
        var wall = Pick(b.Id, C(224, 212, 186), C(210, 196, 166), C(232, 224, 204), C(198, 180, 150));
        var roof = C(122, 88, 58);
        var stone = C(150, 146, 140);
        var stonedark = C(104, 100, 98);
        var pale = C(232, 230, 222);
        var slate = C(78, 84, 96);
        // The roof colour, picked by the id too.
        var tiles = Pick(b.Id, C(150, 64, 48), C(128, 70, 52), C(110, 58, 44), C(96, 84, 74), C(170, 140, 80));

        switch (b.Kind)
        {
            case "house":
            {
                var c = Lift(wall, hot);
                // Only the fifth tile colour has R 170 and G 140, so a house whose id picks that
                // colour gets a thatched roof instead of clay tiles.
                bool thatch = tiles.R == 170 && tiles.G == 140;
                Walls(b, "plaster_timber", b.H, c, hot, MathF.Min(b.W, b.D) * 0.42f,
                    Lift(tiles, hot), thatch ? "thatch" : "clay_tiles");
                Door(b, roof, "wood");
                break;
            }
            case "shop":
            {
                // The offsets +3 and +7 make the wall and awning colours use different hash values
                // from the roof, which uses b.Id itself.
                var c = Lift(Pick(b.Id + 3, C(214, 196, 160), C(196, 170, 130), C(222, 206, 176)), hot);
                Walls(b, "plaster_timber", b.H, c, hot, MathF.Min(b.W, b.D) * 0.38f,
                    Lift(Pick(b.Id, C(120, 52, 46), C(70, 90, 70), C(70, 74, 110)), hot), "clay_tiles");
                // The shopfront goes over the textured wall, on the front face.
                if (Art.Get("walls/shopfront") is { } shopfront)
                    Shapes.FaceTextured(b.X, 0, b.Z, b.W, b.H / MathF.Max(1, MathF.Round(b.H / 3)),
                        b.D, b.Rot, shopfront, c, hot, 3);
                Door(b, roof, "wood");
                Awning(b, Pick(b.Id + 7, C(180, 60, 50), C(60, 110, 160), C(200, 160, 60), C(70, 140, 80)));
                break;
            }
            case "smithy":
            {
                var c = Lift(stone, hot);
                Walls(b, "stone", b.H, c, hot, MathF.Min(b.W, b.D) * 0.32f, Lift(slate, hot), "slate");
                // A chimney 1.2 wide and 3.2 tall stands on the roof line, offset a quarter of the
                // width in +x and a quarter of the depth in -z.
                Shapes.Box(b.X + b.W / 4, b.H, b.Z - b.D / 4, 1.2f, 3.2f, 1.2f, stonedark);
                Door(b, C(60, 40, 30), "wood");
                break;
            }
            case "inn":
            {
                var c = Lift(C(196, 160, 112), hot);
                Walls(b, "plaster_timber", b.H, c, hot, MathF.Min(b.W, b.D) * 0.45f,
                    Lift(C(92, 60, 40), hot), "clay_tiles");
                Door(b, roof, "wood");
                Sign(b, C(200, 160, 60));
                break;
            }
            case "manor":
            case "hall":
            case "school":
            {
                var c = Lift(b.Kind == "school" ? C(168, 96, 74) : C(206, 200, 186), hot);
                Walls(b, b.Kind == "school" ? "brick" : "plaster|stone", b.H, c, hot,
                    MathF.Min(b.W, b.D) * 0.4f, Lift(slate, hot), "slate");
                Door(b, roof, "arched|wood");
                break;
            }
            case "bank":
            {
                var c = Lift(C(200, 192, 176), hot);
                Block("stone|plaster", b.X, 0, b.Z, b.W, b.H, b.D, c, hot);
                Shapes.Gable(b.X, b.H, b.Z, b.W + 0.4f, b.D + 0.4f, MathF.Min(b.W, b.D) * 0.18f,
                    Lift(slate, hot), c);
                var pillar = Lift(pale, hot);
                // Rot 0 and 2 put the front on a z face, so the pillars spread along W; Rot 1 and
                // 2 face the negative axis. This matches the four faces Door uses.
                bool front = b.Rot is 0 or 2;
                float side = b.Rot is 1 or 2 ? -1 : 1;
                float span = (front ? b.W : b.D) - 1.2f;
                for (int k = 0; k < 4; k++)
                {
                    // Four pillars sit evenly across the front, less 0.6 at each end, standing 0.5
                    // outside the wall. For example, W = 10 gives a span of 8.8 and offsets of
                    // -4.4, -1.47, 1.47 and 4.4.
                    float o = -span / 2 + span * k / 3f;
                    if (front) Shapes.Box(b.X + o, 0, b.Z + side * (b.D / 2 + 0.5f), 0.5f, b.H * 0.85f, 0.5f, pillar);
                    else Shapes.Box(b.X + side * (b.W / 2 + 0.5f), 0, b.Z + o, 0.5f, b.H * 0.85f, 0.5f, pillar);
                }
                Door(b, C(70, 52, 36), "arched|wood");
                Sign(b, C(212, 176, 60));
                break;
            }
            case "temple":
            {
                var white = Lift(pale, hot);
                Block("marble|stone", b.X, 0, b.Z, b.W, b.H * 0.75f, b.D, white, hot);
                Cap(b.X, b.H * 0.75f, b.Z, b.W + 0.8f, b.D + 0.8f, MathF.Min(b.W, b.D) * 0.55f, Lift(C(176, 146, 70), hot), hot);
                // The spire stands on the wall top and is 4 units taller than the cap, so it pokes
                // through the cap's peak.
                Shapes.Box(b.X, b.H * 0.75f, b.Z, 1.6f, MathF.Min(b.W, b.D) * 0.55f + 4, 1.6f, C(230, 220, 190));
                Door(b, C(140, 110, 50), "temple|arched|wood");
                break;
            }
            case "guild":
            {
                var c = Lift(C(184, 160, 120), hot);
                Walls(b, "plaster|plaster_timber", b.H, c, hot, MathF.Min(b.W, b.D) * 0.4f,
                    Lift(C(60, 92, 70), hot), "clay_tiles");
                Door(b, roof, "arched|wood");
                // The sign colour depends only on whether the name starts with the word
                // Adventurers; the check is case-sensitive.
                Sign(b, b.Name.StartsWith("Adventurers") ? C(200, 60, 50) : C(70, 110, 170));
                break;
            }
            case "gaol":
            case "barracks":
            {
                var c = Lift(b.Kind == "gaol" ? stonedark : stone, hot);
                Block(b.Kind == "gaol" ? "stone_dark|stone" : "stone", b.X, 0, b.Z, b.W, b.H, b.D, c, hot);
                Shapes.Crenels(b.X, b.H, b.Z, b.W, b.D, c);
                Door(b, C(50, 40, 34), "iron|wood");
                break;
            }
            case "tower":
            {
                var c = Lift(C(120, 112, 140), hot);
                // The shaft is narrower than the footprint, 0.7 of its smaller side, and stands on
                // a 5-unit base. Its total height is therefore b.H + 5, which is where the cap
                // goes.
                float r = MathF.Min(b.W, b.D) * 0.7f;
                Block("stone", b.X, 0, b.Z, b.W, 5, b.D, Lift(C(150, 144, 160), hot), hot);
                Block("tower|stone", b.X, 5, b.Z, r, b.H, r, c, hot);
                Cap(b.X, b.H + 5, b.Z, r + 1, r + 1, 7, Lift(C(70, 60, 120), hot), hot);
                Door(b, C(60, 50, 80), "arched|wood");
                break;
            }
            case "stable":
            {
                var c = Lift(roof, hot);
                // Uses the same hash as Pick, reduced to two values, so roughly half the stables
                // are thatched. If the shingles picture is missing, thatch is used for all of
                // them.
                bool thatch = (uint)(b.Id * 2654435761L) % 2 == 0;
                bool useThatch = thatch || Art.Get("roofs/shingles") is null;
                Walls(b, "timber", b.H, c, hot, MathF.Min(b.W, b.D) * 0.35f,
                    Lift(useThatch ? C(180, 150, 80) : C(112, 96, 80), hot), useThatch ? "thatch" : "shingles");
                Door(b, C(70, 50, 34), "wood");
                break;
            }
            case "warehouse":
            {
                var c = Lift(C(130, 100, 70), hot);
                Walls(b, "timber", b.H, c, hot, MathF.Min(b.W, b.D) * 0.25f, Lift(C(90, 80, 70), hot), "shingles");
                Door(b, C(60, 44, 30), "wood");
                break;
            }
            case "keep":
            {
                var c = Lift(C(140, 136, 130), hot);
                Block("stone", b.X, 0, b.Z, b.W, b.H, b.D, c, hot);
                Shapes.Crenels(b.X, b.H, b.Z, b.W, b.D, c);
                // The four towers at the corners.
                float r = 7;
                foreach (var (sx, sz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                {
                    // Each corner tower is 7 wide with its centre W/2 - 2.5 from the keep's
                    // centre, so it reaches 1 unit past the wall on each outward side. The towers
                    // rise 6 above the walls.
                    float x = b.X + sx * (b.W / 2 - r / 2 + 1), z = b.Z + sz * (b.D / 2 - r / 2 + 1);
                    Block("stone", x, 0, z, r, b.H + 6, r, c, hot);
                    Cap(x, b.H + 6, z, r + 1, r + 1, 5, Lift(C(80, 60, 110), hot), hot);
                }
                // A central 10 × 10 block rises 8 above the walls, with its own cap at b.H + 8.
                Block("stone", b.X, b.H, b.Z, 10, 8, 10, c, hot);
                Cap(b.X, b.H + 8, b.Z, 11, 11, 7, Lift(C(80, 60, 110), hot), hot);
                Door(b, C(60, 44, 30), "iron|wood");
                break;
            }
            case "wall":
                Block("stone_plain|stone", b.X, 0, b.Z, b.W, b.H, b.D, Lift(C(138, 132, 122), hot), hot);
                break;
            case "gate":
            {
                var c = Lift(C(126, 120, 112), hot);
                Block("stone_plain|stone", b.X, 0, b.Z, b.W, b.H, b.D, c, hot);
                Shapes.Crenels(b.X, b.H, b.Z, b.W, b.D, c);
                // A gate gets a door only if the iron door picture exists; Door itself is not
                // given a wood fallback here.
                if (Art.Get("doors/iron") is not null) Door(b, C(50, 40, 34), "iron");
                break;
            }
            case "dock":
            {
                var c = Lift(C(120, 92, 62), hot);
                Block("timber", b.X, 0, b.Z, b.W, b.H, b.D, c, hot);
                // The boards are laid over the deck's top just above it (H + 0.01) so that they do
                // not flicker against the box's top face. The extra true argument is passed when
                // the dock is longer in z than in x.
                if (WallArt("timber") is { } t)
                {
                    var (wt, gain) = t;
                    var tint = Gain(c, gain);
                    if (b.D > b.W)
                        Shapes.FlatTextured(b.X - b.W / 2, b.Z - b.D / 2, b.X + b.W / 2, b.Z + b.D / 2, b.H + 0.01f, wt, tint, 3, true);
                    else
                        Shapes.FlatTextured(b.X - b.W / 2, b.Z - b.D / 2, b.X + b.W / 2, b.Z + b.D / 2, b.H + 0.01f, wt, tint, 3);
                }
                break;
            }
            case "stall":
            {
                // The canvas comes in five colours, picked by the id; the goods on top
                // come from the first word of the stall's name.
                var colours = new[] { "red", "blue", "mustard", "green", "purple" };
                // The same hash as Pick, reduced to five values, so the canopy's colour name and
                // its fallback colour always share index i.
                int i = (int)((uint)(b.Id * 2654435761L) % (uint)colours.Length);
                var canvas = Lift(new Color[] { C(190, 60, 50), C(60, 110, 170), C(210, 170, 60), C(80, 150, 90), C(170, 90, 150) }[i], hot);
                Shapes.Box(b.X, 0, b.Z, b.W, 1f, b.D, C(140, 104, 70));
                if (Art.Get("stalls/stall_front") is { } front)
                    Shapes.SidesTextured(b.X, 0, b.Z, b.W, 1f, b.D, front, hot);
                // The goods picture is named after the first word of the stall's name, lowercased.
                // If that picture is missing, the plain stall top is used.
                string goods = b.Name.Split(' ')[0].ToLowerInvariant();
                if ((Art.Get("stalls/stall_goods_" + goods) ?? Art.Get("stalls/stall_top")) is { } top)
                    Shapes.TopTextured(b.X, 1f, b.Z, b.W, b.D, top, hot, b.Rot);
                // Four thin posts stand at the counter's corners, inset 0.1 and 1.4 tall, so they
                // reach the canopy at 1 + 1.4 = 2.4.
                foreach (var (sx, sz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                    Shapes.Box(b.X + sx * (b.W / 2 - 0.1f), 1f, b.Z + sz * (b.D / 2 - 0.1f), 0.15f, 1.4f, 0.15f, C(110, 80, 52));
                if (Art.Get("stalls/stall_canopy_" + colours[i]) is { } canopy)
                    Shapes.GableTextured(b.X, 2.4f, b.Z, b.W + 0.3f, b.D + 0.3f, 0.6f, canopy, canvas, 0.55f, 0.3f, hot);
                else
                    Shapes.Gable(b.X, 2.4f, b.Z, b.W + 0.3f, b.D + 0.3f, 0.6f, canvas, canvas);
                break;
            }
            case "well":
            {
                // The well is a 12-sided cylinder with diameter W. A post and a small gable roof
                // go on top of it.
                Raylib.DrawCylinder(new Vector3(b.X, 0, b.Z), b.W / 2, b.W / 2, b.H, 12, Shapes.Shade(Lift(C(140, 134, 126), hot), 0.85f));
                Shapes.Box(b.X, b.H, b.Z, 0.2f, 1.6f, 0.2f, C(110, 80, 52));
                Shapes.Gable(b.X, b.H + 1.6f, b.Z, b.W, b.W * 0.8f, 0.6f, C(120, 70, 50), C(120, 70, 50));
                break;
            }
            default:
                // Any kind not listed is drawn as a plain box in the id-picked wall colour.
                Shapes.Box(b.X, 0, b.Z, b.W, b.H, b.D, Lift(wall, hot));
                break;
        }
    }

    // Walls with a gable roof on top; "rise" is how high the roof stands over the walls.
    private static void Walls(Building b, string art, float h, Color wall, bool hot, float rise, Color roof, string roofArt = "")
    {
        // A roof picture is brightened by its own amount; without one the flat colour stays.
        var roofTex = roofArt.Length > 0 ? Art.Get("roofs/" + roofArt) : null;
        // A roof picture's tint is brightened by 1.1 for thatch, 1.6 for shingles and 1.3 for
        // anything else.
        Color roofColor = roofTex is not null ? Gain(roof, roofArt switch { "thatch" => 1.1f, "shingles" => 1.6f, _ => 1.3f }) : roof;
        if (WallArt(art) is { } wa)
        {
            var (wt, gain) = wa;
            var tinted = Gain(wall, gain);
            // The untextured colour is passed alongside the tinted one. The roof gable repeats the
            // wall picture with the same tint.
            Shapes.WallsTextured(b.X, 0, b.Z, b.W, h, b.D, wt, tinted, hot, wall);
            Shapes.GableOnWalls(b.X, h, b.Z, b.W, b.D, rise, roofColor, wt, tinted, hot, h, 3f, roofTex);
        }
        else
        {
            Shapes.Box(b.X, 0, b.Z, b.W, h, b.D, wall);
            // Without a wall picture, the walls are a plain box and the gable takes the roof
            // colour, or the roof picture if there is one.
            Shapes.Gable(b.X, h, b.Z, b.W, b.D, rise, roofColor, wall, true, roofTex, hot);
        }
    }

    // A wall box textured, untextured if the pictures are not there.
    private static void Block(string art, float x, float y0, float z, float w, float h, float d, Color wall, bool hot)
    {
        // The same picture lookup as Walls, but with no roof, so it is used for towers,
        // crenellated blocks and other flat-topped parts.
        if (WallArt(art) is { } t)
        {
            var (tex, gain) = t;
            Shapes.WallsTextured(x, y0, z, w, h, d, tex, Gain(wall, gain), hot, wall);
        }
        else
            Shapes.Box(x, y0, z, w, h, d, wall);
    }

    // The first wall picture in the list that is there, with how much to brighten its
    // tint; 0 means the picture is shown in its own colours.
    private static (Texture2D, float)? WallArt(string art)
    {
        // Each '|'-separated name is tried under walls/ in order. For example, "stone_dark|stone"
        // falls back to plain stone when the dark picture is missing.
        foreach (string n in art.Split('|'))
            if (Art.Get("walls/" + n) is { } t)
                return (t, n.StartsWith("plaster") ? 1f : n switch
                {
                    "stone_dark" => 1.6f,
                    "brick" or "marble" or "tower" => 0f,
                    _ => 1.3f,
                });
        return null;
    }

    /// <summary>
    /// For example, gain 1.3 turns (200, 192, 176) into (255, 249, 228), with red clamped at 255.
    /// The alpha is never scaled.
    /// </summary>
    private static Color Gain(Color c, float g) => g switch
    {
        0 => new(255, 255, 255, (int)c.A),  // the image as it was taken
        1 => c,                             // the same colour, of course
        _ => new((byte)Math.Min(255f, c.R * g), (byte)Math.Min(255f, c.G * g), (byte)Math.Min(255f, c.B * g), c.A),
    };

    private static void Cap(float x, float y, float z, float w, float d, float h, Color c, bool hot)
    {
        // When the copper picture exists, it is drawn in place of the colour c, which is then
        // unused.
        if (Art.Get("roofs/copper") is { } tex) Shapes.PyramidTextured(x, y, z, w, d, h, tex, hot, 2);
        else Shapes.Pyramid(x, y, z, w, d, h, c);
    }

    // The door on the front of a building: the first picture in the list that is
    // there, else a dark slab.
    private static void Door(Building b, Color c, string art)
    {
        // Each '|'-separated door name is tried in order, and the first picture found is drawn;
        // the others are not used.
        foreach (string n in art.Split('|'))
            if (Art.Get("doors/" + n) is { } tex)
            {
                // Keep the picture's aspect, and fit it to the front.
                float aspect = (float)tex.Width / tex.Height;
                // Iron and temple doors are 3.4 tall, or 5.5 on a keep; arched doors are 3 and the
                // rest 2.6. All are capped at 65% of the wall height.
                float height = n switch { "iron" or "temple" => b.Kind == "keep" ? 5.5f : 3.4f, "arched" => 3f, _ => 2.6f };
                height = MathF.Min(height, b.H * 0.65f);
                float width = height * aspect;
                float fit = MathF.Min(b.W, b.D) * 0.45f;
                // A door that would be too wide is narrowed to 45% of the smaller footprint side,
                // and its height is scaled to keep the aspect. For example, a 256 × 128 picture at
                // 2.6 tall would be 5.2 wide; on a 4 × 6 building it becomes 1.8 × 0.9.
                if (width > fit) { width = fit; height = width / aspect; }
                Shapes.Picture(b.X, b.Z, b.W, b.D, b.Rot, width, height, tex, false);
                return;
            }
        // untextured: a dark slab set into the front
        float w = MathF.Min(1.6f, MathF.Min(b.W, b.D) * 0.3f);
        float h = MathF.Min(2.4f, b.H * 0.6f);
        // Rot 0 faces +z, 1 faces -x, 2 faces -z, and any other value faces +x. The slab stands
        // 0.05 proud of that face.
        switch (b.Rot)
        {
            case 0: Shapes.Box(b.X, 0, b.Z + b.D / 2 + 0.05f, w, h, 0.12f, c); break;
            case 1: Shapes.Box(b.X - b.W / 2 - 0.05f, 0, b.Z, 0.12f, h, w, c); break;
            case 2: Shapes.Box(b.X, 0, b.Z - b.D / 2 - 0.05f, w, h, 0.12f, c); break;
            default: Shapes.Box(b.X + b.W / 2 + 0.05f, 0, b.Z, 0.12f, h, w, c); break;
        }
    }

    private static void Awning(Building b, Color c)
    {
        // The awning spans 60% of the front, at most 4.5; even rotations have their front along W.
        // It juts out 0.6 beyond the face, is 1.2 deep, and sits at most 2.9 up.
        float w = MathF.Min(4.5f, (b.Rot % 2 == 0 ? b.W : b.D) * 0.6f);
        float h = MathF.Min(2.9f, b.H * 0.7f);
        switch (b.Rot)
        {
            case 0: Shapes.Box(b.X, h, b.Z + b.D / 2 + 0.6f, w, 0.15f, 1.2f, c); break;
            case 1: Shapes.Box(b.X - b.W / 2 - 0.6f, h, b.Z, 1.2f, 0.15f, w, c); break;
            case 2: Shapes.Box(b.X, h, b.Z - b.D / 2 - 0.6f, w, 0.15f, 1.2f, c); break;
            default: Shapes.Box(b.X + b.W / 2 + 0.6f, h, b.Z, 1.2f, 0.15f, w, c); break;
        }
    }

    private static void Sign(Building b, Color c)
    {
        // A board beside the door.
        float h = MathF.Min(3.2f, b.H * 0.6f);
        // The board is set 1.6 along the front from the centre, with the offset's sign flipped for
        // each facing so that it stays on the same hand of the door.
        float off = 0.8f * 2;
        switch (b.Rot)
        {
            case 0: Shapes.Box(b.X + off, h, b.Z + b.D / 2 + 0.5f, 0.9f, 0.7f, 0.08f, c); break;
            case 1: Shapes.Box(b.X - b.W / 2 - 0.5f, h, b.Z + off, 0.08f, 0.7f, 0.9f, c); break;
            case 2: Shapes.Box(b.X - off, h, b.Z - b.D / 2 - 0.5f, 0.9f, 0.7f, 0.08f, c); break;
            default: Shapes.Box(b.X + b.W / 2 + 0.5f, h, b.Z - off, 0.08f, 0.7f, 0.9f, c); break;
        }
    }

    // A person: a cylinder for the body and a sphere for the head.
    public static void Person(float x, float z, float facing, Color body, Color head, float scale = 1, bool bob = false)
    {
        // When bobbing, the figure lifts by |sin(10t)| × 0.08, so it bounces twice for each sine
        // cycle and never sinks below the ground.
        float bobY = bob ? MathF.Abs(MathF.Sin((float)Raylib.GetTime() * 10)) * 0.08f : 0;
        Raylib.DrawCylinder(new Vector3(x, bobY, z), 0.32f * scale, 0.38f * scale, 1.25f * scale, 10, Shapes.Shade(body, 0.9f));
        Raylib.DrawSphere(new Vector3(x, (1.48f + bobY) * scale, z), 0.25f * scale, Shapes.Shade(head, 0.95f));
        // a nose, so it is obvious which way round the person is
        float nx = MathF.Sin(facing), nz = MathF.Cos(facing);
        Shapes.Box(x + nx * 0.26f * scale, (1.42f + bobY) * scale, z + nz * 0.26f * scale,
            0.1f * scale, 0.1f * scale, 0.1f * scale, Shapes.Shade(head, 0.7f));
    }

    /// <summary>
    /// Occupation names are matched exactly and case-sensitively. Only the adventurer test searches
    /// inside the string, and it looks for the lowercase word.
    /// </summary>
    public static Color OccupationColor(string occ) => occ switch
    {
        "Guard" or "Soldier" or "Knight" => new(90, 100, 120, 255),
        "Priest" or "Healer" => new(232, 230, 220, 255),
        "Mage" or "Enchanter" or "Alchemist" => new(90, 70, 150, 255),
        "Noble" or "Ruler" or "Official" => new(120, 40, 110, 255),
        "Innkeeper" or "Merchant" => new(60, 120, 90, 255),
        "Smith" or "Miner" or "Quarrier" or "Charcoal Burner" or "Builder" => new(80, 70, 60, 255),
        "Laborer" or "Hunter" or "Farmer" or "Sawyer" or "Beekeeper" or "Woodcutter" => new(120, 100, 60, 255),
        "Miller" => new(200, 196, 180, 255),
        "Vintner" or "Brewer" => new(110, 50, 60, 255),
        "Thief" => new(50, 50, 56, 255),
        _ when occ.Contains("adventurer") => new(170, 60, 50, 255),
        _ => new(150, 120, 90, 255),
    };
}
