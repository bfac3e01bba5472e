/*
 * Draws boxes, flat patches, gabled and pyramid roofs, walls, pictures and battlements as
 * immediate-mode raylib geometry through Rlgl, with each call opening and closing its own
 * Begin/End batch. Every face colour passes through Shade, which scales it by a fixed
 * per-direction factor and blends it toward a bluish night tint as the shared static Daylight
 * falls. Textured faces go through TexQuad, which binds the texture, emits one quad and then
 * restores the default texture. Faces are named by compass: south is +z, north −z, east +x and
 * west −x.
 */
using System.Numerics;
using Solreren.Protocol;
using Raylib_cs;
using Color = Raylib_cs.Color;
using Rectangle = Raylib_cs.Rectangle;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Solreren.Client.Render;

public static class Shapes
{
    /// <summary>
    /// Shared day level read by every Shade call. At 1, face colours are plain; lower values blend
    /// linearly toward NightTint.
    /// </summary>
    public static float Daylight = 1f;
    /// <summary>
    /// Per-channel night multiplier, scaled again by 0.6 in Shade. At Daylight 0, red is multiplied
    /// by 0.33 and blue by 0.57.
    /// </summary>
    public static Vector3 NightTint = new(0.55f, 0.62f, 0.95f);

    /// <summary>
    /// Brightness factors per face direction, so that adjacent sides read as distinct without real
    /// lighting. Bottom is used only by Facing.
    /// </summary>
    const float Top = 1.0f, South = 0.86f, East = 0.74f, North = 0.56f, West = 0.66f, Bottom = 0.4f;

    /// <summary>
    /// Averages the three axis factors, weighted by the squared components of the normal, so
    /// axis-aligned normals return the constants exactly. (1,1,0) gives (1 + 0.74)/2 = 0.87.
    /// Dividing by the sum of the weights means the vector need not be normalised.
    /// </summary>
    public static float Facing(float x, float y, float z)
    {
        float xx = x * x, yy = y * y, zz = z * z, l = xx + yy + zz;
        // A near-zero normal has no direction, so full brightness is returned instead of dividing
        // by zero.
        if (l < 1e-6f) return 1f;
        return ((y > 0 ? 1 : Bottom) * yy + (z > 0 ? South : North) * zz + (x > 0 ? East : West) * xx) / l;
    }

    /// <summary>
    /// Each channel is multiplied by the face factor f and by a + (1−a)·tint·0.6, where a is
    /// Daylight, so a = 1 gives just c·f. Alpha passes through unchanged.
    /// </summary>
    public static Color Shade(Color c, float f)
    {
        float a = Daylight, tint = 1f - a;
        float R = c.R * f * (a + tint * NightTint.X * 0.6f);
        float G = c.G * f * (a + tint * NightTint.Y * 0.6f);
        float B = c.B * f * (a + tint * NightTint.Z * 0.6f);
        // Factors above 1 (TexQuad allows up to 1.25) can push a channel past 255, so each is
        // clamped before the byte cast. 200·1.2 = 240 passes, while 230·1.2 = 276 becomes 255.
        return new Color((byte)System.Math.Clamp(R, 0, 255), (byte)System.Math.Clamp(G, 0, 255),
                         (byte)System.Math.Clamp(B, 0, 255), c.A);
    }

    /// <summary>
    /// Col sets the colour that Rlgl applies to every following vertex until the next Col.
    /// </summary>
    static void Col(Color c) => Rlgl.Color4ub(c.R, c.G, c.B, c.A);
    static void V(float x, float y, float z) => Rlgl.Vertex3f(x, y, z);

    /// <summary>
    /// Axis-aligned box centred on x and z with its base at y0. It emits the optional top and the
    /// four sides but no bottom. Each face's vertex order gives an outward right-hand normal, which
    /// matters whenever back faces are culled.
    /// </summary>
    public static void Box(float x, float y0, float z, float w, float h, float d, Color c, bool top = true)
    {
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, y1 = y0 + h;
        Rlgl.Begin(DrawMode.Quads);
        if (top)
        {
            Col(Shade(c, Top));
            V(x0, y1, z0); V(x0, y1, z1); V(x1, y1, z1); V(x1, y1, z0);
        }
        Col(Shade(c, South));
        V(x0, y0, z1); V(x1, y0, z1); V(x1, y1, z1); V(x0, y1, z1);
        Col(Shade(c, North));
        V(x1, y0, z0); V(x0, y0, z0); V(x0, y1, z0); V(x1, y1, z0);
        Col(Shade(c, East));
        V(x1, y0, z1); V(x1, y0, z0); V(x1, y1, z0); V(x1, y1, z1);
        Col(Shade(c, West));
        V(x0, y0, z0); V(x0, y0, z1); V(x0, y1, z1); V(x0, y1, z0);
        Rlgl.End();
    }

    /// <summary>
    /// Single upward quad over the given corners at height y, at full Top brightness. Swapping just
    /// one pair of corners reverses its winding.
    /// </summary>
    public static void Flat(float x0, float z0, float x1, float z1, float y, Color c)
    {
        Rlgl.Begin(DrawMode.Quads);
        Col(Shade(c, Top));
        V(x0, y, z0); V(x0, y, z1); V(x1, y, z1); V(x1, y, z0);
        Rlgl.End();
    }

    /// <summary>
    /// Gabled roof rising h above y, with a 0.35 overhang on every side. Its ridge runs along x
    /// when w ≥ d (ties included) and along z otherwise. With a texture, the slopes are TexQuads
    /// repeating every tile units and the ends come from the private overload. Without one, the
    /// private overload draws everything as coloured triangles and bright has no effect.
    /// </summary>
    public static void Gable(float x, float y, float z, float w, float d, float h, Color roof, Color gable,
                             bool ends = true, Texture2D? roofTex = null, bool bright = false, float tile = 3f)
    {
        float e = 0.35f;
        float x0 = x - w / 2 - e, x1 = x + w / 2 + e, z0 = z - d / 2 - e, z1 = z + d / 2 + e;
        if (roofTex is { } rt)
        {
            float yR = y + h;
            if (w >= d)
            {
                // su counts repeats along the ridge and sv along the slope's slant length. For w =
                // 6, d = 4, h = 2 and tile 3, the ridge is 6.7 long (su ≈ 2.23) and the slant is
                // √(4 + 2.35²) ≈ 3.09 (sv ≈ 1.03).
                float su = (x1 - x0) / tile, sv = System.MathF.Sqrt(h * h + (z1 - z) * (z1 - z)) / tile;
                // These are the same slope factors, 0.93 south and 0.62 north, that the coloured
                // path uses, so both paths shade alike.
                TexQuad(rt, roof, 0.93f, bright,
                    (x0, y, z1, 0, sv), (x1, y, z1, su, sv), (x1, yR, z, su, 0), (x0, yR, z, 0, 0));
                TexQuad(rt, roof, 0.62f, bright,
                    (x1, y, z0, 0, sv), (x0, y, z0, su, sv), (x0, yR, z, su, 0), (x1, yR, z, 0, 0));
            }
            else
            {
                float su = (z1 - z0) / tile, sv = System.MathF.Sqrt(h * h + (x1 - x) * (x1 - x)) / tile;
                TexQuad(rt, roof, 0.82f, bright,
                    (x1, y, z1, 0, sv), (x1, y, z0, su, sv), (x, yR, z0, su, 0), (x, yR, z1, 0, 0));
                // Facing(−1,0,0) equals West, 0.66, matching the coloured west slope.
                TexQuad(rt, roof, Facing(-1, 0, 0), bright,
                    (x0, y, z0, 0, sv), (x0, y, z1, su, sv), (x, yR, z1, su, 0), (x, yR, z0, 0, 0));
            }
            // With eleven arguments this call binds to the private overload, which C# prefers
            // because it needs no default values. slopes is false there, so only the end triangles
            // are added over the textured slopes.
            if (ends) Gable(x, y, z, w, d, h, roof, gable, true, null, false);
            return;
        }
        Gable(x, y, z, w, d, h, roof, gable, ends, null, true);
    }

    /// <summary>
    /// Coloured-triangle roof: slopes adds two triangles per roof side and ends adds the triangular
    /// gable walls. Each Col must come before the vertices of its face.
    /// </summary>
    static void Gable(float x, float y, float z, float w, float d, float h, Color roof, Color gable,
                      bool ends, Texture2D? roofTex, bool slopes)
    {
        float e = 0.35f;
        float x0 = x - w / 2 - e, x1 = x + w / 2 + e, z0 = z - d / 2 - e, z1 = z + d / 2 + e;
        Rlgl.Begin(DrawMode.Triangles);
        if (w >= d)
        {
            float yR = y + h;
            if (slopes)
            {
                Col(Shade(roof, 0.93f));
                V(x0, y, z1); V(x1, y, z1); V(x1, yR, z); V(x0, y, z1); V(x1, yR, z); V(x0, yR, z);
                Col(Shade(roof, 0.62f));
                V(x1, y, z0); V(x0, y, z0); V(x0, yR, z); V(x1, y, z0); V(x0, yR, z); V(x1, yR, z);
            }
            if (ends)
            {
                Col(Shade(gable, East));
                // The gable triangles are pulled back in by the overhang e, so they stand on the
                // footprint edge (x ± w/2) rather than at the eaves.
                V(x1 - e, y, z1 - e); V(x1 - e, y, z0 + e); V(x1 - e, yR, z);
                Col(Shade(gable, West));
                V(x0 + e, y, z0 + e); V(x0 + e, y, z1 - e); V(x0 + e, yR, z);
            }
        }
        else
        {
            float yR = y + h;
            if (slopes)
            {
                Col(Shade(roof, 0.82f));
                V(x1, y, z1); V(x1, y, z0); V(x, yR, z0); V(x1, y, z1); V(x, yR, z0); V(x, yR, z1);
                Col(Shade(roof, West));
                V(x0, y, z0); V(x0, y, z1); V(x, yR, z1); V(x0, y, z0); V(x, yR, z1); V(x, yR, z0);
            }
            if (ends)
            {
                Col(Shade(gable, South));
                V(x0 + e, y, z1 - e); V(x1 - e, y, z1 - e); V(x, yR, z1 - e);
                Col(Shade(gable, North));
                V(x1 - e, y, z0 + e); V(x0 + e, y, z0 + e); V(x, yR, z0 + e);
            }
        }
        Rlgl.End();
    }

    /// <summary>
    /// Horizontal textured quad whose UVs are world coordinates divided by tile, so neighbouring
    /// patches with the same tile continue one pattern. A nonzero du or dv offsets the pattern and
    /// takes precedence over across. across swaps u and v, turning the texture a quarter turn.
    /// </summary>
    public static void FlatTextured(float x0, float z0, float x1, float z1, float y, Texture2D tex, Color tint,
                                    float tile = 4f, bool across = false, float du = 0, float dv = 0)
    {
        if (du != 0 || dv != 0)
        {
            TexQuad(tex, tint, 1f, false, (x0, y, z0, x0 / tile + du, z0 / tile + dv), (x0, y, z1, x0 / tile + du, z1 / tile + dv),
                (x1, y, z1, x1 / tile + du, z1 / tile + dv), (x1, y, z0, x1 / tile + du, z0 / tile + dv));
        }
        else if (across)
        {
            TexQuad(tex, tint, 1f, false, (x0, y, z0, z0 / tile, x0 / tile), (x0, y, z1, z1 / tile, x0 / tile),
                (x1, y, z1, z1 / tile, x1 / tile), (x1, y, z0, z0 / tile, x1 / tile));
        }
        else
        {
            TexQuad(tex, tint, 1f, false, (x0, y, z0, x0 / tile, z0 / tile), (x0, y, z1, x0 / tile, z1 / tile),
                (x1, y, z1, x1 / tile, z1 / tile), (x1, y, z0, x1 / tile, z0 / tile));
        }
    }

    /// <summary>
    /// White colour, so only face and day shading tint the texture.
    /// </summary>
    public static void TexQuad(Texture2D tex, float light, bool bright,
        (float x, float y, float z, float u, float v) a, (float x, float y, float z, float u, float v) b,
        (float x, float y, float z, float u, float v) c, (float x, float y, float z, float u, float v) d)
        => TexQuad(tex, new Color(255, 255, 255, 255), light, bright, a, b, c, d);

    /// <summary>
    /// Draws one quad from four corners in the given order, each with its own UV. light is raised
    /// 20% when bright and capped at 1.25: 0.93 becomes 1.116, while 1.1 would become 1.32 and is
    /// held to 1.25. The shaded alpha is dropped in favour of 255.
    /// </summary>
    public static void TexQuad(Texture2D tex, Color colour, float light, bool bright,
        (float x, float y, float z, float u, float v) a, (float x, float y, float z, float u, float v) b,
        (float x, float y, float z, float u, float v) c, (float x, float y, float z, float u, float v) d)
    {
        var s = light * (bright ? 1.2f : 1f);
        var c0 = Shade(colour, System.Math.Min(1.25f, s));
        Rlgl.SetTexture(tex.Id);
        Rlgl.Begin(DrawMode.Quads);
        Rlgl.Color4ub(c0.R, c0.G, c0.B, 255);
        foreach (var p in new[] { a, b, c, d })
        {
            Rlgl.TexCoord2f(p.u, p.v);
            Rlgl.Vertex3f(p.x, p.y, p.z);
        }
        Rlgl.End();
        // Rlgl keeps the bound texture across batches, so the default is restored to stop later
        // Col/V geometry from sampling this texture.
        Rlgl.SetTexture(Rlgl.GetTextureIdDefault());
    }

    /// <summary>
    /// Gabled roof with no overhang and caller-chosen UV spans. uSpan runs along the ridge and
    /// vSpan from eave to ridge, so the repeat count is fixed regardless of size. The end triangles
    /// use the plain ends colour.
    /// </summary>
    public static void GableTextured(float x, float y, float z, float w, float d, float h, Texture2D tex,
                                     Color ends, float uSpan, float vSpan, bool bright)
    {
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, yR = y + h;
        if (w >= d)
        {
            TexQuad(tex, 0.93f, bright, (x0, y, z1, 0, vSpan), (x1, y, z1, uSpan, vSpan), (x1, yR, z, uSpan, 0), (x0, yR, z, 0, 0));
            TexQuad(tex, 0.62f, bright, (x1, y, z0, uSpan, vSpan), (x0, y, z0, 0, vSpan), (x0, yR, z, 0, 0), (x1, yR, z, uSpan, 0));
            Rlgl.Begin(DrawMode.Triangles);
            Col(Shade(ends, East)); V(x1, y, z1); V(x1, y, z0); V(x1, yR, z);
            Col(Shade(ends, West)); V(x0, y, z0); V(x0, y, z1); V(x0, yR, z);
            Rlgl.End();
        }
        else
        {
            TexQuad(tex, 0.82f, bright, (x1, y, z1, uSpan, vSpan), (x1, y, z0, 0, vSpan), (x, yR, z0, 0, 0), (x, yR, z1, uSpan, 0));
            TexQuad(tex, West, bright, (x0, y, z0, 0, vSpan), (x0, y, z1, uSpan, vSpan), (x, yR, z1, uSpan, 0), (x, yR, z0, 0, 0));
            Rlgl.Begin(DrawMode.Triangles);
            Col(Shade(ends, South)); V(x0, y, z1); V(x1, y, z1); V(x, yR, z1);
            Col(Shade(ends, North)); V(x1, y, z0); V(x0, y, z0); V(x, yR, z0);
            Rlgl.End();
        }
    }

    /// <summary>
    /// Lays one copy of the texture over a w×d top, lifted 0.01 so it does not flicker against a
    /// surface at exactly y. The vertex order changes when d &gt; w, so u always follows the longer
    /// side. front 2 on a wide top, or 1 on a deep one, flips both UV axes for a half turn; other
    /// values leave the texture unflipped.
    /// </summary>
    public static void TopTextured(float x, float y, float z, float w, float d, Texture2D tex, bool bright, int front = 0)
    {
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, yT = y + 0.01f;
        bool horizontal = w >= d ? front == 2 : front == 1;
        float r0 = horizontal ? 1 : 0, r1 = horizontal ? 0 : 1;
        if (w >= d)
            TexQuad(tex, 1f, bright, (x0, yT, z0, r0, r0), (x0, yT, z1, r0, r1), (x1, yT, z1, r1, r1), (x1, yT, z0, r1, r0));
        else
            TexQuad(tex, 1f, bright, (x0, yT, z1, r0, r0), (x1, yT, z1, r0, r1), (x1, yT, z0, r1, r1), (x0, yT, z0, r1, r0));
    }

    /// <summary>
    /// Wraps the texture once around the four sides, pushed 0.01 outward. The longer pair of sides
    /// gets the full width and the shorter pair a proportional slice, so w = 8, d = 4 shows half
    /// the texture on the east and west sides.
    /// </summary>
    public static void SidesTextured(float x, float y0, float z, float w, float h, float d, Texture2D tex, bool bright)
    {
        float x0 = x - w / 2 - 0.01f, x1 = x + w / 2 + 0.01f, z0 = z - d / 2 - 0.01f, z1 = z + d / 2 + 0.01f, yT = y0 + h;
        float u = w >= d ? 1 : w / d;
        float v = w >= d ? d / w : 1;
        TexQuad(tex, South, bright, (x0, y0, z1, 0, 1), (x1, y0, z1, u, 1), (x1, yT, z1, u, 0), (x0, yT, z1, 0, 0));
        TexQuad(tex, North, bright, (x1, y0, z0, 0, 1), (x0, y0, z0, u, 1), (x0, yT, z0, u, 0), (x1, yT, z0, 0, 0));
        TexQuad(tex, East, bright, (x1, y0, z1, 0, 1), (x1, y0, z0, v, 1), (x1, yT, z0, v, 0), (x1, yT, z1, 0, 0));
        TexQuad(tex, West, bright, (x0, y0, z0, 0, 1), (x0, y0, z1, v, 1), (x0, yT, z1, v, 0), (x0, yT, z0, 0, 0));
    }

    /// <summary>
    /// World length of one repeat such that a whole number of repeats, at least one, fits len. For
    /// tile 3, len 7 rounds 2.33 to 2 and returns 3.5; len 1 rounds to 0, is raised to 1 and
    /// returns 1.
    /// </summary>
    static float Span(float len, float tile) => len / System.Math.Max(1, System.MathF.Round(len / tile));

    /// <summary>
    /// Textured walls with a plain top cap. Each UV range is len/Span, a whole repeat count, so the
    /// pattern ends exactly at every corner; w = 10 with tile 3 gives u = 3. v is largest at the
    /// base and 0 at the top edge, which GableOnWalls relies on to continue upward.
    /// </summary>
    public static void WallsTextured(float x, float y0, float z, float w, float h, float d, Texture2D tex,
                                     Color tint, bool bright, Color topColour, float tile = 3f)
    {
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, yT = y0 + h;
        float v = h / Span(h, tile), u = w / Span(w, tile), b = d / Span(d, tile);
        Rlgl.Begin(DrawMode.Quads);
        Col(Shade(topColour, Top));
        V(x0, yT, z0); V(x0, yT, z1); V(x1, yT, z1); V(x1, yT, z0);
        Rlgl.End();
        TexQuad(tex, tint, South, bright, (x0, y0, z1, 0, v), (x1, y0, z1, u, v), (x1, yT, z1, u, 0), (x0, yT, z1, 0, 0));
        TexQuad(tex, tint, North, bright, (x1, y0, z0, 0, v), (x0, y0, z0, u, v), (x0, yT, z0, u, 0), (x1, yT, z0, 0, 0));
        TexQuad(tex, tint, East, bright, (x1, y0, z1, 0, v), (x1, y0, z0, b, v), (x1, yT, z0, b, 0), (x1, yT, z1, 0, 0));
        TexQuad(tex, tint, West, bright, (x0, y0, z0, 0, v), (x0, y0, z1, b, v), (x0, yT, z1, b, 0), (x0, yT, z0, 0, 0));
    }

    /// <summary>
    /// Textures one side: 0 south, 1 west, 2 north, any other value east. The face is offset 0.01
    /// outward so it can lie over a wall. The repeat count along the face is even and at least 2:
    /// width 10 with tile 3 gives round(10/6) = 2, so u = 4. Vertically the texture appears once.
    /// </summary>
    public static void FaceTextured(float x, float y0, float z, float w, float h, float d, int side, Texture2D tex, Color tint,
                                    bool bright, float tile = 3f)
    {
        // Even sides run along x and use w; odd sides run along z and use d.
        float spanW = side % 2 == 0 ? w : d, u = System.Math.Max(2, 2 * System.MathF.Round(spanW / (2 * tile)));
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, yT = y0 + h;
        switch (side)
        {
            case 0: TexQuad(tex, tint, South, bright, (x0, y0, z1 + 0.01f, 0, 1), (x1, y0, z1 + 0.01f, u, 1), (x1, yT, z1 + 0.01f, u, 0), (x0, yT, z1 + 0.01f, 0, 0)); break;
            case 1: TexQuad(tex, tint, West, bright, (x0 - 0.01f, y0, z0, 0, 1), (x0 - 0.01f, y0, z1, u, 1), (x0 - 0.01f, yT, z1, u, 0), (x0 - 0.01f, yT, z0, 0, 0)); break;
            case 2: TexQuad(tex, tint, North, bright, (x1, y0, z0 - 0.01f, 0, 1), (x0, y0, z0 - 0.01f, u, 1), (x0, yT, z0 - 0.01f, u, 0), (x1, yT, z0 - 0.01f, 0, 0)); break;
            default: TexQuad(tex, tint, East, bright, (x1 + 0.01f, y0, z1, 0, 1), (x1 + 0.01f, y0, z0, u, 1), (x1 + 0.01f, yT, z0, u, 0), (x1 + 0.01f, yT, z1, 0, 0)); break;
        }
    }

    /// <summary>
    /// Roof over textured walls. Each gable end is a TexQuad whose last two corners are both at the
    /// apex, which makes a triangle. u spans the same whole repeat count as the wall below. v runs
    /// from 0 at the eaves to rise at the apex, which is −h divided by the wall repeat height;
    /// wallH 7, tile 3 and h 2 give −2/3.5 ≈ −0.57, continuing the wall pattern at the same scale.
    /// </summary>
    public static void GableOnWalls(float x, float y, float z, float w, float d, float h, Color roof,
        Texture2D tex, Color tint, bool bright, float wallH, float tile = 3f,
        Texture2D? roofTex = null)
    {
        // ends: false because the textured triangles below replace the coloured gable ends.
        Gable(x, y, z, w, d, h, roof, roof, ends: false, roofTex: roofTex, bright: bright);
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, yR = y + h;
        float v = Span(wallH, tile), rise = -h / v;
        if (w >= d)
        {
            float u = d / Span(d, tile), half = u / 2;
            TexQuad(tex, tint, East, bright, (x1, y, z1, 0, 0), (x1, y, z0, u, 0), (x1, yR, z, half, rise), (x1, yR, z, half, rise));
            TexQuad(tex, tint, West, bright, (x0, y, z0, 0, 0), (x0, y, z1, u, 0), (x0, yR, z, half, rise), (x0, yR, z, half, rise));
        }
        else
        {
            float u = w / Span(w, tile), half = u / 2;
            TexQuad(tex, tint, South, bright, (x0, y, z1, 0, 0), (x1, y, z1, u, 0), (x, yR, z1, half, rise), (x, yR, z1, half, rise));
            TexQuad(tex, tint, North, bright, (x1, y, z0, 0, 0), (x0, y, z0, u, 0), (x, yR, z0, half, rise), (x, yR, z0, half, rise));
        }
    }

    /// <summary>
    /// Picture pw wide, centred on one side (0 south, 1 west, 2 north, otherwise east), from height
    /// 0 up to ph, showing the whole texture once. Its 0.03 offset lies beyond the 0.01 used by the
    /// wall helpers, so it stays in front of them.
    /// </summary>
    public static void Picture(float x, float z, float w, float d, int side, float pw, float ph,
                               Texture2D tex, bool bright)
    {
        float p = pw / 2;
        var white = new Color(255, 255, 255, 255);
        switch (side)
        {
            case 0:
            {
                float fz = z + d / 2 + 0.03f;
                TexQuad(tex, white, South, bright, (x - p, 0, fz, 0, 1), (x + p, 0, fz, 1, 1), (x + p, ph, fz, 1, 0), (x - p, ph, fz, 0, 0));
                break;
            }
            case 1:
            {
                float fx = x - w / 2 - 0.03f;
                TexQuad(tex, white, West, bright, (fx, 0, z - p, 0, 1), (fx, 0, z + p, 1, 1), (fx, ph, z + p, 1, 0), (fx, ph, z - p, 0, 0));
                break;
            }
            case 2:
            {
                float fz = z - d / 2 - 0.03f;
                TexQuad(tex, white, North, bright, (x + p, 0, fz, 0, 1), (x - p, 0, fz, 1, 1), (x - p, ph, fz, 1, 0), (x + p, ph, fz, 0, 0));
                break;
            }
            default:
            {
                float fx = x + w / 2 + 0.03f;
                TexQuad(tex, white, East, bright, (fx, 0, z + p, 0, 1), (fx, 0, z - p, 1, 1), (fx, ph, z - p, 1, 0), (fx, ph, z + p, 0, 0));
                break;
            }
        }
    }

    /// <summary>
    /// Pyramid made of TexQuads with two apex corners each. u spans the base edge over tile and v
    /// spans the face's slant height over tile, so one repeat covers about tile units on every
    /// face. w = d = 4, h = 3 and tile 2 give su = 2 and √(9 + 4)/2 ≈ 1.80, with the apex at mid-u.
    /// </summary>
    public static void PyramidTextured(float x, float y, float z, float w, float d, float h, Texture2D tex, bool bright,
                                       float tile = 2f)
    {
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, yT = y + h;
        var white = new Color(255, 255, 255, 255);
        float su = w / tile, sv = d / tile;
        float lenA = System.MathF.Sqrt(h * h + d * d / 4f) / tile;
        float lenB = System.MathF.Sqrt(h * h + w * w / 4f) / tile;
        TexQuad(tex, white, South, bright, (x0, y, z1, 0, lenA), (x1, y, z1, su, lenA), (x, yT, z, su / 2, 0), (x, yT, z, su / 2, 0));
        TexQuad(tex, white, East, bright, (x1, y, z1, 0, lenB), (x1, y, z0, sv, lenB), (x, yT, z, sv / 2, 0), (x, yT, z, sv / 2, 0));
        TexQuad(tex, white, North, bright, (x1, y, z0, 0, lenA), (x0, y, z0, su, lenA), (x, yT, z, su / 2, 0), (x, yT, z, su / 2, 0));
        TexQuad(tex, white, West, bright, (x0, y, z0, 0, lenB), (x0, y, z1, sv, lenB), (x, yT, z, sv / 2, 0), (x, yT, z, sv / 2, 0));
    }

    /// <summary>
    /// Wall block filling the unit cell from (x, z) to (x+1, z+1), from 0 up to h. u is world x or
    /// z over tile, so adjacent cells join seamlessly. The north and east faces list their corners
    /// in decreasing x or z and negate u, which keeps u increasing left to right as seen from
    /// outside.
    /// </summary>
    public static void TileWall(float x, float z, float h, Texture2D tex, Color tint, Color top,
                                float tile = 1.3f)
    {
        float x0 = x, x1 = x + 1, z0 = z, z1 = z + 1;
        Rlgl.Begin(DrawMode.Quads);
        Col(Shade(top, Top));
        V(x0, h, z0); V(x0, h, z1); V(x1, h, z1); V(x1, h, z0);
        Rlgl.End();
        float a = x0 / tile, b = x1 / tile, c = z0 / tile, d = z1 / tile;
        TexQuad(tex, tint, South, false, (x0, 0, z1, a, 1), (x1, 0, z1, b, 1), (x1, h, z1, b, 0), (x0, h, z1, a, 0));
        TexQuad(tex, tint, North, false, (x1, 0, z0, -b, 1), (x0, 0, z0, -a, 1), (x0, h, z0, -a, 0), (x1, h, z0, -b, 0));
        TexQuad(tex, tint, East, false, (x1, 0, z1, -d, 1), (x1, 0, z0, -c, 1), (x1, h, z0, -c, 0), (x1, h, z1, -d, 0));
        TexQuad(tex, tint, West, false, (x0, 0, z0, c, 1), (x0, 0, z1, d, 1), (x0, h, z1, d, 0), (x0, h, z0, c, 0));
    }

    /// <summary>
    /// Four shaded triangles meeting at the apex, with no base.
    /// </summary>
    public static void Pyramid(float x, float y, float z, float w, float d, float h, Color c)
    {
        float x0 = x - w / 2, x1 = x + w / 2, z0 = z - d / 2, z1 = z + d / 2, yT = y + h;
        Rlgl.Begin(DrawMode.Triangles);
        Col(Shade(c, South)); V(x0, y, z1); V(x1, y, z1); V(x, yT, z);
        Col(Shade(c, East)); V(x1, y, z1); V(x1, y, z0); V(x, yT, z);
        Col(Shade(c, North)); V(x1, y, z0); V(x0, y, z0); V(x, yT, z);
        Col(Shade(c, West)); V(x0, y, z0); V(x0, y, z1); V(x, yT, z);
        Rlgl.End();
    }

    /// <summary>
    /// Battlements: 0.6 cubes based at y, spaced 1.6 apart with their outer faces flush with each
    /// edge. The 0.01 in the loop bounds absorbs float drift from repeated addition. For w = 5 the
    /// x loop runs i = −1.9, −0.3, 1.3, placing three cubes on each of the north and south edges.
    /// </summary>
    public static void Crenels(float x, float y, float z, float w, float d, Color c)
    {
        float step = 1.6f, t = 0.6f;
        for (float i = -w / 2 + t; i <= w / 2 - t + 0.01f; i += step)
        {
            Box(x + i, y, z - d / 2 + t / 2, t, t, t, c);
            Box(x + i, y, z + d / 2 - t / 2, t, t, t, c);
        }
        for (float i = -d / 2 + t; i <= d / 2 - t + 0.01f; i += step)
        {
            Box(x - w / 2 + t / 2, y, z + i, t, t, t, c);
            Box(x + w / 2 - t / 2, y, z + i, t, t, t, c);
        }
    }
}
