namespace Solreren.Client.Render;

using System.Numerics;
using Raylib_cs;

/// <summary>Model-based scenery.
///
/// Each kind has a pool of <c>kind_*.glb</c> files in the scenery
/// folder. Draw picks a piece per tile from a hash, so the pick is
/// stable for that tile. The yaw, the scale jitter and a small offset
/// come from the hash too, so neighbouring tiles look different.
///
/// With no pool, Draw returns false and the caller falls back. Pieces
/// load lazily on first draw and are cached, failed loads included.</summary>
public static class Scenery
{
    /// <summary>
    /// Null is cached for missing or failed pieces, so a load is never retried.
    /// </summary>
    private static readonly Dictionary<string, Piece?> _pieces = new();
    /// <summary>
    /// Filled on first ask per kind, so files added to the folder later are not seen.
    /// </summary>
    private static readonly Dictionary<string, string[]> _kinds = new();

    public static string Folder => Path.Combine(Art.Folder, "scenery");

    /// <summary>The kind's pool, sorted for stability.</summary>
    public static string[] Kind(string kind)
    {
        if (_kinds.TryGetValue(kind, out string[]? v)) return v;
        // The ordinal sort keeps each hash index mapped to the same file whatever order GetFiles
        // returns.
        v = Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, kind + "_*.glb")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        _kinds[kind] = v;
        return v;
    }

    public static bool Has(string kind) => Kind(kind).Length > 0;

    /// <summary>One piece, lazily. Height is the highest vertex Y
    /// (at least 0.01).</summary>
    private static unsafe Piece? Get(string name)
    {
        if (_pieces.TryGetValue(name, out Piece? p)) return p;
        Piece? made = null;
        string path = Path.Combine(Folder, name + ".glb");
        try
        {
            if (File.Exists(path))
            {
                Model m = Raylib.LoadModel(path);
                if (m.MeshCount > 0)
                {
                    // Apex starts at 0, so a piece lying wholly below y = 0 gets Height 0.01.
                    float apex = 0;
                    for (int i = 0; i < m.MeshCount; i++)
                    {
                        Mesh me = m.Meshes[i];
                        for (int v = 0; v < me.VertexCount; v++)
                            apex = MathF.Max(apex, me.Vertices[(v * 3) + 1]);
                    }
                    // The floor keeps the rise division in DrawPiece finite.
                    made = new Piece { Model = m, Height = MathF.Max(apex, 0.01f) };
                }
            }
        }
        catch (Exception e)
        {
            Raylib.TraceLog(TraceLogLevel.Warning, $"scenery {name}: {e.Message}");
        }
        _pieces[name] = made;
        return made;
    }

    private sealed class Piece
    {
        public Model Model;
        public float Height;
        public byte[] Colours = Array.Empty<byte>();
    }

    /// <summary>A stable per-tile hash (salted), coords folded with
    /// large primes so neighbours decorrelate.</summary>
    private static uint Hash(int x, int y, int salt)
    {
        unchecked
        {
            // Multiplication overflow wraps here. Salts 1 to 5 in Draw give each property its own
            // value for the same tile.
            int h = x * 73856093 ^ y * 19349663 ^ salt * 83492791;
            uint u = (uint)h;
            u = (u ^ (u >> 13)) * 1540483477u;
            return u ^ (u >> 15);
        }
    }

    /// <summary>Draw one tile's scenery: the piece the tile hashes to,
    /// yawed by a hashed angle and scaled +/-<paramref name="vary"/>.
    /// False when there is no art for the kind or the piece failed to
    /// load (caller falls back).</summary>
    public static bool Draw(string kind, int x, int y, float cx, float cz,
        float size, float vary = 0.15f, Color? tint = null)
    {
        string[] pool = Kind(kind);
        if (pool.Length == 0) return false;
        string pick = pool[Hash(x, y, 1) % (uint)pool.Length];
        if (Get(pick) is not Piece p) return false;
        // 3600 steps, a tenth of a degree each.
        float yaw = (Hash(x, y, 2) % 3600u) / 3600f * MathF.PI * 2f;
        // With vary 0.15, a hash remainder of 0 gives 0.85 × size and 999 gives 1.15 × size.
        float scale = size * (1f + vary * ((Hash(x, y, 3) % 1000u) / 999f * 2f - 1f));
        // A small hashed offset from the tile centre, stable per tile.
        float ox = ((Hash(x, y, 4) % 1000u) / 999f - 0.5f) * 0.12f;
        // Each offset stays within ±0.06 of the tile centre.
        float oz = ((Hash(x, y, 5) % 1000u) / 999f - 0.5f) * 0.12f;
        DrawPiece(p, new Vector3(cx + ox, 0, cz + oz), yaw, scale,
                  tint ?? new Color(255, 255, 255, 255));
        return true;
    }

    /// <summary>One scenery instance: shade each mesh's normals into
    /// its vertex colours, upload them, then draw the mesh scaled,
    /// turned and moved into place.</summary>
    private static unsafe void DrawPiece(Piece p, Vector3 at, float yaw,
                                         float scale, Color tint)
    {
        // Scale, then turn, then move, so the tile offset is neither scaled nor turned.
        Matrix4x4 world = Raymath.MatrixMultiply(
            Raymath.MatrixMultiply(Raymath.MatrixScale(scale, scale, scale),
                                   Raymath.MatrixRotateY(yaw)),
            Raymath.MatrixTranslate(at.X, at.Y, at.Z));
        float cos = MathF.Cos(yaw);
        float sin = MathF.Sin(yaw);
        for (int i = 0; i < p.Model.MeshCount; i++)
        {
            Mesh me = p.Model.Meshes[i];
            // Only meshes with colours, normals and an uploaded colour buffer (slot 3) are
            // reshaded; others draw with what they have.
            if (me.Colors != null && me.Normals != null
                && me.VboId != null && me.VboId[3] != 0)
            {
                int n = me.VertexCount;
                // One buffer is shared by every mesh of the piece and only grows.
                if (p.Colours.Length < n * 4) p.Colours = new byte[n * 4];
                for (int v = 0; v < n; v++)
                {
                    float x = me.Normals[v * 3], yn = me.Normals[(v * 3) + 1],
                          z = me.Normals[(v * 3) + 2];
                    // the normal turns with the piece, and any
                    // vertical part of it stays up
                    float nx = x * cos + z * sin;
                    float nz = -x * sin + z * cos;
                    float faced = Shapes.Facing(nx, yn, nz);
                    // darken toward the feet: full shade from 0.35 of
                    // the piece's height upward
                    float rise = me.Vertices[(v * 3) + 1] / p.Height;
                    // At ground level the shade is 0.74; at 0.175 of the height it is 0.87; from
                    // 0.35 up it is full.
                    faced *= 0.74f + 0.26f * MathF.Min(1f, rise / 0.35f);
                    Color shade = Shapes.Shade(tint, faced);
                    p.Colours[v * 4] = shade.R;
                    p.Colours[(v * 4) + 1] = shade.G;
                    p.Colours[(v * 4) + 2] = shade.B;
                    p.Colours[(v * 4) + 3] = 255;
                }
                // Colours are rewritten before every draw, because each instance of a piece has
                // its own yaw and tint.
                fixed (byte* buf = p.Colours)
                    Raylib.UpdateMeshBuffer(me, 3, buf, n * 4, 0);
            }
            // The model's own transform applies before the placement.
            Raylib.DrawMesh(me, p.Model.Materials[p.Model.MeshMaterial[i]],
                Raymath.MatrixMultiply(p.Model.Transform, world));
        }
    }
}
