using System;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;
using Color = Raylib_cs.Color;
using Model = Raylib_cs.Model;

namespace Solreren.Client.Render;

public static partial class Creatures
{
    /// <summary>Shifts a loaded body's colours, so one model serves a whole family: <paramref name="h"/>
    /// is the hue in degrees (below 0 keeps each colour's own), <paramref name="s"/> and
    /// <paramref name="l"/> scale saturation and lightness. Material colours, their pictures and
    /// vertex colours all shift.</summary>
    private static unsafe void Recolour(Model m, float h, float s, float l)
    {
        // Writes go through the material and mesh pointers, so every user of this loaded model
        // sees the shift. That is why each shift gets its own load.
        for (int i = 0; i < m.MaterialCount; i++)
        {
            ref var map = ref m.Materials[i].Maps[(int)MaterialMapIndex.Albedo];
            map.Color = Shift(map.Color, h, s, l);
            // the plain white texture is everyone's: leave it be
            if (map.Texture.Id == Rlgl.GetTextureIdDefault()) continue;
            // The texture is read back from the GPU and forced to 8-bit RGBA, so each pixel is
            // exactly one Color and Width×Height indexes them all.
            var img = Rl.LoadImageFromTexture(map.Texture);
            Rl.ImageFormat(ref img, PixelFormat.UncompressedR8G8B8A8);
            var px = (Color*)img.Data;
            for (int p = 0; p < img.Width * img.Height; p++) px[p] = Shift(px[p], h, s, l);
            // The old texture is freed before its slot takes the recoloured one.
            Rl.UnloadTexture(map.Texture);
            map.Texture = Rl.LoadTextureFromImage(img);
            Rl.UnloadImage(img);
        }
        for (int i = 0; i < m.MeshCount; i++)
        {
            var mesh = m.Meshes[i];
            if (mesh.Colors == null) continue;
            var c = (Color*)mesh.Colors;
            for (int v = 0; v < mesh.VertexCount; v++) c[v] = Shift(c[v], h, s, l);
            // Buffer 3 holds the vertex colours: 4 bytes per vertex, offset 0. Without this the
            // GPU keeps drawing the old colours.
            Rl.UpdateMeshBuffer(mesh, 3, mesh.Colors, mesh.VertexCount * 4, 0);
        }
    }

    // One colour through hue, saturation and lightness and back; alpha stays.
    private static Color Shift(Color c, float h, float s, float l)
    {
        float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
        float max = MathF.Max(r, MathF.Max(g, b)), min = MathF.Min(r, MathF.Min(g, b)), d = max - min;
        // A grey (d == 0) gets saturation 0, which also keeps the division away from zero.
        float lt = (max + min) / 2, st = d == 0 ? 0 : d / (1 - MathF.Abs(2 * lt - 1));
        // A negative h keeps the colour's own hue. A grey has none, so it takes 0.
        float hue = h >= 0 ? h : d == 0 ? 0 : max == r ? 60 * ((g - b) / d) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        st = Math.Clamp(st * s, 0, 1);
        lt = Math.Clamp(lt * l, 0, 1);
        // This wraps any hue into [0, 6) sectors. For example, -30° gives 330 / 60 = 5.5, which is
        // sector 5.
        float k = (hue % 360 + 360) % 360 / 60, ch = (1 - MathF.Abs(2 * lt - 1)) * st;
        float x = ch * (1 - MathF.Abs(k % 2 - 1)), m = lt - ch / 2;
        var (r1, g1, b1) = (int)k switch
        {
            0 => (ch, x, 0f), 1 => (x, ch, 0f), 2 => (0f, ch, x),
            3 => (0f, x, ch), 4 => (x, 0f, ch), _ => (ch, 0f, x),
        };
        // Saturation and lightness are clamped first, so each channel lands in 0..255.
        return new Color((byte)MathF.Round((r1 + m) * 255), (byte)MathF.Round((g1 + m) * 255), (byte)MathF.Round((b1 + m) * 255), c.A);
    }
}
