/*
 * Fixed colors shared by the client's drawing code, plus a lookup from rarity names to colors.
 */
using Rl = Raylib_cs.Raylib;
using Raylib_cs;

namespace Solreren.Client;

public static class Theme
{
    public static readonly Color Back = new(24, 22, 28, 255);
    public static readonly Color Panel = new(30, 28, 36, 235);
    public static readonly Color PanelEdge = new(92, 80, 62, 255);
    public static readonly Color Ink = new(236, 228, 210, 255);
    public static readonly Color Dim = new(168, 160, 146, 255);
    public static readonly Color Faint = new(118, 112, 104, 255);
    public static readonly Color Gold = new(226, 186, 92, 255);
    public static readonly Color Accent = new(120, 170, 220, 255);
    public static readonly Color Bad = new(222, 110, 96, 255);
    public static readonly Color Good = new(130, 200, 120, 255);
    public static readonly Color Button = new(58, 52, 64, 255);
    public static readonly Color ButtonHot = new(84, 74, 90, 255);
    public static readonly Color Field = new(16, 15, 20, 255);

    /// <summary>
    /// Names match exactly and case-sensitively; null or any name not listed, "Common" among them,
    /// falls back to Ink.
    /// </summary>
    public static Color Rarity(string? r) => r switch
    {
        "Uncommon" => new(120, 200, 110, 255),
        "Rare" => new(90, 150, 235, 255),
        "Epic" => new(180, 110, 230, 255),
        "Legendary" => new(240, 160, 60, 255),
        "Mythical" => new(235, 80, 80, 255),
        _ => Ink,
    };
}
