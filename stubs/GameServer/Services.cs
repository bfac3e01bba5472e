// A stand-in for the game's server: the town's services, answered from what world.json and the stand-in hold.
// Trade, talk, deeds, the town's page, the guild's board, travel and the sheet's actions here; healers, teachers, rest,
// magic, the sheet, the clock's work, choices, calls for a healer, the world map and the party in Services.2.cs.
using Solreren.Protocol;

namespace Solreren.GameServer;

public sealed partial class Game
{
    static readonly string[] Ranks = ["None", "Iron", "Copper", "Bronze", "Silver", "Gold", "Opal", "Ruby", "Sapphire", "Diamond"];

    // The requests this part answers; away from the streets they are refused here. MakeChoice is shared with the away part.
    static readonly HashSet<Type> Mine = [typeof(TradeAsk), typeof(Trade), typeof(GearBuy), typeof(GearSell), typeof(TalkAsk),
        typeof(DeedsAsk), typeof(DoDeed), typeof(TownAsk), typeof(BoardAsk), typeof(FarAsk), typeof(TerrorsAsk), typeof(RosterAsk),
        typeof(HireAsk), typeof(Dismiss), typeof(HealAsk), typeof(HealBuy), typeof(HealCallAsk), typeof(LearnAsk), typeof(LearnBuy),
        typeof(TravelAsk), typeof(RouteAsk), typeof(RestAsk), typeof(SpendPoints), typeof(EquipItem), typeof(UnequipSlot),
        typeof(UseItem), typeof(CastMagic), typeof(LibrarySwap), typeof(LibraryMove), typeof(ChoicesAsk), typeof(WorldMapAsk),
        typeof(PartyInvite), typeof(PartyAnswer), typeof(PartyLeave)];

    // What the counters hold now: stock by stall and good, the smithies' shelves, what was signed where, who is hired by whom.
    readonly Dictionary<(int, string), int> _stock = new();
    Dictionary<int, List<GearLine>>? _shelves;
    readonly Dictionary<int, List<string>> _said = new();
    readonly Dictionary<long, Hero> _retained = new();

    partial void Services(Session s, Msg m, ref bool done)
    {
        if (s.Hero is not { } h)
        {
            if (Mine.Contains(m.GetType())) { s.Send(new Error("world", "You are not in a town.")); done = true; }
            return;
        }
        if (h.Resting && m is Move or Go) Rise(s, h, "You get up.");
        done = Serve(s, h, m);
    }

    bool Serve(Session s, Hero h, Msg m)
    {
        var scene = World.Town(h.Town)!.Scene;
        switch (m)
        {
            case TradeAsk t:
                if (Counter(s, h, t.BuildingId, b => b.Trades, "a stall or a shop") is { } tb) SendTrade(s, h, tb, null);
                break;
            case Trade t:
                if (Counter(s, h, t.BuildingId, b => b.Trades, "a stall or a shop") is { } db) { SendTrade(s, h, db, Deal(h, db, t.Good, t.Qty)); Sheet(s, h); }
                break;
            case GearBuy g:
                if (Counter(s, h, g.BuildingId, b => Shelf(b) != null, "a smithy") is { } gb) { SendTrade(s, h, gb, BuyGear(h, gb, g.OfferId)); Sheet(s, h); }
                break;
            case GearSell g:
                if (Counter(s, h, g.BuildingId, b => Shelf(b) != null, "a smithy") is { } sb) { SendTrade(s, h, sb, SellGear(h, sb, g.ItemId)); Sheet(s, h); }
                break;
            case TalkAsk t: Talk(s, h, t); break;
            case DeedsAsk d: Deeds(s, h, d.BuildingId, d.PersonId, null); break;
            case DoDeed d: Deed(s, h, d); break;
            case TownAsk: s.Send(new TownMsg(new TownInfo(scene.Id, scene.Name, scene.Facts, scene.News, Prices(scene)))); break;
            case BoardAsk b:
                if (Guild(s, h, b.BuildingId) is { } bb) s.Send(new BoardMsg(Board(h, bb)));
                break;
            case FarAsk f:
                if (Guild(s, h, f.BuildingId) is not { } fb) break;
                if (World.Quests.FirstOrDefault(q => q.Id == f.QuestId && q.Town != h.Town) is not { } fq || Road(h.Town, fq.Town) is not { } fr)
                { No(s, "There is no such work afield."); break; }
                var hall = World.Town(fq.Town)!.Scene;
                s.Send(new FarMsg(new FarInfo(fb.Id, fq.Id, fq.Title, hall.Name, hall.Realm, WaysTo(h, fq.Town), fq.Reward / 10, fq.Days,
                    fr.Ways.Min(w => w.Days), fq.Playable, false,
                    $"The hall of {hall.Name} keeps a tenth of the reward ({Coins(fq.Reward / 10)}); the work takes {fq.Days} days once you are there.")));
                break;
            case TerrorsAsk t:
                if (Guild(s, h, t.BuildingId) is not { } rb) break;
                var terrors = World.Terrors.Select(x =>
                {
                    // A hunt may reach one rank above your own: the guild sends its own with you.
                    string? locked = Array.IndexOf(Ranks, x.Rank) > Array.IndexOf(Ranks, h.Rank) + 1 ? $"{x.Rank} rank: beyond you yet." : null;
                    int days = x.Days + (x.Near == h.Town ? 0 : Road(h.Town, x.Near)?.Ways.Min(w => w.Days) ?? 0);
                    return new TerrorLine(x.Id, x.Name, x.Kind, x.Level, x.Rank, x.Where, days, x.Deeds, x.Bounty,
                        x.Bounty > 0 ? "Bounty " + Coins(x.Bounty) : "No bounty", x.AtSea, x.Bounty > 0, locked is null, locked);
                }).OrderBy(x => x.Days).ToArray();
                s.Send(new TerrorsMsg(new TerrorRoll(rb.Id, $"The guild's roll: {terrors.Length} terrors known to live, nearest first.", terrors)));
                break;
            case RosterAsk r:
                if (Guild(s, h, r.BuildingId) is { } ob) Roster(s, h, ob, r.QuestId, null);
                break;
            case HireAsk hi:
                if (Guild(s, h, hi.BuildingId) is not { } hb) break;
                var c = World.Companions.FirstOrDefault(x => x.Id == hi.Id && x.Town == h.Town);
                if (c is null || _retained.ContainsKey(c.Id)) { No(s, "They are not free to hire here."); break; }
                if (h.Copper < c.Wage) { No(s, $"Too little money: the first week's wage is {Coins(c.Wage)}, and you have {Coins(h.Copper)}."); break; }
                h.Copper -= c.Wage;
                _retained[c.Id] = h;
                h.Retainers.Add(new RetainerLine(c.Id, c.Name, c.Level, c.Class, 100, c.Wage, 7, "at the guild hall of " + scene.Name));
                Roster(s, h, hb, hi.QuestId, $"{c.Name} is your retainer now, for {Coins(c.Wage)} a week; the first week is paid.");
                Sheet(s, h);
                break;
            case Dismiss d:
                if (h.Retainers.RemoveAll(x => x.Id == d.Id) == 0) { No(s, "You have no such retainer."); break; }
                _retained.Remove(d.Id);
                Tell(s, h, $"{World.Companions.First(x => x.Id == d.Id).Name} leaves your service.");
                break;
            case HealAsk ha:
                if (Temple(s, h, ha.BuildingId) is { } tm) s.Send(new HealMsg(Healers(h, tm, null)));
                break;
            case HealBuy hy:
                if (Temple(s, h, hy.BuildingId) is not { } temple) break;
                var care = World.Healing.FirstOrDefault(x => x.Service == hy.Service);
                if ((care is null ? null : Care(h, care)) is not { Can: true } opt) { No(s, care is null ? "They offer no such care." : Care(h, care).Why!); break; }
                h.Copper -= opt.Price;
                if (care!.Restores == "hp") h.Hp = h.HpMax; else if (care.Restores == "mp") h.Mp = h.MpMax; else h.Wound = null;
                string cared = $"{opt.Label}: done, for {Coins(opt.Price)}.";
                s.Send(new HealMsg(Healers(h, temple, cared)));
                Sheet(s, h);   // the healers' pane says what was done: the log has it from there
                break;
            case HealCallAsk hc: Call(s, h, hc); break;
            case LearnAsk l:
                if (Teachers(s, h, l.BuildingId) is { } lb) s.Send(new LearnMsg(Lessons(h, lb, null)));
                break;
            case LearnBuy l: Learn(s, h, l); break;
            case TravelAsk ta:
                if (Departure(s, h, ta.BuildingId) is not { } db2) break;
                var places = World.Roads.Where(r => r.From == h.Town || r.To == h.Town)
                    .Select(r => (Road: r, To: World.Town(r.From == h.Town ? r.To : r.From)!.Scene))
                    .Where(x => string.IsNullOrWhiteSpace(ta.Filter) || x.To.Name.Contains(ta.Filter.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(x => new Destination(x.To.Id, x.To.Name, x.To.Kind, x.To.Realm, x.To.Population, x.Road.Ways.Min(w => w.Days), x.Road.Way,
                        x.Road.Warn, x.Road.Ways.Any(w => w.Weekdays?.Contains(Weekday) == true)))
                    .OrderBy(x => x.Days).ToArray();
                s.Send(new TravelMsg(new TravelInfo(db2.Id, scene.Name, "The roads out of town, nearest first: choose one for its ways, days and prices.", places, ta.Filter)));
                break;
            case RouteAsk ra:
                if (Departure(s, h, ra.BuildingId) is not { } db3) break;
                if (Road(h.Town, ra.To) is not { } road) { No(s, "There is no road there from here."); break; }
                var to = World.Town(ra.To)!.Scene;
                s.Send(new RouteMsg(new RouteInfo(db3.Id, to.Id, to.Name,
                    $"A {to.Kind.ToLowerInvariant()} of the {to.Realm}, {to.Population:N0} souls. {to.Facts.FirstOrDefault()}", WaysTo(h, to.Id), road.Warn)));
                break;
            case RestAsk { On: true }:
                if (!AtLodging(h)) { No(s, h.StayAt < 0 ? "You have no lodging: take a room at an inn first." : $"You can lie down only at your lodging, {h.Stay}: go there first."); break; }
                h.Resting = true;
                s.Send(new Resting(true, ToWhole(h)));
                Tell(s, h, "You lie down to rest.");
                break;
            case RestAsk: Rise(s, h, "You get up."); break;
            case SpendPoints p:
                if (p.Stat is < 0 or > 7 || p.Count < 1 || p.Count > h.FreePoints)
                { No(s, h.FreePoints == 0 ? "You have no free points to place." : "You cannot place that many."); break; }
                h.Stats[p.Stat] += p.Count;
                h.FreePoints -= p.Count;
                Tell(s, h, $"{World.StatNames[p.Stat]} rises to {h.Stats[p.Stat]}.");
                break;
            case EquipItem e: Wear(s, h, e.ItemId); break;
            case UnequipSlot u:
                if (u.Slot is < 0 or > 8 || h.Equipped[u.Slot] is not { } worn) { No(s, "You wear nothing there."); break; }
                h.Equipped[u.Slot] = null;
                h.Bag.Add(worn);
                Tell(s, h, $"You take off {worn.Name}.");
                break;
            case UseItem u:
                // A name no good has (the script's "Potions and remedies") takes the first thing that can be used.
                var item = h.Goods.Find(x => x.Good == u.Good || x.What == u.Good) ?? (GoodOf(u.Good) is null ? h.Goods.Find(x => x.Use != null) : null);
                if (item?.Use is null or "Throw" || GoodOf(item.Good) is not { } gd) { No(s, "You carry nothing like that to use."); break; }
                Carry(h, gd, -1);
                (h.Hp, h.Mp) = (Math.Min(h.HpMax, h.Hp + gd.Hp), Math.Min(h.MpMax, h.Mp + gd.Mp));
                if (gd.Cures) h.Wound = null;
                Tell(s, h, $"You use the {item.Good}: health {h.Hp}/{h.HpMax}, mana {h.Mp}/{h.MpMax}.");
                break;
            case CastMagic cm: Cast(s, h, cm); break;
            case LibrarySwap l:
                if (!AtLodging(h) || l.Index < 0 || l.Index >= h.Shelf.Count || h.Book is null)
                { No(s, AtLodging(h) ? "There is no such book on your shelf." : "Only at your lodging."); break; }
                (h.Book, h.Shelf[l.Index]) = (h.Shelf[l.Index], h.Book);
                Tell(s, h, $"You take {h.Book.Name} from the shelf, and set the other down.");
                break;
            case LibraryMove l:
                // To hand a spell is copied; to the shelf it is moved.
                var from = l.ToBook < 0 ? h.Shelf.FirstOrDefault(k => k.Spells.Contains(l.SpellId)) : h.Book;
                var into = l.ToBook < 0 ? h.Book : l.ToBook < h.Shelf.Count ? h.Shelf[l.ToBook] : null;
                if (!AtLodging(h) || from?.Spells.Contains(l.SpellId) != true || into is null || into.Spells.Contains(l.SpellId) || into.Spells.Count >= into.Capacity)
                { No(s, AtLodging(h) ? "That spell will not go there." : "Only at your lodging."); break; }
                into.Spells.Add(l.SpellId);
                if (l.ToBook >= 0) from.Spells.Remove(l.SpellId);
                Tell(s, h, $"{World.Spells.First(x => x.Id == l.SpellId).Name}: {(l.ToBook < 0 ? "copied into the book you carry" : "set down in " + into.Name)}.");
                break;
            case ChoicesAsk: s.Send(new ChoicesMsg(h.Pending.ToArray())); break;
            case MakeChoice mc when h.Answered.Contains(mc.ChoiceId) || h.Pending.Any(x => x.Id == mc.ChoiceId): Choose(s, h, mc); break;
            case WorldMapAsk w: s.Send(new WorldMapMsg(MapOf(h, w.Deep))); break;
            case PartyInvite pi: Invite(s, h, pi.Name ?? ""); break;
            case PartyAnswer pa: Join(s, h, pa.Yes); break;
            case PartyLeave: LeaveParty(s, h); break;
            default: return false;
        }
        return true;
    }

    void No(Session s, string text) => s.Send(new Error("refused", text));
    void Sheet(Session s, Hero h) => s.Send(new SheetMsg(SheetOf(h)));
    /// The changed sheet, and a line in the log.
    void Tell(Session s, Hero h, string text) { Sheet(s, h); s.Send(new Chat("", text, "system")); }
    static string Cap(string t) => t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t[1..];

    /// Standing at a building: there by Go, or walked up to it.
    static bool At(Hero h, Building b) => h.At == b.Id || h.At < 0 && MathF.Abs(h.X - b.X) < b.W / 2 + 8 && MathF.Abs(h.Z - b.Z) < b.D / 2 + 8;

    /// The building asked for, when it is in your town, serves this, and you stand at it; else the refusal is sent.
    Building? Counter(Session s, Hero h, int id, Func<Building, bool> serves, string what)
    {
        var b = World.Town(h.Town)!.Scene.Buildings.FirstOrDefault(x => x.Id == id);
        if (b != null && serves(b) && At(h, b)) return b;
        No(s, $"You are not at {what}: go there first (G for places).");
        return null;
    }

    Building? Guild(Session s, Hero h, int id) => Counter(s, h, id, b => b.Kind == "guild", "the Adventurers' Guild");
    Building? Temple(Session s, Hero h, int id) => Counter(s, h, id, b => b.Kind == "temple", "a temple");
    Building? Teachers(Session s, Hero h, int id) => Counter(s, h, id, b => b.Kind is "tower" or "temple", "a tower or a temple");
    Building? Departure(Session s, Hero h, int id) => Counter(s, h, id, b => b.Kind is "gate" or "dock" or "well", "the gates, the piers or the square");
    bool AtLodging(Hero h) => World.Town(h.Town)!.Scene.Buildings.FirstOrDefault(b => b.Id == h.StayAt) is { } b && At(h, b);

    // ---- trade ----

    int Stock(Building b, GoodDef g) => _stock.GetValueOrDefault((b.Id, g.Good), g.Stock);
    List<GearLine>? Shelf(Building b) => (_shelves ??= World.Shelves.ToDictionary(p => p.Key, p => p.Value.ToList())).GetValueOrDefault(b.Id);
    GoodDef? GoodOf(string name) => World.Stalls.Values.SelectMany(x => x).FirstOrDefault(g => g.Good == name || g.What == name);

    void SendTrade(Session s, Hero h, Building b, string? result)
    {
        var sheet = SheetOf(h);
        var keeper = World.Town(h.Town)!.Scene.People.FirstOrDefault(p => p.At == b.Id);
        var lines = World.Stalls.GetValueOrDefault(b.Id, []).Select(g => new TradeLine(g.Good, g.Unit, g.Buy, g.Sell, Stock(b, g),
            h.Goods.Find(x => x.Good == g.Good)?.Count ?? 0, g.Weight, g.What)).ToArray();
        var shelf = Shelf(b);
        // The shelf sells at a piece's worth and buys back at half of it.
        s.Send(new TradeMsg(new TradeInfo(b.Id, b.Name, keeper is null ? null : $"{keeper.Name} serves here, and buys back what the counter sells.",
            lines, h.Copper, Coins(h.Copper), sheet.Carried, sheet.Capacity, result,
            shelf?.Select(g => g with { Price = g.Value, CanWear = g.Level <= h.Level }).ToArray(),
            shelf is null ? null : h.Bag.Select(g => g with { Price = g.Value / 2 }).ToArray())));
    }

    /// Buys n, or sells -n: what happened, or why not.
    string Deal(Hero h, Building b, string good, int n)
    {
        var g = World.Stalls.GetValueOrDefault(b.Id, []).FirstOrDefault(x => x.Good == good);
        if (g is null || n == 0) return $"Nobody here deals in {good}.";
        int stock = Stock(b, g), have = h.Goods.Find(x => x.Good == good)?.Count ?? 0;
        if (n > 0 && stock == 0) return $"None in stock: the {good} are sold out.";
        if (n > stock) return $"They have only {stock} in stock.";
        if (n > 0 && h.Copper < (long)g.Buy * n) return $"Too little money: {n} × {good} cost {Coins(g.Buy * n)}, and you have {Coins(h.Copper)}.";
        if (n < 0 && g.Sell == 0) return $"They do not buy {good}.";
        if (n < 0 && have == 0) return $"You have no {good} to sell.";
        if (-n > have) return $"You have only {have} to sell.";
        h.Copper -= (long)(n > 0 ? g.Buy : g.Sell) * n;
        _stock[(b.Id, good)] = stock - n;
        Carry(h, g, n);
        return n > 0 ? $"You buy {n} × {good} for {Coins(g.Buy * n)}." : $"You sell {-n} × {good} for {Coins(g.Sell * -n)}.";
    }

    static void Carry(Hero h, GoodDef g, int n)
    {
        int i = h.Goods.FindIndex(x => x.Good == g.Good);
        int count = (i >= 0 ? h.Goods[i].Count : 0) + n;
        var line = new ItemLine(g.Good, g.Unit, count, count * g.Weight, g.Use, g.What);
        if (i < 0) h.Goods.Add(line);
        else if (count <= 0) h.Goods.RemoveAt(i);
        else h.Goods[i] = line;
    }

    string BuyGear(Hero h, Building b, int id)
    {
        var shelf = Shelf(b)!;
        if (shelf.Find(x => x.Id == id) is not { } g) return "That piece is no longer on the shelf.";
        if (h.Copper < g.Value) return $"Too little money: {g.Name} costs {Coins(g.Value)}, and you have {Coins(h.Copper)}.";
        h.Copper -= g.Value;
        shelf.Remove(g);
        h.Bag.Add(g);
        return $"You buy {g.Name} for {Coins(g.Value)}: it is in your bag (I).";
    }

    string SellGear(Hero h, Building b, int id)
    {
        if (h.Bag.Find(x => x.Id == id) is not { } g) return "You have no such piece in your bag.";
        h.Bag.Remove(g);
        Shelf(b)!.Add(g);
        h.Copper += g.Value / 2;
        return $"You sell {g.Name} for {Coins(g.Value / 2)}.";
    }

    void Wear(Session s, Hero h, int id)
    {
        var piece = h.Bag.Find(x => x.Id == id);
        if (piece is null || piece.Level > h.Level) { No(s, piece is null ? "You have no such piece in your bag." : $"You need level {piece.Level} to wear {piece.Name}."); return; }
        int slot = piece.Slot switch { "Weapon" => 0, "Shield" => 1, "Head" => 2, "Torso" => 3, "Hands" => 4, "Feet" => 5, "Neck" => 6, _ => h.Equipped[7] is null ? 7 : 8 };
        // A two-handed weapon takes the off hand too; a shield puts one down.
        var off = new List<int> { slot };
        if (piece.TwoHanded) off.Add(1);
        if (slot == 1 && h.Equipped[0]?.TwoHanded == true) off.Add(0);
        h.Bag.Remove(piece);
        foreach (int k in off)
            if (h.Equipped[k] is { } old) { h.Bag.Add(old); h.Equipped[k] = null; }
        h.Equipped[slot] = piece;
        Tell(s, h, $"You put on {piece.Name}.");
    }

    PriceLine[] Prices(SceneInfo scene) => scene.Buildings.SelectMany(b => World.Stalls.GetValueOrDefault(b.Id, []).Select(g => (b, g)))
        .Select(x => new PriceLine(x.g.Good, $"{Coins(x.g.Buy)} a {x.g.Unit}" + (Stock(x.b, x.g) == 0 ? ", sold out" : "")))
        .DistinctBy(p => p.Good).ToArray();

    // ---- talk and deeds ----

    void Talk(Session s, Hero h, TalkAsk t)
    {
        var npc = World.Town(h.Town)!.Scene.People.FirstOrDefault(p => p.Id == t.NpcId);
        if (npc is null) { No(s, "Nobody by that name is in this town."); return; }
        var words = World.Talk.GetValueOrDefault(npc.Id, new());
        var line = words.TryGetValue(t.Topic, out var said) ? new TalkLine(said.Replace("{you}", h.First), "say")
            : new TalkLine($"{npc.Name} has nothing to say about that.", "narrate");
        s.Send(new TalkMsg(new TalkInfo(npc.Id, npc.Name, npc.Title ?? "", World.TalkTopics.FirstOrDefault(x => x.Id == t.Topic)?.Label ?? t.Topic,
            [line], World.TalkTopics.Where(x => words.ContainsKey(x.Id)).ToArray(), words.GetValueOrDefault("mood", ""))));
    }

    /// The deeds of a building (person -1), or toward a person here, a townsperson or a player; note is what just happened.
    void Deeds(Session s, Hero h, int building, long person, string? note)
    {
        var scene = World.Town(h.Town)!.Scene;
        if (person >= 0)
        {
            string? name = scene.People.FirstOrDefault(p => p.Id == person)?.Name ?? Street().FirstOrDefault(o => o.Id == person && o.Town == h.Town)?.Name;
            if (name is null) { No(s, "They are not here."); return; }
            s.Send(new DeedsMsg(new DeedList(-1, person, "With " + name, note, DeedsFor(h, "person", -1))));
        }
        else if (scene.Buildings.FirstOrDefault(b => b.Id == building) is { } b)
            s.Send(new DeedsMsg(new DeedList(b.Id, -1, b.Name, note, DeedsFor(h, b.Kind, b.Id), _said.GetValueOrDefault(b.Id)?.ToArray())));
        else No(s, "There is no such place in this town.");
    }

    // A deed asking for words has no choices but an empty list: the client opens its field only on a deed with choices.
    DeedInfo[] DeedsFor(Hero h, string at, int b) => World.Deeds.Where(d => d.At == at).Select(d => new DeedInfo(d.Id,
        d.Label + (d.Price > 0 ? $"  ({Coins(d.Price)})" : ""), d.Text, WhyNot(h, d, null, b),
        d.Choices?.Select(c => new DeedChoice(c.Arg, c.Label, WhyNot(h, d, c, b), c.Text)).ToArray() ?? (d.Input is null ? null : []), d.Input)).ToArray();

    string? WhyNot(Hero h, DeedDef d, DeedChoiceDef? c, int b) =>
        d.Does == "room" && h.StayAt == b ? "You have a room here already."
        : h.Copper < (c?.Price ?? d.Price) ? $"Too little money: it costs {Coins(c?.Price ?? d.Price)}."
        : h.St < (c?.St ?? 0) ? $"Too tired: it takes {c!.St} stamina, and you have {h.St}."
        : c is { Hp: > 0 } && h.Hp <= c.Hp ? "Too hurt for that: rest, or see a healer." : null;

    void Deed(Session s, Hero h, DoDeed dd)
    {
        var scene = World.Town(h.Town)!.Scene;
        var d = World.Deeds.FirstOrDefault(x => x.Id == dd.Id);
        var b = scene.Buildings.FirstOrDefault(x => x.Id == dd.BuildingId);
        var other = Street().FirstOrDefault(o => o.Id == dd.PersonId && o.Town == h.Town && o != h);
        var npc = scene.People.FirstOrDefault(p => p.Id == dd.PersonId);
        var c = d?.Choices?.FirstOrDefault(x => x.Arg == dd.Arg);
        string words = dd.Arg is { } a ? (a.StartsWith("t:") ? a[2..] : a).Trim() : "";
        string? why = d is null || (d.At == "person" ? other is null && npc is null : b is null || b.Kind != d.At || !At(h, b)) ? "You cannot do that here."
            : d.Choices is { Length: > 0 } && c is null ? "Choose one of its choices."
            : d.Input is not null && words.Length < 3 ? "Write a few words first."
            : WhyNot(h, d, c, b?.Id ?? -1);
        if (why is not null) { No(s, why); return; }
        h.Copper -= c?.Price ?? d!.Price;
        string note;
        switch (d!.Does)
        {
            case "room":
                (h.Stay, h.StayAt) = (b!.Name, b.Id);
                note = $"You take a room at {b.Name} for the week: you can rest here (R), and keep your books.";
                break;
            case "train":
                (h.St, h.Hp, h.Xp) = (h.St - c!.St, h.Hp - c.Hp, h.Xp + c.Xp);
                note = $"You train {c.Label.ToLowerInvariant()}: {c.Xp} experience, for {c.St} stamina and {c.Hp} health.";
                break;
            case "sign":
                if (!_said.TryGetValue(b!.Id, out var signed)) _said[b.Id] = signed = [];
                signed.Add($"{h.Name}: {words}");
                note = $"You sign the petition, writing: “{words}” ({signed.Count} {(signed.Count == 1 ? "has" : "have")} signed).";
                break;
            default:   // a coin given
                if (other != null)
                {
                    other.Copper += c!.Price;
                    if (SessionOf(other) is { } os) Tell(os, other, $"{h.Name} gives you {Coins(c.Price)}.");
                }
                note = other != null ? $"You give {other.Name} {Coins(c!.Price)}." : $"{npc!.Name} takes the {Coins(c!.Price)} with a nod of thanks.";
                break;
        }
        Deeds(s, h, d.At == "person" ? -1 : b!.Id, d.At == "person" ? dd.PersonId : -1, note);
        Sheet(s, h);
    }

    // ---- the guild's board ----

    public RoadDef? Road(int a, int b) => World.Roads.FirstOrDefault(r => r.From == a && r.To == b || r.From == b && r.To == a);
    int Weekday => (int)(Minute / 1440 % 7);

    /// The ways from the hero's town to another, each with whether it can be taken today and why not.
    public WayLine[] WaysTo(Hero h, int to) => Road(h.Town, to)?.Ways.Select(w =>
    {
        string? why = w.Weekdays is { } days && !days.Contains(Weekday) ? $"No convoy today: it leaves on {string.Join(" and ", days.Select(d => Weekdays[d]))}."
            : h.Copper < w.Price ? $"Too little money: it costs {Coins(w.Price)}." : null;
        return new WayLine(w.Mode, w.Label, w.Days, w.Price, why is null, why, w.Weekdays is null ? -1 : 1);
    }).ToArray() ?? [];

    BoardInfo Board(Hero h, Building b)
    {
        var work = World.Work.Where(w => w.Town == h.Town).Select(w => new WorkLine(w.Id, w.Kind, w.Title, w.Text, w.Lo, w.Hi, Coins(w.Pay), w.With,
            h.Level >= w.Lo && h.Level <= w.Hi, h.Level < w.Lo ? $"For level {w.Lo} and up." : h.Level > w.Hi ? $"Beneath you: for levels {w.Lo}–{w.Hi}." : null)).ToArray();
        var quests = World.Quests.Where(q => q.Town == h.Town || Road(h.Town, q.Town) != null).Select(q => Offer(h, q)).ToArray();
        return new BoardInfo(b.Id, "Quest board", $"{quests.Count(q => !q.Far)} jobs posted here, {quests.Count(q => q.Far)} from other halls. Work of your rank, up to two levels above yours, can be taken.",
            h.Rank, quests, null, work, h.SparLeft > 0 ? null : "No more bouts today: the yard opens again at dawn.", h.SparLeft);
    }

    QuestOffer Offer(Hero h, QuestDef q)
    {
        int rank = Array.IndexOf(Ranks, q.Rank);
        bool far = q.Town != h.Town;
        var party = Free(q).Take(3).Select(c => $"{c.Name}, level {c.Level} {c.Class}").ToArray();
        string? locked = rank > Array.IndexOf(Ranks, h.Rank) ? $"{q.Rank} rank work: you are {h.Rank}." : h.Level + 2 < q.Level ? $"Needs level {q.Level - 2} or more." : null;
        return new QuestOffer(q.Id, q.Kind, q.Title, q.Text, q.Rank, rank, q.Level, q.Reward, Coins(q.Reward), World.Town(q.Town)!.Scene.Name,
            q.DaysLeft, q.Where, q.Days + (far ? Road(h.Town, q.Town)!.Ways.Min(w => w.Days) : 0),
            Math.Clamp(50 + 10 * (h.Level - q.Level) + 8 * party.Length, 5, 95), party, locked is null, locked, q.Playable, null, far);
    }

    /// The hall's own adventurers free for this work: not hired away, and of its level or near it.
    IEnumerable<CompanionDef> Free(QuestDef q) => World.Companions.Where(c => c.Town == q.Town && !_retained.ContainsKey(c.Id) && c.Level >= q.Level - 2);

    void Roster(Session s, Hero h, Building b, int questId, string? result)
    {
        if (World.Quests.FirstOrDefault(q => q.Id == questId) is not { } q) { No(s, "There is no such work on the board."); return; }
        var picked = Free(q).Take(Math.Max(0, 3 - h.Retainers.Count)).Select(c => c.Id).ToHashSet();
        var people = h.Retainers.Select(r => World.Companions.First(c => c.Id == r.Id))
            .Select(c => new CompanionLine(c.Id, c.Name, c.Level, c.Class, c.Role, c.Rank, 100, 0, null, true, true, c.Wage, ""))
            .Concat(World.Companions.Where(c => c.Town == q.Town && !_retained.ContainsKey(c.Id)).Select(c => new CompanionLine(c.Id, c.Name, c.Level,
                c.Class, c.Role, c.Rank, 100, c.Fee, c.Level < q.Level - 2 ? $"Level {c.Level}: too green for level {q.Level} work." : null,
                false, picked.Contains(c.Id), c.Wage, c.Bond!))).ToArray();
        s.Send(new RosterMsg(new RosterInfo(b.Id, q.Id, q.Title, World.Town(q.Town)!.Scene.Name, q.Town != h.Town, people, 3, h.Copper, q.Town == h.Town,
            "The guild's picks are marked; each asks a fee up front for this job. Hire one as your retainer for a weekly wage, and they go with you on every job.", result)));
    }
}
