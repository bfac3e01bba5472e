using System.Numerics;
using Raylib_cs;
using Solreren.Protocol;
using static Raylib_cs.Raylib;
using static Raylib_cs.Raymath;
using static Raylib_cs.Rlgl;

namespace Solreren.Client.Render;

// People are skinned glTF rigs whose clips are played by name from their animation
// set; creatures are drawn by a renderer of their own. Props carried in the hands are
// separate models hung on the rig's grip bones.
public static partial class Figures
{
    // Where the figure files live.
    public static string Folder => Path.Combine(Art.Folder, "figures");

    /// <summary>
    /// Failed loads are cached as null, so a missing or broken rig is tried only once.
    /// </summary>
    static readonly Dictionary<string, Rig> _rigs = new();
    static readonly Dictionary<string, Model?> _props = new();

    public static Rig? RigOf(string name)
    {
        if (_rigs.TryGetValue(name, out var r)) return r;
        Rig? loaded = null;
        var file = Path.Combine(Folder, name + ".glb");
        if (File.Exists(file)) { try { loaded = Rig.Load(name, file); } catch (Exception e) { TraceLog(TraceLogLevel.Warning, "figure " + name + ": " + e.Message); } }
        _rigs[name] = loaded;
        return loaded;
    }

    // A hand-held prop, loaded once from the props folder; a missing or empty file is
    // remembered as none.
    public static Model? Prop(string name)
    {
        if (_props.TryGetValue(name, out var m)) return m;
        Model? loaded = null;
        var file = Path.Combine(Folder, "props", name + ".gltf");
        if (File.Exists(file))
        {
            var model = LoadModel(file);
            if (model.MeshCount > 0) loaded = model;
        }
        _props[name] = loaded;
        return loaded;
    }

    // Whether there are figure files at all.
    public static bool Any => Directory.Exists(Folder);

    public const float Speed = 1.15f;  // clips play this much faster than recorded
    public const double Blend = 0.16;  // seconds between the old clip and the new one

    // Whether the look can be drawn: the creature exists, or its costume file does.
    public static bool Has(Look look)
    {
        if (Creatures.Is(look.Rig)) return Creatures.Has(look);
        return RigOf(look.Rig) != null;
    }

    public static void Play(Pose p, string anim, bool loop = false, bool hold = false, string? then = null)
    {
        // Only a looping clip ignores a repeat call. A one-shot restarts from the beginning every
        // time it is played.
        if (p.Anim == anim && p.Loop == loop && loop) return; // already on it
        // The old clip and frame are kept so Draw can blend out of them for Blend seconds.
        p.Prev = p.Anim;
        p.PrevFrame = p.Frame;
        p.Since = GetTime();
        p.Anim = anim;
        p.Start = GetTime();
        p.Loop = loop;
        p.Hold = hold;
        p.Then = then;
    }

    // Draws one figure at a world position, facing `face` (radians about Y). The look
    // decides who it is: its rig is the costume/species file, its Tint recolours it,
    // its Scale sizes it, and the pose supplies the animation by name, with an outfit
    // set to play across.
    public const float Native = 2.3f; // every mesh's height as built
    public const float Standing = 1.15f; // the rig's own floor-to-brow, game units

    public static unsafe bool Draw(Look look, Pose p, Vector3 at, float face, Color tint)
    {
        // Creatures have a renderer of their own.
        if (Creatures.Is(look.Rig)) return Creatures.Draw(look, p, at, face, tint);
        var rig = RigOf(look.Rig);
        if (rig == null) return false;
        double now = GetTime();
        int ai = rig.Find(p.Anim, look.Set);
        if (ai < 0) ai = 0;
        var anim = rig.Anims[ai];

        // Frames advance at 60 × Speed a second: 69 frames after 1 s.
        int last = Math.Max(0, anim.FrameCount - 2);
        float frame = (float)((now - p.Start) * 60 * Speed);
        if (!p.Loop && frame >= last)
        {
            if (p.Hold) frame = last; // stay where it landed
            else
            {
                // If the next clip's name is not found, Find falls back to clip 0.
                Play(p, p.Then ?? look.Idle, loop: true);
                ai = Math.Max(0, rig.Find(p.Anim, look.Set));
                anim = rig.Anims[ai];
                frame = 0;
            }
        }
        else if (p.Loop) frame %= Math.Max(1, anim.FrameCount - 1);
        p.Frame = frame;

        // Rises from 0 to 1 over the 0.16 s after Play.
        double blend = (now - p.Since) / Blend;
        var prev = p.Prev != null ? rig.Find(p.Prev, look.Set) : -1;
        if (blend < 1 && prev >= 0)
            Mix(rig.Model, rig.Anims[prev], (int)p.PrevFrame, anim, (int)frame, (float)Math.Clamp(blend, 0, 1));
        else
            UpdateModelAnimation(rig.Model, anim, (int)frame);

        // Scale and orientation go into the model matrix, not onto the mesh.
        float fit = look.Scale * Standing / Native;
        var world = MatrixMultiply(MatrixMultiply(MatrixScale(fit, fit, fit), MatrixRotateY(face)),
                                   MatrixTranslate(at.X, at.Y, at.Z));
        var t = Mul(look.Tint, tint);
        var model = rig.Model;
        for (int i = 0; i < model.MeshCount; i++)
        {
            if (rig.InHand[i]) continue; // drawn at its bone below (sword, shield, book)
            // The material is shared by every figure on this rig, so the tint is applied only for
            // this draw.
            DrawTinted(model.Meshes[i], model.Materials[model.MeshMaterial[i]],
                MatrixMultiply(model.Transform, world), t);
        }
        // Props follow the current clip's frame, not the blended pose.
        Hold(rig, anim.FramePoses[(int)frame], look.Main, "handslot.r", world, t);
        Hold(rig, anim.FramePoses[(int)frame], look.Off, "handslot.l", world, t);
        return true;
    }

    // A prop in a hand, drawn at the current pose of the rig's grip bone for that hand.
    static unsafe void Hold(Rig rig, Transform* poses, string? prop, string bone, Matrix4x4 world, Color c)
    {
        if (prop == null || !rig.Bone.TryGetValue(bone, out var hand) ||
            Prop(prop) is not { } held) return;
        var pose = poses[hand];
        var at = MatrixMultiply(MatrixMultiply(
            MatrixScale(pose.Scale.X, pose.Scale.Y, pose.Scale.Z),
            QuaternionToMatrix(pose.Rotation)), MatrixTranslate(
            pose.Translation.X, pose.Translation.Y, pose.Translation.Z));
        var m = MatrixMultiply(MatrixMultiply(rig.Model.Transform, at), world);
        for (int i = 0; i < held.MeshCount; i++)
            DrawTinted(held.Meshes[i], held.Materials[held.MeshMaterial[i]],
                MatrixMultiply(held.Transform, m), c);
    }

    // raylib 5.5 has no blend between two clips: mix the two frames' bone poses, pose the
    // model with the mix in place of the new frame, then put the frame back.
    static unsafe void Mix(Model model, ModelAnimation from, int fromFrame, ModelAnimation to, int toFrame, float k)
    {
        // Sized by the target clip, so `from` must have at least to.BoneCount bones.
        var mixed = stackalloc Transform[to.BoneCount];
        for (int b = 0; b < to.BoneCount; b++)
        {
            Transform p = from.FramePoses[fromFrame][b], q = to.FramePoses[toFrame][b];
            mixed[b] = new Transform { Translation = Vector3.Lerp(p.Translation, q.Translation, k),
                Rotation = Quaternion.Slerp(p.Rotation, q.Rotation, k), Scale = Vector3.Lerp(p.Scale, q.Scale, k) };
        }
        var own = to.FramePoses[toFrame];
        // FramePoses is shared with the cached animation. The swap has to be undone, or the clip
        // would keep pointing at stack memory.
        to.FramePoses[toFrame] = mixed;
        UpdateModelAnimation(model, to, toFrame);
        to.FramePoses[toFrame] = own;
    }

    // One mesh drawn as DrawModel draws it: the material's colour times the tint, then put back.
    static unsafe void DrawTinted(Mesh mesh, Material material, Matrix4x4 transform, Color tint)
    {
        ref var map = ref material.Maps[(int)MaterialMapIndex.Albedo];
        // The shared colour is restored afterwards, so tints do not pile up across figures or
        // frames.
        var was = map.Color;
        map.Color = Mul(was, tint);
        DrawMesh(mesh, material, transform);
        map.Color = was;
    }

    /// <summary>
    /// Channel by channel, scaled to 0..255. For example, 200 × 128 / 255 = 100.
    /// </summary>
    public static Color Mul(Color a, Color b) => new(
        (byte)(a.R * b.R / 255), (byte)(a.G * b.G / 255), (byte)(a.B * b.B / 255), (byte)(a.A * b.A / 255));
}
