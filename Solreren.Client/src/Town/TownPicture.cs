using System;
using System.Collections.Generic;
using System.Numerics;
using Solreren.Client.Render;
using Solreren.Protocol;

using Rl = Raylib_cs.Raylib;
using Color = Raylib_cs.Color;
using Rectangle = Raylib_cs.Rectangle;

namespace Solreren.Client.Town;

/// <summary>
/// What a place looks like: the picture on its card.
///
/// <para>If there is art for the place (or its kind, or its district), that
/// is drawn, cropped to the card's shape and dimmed with the hour.</para>
///
/// <para>Otherwise it is the town, seen from where it is: a small orthographic
/// camera sits over the place and slowly circles it, drawing the ground, the
/// trees, the buildings and the people in it.</para>
/// </summary>
public sealed class TownPicture : IDisposable
{
    // The place the camera looks at, eased toward so that walking a few steps
    // does not turn it round.
    private Vector3 _target;
    /// <summary>
    /// The first frame snaps to the target instead of easing in from the origin.
    /// </summary>
    private bool _haveTarget;
    private float _yaw = 45f;

    public static Raylib_cs.Texture2D? ArtFor(PlaceDef p)
    {
        // The Adventurers' Guild has its own picture; any other guild, and
        // any place without one, falls back to its kind and then its district.
        var key = p.Kind == "guild" && p.Name.StartsWith("Adventurers") ? "guild_adventurers" : p.Kind;
        // The adventurers' key tries its own art, then plain guild art, then the district's. For
        // other kinds the middle lookup is skipped, since the key is the kind.
        return Art.Get("places/" + key) ?? (key != p.Kind ? Art.Get("places/" + p.Kind) : null) ?? Art.Get("districts/" + p.District);
    }

    public void Draw(Rectangle r, TownView view, PlaceDef place,
        IReadOnlyList<Npc> people, IEnumerable<(Vector2 Pos, float Facing)> players,
        Vector2 you, float youFacing, float hour)
    {
        if (ArtFor(place) is { } tex)
        {
            // The place's own picture, cropped to the card's shape and
            // darkened and cooled toward night.
            var texAspect = (float)tex.Width / tex.Height;
            // This takes the widest or tallest centred slice of the texture that has the card's
            // aspect. A 1024×512 texture on a 300×200 card uses 768×512, starting at x 128.
            var src = texAspect > r.Width / r.Height
                ? new Rectangle((tex.Width - tex.Height * (r.Width / r.Height)) / 2f, 0, tex.Height * (r.Width / r.Height), tex.Height)
                : new Rectangle(0, (tex.Height - tex.Width * (r.Height / r.Width)) / 2f, tex.Width, tex.Width * (r.Height / r.Width));
            var light = Daylight(hour);
            // The light runs from 0.6 to 1, so the shade runs from 209 to 255. The blue gets up to
            // 16 more at night, capped at 255.
            var shade = (byte)(255f * (0.55f + 0.45f * light));
            Raylib_cs.Raylib.DrawTexturePro(tex, src, r, Vector2.Zero, 0f,
                new Color(shade, shade, (byte)Math.Min(255f, shade + (1f - light) * 40f), (byte)255));
            return;
        }

        // Art above is drawn at any size; only the 3D picture needs a usable card.
        if (r.Width < 16 || r.Height < 16) return; // no card at all

        // The camera looks at the midpoint between the place and the
        // character, easing toward it so that walking around does not swing
        // the picture about.
        var target = new Vector3((place.X + you.X) / 2f, 0, (place.Z + you.Y) / 2f);
        // Capping the step at a tenth of a second keeps a stalled frame from jumping the camera.
        var dt = MathF.Min(Rl.GetFrameTime(), 0.1f);
        if (!_haveTarget) { _target = target; _haveTarget = true; }
        // This is exponential easing at rate 4, independent of frame rate. After a quarter second
        // the camera is about 63% of the way there.
        _target += (target - _target) * (1f - MathF.Exp(-4f * dt));
        // turning slowly round the place makes a standing picture watchable
        _yaw += dt * 2.5f;
        var az = _yaw * MathF.PI / 180f;
        const float pitch = 30f * MathF.PI / 180f;
        // How much of the town the picture frames: a whole ward or a big
        // building wants more than a single house.
        float height;
        switch (place.Kind)
        {
            case "keep" or "lanes" or "gates" or "piers":
                height = 60;
                break;
            case "temple" or "warehouse" or "tower" or "square":
                height = 50;
                break;
            default:
                height = 42;
                break;
        }
        // For an orthographic Camera3D, the fovy argument is the view height in world units. The
        // 220 only keeps the eye outside the scene.
        var cam = new Raylib_cs.Camera3D(_target + new Vector3(
                MathF.Sin(az) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Cos(az) * MathF.Cos(pitch)) * 220f,
            _target, Vector3.UnitY, height, Raylib_cs.CameraProjection.Orthographic);

        Shapes.Daylight = Daylight(hour);

        Rl.BeginScissorMode((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        Rl.DrawRectangleRec(r, Shapes.Shade(new Color(118, 150, 178, 255), 1f)); // the sky behind the roofs
        Rl.BeginMode3D(cam);
        // Drawing is confined to the card's rectangle with Rlgl's viewport -
        // the ortho maths below are worked out in the card's width by height,
        // which is only the card's shape once the viewport is set to it. And
        // the viewport is in render pixels, not the window's coordinate
        // units, which differ on a high-DPI display.
        var ux = (float)Rl.GetRenderWidth() / Rl.GetScreenWidth();
        var uy = (float)Rl.GetRenderHeight() / Rl.GetScreenHeight();
        // GL counts viewport y from the bottom, so the card's lower edge is measured up from the
        // bottom of the render height.
        Raylib_cs.Rlgl.Viewport((int)(r.X * ux), Rl.GetRenderHeight() - (int)((r.Y + r.Height) * uy),
            (int)(r.Width * ux), (int)(r.Height * uy));
        // BeginMode3D built its projection from the whole screen's aspect. It is replaced with one
        // using the card's aspect and the same height.
        Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.Projection);
        Raylib_cs.Rlgl.LoadIdentity();
        var ph = height / 2d; var pw = ph * r.Width / r.Height;
        Raylib_cs.Rlgl.Ortho(-pw, pw, -ph, ph, Raylib_cs.Rlgl.GetCullDistanceNear(), Raylib_cs.Rlgl.GetCullDistanceFar());
        Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.ModelView);
        // Culling is turned back on at the end; anything returning early in between would leave it
        // off.
        Raylib_cs.Rlgl.DisableBackfaceCulling();
        view.DrawGround();
        view.DrawTrees();
        // The anchor building is left out of its own picture, so that its
        // walls do not hide everything behind it. A district-wide place (the
        // square, the lanes, the gates, the piers) has no one building that
        // is *the* place, so everything is drawn.
        var excl = place.Kind is "square" or "lanes" or "gates" or "piers" ? -1 : place.Anchor;
        view.DrawBuildings(excl);
        foreach (var c in people)
            TownView.Person(c.X, c.Z, c.Facing, TownView.OccupationColor(c.Occupation), new Color(222, 186, 150, 255), 1f, false);
        foreach (var (pos, facing) in players)
            TownView.Person(pos.X, pos.Y, facing, new Color(60, 140, 200, 255), new Color(230, 196, 160, 255), 1.05f, false);
        TownView.Person(you.X, you.Y, youFacing, new Color(220, 170, 60, 255), new Color(232, 198, 164, 255), 1.05f, false);
        Rl.DrawCircle3D(new Vector3(you.X, 0.06f, you.Y), 0.7f, Vector3.UnitX, 90f, new Color(255, 220, 120, 200));
        // This flushes what is batched so far while the depth test is still on; otherwise it would
        // be drawn without it.
        Raylib_cs.Rlgl.DrawRenderBatchActive();
        // The players once more, faintly and through the walls, so that nobody
        // is lost behind a roof.
        Raylib_cs.Rlgl.DisableDepthTest();
        foreach (var (pos, facing) in players)
            TownView.Person(pos.X, pos.Y, facing, new Color(60, 140, 200, 80), new Color(230, 196, 160, 80), 1.05f, false);
        TownView.Person(you.X, you.Y, youFacing, new Color(220, 170, 60, 90), new Color(232, 198, 164, 90), 1.05f, false);
        // The faint figures are flushed before depth testing comes back, or they would be hidden
        // after all.
        Raylib_cs.Rlgl.DrawRenderBatchActive();
        Raylib_cs.Rlgl.EnableDepthTest();
        Raylib_cs.Rlgl.EnableBackfaceCulling();
        Rl.EndMode3D();
        // The town was drawn inside the card's rectangle by the viewport
        // above; put it back so that what is drawn next is not confined to
        // that corner.
        Raylib_cs.Rlgl.Viewport(0, 0, Rl.GetRenderWidth(), Rl.GetRenderHeight());
        Rl.EndScissorMode();
    }

    /// <summary>
    /// How light it is at an hour, from 0.6 at night to 1 at noon. The sun
    /// rises at 06 and sets at 18, so its height is a sine over the twelve
    /// hours between.
    /// </summary>
    public static float Daylight(float hour)
    {
        // Noon gives sun 1 and light 1. At 09 the sun is 0.707, which gives light 0.925. Between
        // 18 and 06 the clamp holds the light at 0.6.
        var sun = Math.Clamp(MathF.Sin((hour - 6f) / 12f * MathF.PI), 0f, 1f);
        return 0.6f + 0.4f * MathF.Pow(sun, 0.6f);
    }

    public void Dispose() { }
}
