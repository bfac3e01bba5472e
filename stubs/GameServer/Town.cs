// A stand-in for the game's server: standing in a town, the sheet, the years, and the clock.
using Solreren.Protocol;

namespace Solreren.GameServer;

public sealed partial class Game
{
    /// The world's time in game minutes; a game minute passes each real second.
    public long Minute = ((1203L * 360 + 95) * 24 + 8) * 60;
    public const long YearMinutes = 360 * 24 * 60;

    private static readonly string[] Months = ["Deepwinter", "Thaw", "Seedtime", "Blossom", "Greening", "Midsummer", "Highsun", "Harvest", "Leaffall", "Mists", "Frost", "Yule"];
    private static readonly string[] Weekdays = ["Moonday", "Tewsday", "Wendsday", "Thorsday", "Freyday", "Starday", "Restday"];
    private static readonly string[] Phases = ["new", "a waxing crescent", "half, waxing", "waxing gibbous", "full", "waning gibbous", "half, waning", "a waning crescent"];
    private static readonly string[] Skies = ["clear", "clear", "cloudy", "cloudy", "rain", "fog", "storm"];

    // Each game minute, and the sheet, as the later parts add to them in their own files.
    partial void ServicesTick();
    partial void AwayTick();
    partial void ServicesSheet(Hero h, ref CharacterSheet sheet);
    partial void AwaySheet(Hero h, ref CharacterSheet sheet);

    public IEnumerable<Session> InTown(int town) => Sessions.Where(s => s.Hero?.Town == town);
    public void SendTown(int town, Msg m) { foreach (var s in InTown(town)) s.Send(m); }

    public Presence PresenceOf(int town) => new(InTown(town).Select(s => s.Hero!)
        .Select(h => new PlayerPos(h.Id, h.Name, h.X, h.Z, h.Facing, h.Moving, h.At)).ToArray());

    /// Puts a character on the streets of its town: the scene, its sheet and where it stands, the hour, who is there;
    /// and its party, each signed in, the party box as it now stands.
    public void Enter(Session s, Hero h)
    {
        Leave(s);
        s.Hero = h;
        var scene = World.Town(h.Town)!.Scene;
        s.Send(new EnterScene(scene with { Season = Season() }, SheetOf(h), h.X, h.Z, h.At));
        s.Send(ClockOf(h.Town));
        SendTown(h.Town, PresenceOf(h.Town));
        PartyTold(h);
    }

    /// Takes the character off the streets; the others in that town see it go.
    public void Leave(Session s)
    {
        if (s.Hero is not { } h) return;
        s.Hero = null;
        SendTown(h.Town, PresenceOf(h.Town));
    }

    /// Stands a character in a town's square, at the well.
    public void Settle(Hero h, int town)
    {
        var well = World.Town(town)!.Scene.Buildings.First(b => b.Kind == "well");
        h.Town = town;
        (h.X, h.Z) = Door(well);
        (h.At, h.Moving) = (well.Id, false);
    }

    /// Just outside a building's front: its Rot says which side that is.
    public static (float X, float Z) Door(Building b) => b.Rot switch
    {
        0 => (b.X, b.Z + b.D / 2 + 1.2f),
        1 => (b.X - b.W / 2 - 1.2f, b.Z),
        2 => (b.X, b.Z - b.D / 2 - 1.2f),
        _ => (b.X + b.W / 2 + 1.2f, b.Z),
    };

    public static string Coins(long c) =>
        c <= 0 ? "0c" : string.Join(" ", new[] { c / 10000 > 0 ? $"{c / 10000}g" : "", c / 100 % 100 > 0 ? $"{c / 100 % 100}s" : "",
            c % 100 > 0 && c < 10000 ? $"{c % 100}c" : "" }.Where(p => p.Length > 0));

    public int AgeOf(Hero h) => World.Race(h.Race).Age + (int)((Minute - h.Made) / YearMinutes);

    public CharacterSheet SheetOf(Hero h)
    {
        var race = World.Race(h.Race);
        var cl = World.Class(h.Class);
        var home = World.Town(h.Home)!.Scene;
        var gear = new int[10];   // the attributes, then armour and damage
        foreach (var g in h.Equipped.OfType<GearLine>())
        {
            for (int k = 0; k < 8 && k < g.Bonus.Length; k++) gear[k] += g.Bonus[k];
            (gear[8], gear[9]) = (gear[8] + g.Armor, gear[9] + g.Damage);
        }
        float carried = h.Goods.Sum(g => g.Weight) + h.Bag.Sum(g => g.Weight) + h.Equipped.Sum(g => g?.Weight ?? 0);
        var sys = new StatusInfo([new ClassLine(cl.Name, cl.Rarity, cl.Role, cl.Description, "First class")], h.Rank, null, 0, h.FreePoints, gear,
            h.Stats[0] + gear[9], h.Stats[2] + gear[8],
            cl.Abilities.Select(n => new SkillLine(n, 1, false, 0, "", $"An art of the {cl.Name}.", cl.Name)).ToArray(), [], "", [],
            h.Equipped!, h.Bag.ToArray(), Life: Offer(h.Answers).Life,
            Race: new RaceLine("Tier G", false, race.Name, race.Lifespan, race.Traits.Select(t => t with { Held = !t.High }).ToArray(), race.Blurb));
        string faith = home.Buildings.FirstOrDefault(b => b.Kind == "temple")?.Name.Replace("Temple of ", "") ?? "none";
        string status = h.Hp >= h.HpMax ? "Well" : h.Hp * 2 >= h.HpMax ? "Hurt" : "Badly hurt";
        var sheet = new CharacterSheet(h.Id, h.Name, race.Name, h.Sex == 0 ? "Female" : "Male", AgeOf(h), h.Level, h.Xp, 100L * h.Level * h.Level,
            cl.Name, cl.Rarity, "Adventurer", home.Name, faith, h.Hp, h.HpMax, h.Mp, h.MpMax, h.St, h.StMax,
            World.Stats.Select((st, k) => new StatLine(st, World.StatNames[k], h.Stats[k])).ToArray(), cl.Abilities, h.Copper, Coins(h.Copper),
            h.Wound, status, h.Stay, h.Goods.ToArray(), carried, h.Stats[0] * 3f, sys, h.StayAt);
        ServicesSheet(h, ref sheet);
        AwaySheet(h, ref sheet);
        return sheet;
    }

    /// The years told: born, the life the answers tell spread over the years before the guild, the arrival, each year since.
    public YearsInfo YearsOf(Hero h)
    {
        var race = World.Race(h.Race);
        var life = Offer(h.Answers).Life;
        int age = AgeOf(h), now = (int)(Minute / YearMinutes), step = Math.Max(1, (race.Age - 1) / Math.Max(1, life.Length));
        var years = new List<YearLine>();
        for (int k = 0; k <= age; k++)
        {
            string body = k == 0 ? $"Born to a {race.Name.ToLowerInvariant()} family."
                : k == race.Age ? $"Came to {World.Town(h.Home)!.Scene.Name} and signed on with the Adventurers' Guild, a {World.Class(h.Class).Name} at {h.Rank} rank."
                : k > race.Age ? $"A year with the guild, at {h.Rank} rank."
                : (k - 1) % step == 0 && (k - 1) / step < life.Length ? life[(k - 1) / step] : "";
            if (body.Length > 0) years.Add(new YearLine(now - age + k, k == 0 ? "Born" : $"Age {k}", body, k == age ? "now" : "written"));
        }
        return new YearsInfo(h.Name, years.ToArray());
    }

    public string DateText()
    {
        long day = Minute / 1440;
        return $"{day % 30 + 1} {Months[day / 30 % 12]}, year {day / 360}";
    }

    public string Season() => (Minute / 1440 / 30 % 12) switch { 11 or 0 or 1 => "Winter", <= 4 => "Spring", <= 7 => "Summer", _ => "Autumn" };

    /// The hour in one town: date, season, weekday, the two moons, and a sky and temperature that follow the season, the land and the hour.
    public Clock ClockOf(int town)
    {
        long hour = Minute / 60, day = hour / 24;
        string season = Season();
        int temp = season switch { "Winter" => -1, "Spring" => 11, "Summer" => 22, _ => 10 }
            + (World.Town(town)!.Scene.Biome == "Taiga" ? -9 : 0) - (int)Math.Round(5 * Math.Cos((hour % 24 - 3) * Math.PI / 12));
        string sky = Skies[(uint)((town * 2654435761L) ^ (hour / 3 * 40503L)) % Skies.Length];
        if (sky is "rain" or "storm" && temp <= 1) sky = "snow";
        string moons = $"the white moon {Phases[day % 28 * 8 / 28]}, the red moon {Phases[day % 35 * 8 / 35]}";
        return new Clock(hour, DateText(), season, false, 60, Weekdays[day % 7], moons, null, sky, temp);
    }

    public void Tick()
    {
        Minute++;
        ServicesTick();
        AwayTick();
        if (Minute % 60 == 0)
            foreach (var t in World.Towns) SendTown(t.Scene.Id, ClockOf(t.Scene.Id));
    }
}
