/*
 * Draws one frame of the town map into a screen rectangle and reports which building the mouse is
 * over. The scene's world square is scaled to fit the rectangle and centred, and everything inside
 * is clipped by a scissor region. It draws, in order, the water strip, roads, houses, the other
 * buildings, other players, your own marker, optional district labels and a compass. Mouse hits
 * are tested while the buildings are drawn, so the result follows draw order.
 */
using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;
using Rectangle = Raylib_cs.Rectangle;

namespace Solreren.Client.Town;

/// The parchment map of the town. Every building is a rectangle; there is no hand-drawn art.
public static class TownMap
{
    static readonly Color Parchment = new(0xE2, 0xD2, 0xAC, 255);
    static readonly Color ParchmentDark = new(0xCC, 0xBA, 0x92, 255);
    static readonly Color Ink = new(0x3E, 0x2E, 0x1E, 255);
    static readonly Color InkFaint = new(0x3E, 0x2E, 0x1E, 110);
    static readonly Color Road = new(0xC4, 0xB0, 0x88, 255);
    static readonly Color Water = new(0x78, 0x9C, 0xAA, 255);

    /// Draws the map into r; returns the building id under the mouse (or -1).
    public static int Draw(TownModel m, Rectangle r, ICollection<int> here,
                           Vector2 you, IEnumerable<Vector2> others, bool labels, bool hoverable)
    {
        var scene = m.Scene;
        float half = scene.Size / 2;
        // The shorter side sets the scale so the whole square fits: an 800×600 rectangle with Size
        // 300 gives k = 2, a 600 px map with darker bands left and right.
        float k = MathF.Min(r.Width, r.Height) / scene.Size;   // map scale: world metres on screen
        // World (0,0) sits at the rectangle's centre, and world z grows downward on screen.
        float ox = r.X + r.Width / 2, oy = r.Y + r.Height / 2;

        Vector2 P(float wx, float wz) => new(ox + wx * k, oy + wz * k);
        // Takes two corners and expects x0 ≤ x1 and z0 ≤ z1, or the width or height comes out
        // negative.
        Rectangle Rect(float x0, float z0, float x1, float z1) =>
            new(ox + x0 * k, oy + z0 * k, (x1 - x0) * k, (z1 - z0) * k);

        DrawRectangleRec(r, ParchmentDark);
        // Clipping lasts until EndScissorMode, so anything placed past the rectangle's edge is cut
        // off.
        BeginScissorMode((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        DrawRectangleRec(Rect(-half, -half, half, half), Parchment);

        // Water is a strip along one edge of the map, outside the walls.
        if (scene.WaterSide != null)
        {
            // The strip runs from the map edge to 22 m inside it: with Size 300, half is 150 and
            // the strip spans 128 to 150.
            float wall = half - 22;
            // Any value other than south, north or east, unknown ones included, draws the strip on
            // the west edge.
            Rectangle w = scene.WaterSide switch
            {
                "south" => Rect(-half, wall, half, half),
                "north" => Rect(-half, -half, half, -wall),
                "east"  => Rect(wall, -half, half, half),
                _       => Rect(-half, -half, -wall, half),
            };
            DrawRectangleRec(w, Water);
            for (int i = 0; i < 14; i++)   // wavelets
            {
                // Fixed scatter that is the same every frame: i = 3 gives fractions 0.11 and 0.83
                // of the strip.
                float px = w.X + (i * 37 % 100) / 100f * w.Width, py = w.Y + (i * 61 % 100) / 100f * w.Height;
                DrawLineEx(new Vector2(px, py), new Vector2(px + 6, py - 2), 1f, new Color(0xE6, 0xF0, 0xF0, 120));
                DrawLineEx(new Vector2(px + 6, py - 2), new Vector2(px + 12, py), 1f, new Color(0xE6, 0xF0, 0xF0, 120));
            }
        }

        // Roads: a road of width W is W/2 either side of its line; a plaza is a square apron.
        foreach (Road rd in scene.Roads)
        {
            float w = rd.Width / 2;
            if (rd.Kind == "plaza")
            {
                // A plaza is a square of side Width around the midpoint of its two ends.
                float cx = (rd.X1 + rd.X2) / 2, cz = (rd.Z1 + rd.Z2) / 2;
                DrawRectangleRec(Rect(cx - w, cz - w, cx + w, cz + w), Road);
            }
            else
            {
                float x0 = MathF.Min(rd.X1, rd.X2), x1 = MathF.Max(rd.X1, rd.X2);
                float z0 = MathF.Min(rd.Z1, rd.Z2), z1 = MathF.Max(rd.Z1, rd.Z2);
                // Roads are taken as axis-aligned. Any road whose X values differ is drawn
                // east-west along the smaller Z.
                bool northSouth = MathF.Abs(rd.X1 - rd.X2) < 0.01f;
                DrawRectangleRec(northSouth ? Rect(x0 - w, z0, x0 + w, z1) : Rect(x0, z0 - w, x1, z0 + w), Road);
            }
        }

        int hover = -1;
        var mouse = In.Mouse;
        // Hover is only tested when allowed and the mouse is inside the rectangle, so clipped
        // parts of a building never register.
        bool over = hoverable && CheckCollisionPointRec(mouse, r);

        // Two passes: houses first, so walls, gates and the other buildings are drawn over them.
        foreach (bool house in new[] { true, false })
        foreach (Building b in scene.Buildings)
        {
            if ((b.Kind == "house") != house) continue;
            Rectangle rr = Rect(b.X - b.W / 2, b.Z - b.D / 2, b.X + b.W / 2, b.Z + b.D / 2);
            // Walls never hover. A later building overwrites an earlier hit, so a building drawn
            // over a house wins.
            bool inside = over && b.Kind != "wall" && CheckCollisionPointRec(mouse, rr);
            if (inside) hover = b.Id;

            if (b.Kind is "wall" or "gate")
            {
                DrawRectangleRec(rr, inside ? new Color(0x78, 0x60, 0x40, 255) : Ink);
                continue;
            }
            // Houses and docks get fixed colours. Other buildings take their district colour, or
            // one guessed from their kind when District is null.
            Color c = b.Kind == "house" ? new Color(0xC4, 0xAC, 0x86, 255)
                    : b.Kind == "dock" ? new Color(0x96, 0x74, 0x50, 255)
                    : TownModel.Colour(b.District ?? TownModel.Guess(b.Kind));
            // The && binds first: a building is brightened when hovered, or when here is non-null
            // and holds it.
            if (inside || here != null && here.Contains(b.Id)) c = Brighter(c);
            DrawRectangleRec(rr, c);
            DrawRectangleLinesEx(rr, b.Kind == "house" ? 0.6f : 1f, b.Kind == "house" ? InkFaint : Ink);
        }

        // Other players.
        foreach (var o in others)
        {
            var p = P(o.X, o.Y);
            // The marker size follows the scale but stays between 3 and 8 px. With k = 2 it
            // reaches 8.
            float rad = Math.Clamp(4f * k, 3f, 8f);
            DrawCircleV(p, rad, new Color(60, 130, 210, 255));
            DrawCircleLinesV(p, rad, Ink);
        }

        // You: gold with a pulse.
        var me = P(you.X, you.Y);
        // The marker pulses between 0.75 and 1.25 times its size, once about every 1.57 s.
        float pulse = 1f + 0.25f * MathF.Sin((float)GetTime() * 4);
        float dot = Math.Clamp(5f * k, 4f, 9f) * pulse;
        DrawCircleV(me, dot, new Color(0xF0, 0xC4, 0x46, 255));
        DrawCircleLinesV(me, dot, Ink);

        // District names; lanes get none, markets sit a little higher.
        if (labels)
        {
            // The label size follows the map width, clamped to 12–20: a 510 px map gives 15.
            float fs = Math.Clamp(r.Width / 34f, 12, 20);
            foreach (DistrictInfo d in m.Districts)
            {
                if (d.Kind == "lanes") continue;
                Vector2 p = P(d.X, d.Z);
                // Market labels move up by 12 world metres plus one line of text.
                if (d.Kind == "market") p.Y -= 12 * k + fs;
                string name = d.Name.ToUpperInvariant();
                Vector2 tw = Ui.Measure(name, fs);
                DrawRectangleRounded(new Rectangle(p.X - tw.X / 2 - 6, p.Y - 3, tw.X + 12, fs + 6),
                    0.4f, 6, new Color(0xEC, 0xE0, 0xC0, 215));
                Ui.Text(name, p.X - tw.X / 2, p.Y, fs, Ink);
            }
        }

        // A north compass.
        var compass = new Vector2(r.X + r.Width - 22, r.Y + 26);
        // The filled triangle points up, toward north. The outlined one points down.
        DrawTriangle(compass + new Vector2(0, -14), compass + new Vector2(-5, 0), compass + new Vector2(5, 0), Ink);
        DrawTriangleLines(compass + new Vector2(0, 14), compass + new Vector2(5, 0), compass + new Vector2(-5, 0), Ink);
        Ui.Text("N", compass.X - 4, compass.Y - 30, 13, Ink);

        EndScissorMode();
        DrawRectangleLinesEx(r, 2, Ink);
        return hover;
    }

    /// <summary>
    /// Each colour channel gains 45, capped at 255, and alpha is kept: house red 196 becomes 241.
    /// </summary>
    static Color Brighter(Color c) => new((byte)Math.Min(255, c.R + 45), (byte)Math.Min(255, c.G + 45), (byte)Math.Min(255, c.B + 45), c.A);
}
