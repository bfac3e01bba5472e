using System;
using System.Collections.Generic;
using System.IO;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;

namespace Solreren.Client.Render;

/// <summary>
/// Surface textures by name: the name looks up an image under art/ (png, jpg or jpeg). Each
/// result is cached, and a name with no usable image caches null.
/// </summary>
public static class Art
{
    public static string Folder = Path.Combine(AppContext.BaseDirectory, "art");
    private static readonly Dictionary<string, Texture2D?> _cache = new();

    public static Texture2D? Get(string name)
    {
        // A cached null is returned too, so a missing image is not looked for again until Unload.
        if (_cache.TryGetValue(name, out var hit)) return hit;
        Texture2D? tex = null;
        // The first extension that loads wins, so a png beats a jpg of the same name.
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg" })
        {
            var path = Path.Combine(Folder, name.Replace('/', Path.DirectorySeparatorChar) + ext);
            if (!File.Exists(path)) continue;
            var t = Rl.LoadTexture(path);
            // Id 0 means the load failed, so the next extension is tried.
            if (t.Id == 0) continue;
            // Mipmaps must exist before trilinear filtering, which blends between mip levels.
            Rl.GenTextureMipmaps(ref t);
            Rl.SetTextureFilter(t, TextureFilter.Trilinear);
            Rl.SetTextureWrap(t, TextureWrap.Repeat);
            tex = t;
            break;
        }
        _cache[name] = tex;
        return tex;
    }

    /// <summary>Free the cached surface textures.</summary>
    /// <remarks>The next <see cref="Get"/> per name loads from disk again.</remarks>
    public static void Unload()
    {
        foreach (var t in _cache.Values)
            if (t is { } tex) Rl.UnloadTexture(tex);
        _cache.Clear();
    }
}
