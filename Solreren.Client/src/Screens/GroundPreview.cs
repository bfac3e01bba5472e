using System.Globalization;
using Solreren.Protocol;

namespace Solreren.Client.Screens;

/// <summary>
/// The dungeon screen over a hand-made map, no server: to look at. <c>ground=</c> picks the
/// kind (<c>road</c>, <c>camp</c>, <c>wilds</c>, <c>flat</c>), with the land under it, the
/// season, the snow, an hour and the sky, and figures laid out for the camera to find. The
/// scatter comes from a fixed hash, so the layout stays put between runs.
/// </summary>
public static class GroundPreview
{
    /// <summary>
    /// Every setting falls back to a default when it is missing or empty. Snow is read with the
    /// invariant culture, so "0.5" parses the same under any locale. A snow or hour value that does
    /// not parse becomes 0 or noon.
    /// </summary>
    public static IScreen Make(App app)
    {
        var v = app.Args;
        var kind = v.GetValueOrDefault("ground") is { Length: > 0 } g ? g : "road";
        var land = v.GetValueOrDefault("land") is { Length: > 0 } l ? l : "grass";
        var season = v.GetValueOrDefault("season") is { Length: > 0 } s ? s : "summer";
        var snow = float.TryParse(v.GetValueOrDefault("snow"), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
        // The hour is not range-checked. Any value of 21 or more, or below 5, counts as night
        // further down.
        var hour = int.TryParse(v.GetValueOrDefault("hour"), out var h) ? h : 12;
        var sky = v.GetValueOrDefault("sky") is { Length: > 0 } k ? k : null;
        var screen = new DelveScreen(app);
        screen.Show(Info(kind, land, season, snow, hour) with { Sky = sky });
        return screen;
    }

    // Only a picture: hash for the scatter, not the game's RNG.
    private static uint Hash(int x, int y, int salt)
    {
        // The multiplications are allowed to wrap on overflow rather than throw in a checked
        // build.
        unchecked
        {
            var n = x * 73856093 ^ y * 19349663 ^ salt * 83492791;
            // The unsigned shift `>>>` brings in zeros even when n is negative, so the mix is the
            // same for any sign.
            var w = (n ^ n >>> 13) * 1540483477;
            return (uint)(w ^ (w >>> 15));
        }
    }

    /// <summary>
    /// Maps the hash into [0, 1]. A remainder of 0 gives 0f and 9999 gives 1f, in steps of about
    /// 0.0001.
    /// </summary>
    private static float R(int x, int y, int salt) => (Hash(x, y, salt) % 10000u) / 9999f;

    public static DelveInfo Info(string kind, string land, string season, float snow, int hour)
    {
        // Map sizes: camp is 42×30, road is 40×26, and every other kind is 36×26.
        var w = kind == "camp" ? 42 : kind == "road" ? 40 : 36;
        var hgt = kind == "camp" ? 30 : 26;
        var cs = new char[hgt][];
        for (var y = 0; y < hgt; y++)
        {
            cs[y] = new char[w];
            for (var x = 0; x < w; x++) cs[y][x] = x == 0 || y == 0 || x == w - 1 || y == hgt - 1 ? '#' : '.';
        }
        // broken walls along the inner edge
        for (var y = 1; y < hgt - 1; y++)
            for (var x = 1; x < w - 1; x++)
                if ((x == 1 || y == 1 || x == w - 2 || y == hgt - 2) && R(x, y, 1) < 0.35f) cs[y][x] = '#';

        var mid = hgt / 2;
        switch (kind)
        {
            case "road":
            {
                // a track wandering across, and trees and stones either side
                var row = (float)mid;
                for (var x = 0; x < w; x++)
                {
                    // The track drifts by at most ±0.4 rows per column.
                    row += (R(x, 0, 2) - 0.5f) * 0.8f;
                    // The track is two rows, row and row+1. Clamping row to [6, hgt−7] keeps both
                    // clear of the broken inner walls: with hgt 26, row ≤ 19, so row+1 ≤ 20.
                    row = Math.Clamp(row, 6, hgt - 7);
                    // The end columns stay wall even where the track reaches them.
                    for (var dy = 0; dy < 2; dy++) cs[(int)row + dy][x] = x == 0 || x == w - 1 ? '#' : '=';
                }
                for (var y = 2; y < hgt - 2; y++)
                    for (var x = 2; x < w - 2; x++)
                        if (cs[y][x] == '.' && R(x, y, 3) < 0.09f + 0.10f * R(x / 5, y / 5, 4))
                            cs[y][x] = R(x, y, 5) < 0.75f ? 'T' : 'o';
                // The way back is written last, so no scatter or track can cover it.
                cs[mid][1] = '<';
                break;
            }
            case "camp":
            {
                // a clearing: trees around it, not in it
                for (var y = 2; y < hgt - 2; y++)
                    for (var x = 2; x < w - 2; x++)
                        if (R(x, y, 6) < 0.10f)
                        {
                            // keep the border of trees
                            if (x < 12 || y < 6 || y > hgt - 7 || x > w - 6)
                                cs[y][x] = R(x, y, 7) < 0.8f ? 'T' : 'o';
                        }
                // walls with a gate, five lots inside, the way back out
                var x0 = 14; var x1 = w - 8; var y0 = 6; var y1 = hgt - 7;
                // Palisade box, corners included. At 42×30 it runs from x 14 to 34 and from y 6 to
                // 23.
                for (var x = x0; x <= x1; x++) { cs[y0][x] = 'P'; cs[y1][x] = 'P'; }
                for (var y = y0; y <= y1; y++) { cs[y][x0] = 'P'; cs[y][x1] = 'P'; }
                // The gate is two tiles tall on the west wall, at mid and mid+1.
                cs[mid][x0] = '.'; cs[mid + 1][x0] = '.';
                // At 42×30, with mid 15, the lots fall at (18,9), (23,9), (18,20), (26,20) and
                // (31,15).
                var lots = new[] { (x0 + 4, y0 + 3), (x0 + 9, y0 + 3), (x0 + 4, y1 - 3), (x0 + 12, y1 - 3), (x1 - 3, mid) };
                foreach (var (x, y) in lots) cs[y][x] = 'H';
                cs[mid][1] = '<';
                break;
            }
            case "wilds":
            {
                for (var y = 2; y < hgt - 2; y++)
                    for (var x = 2; x < w - 2; x++)
                        if (R(x, y, 8) < 0.06f + 0.18f * R(x / 6, y / 6, 9))
                            cs[y][x] = R(x, y, 10) < 0.7f ? 'T' : 'o';
                cs[mid][1] = '<';
                break;
            }
            default:
            {
                // flat, to look at the land: only a few stones scattered about
                for (var y = 3; y < hgt - 3; y++)
                    for (var x = 3; x < w - 3; x++)
                        if (R(x, y, 11) < 0.035f) cs[y][x] = '#';
                cs[mid][1] = '<';
                break;
            }
        }
        var rows = cs.Select(r => new string(r)).ToArray();
        // Any kind not listed gets an empty scene.
        var scene = kind switch { "road" => "ambush", "camp" => "outlaws", "wilds" => "wilds", _ => "" };

        // Figures to place. You, and a companion, with the land behind you; a few foes
        // coming at you.
        var you = new DelveFighter(1, "You", "you", "you", 10, 3, mid, 40, 40, 10, 10, 10, 10, true, true, false, false, 0, null, "Humanoid",
            1, false, null, null, null, false, false, null, "Fighter", "Human", 0, false, null, null, null);
        // The companion stands two rows below you at the same column. The foes start near the east
        // edge, counted back from w.
        var mate = new DelveFighter(2, "Companion", "companion", "friend", 10, 3, mid + 2, 40, 40, 10, 10, 10, 10, true, true, false, false, 0, null, "Humanoid",
            1, false, null, null, null, false, false, null, "Mage", "Elf", 1, true, null, null, null);
        var foes = new[]
        {
            new DelveFighter(3, "Wolf", "monster", "foe", 8, w - 9, mid - 2, 20, 20, 0, 0, 0, 0, true, true, false, false, 0, null, "Beast", 1, Kin: "Wolf"),
            new DelveFighter(4, "Wolf", "monster", "foe", 8, w - 8, mid + 1, 20, 20, 0, 0, 0, 0, true, true, false, false, 0, null, "Beast", 1, Kin: "Wolf"),
            new DelveFighter(5, "Bandit", "monster", "foe", 9, w - 12, mid + 3, 24, 24, 0, 0, 0, 0, true, true, false, true, 0, null, "Humanoid", 1, Kin: "Bandit"),
        };

        // Night runs from 21:00 through 4:59.
        var night = hour is >= 21 or < 5;
        string[]? seen = null;
        if (night)
            seen = Enumerable.Range(0, hgt).Select(y => new string(Enumerable.Range(0, w).Select(x =>
            {
                // pools of torchlight along the ways, dark where nothing is lit
                var d = Math.Max(Math.Abs(x - 3), Math.Abs(y - mid));
                return d <= 7 ? 'v' : d <= 13 ? 'r' : ' ';
            }).ToArray())).ToArray();
        // These arguments are positional, so their order must match DelveInfo's parameters
        // exactly.
        return new(
            $"Preview: {kind}, {land}, {season}, {hour}:00", "Preview", 10, "explore", null,
            w, hgt, rows, 1, mid, 0, -1, false, 4, true, true, 0, false, [],
            [you, mate, .. foes], [], [], [], null, null,
            1, kind == "field" ? "cull" : "site", 1, 1, false, -1, -1, 0, null,
            false, false, 0, null, -1, 0, false, false, 0, scene, 0, null,
            false, 0, kind == "road", false, false, false, null, 0, null, null,
            night, seen, night ? [new(3, mid, 6, "torch", 1)] : null, null, night ? "night" : "day", hour,
            null, null, land, season, snow, null);
    }
}
