using System.Text;
using System.Text.Json;
using Raylib_cs;

namespace Solreren.Client.Render;

/// <summary>A skinned model with its animations and bones by name. Find walks a fallback chain to a clip the rig has, and ends at Idle.</summary>
public sealed class Rig
{
    public Model Model;
    public string Name = "";
    public unsafe ModelAnimation* Anims;
    public int AnimCount;
    public readonly Dictionary<string, int> Anim = new(StringComparer.Ordinal);
    public readonly Dictionary<string, int> Bone = new(StringComparer.Ordinal);
    public bool[] InHand = Array.Empty<bool>();

    /// <summary>Loads a glTF rig: the model, its clips and bones by name, and which meshes are held in a hand.</summary>
    public static unsafe Rig Load(string name, string file)
    {
        var rig = new Rig { Model = Raylib.LoadModel(file), Name = name };
        rig.Anims = Raylib.LoadModelAnimations(file, ref rig.AnimCount);
        // If two clips share a name, the later index wins; the same holds for bones below.
        for (int i = 0; i < rig.AnimCount; i++) rig.Anim[Name32(rig.Anims[i].Name)] = i;
        for (int i = 0; i < rig.Model.BoneCount; i++) rig.Bone[Name32(rig.Model.Bones[i].Name)] = i;
        // InHand is read by mesh index. It relies on Model.Meshes lining up one-to-one with the
        // triangle primitives counted in HandMeshes, in node order.
        rig.InHand = HandMeshes(file, rig.Model.MeshCount);
        // raylib 5.5 poses every mesh of a skinned model, bones or none (a prop hung on a
        // hand has none): give those weightless bones, and posing leaves them alone.
        for (int i = 0; i < rig.Model.MeshCount; i++)
        {
            ref var mesh = ref rig.Model.Meshes[i];
            if (mesh.BoneWeights != null) continue;
            // Four bone slots per vertex: ids as bytes, weights as floats.
            mesh.BoneIds = (byte*)Raylib.MemAlloc((uint)mesh.VertexCount * 4);
            mesh.BoneWeights = (float*)Raylib.MemAlloc((uint)mesh.VertexCount * 4 * sizeof(float));
        }
        return rig;
    }

    public int Find(string anim, string set = "")
    {
        var name = anim;
        // The walk stops at a name with no fallback or after eight names. For example, "Block_Hit"
        // tries Block_Hit, Dodge_Backward and Hit_A.
        for (int i = 0; name != null && i < 8; name = Next(name), i++)
        {
            // At each step the set-prefixed clip wins. With set "Bow_", "Idle" tries "Bow_Idle"
            // before "Idle".
            if (set.Length > 0 && Anim.TryGetValue(set + name, out var v)) return v;
            if (Anim.TryGetValue(name, out v)) return v;
        }
        if (set.Length > 0 && Anim.TryGetValue(set + "Idle", out var idle)) return idle;
        // Returns -1 when the rig has no Idle clip at all, so callers must allow for it.
        return Anim.TryGetValue("Idle", out idle) ? idle : -1;
    }

    // Fallbacks between clip names: a set tries its own name first, then the plain one. Every chain ends, and Find stops after eight steps.
    //   Idle_Combat to 2H_Melee_Idle to Unarmed_Idle
    //   Walking_B / Running_A to Walking_A
    //   Dualwield_Melee_Attack_Stab to 1H_Melee_Attack_Stab
    //   Dualwield_Melee_Attack_Chop / 1H_Melee_Attack_Slice_Diagonal / 1H_Melee_Attack_Stab / 2H_Melee_Attack_Chop / 2H_Melee_Attack_Slice to 1H_Melee_Attack_Chop to Unarmed_Melee_Attack_Punch_A
    //   Unarmed_Melee_Attack_Kick to Unarmed_Melee_Attack_Punch_A
    //   1H_Ranged_Shoot / 2H_Ranged_Shoot / Throw to Spellcast_Shoot to 1H_Melee_Attack_Chop
    //   Spellcast_Raise / Spellcast_Long / Spellcast_Summon to Spellcast_Shoot
    //   Block_Hit / Block to Dodge_Backward to Hit_A
    //   Hit_B to Hit_A
    //   Death_B / Death_A_Pose / Death_B_Pose to Death_A
    //   Sit_Floor_Down / Sit_Floor_Pose / Lie_Pose to Sit_Floor_Idle
    //   Use_Item / Interact to PickUp
    //   Taunt to Cheer
    static string? Next(string a) => a switch
    {
        // combat idle, walk and run fall back toward the unarmed idle and plain walk
        "Idle_Combat" => "2H_Melee_Idle",
        "2H_Melee_Idle" => "Unarmed_Idle",
        "Walking_B" or "Running_A" => "Walking_A",
        // melee attacks fall back to the one-hand chop and then a punch, ranged attacks and spells to the cast
        "Dualwield_Melee_Attack_Stab" => "1H_Melee_Attack_Stab",
        "Dualwield_Melee_Attack_Chop" or "1H_Melee_Attack_Slice_Diagonal" or "1H_Melee_Attack_Stab" or "2H_Melee_Attack_Chop" or "2H_Melee_Attack_Slice" => "1H_Melee_Attack_Chop",
        "1H_Melee_Attack_Chop" or "Unarmed_Melee_Attack_Kick" => "Unarmed_Melee_Attack_Punch_A",
        "1H_Ranged_Shoot" or "2H_Ranged_Shoot" or "Throw" => "Spellcast_Shoot",
        "Spellcast_Raise" or "Spellcast_Long" or "Spellcast_Summon" => "Spellcast_Shoot",
        "Spellcast_Shoot" => "1H_Melee_Attack_Chop",
        // reacting to a hit, the cues for an action and its resting pose
        "Block_Hit" or "Block" => "Dodge_Backward",
        "Hit_B" or "Dodge_Backward" => "Hit_A",
        "Death_B" or "Death_A_Pose" or "Death_B_Pose" => "Death_A",
        "Sit_Floor_Down" or "Sit_Floor_Pose" or "Lie_Pose" => "Sit_Floor_Idle",
        "Use_Item" or "Interact" => "PickUp",
        "Taunt" => "Cheer",
        // anything else has no fallback
        _ => null,
    };

    // bone names are fixed 32-byte buffers, zero-terminated when shorter
    static unsafe string Name32(sbyte* p)
    {
        // Capped at 32 so an unterminated buffer is never read past its end.
        int n = 0;
        while (n < 32 && p[n] != 0) n++;
        return Encoding.UTF8.GetString((byte*)p, n);
    }

    // one flag per triangle primitive, true when the node holding its mesh hangs under a handslot node
    static bool[] HandMeshes(string path, int meshCount)
    {
        var flag = new bool[meshCount];
        var bytes = File.ReadAllBytes(path);                // glTF 2, little endian
        // This reads a binary .glb. Bytes 0 to 11 are the header, 12 is the first chunk's length,
        // 16 its type and 20 its data. The first chunk is taken to be the JSON.
        int n = BitConverter.ToInt32(bytes, 12);            // 12 chunk length: JSON, optionally padded
        using var doc = JsonDocument.Parse(bytes.AsMemory(20, n));
        var root = doc.RootElement;
        var nodes = root.GetProperty("nodes");
        // parent index of every node, -1 for roots
        var parent = new int[nodes.GetArrayLength()];
        Array.Fill(parent, -1);
        int p = 0;
        foreach (var nd in nodes.EnumerateArray())
        {
            // The node's position in the array is its index. A child listed under two nodes keeps
            // the last parent.
            if (nd.TryGetProperty("children", out var c)) foreach (var ch in c.EnumerateArray()) parent[ch.GetInt32()] = p;
            p++;
        }
        var meshes = root.GetProperty("meshes");
        int prim = 0, node = 0;
        foreach (var nd in nodes.EnumerateArray())
        {
            if (!nd.TryGetProperty("mesh", out var m)) { node++; continue; }
            // Only the direct parent is checked, so a mesh two levels below a handslot node is not
            // flagged.
            bool handBone = parent[node] >= 0 && nodes[parent[node]].TryGetProperty("name", out var nm) && (nm.GetString() ?? "").StartsWith("handslot");
            foreach (var pr in meshes[m.GetInt32()].GetProperty("primitives").EnumerateArray())
            {
                int mode = pr.TryGetProperty("mode", out var ml) ? ml.GetInt32() : 4;      // glTF default is TRIANGLES
                // Non-triangle primitives do not advance prim. Primitives beyond meshCount are
                // counted but not stored.
                if (mode == 4) { if (prim < meshCount) flag[prim] = handBone; prim++; }
            }
            node++;
        }
        return flag;
    }
}

/// <summary>Rig file, held items, scale, tint and fighting style of a body, and the attack animation it picks.</summary>
public sealed record Look(string Rig, string Main, string Off, float Scale, Color Tint, string Style, string Idle = "Idle")
{
    /// <summary>
    /// A prefix Find tries before each plain clip name, for example "Bow_".
    /// </summary>
    public string Set { get; init; } = "";
    /// <summary>
    /// Null means the model's colours are left as they are.
    /// </summary>
    public (float h, float s, float l)? Shift { get; init; }

    /// <summary>
    /// Rats set "scurry"; every other look built here keeps "jelly".
    /// </summary>
    public string Motion { get; init; } = "jelly";

    /// <summary>Attack animation for a body: style picks the pool (2h = two-hand chop/slice, dual = dual-wield stab/chop, bow = ranged shot, spell = cast, fist = punch/kick, otherwise one-hand), seed varies.</summary>
    public string Attack(int seed) => Style switch
    {
        "2h" => seed % 2 == 0 ? "2H_Melee_Attack_Chop" : "2H_Melee_Attack_Slice",
        "dual" => seed % 2 == 0 ? "Dualwield_Melee_Attack_Stab" : "Dualwield_Melee_Attack_Chop",
        "bow" => "2H_Ranged_Shoot",
        "spell" => "Spellcast_Shoot",
        "fist" => seed % 2 == 0 ? "Unarmed_Melee_Attack_Punch_A" : "Unarmed_Melee_Attack_Kick",
        _ => seed % 3 == 0 ? "1H_Melee_Attack_Chop" : seed % 3 == 1 ? "1H_Melee_Attack_Slice_Diagonal" : "1H_Melee_Attack_Stab"
    };
}

/// <summary>One character's animation state: the current clip and where it started, what follows it, and the clip it came from.</summary>
public sealed class Pose
{
    public string Anim = "Idle";
    public double Start = -100;
    public bool Hold;
    public string Then;
    public float Frame;
    public bool Loop = true;
    public string Prev;
    public float PrevFrame;
    public double Since = -100;
}
