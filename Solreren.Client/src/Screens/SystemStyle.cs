/*
 * Palette and border drawing for the System-styled screens: dark translucent panels, cyan edges,
 * light text, and a colour per rarity name. ClassScreen uses Frame for its card, RarityColour for
 * its choice rows, and the colours for its text.
 */
using Raylib_cs;

namespace Solreren.Client.Screens;

/// <summary>The System's interface. Blue-black panels with bright cyan edges, cyan headings, white words.</summary>
public static class SystemStyle
{
    /// <summary>
    /// Alpha 245, with 220 and 240 for the rows, leaves these fills slightly translucent over
    /// whatever lies beneath.
    /// </summary>
    public static readonly Color Back    = new(7, 16, 34, 245);
    public static readonly Color Edge    = new(96, 196, 255, 255);
    public static readonly Color EdgeDim = new(42, 92, 140, 255);
    public static readonly Color Text    = new(222, 236, 255, 255);
    public static readonly Color Dim     = new(132, 162, 204, 255);
    public static readonly Color Faint   = new(84, 110, 150, 255);
    public static readonly Color Cyan    = new(118, 214, 255, 255);
    public static readonly Color Row     = new(14, 30, 58, 220);
    public static readonly Color RowHot  = new(26, 52, 92, 240);
    public static readonly Color Good    = new(130, 230, 160, 255);
    public static readonly Color Bad     = new(255, 140, 120, 255);

    /// <summary>The colour a rarity is shown in.</summary>
    public static Color RarityColour(string r) => r switch
    {
        "Uncommon" => new Color(120, 230, 130, 255),
        "Rare" => new Color(100, 170, 255, 255),
        "Epic" => new Color(196, 130, 255, 255),
        "Legendary" => new Color(255, 176, 70, 255),
        "Mythical" => new Color(255, 96, 96, 255),
        _ => Text,
    };

    /// <summary>
    /// Fills the rectangle, then draws a 2 px bright edge and a 1 px dim line inset 5 px on each
    /// side. For a 100×60 rectangle, the inner line is 90×50.
    /// </summary>
    public static void Frame(Rectangle r)
    {
        Raylib_cs.Raylib.DrawRectangleRec(r, Back);
        Raylib_cs.Raylib.DrawRectangleLinesEx(r, 2, Edge);
        Raylib_cs.Raylib.DrawRectangleLinesEx(new Rectangle(r.X + 5, r.Y + 5, r.Width - 10, r.Height - 10), 1, EdgeDim);
    }
}
