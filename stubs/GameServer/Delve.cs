// A stand-in for the game's server: the dungeon in turns. Its floors and foes from world.json, the company and the
// companions it hired, each class's actions, the draughts carried, and how it ends: cleared, left, run from, fallen
// (and the heir), a bout in the yard, or a day's work.
using Solreren.Protocol;

namespace Solreren.GameServer;

public sealed partial class World
{
    public DungeonDef[] Dungeons { get; set; } = [];
    public DungeonDef? Yard { get; set; }                                    // the guild's yard: "{master}" is the guild's own
    public Dictionary<string, ActionDef[]> Arts { get; set; } = new();      // each class's actions in a fight, by its name
    public string[] HeirNames { get; set; } = [];
}

/// A dungeon for a playable quest: its map (`#` walls, `<` the way out, `>` the stair down to the floor Below), foes,
/// captives, one piece of loot, and torches when dark. Edges: a fight on open ground, run from over its edges.
public sealed record DungeonDef(int Quest, string Name, string About, string Rank, int Level, string[] Map, FoeDef[] Foes,
    LootDef? Loot = null, bool Dark = false, DelveLightLine[]? Lights = null, string? Land = null,
    DungeonDef? Below = null, FoeDef[]? Captives = null, bool Edges = false);
/// A foe; one that Yields is beaten at no health rather than killed, and can be bound.
public sealed record FoeDef(string Name, string What, string Family, int Level, int Hp, int Lo, int Hi, int X, int Y, string Attack,
    int Reach = 1, bool Boss = false, string? Race = null, bool Yields = false);
public sealed record LootDef(int X, int Y, string Kind, string Name, long Copper, bool Locked = false);
/// An action: damage (or healing) Lo..Hi, with a bonus from the stat named; Self falls on the one who acts.
public sealed record ActionDef(string Name, string Source, int Range, int Lo, int Hi, string Stat, string What, int Mana = 0, int Stamina = 0,
    bool Heal = false, bool Bonus = false, bool Self = false);

/// One on the dungeon's map: a character, a hired companion (no Hero), or a foe.
public sealed class Fighter
{
    public int Id, Level, X, Y, Hp, HpMax, Mp, MpMax, Sp, SpMax, Lo, Hi, Reach = 1, Sex = -1;
    public string Name = "", What = "", Family = "Humanoid", Attack = "";
    public string? Role, Race, Result, Next;
    public bool Foe, Boss, Awake, Gone, Yields, Bound, Captive, Defending, Following;
    public Hero? Hero;
}

public sealed class Delve
{
    public Trip Trip = null!;
    public DungeonDef Def = null!, Floor = null!;   // the dungeon, and the floor of it the company is on
    public readonly List<Fighter> F = [];
    public int[] Order = [];
    public int Turn, Round = 1, Moves, ExitX, ExitY, Depth = 1;
    public bool Action, Bonus, Rested, Camped;      // a short rest is once a floor, a camp once a delve
    public LootDef? Loot;
    public bool[,] Seen = null!;
    public readonly List<string> Log = [];
    public readonly List<DelveEventLine> Events = [];
    public Fighter Now => F.First(f => f.Id == Order[Turn]);
}

public sealed partial class Game
{
    const int Steps = 5, FoeSteps = 4, Carried = 3, Throw = 5;   // moves a turn, a foe's, a carried torch's reach, a flask's throw

    /// Goes in: the company by the way out, the companions beside them, the foes where the map has them.
    void Begin(Trip t)
    {
        var def = t.Dungeon!;
        if (t.Kind == "door") t.Kind = "delve";
        var d = t.Delve = new Delve { Trip = t, Def = def };
        foreach (var h in t.Who)
        {
            var cl = World.Class(h.Class);
            d.F.Add(new Fighter { Id = d.F.Count(f => !f.Foe) + 1, Hero = h, Name = h.Name, What = $"level {h.Level} {cl.Name}", Level = h.Level, Hp = h.Hp, HpMax = h.HpMax,
                Mp = h.Mp, MpMax = h.MpMax, Sp = h.St, SpMax = h.StMax, Race = World.Race(h.Race).Name, Sex = h.Sex, Role = cl.Name });
        }
        foreach (var c in t.Hired)
            d.F.Add(new Fighter { Id = d.F.Count(f => !f.Foe) + 1, Name = c.Name, What = $"level {c.Level} {c.Class}, hired", Level = c.Level, Hp = 14 + 6 * c.Level,
                HpMax = 14 + 6 * c.Level, Lo = 1 + c.Level, Hi = 4 + c.Level, Reach = c.Role == "Ranged" ? 5 : 1, Race = "Human", Role = c.Class, Attack = c.Role == "Ranged" ? "Shot" : "Blow" });
        d.Order = d.F.Select(f => f.Id).ToArray();
        Lay(d, def);
        (d.Moves, d.Action, d.Bonus) = (Steps, true, true);
        d.Log.Add(t.Kind == "spar" ? $"{d.F.First(f => f.Foe).Name} waits for you in the yard, a practice blade in hand. At no health you are beaten, not lost."
            : t.Kind == "work" ? $"{t.Quest}. {t.Text}"
            : $"{string.Join(" and ", t.Who.Select(h => h.First))} {(t.Who.Count > 1 ? "go" : "goes")} down into {def.Name}.");
        Wake(d);
        Shout(t);
    }

    /// A floor laid out: its foes and captives where its map has them, and the company by its way in.
    void Lay(Delve d, DungeonDef floor)
    {
        int y0 = Array.FindIndex(floor.Map, r => r.Contains('<'));
        (d.Floor, d.Loot, d.ExitX, d.ExitY, d.Seen, d.Rested) = (floor, floor.Loot, floor.Map[y0].IndexOf('<'), y0, new bool[floor.Map[0].Length, floor.Map.Length], false);
        string master = World.Town(d.Trip.Town)!.Scene.People.FirstOrDefault(p => p.Occupation == "Official" && p.Title.StartsWith("Guild"))?.Name ?? "The guild's master";
        d.F.RemoveAll(f => f.Foe || f.Captive);
        var captives = floor.Captives ?? [];
        foreach (var (f, i) in floor.Foes.Concat(captives).Select((f, i) => (f, i)))
            d.F.Add(new Fighter { Id = 100 * d.Depth + i, Foe = i < floor.Foes.Length, Captive = i >= floor.Foes.Length, Name = f.Name.Replace("{master}", master), What = f.What,
                Family = f.Family, Level = f.Level, Hp = f.Hp, HpMax = f.Hp, Lo = f.Lo, Hi = f.Hi, X = f.X, Y = f.Y, Attack = f.Attack, Reach = f.Reach, Boss = f.Boss, Race = f.Race, Yields = f.Yields });
        foreach (var f in d.F.Where(f => !f.Foe && !f.Captive))
            (f.X, f.Y) = Reach(d, d.ExitX, d.ExitY, null).Keys.First(k => k != (d.ExitX, d.ExitY));
    }

    void Delving(Session s, Msg m)
    {
        if (s.Away?.Trip?.Delve is not { } d) { s.Send(new Error("delve", "You are not in a dungeon.")); return; }
        var me = d.F.First(f => f.Hero == s.Away);
        if (m is DelveAsk) { s.Send(new DelveMsg(Snap(d, me))); return; }
        string? no = m switch
        {
            DelveDo { Kind: "leave" } => Out(d, me),
            DelveDo { Kind: "giveup" } => d.Trip.Kind != "spar" ? "There is no bout to give up here." : me.Result != null ? "You are out already."
                : Off(d, me, "gives up the bout", "Beaten", $"You give up the bout to {d.F.First(f => f.Foe).Name}: beaten, not lost. {me.Hero!.SparLeft} bouts left today."),
            DelveDo { Kind: "follow" } => Follow(d, me),
            _ when d.Now != me || me.Result != null => $"Not your turn: it is {d.Now.Name}'s.",
            DelveMove mv => Walk(d, me, mv.X, mv.Y),
            DelveDo { Kind: "act" } a => Act(d, me, a.Key, a.X, a.Y),
            DelveDo { Kind: "end" } => Next(d),
            DelveDo { Kind: "potion" } => Healing(Draughts(me)).MaxBy(x => x.Good.Hp) is { Item: not null } best
                ? Draught(d, me, best.Key, -1, -1) : "You have no healing draught left.",
            DelveDo { Kind: "draught" } a => Draught(d, me, a.Key, a.X, a.Y),
            DelveDo { Kind: "loot" } l => Take(d, me, l.Key),
            DelveDo { Kind: "dash" } => Spend(d) ?? Said(d, me, $"{me.Name} dashes: {Steps} more moves.", () => d.Moves += Steps),
            DelveDo { Kind: "defend" } => Spend(d) ?? Said(d, me, $"{me.Name} stands on guard: blows on them are halved until their next turn.", () => me.Defending = true),
            DelveDo { Kind: "bind" } a => d.F.FirstOrDefault(f => f.Id == a.Key && f.Yields && f.Hp <= 0 && !f.Bound && Dist(me, f.X, f.Y) <= 1) is not { } beaten
                ? "There is nobody beaten beside you to bind." : Spend(d) ?? Said(d, me, $"{me.Name} binds {beaten.Name}, for the watch.", () => beaten.Bound = true),
            DelveDo { Kind: "free" } a => d.F.FirstOrDefault(f => f.Id == a.Key && f.Captive && !f.Gone && Dist(me, f.X, f.Y) <= 1) is not { } captive
                ? "There is no captive beside you." : Spend(d) ?? Said(d, me, $"{me.Name} cuts {captive.Name} loose, and they run for the way out.", () => captive.Gone = true),
            DelveDo { Kind: "force" } a => Force(d, me, a.Key),
            DelveDo { Kind: "rest" or "camp" } a => Rest(d, me, a.Kind == "camp"),
            DelveDo { Kind: "down" } => Down(d, me),
            DelveDo { Kind: "run" } => !d.Floor.Edges ? "There is no open ground to run over here." : Engaged(d, me) ? "A foe is at your side: get clear of it first."
                : Off(d, me, "runs for it", "Fled", $"You run for it, and get clear; back to {World.Town(d.Trip.Town)!.Scene.Name} with nothing for it."),
            _ => "The dungeon knows no such thing to do.",
        };
        if (no != null) { s.Send(new Error("delve", no)); return; }
        Moved(d);
    }

    /// Every watcher still in it sees the delve as it now stands.
    void Moved(Delve d)
    {
        Over(d);
        foreach (var f in d.F.Where(f => f.Hero != null && f.Result == null))
            foreach (var w in Sessions.Where(x => x.Away == f.Hero)) w.Send(new DelveMsg(Snap(d, f)));
        d.Events.Clear();
    }

    /// A deed done, and the line that tells it.
    string? Said(Delve d, Fighter me, string line, Action? done = null)
    {
        done?.Invoke();
        Event(d, new("deed", me.Id, -1, 0, [], false, line));
        return null;
    }

    /// Dash, defend, bind, free and force each take the turn's action.
    static string? Spend(Delve d)
    {
        if (!d.Action) return "Your action is spent this turn.";
        d.Action = false;
        return null;
    }

    // ---- the map ----

    static int Dist(Fighter a, int x, int y) => Math.Max(Math.Abs(a.X - x), Math.Abs(a.Y - y));
    static char Tile(Delve d, int x, int y) => y >= 0 && y < d.Floor.Map.Length && x >= 0 && x < d.Floor.Map[y].Length ? d.Floor.Map[y][x] : '#';
    static bool Open(Delve d, int x, int y, Fighter? self) =>
        "# TRHMoP~".IndexOf(Tile(d, x, y)) < 0 && !d.F.Any(f => f != self && f.Hp > 0 && !f.Gone && f.X == x && f.Y == y);

    /// The tiles one can walk to from a start, nearest first, each with the tile it is stepped to from.
    static Dictionary<(int, int), (int, int)> Reach(Delve d, int x, int y, Fighter? self)
    {
        var from = new Dictionary<(int, int), (int, int)> { [(x, y)] = (x, y) };
        var queue = new Queue<(int X, int Y)>([(x, y)]);
        while (queue.TryDequeue(out var at))
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (!from.ContainsKey((at.X + dx, at.Y + dy)) && Open(d, at.X + dx, at.Y + dy, self))
                    { from[(at.X + dx, at.Y + dy)] = at; queue.Enqueue((at.X + dx, at.Y + dy)); }
        return from;
    }

    static List<(int X, int Y)> PathTo(Dictionary<(int, int), (int, int)> from, (int, int) to)
    {
        var path = new List<(int X, int Y)>();
        for (var at = to; from[at] != at; at = from[at]) path.Insert(0, at);
        return path;
    }

    /// Nothing but wall stands between two tiles.
    static bool Clear(Delve d, int x0, int y0, int x1, int y1)
    {
        int n = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
        for (int k = 1; k < n; k++)
            if (Tile(d, x0 + (int)Math.Round((x1 - x0) * k / (double)n), y0 + (int)Math.Round((y1 - y0) * k / (double)n)) == '#') return false;
        return true;
    }

    /// One of the company still on the map: not a foe, nor a captive.
    static bool Ours(Fighter f) => !f.Foe && !f.Captive && f.Hp > 0 && !f.Gone;

    /// A foe wakes when one of the company comes within six steps of it in its sight.
    static void Wake(Delve d)
    {
        foreach (var f in d.F.Where(f => f.Foe && !f.Awake))
            f.Awake = d.F.Any(o => Ours(o) && Dist(o, f.X, f.Y) <= 6 && Clear(d, o.X, o.Y, f.X, f.Y));
    }

    /// The stair down on this floor, or (-1, -1).
    static (int X, int Y) Stair(Delve d) => d.Floor.Map.Select((r, y) => (r.IndexOf('>'), y)).FirstOrDefault(p => p.Item1 >= 0, (-1, -1));

    static int Floors(DungeonDef f) => f.Below is null ? 1 : 1 + Floors(f.Below);

    /// The party's leader, the first of the company, when more than one character went.
    static Fighter? Leader(Delve d) => d.Trip.Who.Count > 1 ? d.F.First(f => f.Hero == d.Trip.Who[0]) : null;

    /// A foe awake at your side: there is no running from it.
    static bool Engaged(Delve d, Fighter me) => d.F.Any(f => f.Foe && f.Hp > 0 && f.Awake && Dist(me, f.X, f.Y) <= 1);

    // ---- what one does ----

    void Event(Delve d, DelveEventLine e)
    {
        d.Events.Add(e);
        if (e.Text.Length > 0) d.Log.Add(e.Text);
    }

    string? Walk(Delve d, Fighter me, int x, int y)
    {
        var from = Reach(d, me.X, me.Y, me);
        if (!from.ContainsKey((x, y)))
            return d.F.FirstOrDefault(f => f != me && f.Hp > 0 && !f.Gone && f.X == x && f.Y == y) is { } there ? $"{there.Name} stands there."
                : Open(d, x, y, me) ? "There is no way there from where you stand." : "You cannot stand there.";
        var path = PathTo(from, (x, y));
        if (path.Count > d.Moves) return $"That is {path.Count} steps away, and you have {d.Moves} moves left this turn.";
        d.Moves -= path.Count;
        (me.X, me.Y) = (x, y);
        Event(d, new("move", me.Id, -1, path.Count, path.SelectMany(p => new[] { p.X, p.Y }).ToArray(), false, ""));
        // Those who follow the leader step after them, to the nearest tile beside them they can reach.
        if (Leader(d) == me)
            foreach (var f in d.F.Where(f => f.Following && Ours(f)))
            {
                var near = Reach(d, f.X, f.Y, f);
                var to = near.Keys.MinBy(k => Dist(me, k.Item1, k.Item2));
                var way = PathTo(near, to);
                (f.X, f.Y) = to;
                if (way.Count > 0) Event(d, new("move", f.Id, -1, way.Count, way.SelectMany(p => new[] { p.X, p.Y }).ToArray(), false, ""));
            }
        Wake(d);
        return null;
    }

    string? Follow(Delve d, Fighter me)
    {
        if (Leader(d) is not { } lead) return "There is no party here to follow.";
        if (lead == me) return "You lead: the others follow you.";
        me.Following = !me.Following;
        return Said(d, me, me.Following ? $"{me.Name} follows {lead.Name}." : $"{me.Name} stops following {lead.Name}.");
    }

    ActionDef[] ArtsOf(Fighter f) => f.Hero is { } h ? World.Arts.GetValueOrDefault(World.Class(h.Class).Name, []) : [];

    string? Why(Delve d, Fighter me, ActionDef a) =>
        d.Now != me || me.Result != null ? "Not your turn."
        : !(a.Bonus ? d.Bonus : d.Action) ? (a.Bonus ? "Your bonus action is spent this turn." : "Your action is spent this turn.")
        : me.Mp < a.Mana ? $"Too little mana: it takes {a.Mana}." : me.Sp < a.Stamina ? $"Too little stamina: it takes {a.Stamina}." : null;

    string? Act(Delve d, Fighter me, int key, int x, int y)
    {
        if (ArtsOf(me).ElementAtOrDefault(key) is not { } a) return "You have no such action.";
        if (Why(d, me, a) is { } no) return no;
        var on = a.Self ? me : d.F.FirstOrDefault(f => f.X == x && f.Y == y && f.Hp > 0 && !f.Gone);
        if (on is null) return "There is nobody there to aim at.";
        if (on.Foe == a.Heal) return a.Heal ? "You would not heal a foe." : "That is no foe of yours.";
        if (Dist(me, on.X, on.Y) > a.Range) return $"Out of range: {on.Name} is {Dist(me, on.X, on.Y)} steps away, and {a.Name} reaches {a.Range}.";
        if (a.Range > 1 && !Clear(d, me.X, me.Y, on.X, on.Y)) return $"A wall stands between you and {on.Name}.";
        (me.Mp, me.Sp) = (me.Mp - a.Mana, me.Sp - a.Stamina);
        if (a.Bonus) d.Bonus = false; else d.Action = false;
        bool crit = Random.Shared.Next(12) == 0;
        int amount = (Random.Shared.Next(a.Lo, a.Hi + 1) + Math.Max(0, (me.Hero!.Stats[Array.IndexOf(World.Stats, a.Stat)] - 10) / 2)) * (crit ? 2 : 1);
        if (!a.Heal) { Hit(d, me, on, amount, crit, a.Name); return null; }
        int was = on.Hp;
        on.Hp = Math.Min(on.HpMax, on.Hp + amount);
        Event(d, new("heal", me.Id, on.Id, on.Hp - was, [], crit, $"{me.Name}: {a.Name} on {(on == me ? "themself" : on.Name)}, {on.Hp - was} health."));
        return null;
    }

    /// The draughts a character carries, to drink or to throw, each by its place in their goods.
    IEnumerable<(int Key, ItemLine Item, GoodDef Good)> Draughts(Fighter f) =>
        (f.Hero?.Goods ?? []).Select((x, k) => (k, x, GoodOf(x.Good)!)).Where(x => x.Item2.Use is "Drink" or "Throw");

    static IEnumerable<(int Key, ItemLine Item, GoodDef Good)> Healing(IEnumerable<(int Key, ItemLine Item, GoodDef Good)> draughts) =>
        draughts.Where(x => x.Good.Use == "Drink" && x.Good.Hp > 0);

    /// Drinks a draught, or throws one at whoever stands on the tile; either takes the bonus action.
    string? Draught(Delve d, Fighter me, int key, int x, int y)
    {
        if (Draughts(me).FirstOrDefault(k => k.Key == key) is not { Item: not null } it) return "You carry no such draught.";
        if (!d.Bonus) return "Your bonus action is spent this turn.";
        bool thrown = it.Good.Use == "Throw";
        var on = thrown ? d.F.FirstOrDefault(f => f != me && f.X == x && f.Y == y && f.Hp > 0 && !f.Gone) : me;
        if (on is null) return "Nobody stands there to throw it at.";
        if (thrown && (Dist(me, x, y) > Throw || !Clear(d, me.X, me.Y, x, y))) return $"Out of reach: a flask carries {Throw} steps, with no wall between.";
        Carry(me.Hero!, it.Good, -1);
        d.Bonus = false;
        if (thrown) { Hit(d, me, on, it.Good.Hurt, false, "a thrown " + it.Item.Good.ToLowerInvariant()); return null; }
        (int hp, int mp) = (me.Hp, me.Mp);
        (me.Hp, me.Mp) = (Math.Min(me.HpMax, me.Hp + it.Good.Hp), Math.Min(me.MpMax, me.Mp + it.Good.Mp));
        Event(d, new("potion", me.Id, me.Id, me.Hp - hp, [], false, $"{me.Name} drinks a {it.Item.Good.ToLowerInvariant()}: {(it.Good.Hp > 0 ? $"{me.Hp - hp} health" : $"{me.Mp - mp} mana")}."));
        return null;
    }

    string? Take(Delve d, Fighter me, int id)
    {
        if (d.Loot is not { } l || id != 1) return "There is nothing like that to take.";
        if (Dist(me, l.X, l.Y) > 1) return $"Too far: stand next to {l.Name} first.";
        if (l.Locked) return $"{Cap(l.Name)} is locked: force it (F).";
        me.Hero!.Copper += l.Copper;
        d.Loot = null;
        Event(d, new("loot", me.Id, -1, (int)l.Copper, [], false, $"{me.Name} opens {l.Name}: {Coins(l.Copper)}."));
        return null;
    }

    /// The locked chest beside you, its lock broken, and opened.
    string? Force(Delve d, Fighter me, int id)
    {
        if (d.Loot is not { Locked: true } l || id != 1) return "There is no locked chest there.";
        if (Dist(me, l.X, l.Y) > 1) return $"Too far: stand next to {l.Name} first.";
        if (Spend(d) is { } no) return no;
        d.Loot = l with { Locked = false };
        Event(d, new("force", me.Id, -1, 0, [], false, $"{me.Name} forces the lock of {l.Name}."));
        return Take(d, me, id);
    }

    /// Beside the stair down or the way out of a dungeon, with no foe awake: a short rest once a floor, a camp once a delve.
    string? RestWhy(Delve d, Fighter me, bool camp) =>
        d.Trip.Kind != "delve" || Dist(me, d.ExitX, d.ExitY) > 1 && Dist(me, Stair(d).X, Stair(d).Y) > 1 ? "Rest by a stair: there is none beside you."
        : d.F.Any(f => f.Foe && f.Hp > 0 && f.Awake) ? "Not with foes awake."
        : camp ? (d.Camped ? "You have camped in this delve already." : null)
        : d.Rested ? "You have rested on this floor already." : null;

    /// The whole company rests, and the turn passes: a short rest gives back a quarter of health and all stamina, a camp everything.
    string? Rest(Delve d, Fighter me, bool camp)
    {
        if (RestWhy(d, me, camp) is { } no) return no;
        foreach (var f in d.F.Where(Ours))
            (f.Hp, f.Mp, f.Sp) = camp ? (f.HpMax, f.MpMax, f.SpMax) : (Math.Min(f.HpMax, f.Hp + f.HpMax / 4), f.Mp, f.SpMax);
        (d.Rested, d.Camped) = (true, d.Camped || camp);
        Said(d, me, camp ? $"{me.Name} makes camp by the stair: the company sleeps, and wakes whole." : $"{me.Name} calls a short rest by the stair.");
        return Next(d);
    }

    /// From the stair, the whole company goes down to the next floor.
    string? Down(Delve d, Fighter me)
    {
        if (d.Floor.Below is not { } below) return "There is no stair down on this floor.";
        if ((me.X, me.Y) != Stair(d)) return "Stand on the stair to go down.";
        d.Depth++;
        Lay(d, below);
        Said(d, me, $"{me.Name} leads the company down the stair, into {below.Name}.");
        Wake(d);
        return null;
    }

    string? Out(Delve d, Fighter me) =>
        me.Result != null ? "You are out already." : (me.X, me.Y) != (d.ExitX, d.ExitY) ? "Stand on the way out to leave."
        : Off(d, me, "leaves by the way out", "Left", d.Trip.Kind == "spar" ? "You walk out of the bout."
            : d.Trip.Kind == "work" ? $"You leave the work undone, and go back to {World.Town(d.Trip.Town)!.Scene.Name} unpaid."
            : $"You climb out of {d.Def.Name}, and go back to {World.Town(d.Trip.Town)!.Scene.Name} with nothing from the guild.");

    /// One of the company goes off the map: how it ended for them, and the turn passes on if it was theirs.
    string? Off(Delve d, Fighter me, string how, string result, string next)
    {
        bool turn = d.Now == me;
        me.Gone = true;
        Event(d, new("leave", me.Id, -1, 0, [], false, $"{me.Name} {how}."));
        Finish(d, me, result, next);
        return turn ? Next(d) : null;
    }

    void Hit(Delve d, Fighter by, Fighter on, int amount, bool crit, string how)
    {
        if (on.Defending) amount = (amount + 1) / 2;
        on.Hp = Math.Max(0, on.Hp - amount);
        Event(d, new("hit", by.Id, on.Id, amount, [], crit, $"{by.Name}: {how} on {on.Name}, {amount} damage{(crit ? ", a critical hit" : "")}."));
        if (on.Hp > 0) return;
        bool spar = d.Trip.Kind == "spar";
        Event(d, new("down", on.Id, -1, 0, [], false, $"{on.Name} {(on.Foe ? spar ? "yields" : on.Yields ? "yields, beaten: bind them (B)" : "dies" : spar ? "is down" : "falls")}."));
        if (on.Hero is not { } h) return;
        if (spar) { (on.Hp, on.Gone) = (1, true); Finish(d, on, "Beaten", $"{d.F.First(f => f.Foe).Name} helps you up: beaten, not lost. {h.SparLeft} bouts left today."); return; }
        var heir = Lose(h, d.Def.Name);
        Finish(d, on, "Fallen", $"{h.Name} fell in {d.Def.Name}, and is lost. {heir.Name}, {h.First}'s child, grown now, waits among your heirs.");
    }

    /// The one whose turn it is ends it: the next in Order has theirs; a hired companion fights by itself; after the last, the foes.
    string? Next(Delve d)
    {
        // With none of the company's players here, the fight waits until one comes back.
        if (!d.F.Any(f => f.Hero != null && f.Result == null && Playing(f))) return null;
        for (int k = 0; k < 4 * d.Order.Length && !Over(d); k++)
        {
            if (++d.Turn >= d.Order.Length)
            {
                d.Turn = 0;
                foreach (var foe in d.F.Where(f => f.Foe && f.Hp > 0 && f.Awake).ToList())
                    Fight(d, foe, d.F.Where(Ours).ToList());
                Wake(d);
                if (Over(d)) break;
                d.Round++;
            }
            var now = d.Now;
            if (now.Hp <= 0 || now.Gone || !Playing(now)) continue;
            (d.Moves, d.Action, d.Bonus, now.Defending) = (Steps, true, true, false);
            if (now.Hero != null) break;
            Fight(d, now, d.F.Where(f => f.Foe && f.Hp > 0 && f.Awake).ToList());
        }
        return null;
    }

    /// A foe or a companion steps toward the nearest of the other side, and strikes when it reaches one.
    void Fight(Delve d, Fighter f, List<Fighter> them)
    {
        if (them.Count == 0 || f.Hp <= 0) return;
        bool Near(int x, int y) => them.Any(o => Dist(o, x, y) <= f.Reach && Clear(d, x, y, o.X, o.Y));
        if (!Near(f.X, f.Y))
        {
            var from = Reach(d, f.X, f.Y, f);
            if (from.Keys.Where(k => Near(k.Item1, k.Item2)).Cast<(int, int)?>().FirstOrDefault() is { } goal)
            {
                var path = PathTo(from, goal).Take(f.Foe ? FoeSteps : Steps).ToList();
                (f.X, f.Y) = path[^1];
                Event(d, new("move", f.Id, -1, path.Count, path.SelectMany(p => new[] { p.X, p.Y }).ToArray(), false, ""));
            }
        }
        if (them.Where(o => o.Hp > 0 && Dist(o, f.X, f.Y) <= f.Reach).MinBy(o => o.Hp) is { } on)
        {
            bool crit = Random.Shared.Next(12) == 0;
            Hit(d, f, on, Random.Shared.Next(f.Lo, f.Hi + 1) * (crit ? 2 : 1), crit, f.Attack);
        }
    }

    /// A character whose player is here to take their turns (a hired companion always is).
    bool Playing(Fighter f) => f.Hero is null || Sessions.Any(s => s.Away == f.Hero);

    /// Every foe down on the last floor ends it for those still in; it is over when none is.
    bool Over(Delve d)
    {
        var still = d.F.Where(f => f.Hero != null && f.Result == null).ToList();
        if (still.Count > 0 && d.Floor.Below is null && !d.F.Any(f => f.Foe && f.Hp > 0))
        {
            long share = d.Trip.Reward / still.Count;
            foreach (var f in still)
            {
                f.Hero!.Copper += share;
                f.Hero.Xp += 25L * d.Def.Level;
                Finish(d, f, d.Trip.Kind switch { "spar" => "Won", "work" => "Done", _ => "Cleared" }, d.Trip.Kind switch
                {
                    "spar" => $"You put {d.F.First(f => f.Foe).Name} on the ground: {25 * d.Def.Level} experience. {f.Hero.SparLeft} bouts left today.",
                    "work" => $"A good day's work: you are paid {Coins(share)}, and have {25 * d.Def.Level} experience; back to {World.Town(d.Trip.Town)!.Scene.Name}.",
                    _ => $"Every foe in {d.Def.Name} is down. The guild pays you {Coins(share)}, and you have {25 * d.Def.Level} experience; back to {World.Town(d.Trip.Town)!.Scene.Name}.",
                });
            }
        }
        return !d.F.Any(f => f.Hero != null && f.Result == null);
    }

    /// How it ended for one character: their last snapshot with the result, then the way on, to the town or to the list.
    void Finish(Delve d, Fighter f, string result, string next)
    {
        (f.Result, f.Next) = (result, next);
        var h = f.Hero!;
        h.Trip = null;
        if (h.Alive) (h.Hp, h.Mp, h.St, h.Note) = (Math.Max(1, f.Hp), f.Mp, f.Sp, null);
        foreach (var s in Sessions.Where(x => x.Away == h).ToList())
        {
            s.Send(new DelveMsg(Snap(d, f)));
            s.Away = null;
            if (h.Alive) Enter(s, h); else s.Send(CharactersOf(h.Owner!));
        }
    }

    /// A character lost: the list says where, and a grown child of theirs waits to be taken up.
    Hero Lose(Hero h, string where)
    {
        h.Alive = false;
        h.Note = $"Fell in {where}, on {DateText()}.";
        var heir = new Hero
        {
            Id = NextId(), First = World.HeirNames.Where(n => n != h.First).ElementAt((int)(h.Id % Math.Max(1, World.HeirNames.Length - 1))),
            Family = h.Family.Length > 0 ? h.Family : h.First + (h.Sex == 0 ? "sdottir" : "sson"), Race = h.Race, Sex = (int)(h.Id % 2), Class = h.Class,
            Answers = h.Answers, Made = Minute, Home = h.Home, HpMax = h.HpMax, MpMax = h.MpMax, StMax = h.StMax, Copper = h.Copper / 2 + 100,
            Alive = false, Note = $"Child of {h.Name}.",
        };
        (heir.Hp, heir.Mp, heir.St) = (heir.HpMax, heir.MpMax, heir.StMax);
        h.Stats.CopyTo(heir.Stats, 0);
        Settle(heir, h.Home);
        h.Owner!.Heirs.Add(heir);
        return heir;
    }

    // ---- the snapshot ----

    DelveInfo Snap(Delve d, Fighter me)
    {
        var (def, floor) = (d.Def, d.Floor);
        var now = d.Now;
        bool mine = now == me && me.Result == null;
        var eyes = d.F.Where(Ours).ToList();
        var lights = floor.Dark ? (floor.Lights ?? []).Concat(eyes.Where(f => f.Hero != null).Select(f => new DelveLightLine(f.X, f.Y, Carried, "torch", f.Id))).ToArray() : null;
        // In the dark: 'v' what the company sees now, by a torch it carries or one on the walls; 'r' what it saw before.
        var sight = lights is null ? null : floor.Map.Select((row, y) => new string(row.Select((_, x) =>
        {
            bool v = eyes.Any(e => Dist(e, x, y) <= 8 && Clear(d, e.X, e.Y, x, y)
                && lights.Any(l => Math.Max(Math.Abs(l.X - x), Math.Abs(l.Y - y)) <= l.R && Clear(d, l.X, l.Y, x, y)));
            d.Seen[x, y] |= v;
            return v ? 'v' : d.Seen[x, y] ? 'r' : ' ';
        }).ToArray())).ToArray();
        var fighters = d.F.Where(f => !f.Gone || f == me).Select(f => new DelveFighter(f.Id, f.Name, f.What,
            f == me ? "you" : f.Foe ? "foe" : f.Hero != null ? "party" : "friend", f.Level, f.X, f.Y, f.Hp, f.HpMax, f.Mp, f.MpMax, f.Sp, f.SpMax,
            f.Hp > 0, f.Awake || !f.Foe, f.Boss, false, 0,
            f.Captive ? "captive" : f.Hp > 0 ? (f.Awake || !f.Foe ? "" : "asleep") : f.Yields ? (f.Bound ? "bound" : "beaten") : "down", f.Family, f.Reach,
            Player: f.Hero != null, Away: f.Gone, Role: f.Role, Race: f.Race, Sex: f.Sex, Caster: f.MpMax > f.SpMax)).ToArray();
        var arts = ArtsOf(me).Select((a, k) => new DelveAction(k, a.Name, a.Source, 1, a.Mana, a.Stamina, a.Range, a.Bonus, !a.Heal && !a.Self,
            a.Heal && !a.Self, false, false, a.What, Why(d, me, a) is null, Why(d, me, a) ?? "", 0)).ToArray();
        var draughts = Draughts(me).ToList();
        var clock = ClockOf(d.Trip.Town);
        var stair = Stair(d);
        return new DelveInfo(Cap(def.Name), def.Rank, def.Level, "turns", "", floor.Map[0].Length, floor.Map.Length, floor.Map, d.ExitX, d.ExitY,
            d.Round, now.Id, mine, mine ? d.Moves : 0, mine && d.Action, mine && d.Bonus,
            Healing(draughts).Sum(x => x.Item.Count), d.F.Any(f => f.Boss && f.Hp <= 0), d.Order,
            fighters, arts, d.Events.ToArray(), d.Log.ToArray(), me.Result, me.Next, me.Id, d.Trip.Kind is "spar" or "work" ? d.Trip.Kind : "dungeon",
            Depth: d.Depth, Floors: Floors(def), DownX: stair.X, DownY: stair.Y,
            Loot: d.Loot is { } l ? [new DelveLootLine(1, l.X, l.Y, l.Kind, l.Name, l.Locked, false, "", true)] : [],
            ShortRest: mine && RestWhy(d, me, false) is null, LongRest: mine && RestWhy(d, me, true) is null,
            Leader: Leader(d)?.Id ?? -1, Following: me.Following, Edges: floor.Edges, NoRetreat: Engaged(d, me),
            Draughts: draughts.Select(x => new DelveDraught(x.Key, x.Item.Good, x.Item.Count, x.Good.Use == "Throw", x.Good.What,
                x.Good.Use == "Throw" ? $"Thrown up to {Throw} steps: {x.Good.Hurt} harm to whoever stands there." : x.Good.Hp > 0 ? $"Mends {x.Good.Hp} health." : $"Gives back {x.Good.Mp} mana.")).ToArray(),
            Dark: floor.Dark, Sight: sight, Lights: lights, Hour: (int)(clock.Hour % 24), Land: def.Land,
            Season: def.Land is null ? null : clock.Season.ToLowerInvariant(), Sky: def.Land is null ? null : clock.Sky);
    }
}
