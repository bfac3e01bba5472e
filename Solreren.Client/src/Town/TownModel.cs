using System;
using System.Collections.Generic;
using System.Linq;
using Solreren.Client.Render;
using Solreren.Protocol;

namespace Solreren.Client.Town;

/// <summary>
/// A settlement, read as the character knows it: a square, a list of named
/// places, and which buildings belong to which place. The places are derived
/// from the buildings; the districts come from the server when it sends them
/// and are otherwise guessed from what stands where.
/// </summary>
public sealed class TownModel
{
    public readonly SceneInfo Scene;

    /// <summary>
    /// The districts, by the name a game calls them. An older server sends
    /// none, and they are then guessed from what stands where - so an old
    /// town still has a market and a residential ward on its map.
    /// </summary>
    public readonly DistrictInfo[] Districts;

    /// <summary>
    /// The town's square, around the well, in the market district.
    /// </summary>
    public readonly PlaceDef Square;

    /// <summary>
    /// The named places, in the order a character would give them: the square
    /// first, then the keep, and so on. One group of buildings is one place,
    /// except that "the lanes" are all the houses taken together, and the
    /// gates and the piers are one place per district.
    /// </summary>
    public readonly List<PlaceDef> Places = new();

    private readonly Dictionary<int, PlaceDef> _byBuilding = new();

    public TownModel(SceneInfo s)
    {
        Scene = s;
        // Both a missing and an empty district list fall back to the guess, so Districts is never
        // null.
        Districts = s.Districts is { Length: > 0 } c ? c : Guess(s);

        // The square is not a building: it is where the well stands.
        var well = s.Buildings.FirstOrDefault(b => b.Kind == "well");
        // Without a well the square still exists, with anchor -1 and its centre at the origin.
        Square = new PlaceDef
        {
            Key = "square", Name = "The square", Kind = "square",
            District = "market",
            Anchor = well?.Id ?? -1,
            X = 0f, Z = 0f,
        };
        // The well is the only building the square owns; PlaceOf gives the square for every
        // building no place claims.
        if (well != null) { Square.Buildings.Add(well.Id); _byBuilding[well.Id] = Square; }
        Places.Add(Square);

        var houses = s.Buildings.Where(b => b.Kind == "house").ToList();
        if (houses.Count != 0)
        {
            var d = District("lanes");
            // If no "lanes" district is known, the anchor is the house nearest the origin.
            Group("lanes", "The lanes", "lanes", "lanes", houses, d?.X ?? 0, d?.Z ?? 0);
        }

        var gates = s.Buildings.Where(b => b.Kind == "gate").ToList();
        // Grouping by district keys each place as "gates:" plus the district, so a town with gates
        // in two wards gets two gate places.
        foreach (var g in gates.GroupBy(DistrictOf))
        {
            var d = District(g.Key);
            Group("gates:" + g.Key, "The gates", "gates", g.Key, g, d?.X ?? 0, d?.Z ?? 0);
        }
        var docks = s.Buildings.Where(b => b.Kind == "dock").ToList();
        foreach (var g in docks.GroupBy(DistrictOf))
            Group("piers:" + g.Key, "The piers", "piers", g.Key, g, 0, 0);

        // Walls belong to no place. The group key is district and name together, so one name in
        // two districts makes two places.
        foreach (var g in s.Buildings
            .Where(b => b.Kind is not ("house" or "wall" or "gate" or "dock" or "well")).ToList()
            .GroupBy(b => (District: DistrictOf(b), b.Name)))
        {
            var d = District(g.Key.District);
            var cx = d?.X ?? 0; var cz = d?.Z ?? 0;
            // The anchor is the building nearest its district's centre. On a tie, the first in
            // scene order wins, because OrderBy is stable.
            var anchor = g.OrderBy(x => (x.X - cx) * (x.X - cx) + (x.Z - cz) * (x.Z - cz)).First();
            var p = new PlaceDef
            {
                Key = "b:" + anchor.Id, Name = anchor.Name, Kind = anchor.Kind, District = g.Key.District,
                Anchor = anchor.Id, Trades = anchor.Trades,
                X = anchor.X, Z = anchor.Z, Count = g.Count(),
                Building = anchor,
            };
            foreach (var b in g) { p.Buildings.Add(b.Id); _byBuilding[b.Id] = p; }
            Places.Add(p);
        }

        // Places are listed by rank - the square, then the sights, then the
        // workshops and stalls, then the lanes at the end - and by name
        // within a rank.
        Places.Sort((a, b) =>
        {
            var c = Rank(a).CompareTo(Rank(b));
            return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
        });
    }

    /// <summary>
    /// Unknown kinds rank 20 and sort after the lanes. A guild whose name starts "Adventurers"
    /// ranks ahead of the other guilds.
    /// </summary>
    private static int Rank(PlaceDef p) => p.Kind switch
    {
        "square" => 0,
        "keep" => 1,
        "hall" or "bank" => 2,
        "inn" => 3,
        "temple" => 4,
        "guild" => p.Name.StartsWith("Adventurers") ? 5 : 6,
        "school" => 7, "tower" => 8, "manor" => 9, "barracks" => 10, "gaol" => 11,
        "gates" => 12,
        "stable" => 13,
        "smithy" => 14, "shop" => 15, "warehouse" => 16, "piers" => 17,
        "stall" => 18,
        "lanes" => 19,
        _ => 20
    };

    /// <summary>
    /// Null when no district of that kind is known; callers then use the origin.
    /// </summary>
    public DistrictInfo? District(string kind) => Array.Find(Districts, d => d.Kind == kind);

    /// <summary>Which district a building stands in. Old servers send none.</summary>
    internal static string DistrictOf(Building b) => b.District ?? Guess(b.Kind);

    private PlaceDef Group(string key, string name, string kind, string district, IEnumerable<Building> bs,
        float nearX, float nearZ)
    {
        var list = bs.ToList();
        // The constructor never gets here: it checks the houses for none, and GroupBy yields no
        // empty group.
        if (list.Count == 0) return null!;
        var anchor = list.OrderBy(b => (b.X - nearX) * (b.X - nearX) + (b.Z - nearZ) * (b.Z - nearZ)).First();
        var p = new PlaceDef { Key = key, Name = name, Kind = kind, District = district, Anchor = anchor.Id, X = anchor.X, Z = anchor.Z };
        foreach (var b in list) { p.Buildings.Add(b.Id); _byBuilding[b.Id] = p; }
        Places.Add(p); return p;
    }

    /// <summary>The place a building is part of - or the square if it is none (walls, for instance).</summary>
    public PlaceDef PlaceOf(int buildingId) => _byBuilding.TryGetValue(buildingId, out var p) ? p : Square;

    /// <summary>The places of one district, in order, for rendering one at a time.</summary>
    public IEnumerable<PlaceDef> In(string district) => Places.Where(p => p.District == district);

    /// <summary>
    /// The principal place of a district: the first of its places in order,
    /// or null if the district has none.
    /// </summary>
    public PlaceDef MainPlace(string district) => In(district).FirstOrDefault();

    /// <summary>The place a character is nearest to, counting the whole building's footprint - not just its door - so standing on a doorstep counts as being in it. Further than eight steps from any building is the square.</summary>
    public PlaceDef Nearest(float x, float z)
    {
        // The square is the answer both when nothing is near and when there are no buildings.
        var best = Square; var bestD = float.MaxValue;
        foreach (var b in Scene.Buildings)
        {
            if (b.Kind == "wall") continue;
            // The distance is to the edge of the unrotated footprint. For a building at X 10 with
            // W 4, a character at x 13 is 1 step out.
            var dx = MathF.Max(0f, MathF.Abs(x - b.X) - b.W / 2f);
            var dz = MathF.Max(0f, MathF.Abs(z - b.Z) - b.D / 2f);
            var d = dx * dx + dz * dz;
            // A strict less-than means that, of two equally near buildings, the first in scene
            // order wins.
            if (d < bestD) { bestD = d; best = PlaceOf(b.Id); }
        }
        // The distance is squared, so the eight-step limit is compared as 64.
        return bestD < 8f * 8f ? best : Square;
    }

    /// <summary>What district a building of this kind stands in, for an older server.</summary>
    public static string Guess(string kind) => kind switch
    {
        "hall" or "well" or "bank" or "stall" or "inn" => "market",
        "temple" => "temples",
        "guild" or "tower" or "school" => "guilds",
        "wall" or "gaol" or "gate" or "barracks" or "stable" => "watch",
        "shop" or "smithy" => "crafts",
        "keep" or "manor" => "nobles",
        "dock" or "warehouse" => "docks",
        "house" => "lanes",
        _ => "market"
    };

    /// <summary>
    /// The wards of a town that was not told which is which, read off the
    /// buildings: one per sort of thing, put where that sort of thing stands.
    /// </summary>
    private static DistrictInfo[] Guess(SceneInfo s)
    {
        var ds = new List<DistrictInfo>();
        // This order is the order of the guessed districts. A district with no building of its
        // sort is left out.
        foreach (var kind in new[] { "market", "crafts", "temples", "guilds", "nobles", "watch", "docks", "lanes" })
        {
            var bs = s.Buildings.Where(b => Guess(b.Kind) == kind).ToArray();
            if (bs.Length == 0) continue;
            // The centre is the mean position of its buildings. Two temples at X 10 and 30 put the
            // temples at X 20. The radius is always 30.
            ds.Add(new(kind, Plain(kind), bs.Average(b => b.X), bs.Average(b => b.Z), 30f));
        }
        return ds.ToArray();
    }

    /// <summary>
    /// Anything not listed, "lanes" included, is named "The Lanes".
    /// </summary>
    private static string Plain(string kind) => kind switch
    {
        "market" => "The Market", "crafts" => "The Workshops", "temples" => "The Temples",
        "guilds" => "The Guild Halls", "nobles" => "The High Quarter", "watch" => "The Gate Ward",
        "docks" => "The Docks", _ => "The Lanes",
    };

    /// <summary>What a district is, in a sentence a map legend would give it.</summary>
    public static string Blurb(string district) => district switch
    {
        "market" => "The heart of the town: stalls under bright awnings, the well, the hall and the inns.",
        "crafts" => "Workshops and forges: the ring of hammers, sawdust, and the reek of the tannery.",
        "temples" => "Bells, incense and quiet voices: the houses of the gods.",
        "guilds" => "The halls of the guilds, where work is posted and ranks are earned.",
        "nobles" => "Quiet streets of fine houses, and servants who look you up and down.",
        "watch" => "The gates, the guardhouse and the gaol; the watch eyes everyone who comes and goes.",
        "docks" => "Gulls, salt and tar; warehouses along the quay and ships at the piers.",
        "lanes" => "Narrow lanes of homes: washing lines, children, dogs and gossip.",
        _ => "",
    };

    /// <summary>One sentence about what a place is and does - for the travel row, where there is no screen to explain it.</summary>
    public static string Describe(PlaceDef p) => p.Kind switch
    {
        "square" => "The open square at the town's heart, round the well. Everyone passes through here sooner or later.",
        "lanes" => "Homes, crowded close. Farmers, labourers and servants come and go.",
        "gates" => "The town's gates, with the watch on them.",
        "piers" => "Wooden piers out into the harbour.",
        "shop" => "A workshop and its shopfront.",
        "smithy" => "The ring of a hammer comes from inside.",
        "inn" => "A common room, a fire, and beds upstairs.",
        "temple" => "A house of the gods.",
        "hall" => "Where the town is run.",
        "bank" => "A counting-house: coin kept safe, lent out, written into letters of credit and changed.",
        "guild" => p.Name.StartsWith("Adventurers")
            ? "Where adventurers sign on, take work from the board, and drink to the ones who did not come back."
            : "A guild's hall.",
        "gaol" => "Its windows are barred.",
        "barracks" => "Soldiers and the watch are quartered here.",
        "school" => "A place of learning.",
        "tower" => "A mage's tower.",
        "stable" => "Horses, and the smell of them.",
        "manor" => "A well-to-do family's house.",
        "keep" => "The seat of power.",
        "stall" => "A market stall.",
        "warehouse" => "Goods for the ships, and from them.",
        _ => "",
    };

    /// <summary>
    /// A little colour per district, for the board. It is what makes the
    /// town's geography legible at a glance, the way a town map keys each
    /// district to a hue.
    /// </summary>
    public static Raylib_cs.Color Colour(string district) => district switch
    {
        "market" => new(214, 168, 70, 255),
        "crafts" => new(186, 112, 66, 255),
        "temples" => new(226, 220, 196, 255),
        "guilds" => new(96, 150, 104, 255),
        "nobles" => new(140, 96, 168, 255),
        "watch" => new(110, 128, 150, 255),
        "docks" => new(70, 140, 150, 255),
        _ => new(168, 150, 124, 255),
    };
}
