using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;
using RM = Raylib_cs.Raymath;
using Color = Raylib_cs.Color;
using Model = Raylib_cs.Model;

namespace Solreren.Client.Render;

/// <summary>
/// Imported creature models, one per appearance, posed each frame as a whole body:
/// squash, stretch, lean and collapse driven by the current clip name and its time.
/// </summary>
public static partial class Creatures
{
    public const string Prefix = "creatures/";
    /// <summary>True for rigs under the creatures/ prefix.</summary>
    public static bool Is(string rig) => rig.StartsWith(Prefix, StringComparison.Ordinal);

    private sealed record Body(Model Model, float Height, float HalfWidth);
    private static readonly Dictionary<string, Body> _bodies = new();

    /// <summary>One imported, measured model per appearance — null when the model won't
    /// load, so callers fall back instead of failing.</summary>
    private static Body? BodyOf(Look look)
    {
        // Recolour changes the loaded model in place, so each rig+shift pair needs its own load
        // and its own cache entry.
        var key = look.Rig + (look.Shift is { } s ? $"|{s.h}|{s.s}|{s.l}" : "");
        if (_bodies.TryGetValue(key, out var hit)) return hit;
        Body? body = null;
        var path = Path.Combine(Figures.Folder, look.Rig + ".glb");
        if (File.Exists(path))
        {
            try
            {
                var m = Rl.LoadModel(path);
                if (m.MeshCount > 0)
                {
                    var box = Rl.GetModelBoundingBox(m);
                    if (look.Shift is { } shift) Recolour(m, shift.h, shift.s, shift.l);
                    // The 1e-2 floor keeps a flat model from dividing by zero when its scale is
                    // worked out from Height.
                    body = new Body(m, MathF.Max(1e-2f, box.Max.Y - box.Min.Y),
                        MathF.Max(1e-2f, (box.Max.X - box.Min.X) / 2));
                }
            }
            catch (Exception e) { Rl.TraceLog(TraceLogLevel.Warning, $"creature {look.Rig}: {e.Message}"); }
        }
        // Failures are cached as null too, so a missing or broken file is tried only once.
        _bodies[key] = body;
        return body;
    }

    public static bool Has(Look look) => BodyOf(look) is not null;

    /// <summary>The scurrying posture: a constant jitter off the clock, plus per-clip bob,
    /// lunge, flinch and topple.</summary>
    private static bool Scurry(Look look, Body body, Pose p, string a, double t, double now,
        Vector3 at, float face, Color tint)
    {
        float stretch = 1, lift = 0, topple = 0, pitch = 0, lunge = 0, tilt = 0;
        // The phase is offset by position, so neighbouring creatures do not jitter in step.
        float phase = (float)now + at.X * 1.3f + at.Z * 0.7f;
        stretch += 0.015f * MathF.Sin(phase * 3.1f);
        // The fast twitch only runs while the slow sine is positive, so it comes in bursts.
        pitch = 0.035f * MathF.Max(0f, MathF.Sin(phase * 1.7f)) * MathF.Sin(phase * 19f);
        if (a is "Walking_A" or "Running_A")
        {
            var hz = a == "Running_A" ? 17 : 12;
            lift = 0.035f * MathF.Abs(MathF.Sin((float)t * hz));
            tilt = 0.07f * MathF.Sin((float)t * hz * 0.5f);
            pitch = 0.04f * MathF.Sin((float)t * hz + 0.8f);
        }
        else if (a.Contains("Attack") || a.Contains("Shoot") || a.StartsWith("Spellcast"))
        {
            // The attack runs over 0.55 s: wind back until k = 0.3, strike until 0.55, then
            // recover. The pieces meet: at k = 0.55, lunge is -0.08 + 0.38 = 0.30 and pitch is
            // 0.18, which is where the recovery starts.
            var k = (float)Math.Clamp(t / 0.55, 0, 1);
            if (k < 0.3f) { var u = k / 0.3f; lunge = -0.08f * u; pitch = -0.08f * u; }
            else if (k < 0.55f) { var u = (k - .3f) / .25f; lunge = -0.08f + 0.38f * u; pitch = -0.08f + 0.26f * u; lift = 0.06f * MathF.Sin(u * MathF.PI); }
            else { var u = (k - 0.55f) / .45f; lunge = 0.30f * (1 - u); pitch = 0.18f * (1 - u); }
        }
        else if (a.StartsWith("Hit") || a == "Block" || a.StartsWith("Dodge"))
        {
            float tt = (float)t, e = MathF.Exp(-6f * tt);
            lunge = -0.14f * MathF.Sin(MathF.Min(1f, tt * 6f) * MathF.PI / 2) * e * 2f;
            pitch = -0.10f * e;
            tilt = 0.06f * MathF.Sin(tt * 40f) * e;
        }
        else if (a.StartsWith("Death"))
        {
            // A held death whose Start is below zero is drawn fully toppled. Otherwise the fall
            // eases out over 0.5 s; at u = 0.5, k = 0.75.
            var u = (float)Math.Clamp(p.Hold && p.Start < 0 ? 1.0 : t / 0.5, 0, 1);
            var k = 1 - (1 - u) * (1 - u);
            topple = 1.45f * k;
        }
        var nrm = look.Scale * Figures.Standing / body.Height;
        // Rolling onto its side about Z would sink half the body into the floor. Raising it by
        // half-width × sin(topple) keeps it on top.
        lift += body.HalfWidth * nrm * MathF.Sin(topple);
        // Applied in order: scale, pitch, topple, turn to face, move. The lunge shifts along the
        // facing direction.
        var world = RM.MatrixMultiply(RM.MatrixMultiply(RM.MatrixMultiply(RM.MatrixMultiply(
            RM.MatrixScale(nrm, nrm * stretch, nrm), RM.MatrixRotateX(pitch)), RM.MatrixRotateZ(topple)),
            RM.MatrixRotateY(face + tilt)), RM.MatrixTranslate(
                at.X + MathF.Sin(face) * lunge, at.Y + lift, at.Z + MathF.Cos(face) * lunge));
        var model = body.Model;
        // Model is a struct copy, so the cached body's own Transform stays untouched for the next
        // frame.
        model.Transform = RM.MatrixMultiply(body.Model.Transform, world);
        Rl.DrawModel(model, Vector3.Zero, 1f, Figures.Mul(look.Tint, tint));
        return true;
    }

    /// <summary>One clip's run-time by its name: death holds forever, attacks 0.6s,
    /// hits, blocks and dodges 0.45s, everything else 0.8s.</summary>
    private static double Length(string anim)
    {
        // Death never runs out, so Draw never moves a dying creature on to another clip.
        if (anim.StartsWith("Death")) return double.MaxValue;
        if (anim.Contains("Attack") || anim.Contains("Shoot") || anim.StartsWith("Spellcast")) return 0.6;
        if (anim.StartsWith("Hit") || anim == "Block" || anim.StartsWith("Dodge")) return 0.45;
        return 0.8;
    }

    /// <summary>The posed model for one frame. false when there is no usable model, so the
    /// caller falls back to its own drawing.</summary>
    public static bool Draw(Look look, Pose p, Vector3 at, float face, Color tint)
    {
        var body = BodyOf(look);
        if (body is null) return false;
        var now = Rl.GetTime();
        var t = now - p.Start;
        var anim = p.Anim ?? "Idle";
        // Only a one-shot that is neither held nor looping expires. It then loops its Then clip,
        // or the look's idle.
        if (!p.Loop && !p.Hold && t > Length(anim))
        {
            Figures.Play(p, p.Then ?? look.Idle, true, false, null);
            anim = p.Anim ?? "Idle";
            t = 0;
        }
        // Here Frame holds seconds, not animation frames.
        p.Frame = (float)t;

        // a creature with move_style "scurry" gets its own posture
        if (look.Motion == "scurry")
            return Scurry(look, body, p, anim, t, now, at, face, tint);

        // posture — one stance at a time: stride for the cycles, lunge + recoil for
        // the attacks, flinch for the hits, collapse for the dead. At rest a constant
        // breathing, phase-offset per position so a group is not a board of clones
        float squash = 1, stretch = 1;
        float lift = 0, lunge = 0, tilt = 0;
        float phase = (float)now * 2.4f + at.X * 1.7f + at.Z;
        stretch += 0.045f * MathF.Sin(phase);
        squash -= 0.03f * MathF.Sin(phase);
        if (anim is "Walking_A" or "Running_A")
        {
            // Pace runs 0..1 over one step, at 2.8 steps a second running and 2.0 walking. For the
            // first 12% of each step the body squashes down as it lands.
            var pace = (float)(t * (anim == "Running_A" ? 2.8 : 2.0) % 1.0);
            var step = MathF.Sin(pace * MathF.PI);
            lift = 0.14f * step;
            stretch += 0.16f * step - (pace < 0.12f ? 0.22f * (1 - pace / 0.12f) : 0);
            squash -= 0.08f * step - (pace < 0.12f ? 0.14f * (1 - pace / 0.12f) : 0);
        }
        else if (anim.Contains("Attack") || anim.Contains("Shoot") || (anim.StartsWith("Spellcast") && !anim.StartsWith("Spellcast_Long")))
        {
            // Spread over the same 0.6 s that Length gives attacks. Stretch runs +0.30 → -0.35 → 0
            // and squash runs -0.15 → +0.30 → 0, each piece starting where the last ended.
            var k = (float)Math.Clamp(t / 0.6, 0, 1);
            if (k < 0.35f)                       // wind back
            {
                var u = k / 0.35f;
                stretch += 0.30f * u; squash -= 0.15f * u; lunge = -0.05f * u;
            }
            else if (k < 0.6f)                   // strike forward
            {
                var u = (k - 0.35f) / 0.25f;
                stretch += 0.30f - 0.65f * u; squash += -0.15f + 0.45f * u; lunge = 0.32f * u;
            }
            else                                 // settle
            {
                var u = (k - 0.6f) / 0.4f;
                stretch += -0.35f * (1 - u); squash += 0.30f * (1 - u); lunge = 0.32f * (1 - u);
            }
        }
        else if (anim.StartsWith("Hit") || anim == "Block" || anim.StartsWith("Dodge"))
        {
            float tt = (float)t, e = MathF.Exp(-7f * tt);
            squash += 0.16f * MathF.Sin(tt * 38f) * e;
            stretch -= 0.14f * MathF.Sin(tt * 38f + 1.2f) * e;
            tilt = 0.08f * MathF.Sin(tt * 30f) * e;
        }
        else if (anim.StartsWith("Death"))
        {
            // Over 0.9 s the body flattens to 0.14 of its height and widens to 1.55.
            var u = (float)Math.Clamp(p.Hold && p.Start < 0 ? 1.0 : t / 0.9, 0, 1);
            var k = 1 - (1 - u) * (1 - u);
            stretch = 1 - 0.86f * k;
            squash = 1 + 0.55f * k;
        }
        else if (anim.StartsWith("Spellcast_Long"))   // a long channel pulses
        {
            stretch += 0.12f * MathF.Sin((float)t * 9f);
            squash -= 0.06f * MathF.Sin((float)t * 9f);
        }

        // Brings the model to Scale × 1.15 tall. For example, a model 2.3 units high at scale 1
        // gets 0.5.
        var nrm = look.Scale * Figures.Standing / body.Height;  // ~1.15m tall
        // Tilt and lunge enter as skew terms rather than a move, so here they lean the body.
        var shear = new Matrix4x4(1, tilt, 0, 0, 0, 1, 0, 0, 0, lunge, 1, 0, 0, 0, 0, 1);
        var world = RM.MatrixMultiply(RM.MatrixMultiply(
            RM.MatrixMultiply(RM.MatrixScale(nrm * squash, nrm * stretch, nrm * squash), shear),
            RM.MatrixRotateY(face)), RM.MatrixTranslate(at.X, at.Y + lift, at.Z));
        var model = body.Model;
        model.Transform = RM.MatrixMultiply(body.Model.Transform, world);
        Rl.DrawModel(model, Vector3.Zero, 1f, Figures.Mul(look.Tint, tint));
        return true;
    }
}
