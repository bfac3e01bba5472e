// A stand-in for the game's server: the town's services, continued. The world file's sections for them, what a
// character keeps of them, healers, teachers, rest and magic, the sheet, each minute's work, choices, calls for a healer, the world map, the party.
using System.IO.Compression;
using Solreren.Protocol;

namespace Solreren.GameServer;

public sealed partial class World
{
    public TopicChoice[] TalkTopics { get; set; } = [];
    public Dictionary<long, Dictionary<string, string>> Talk { get; set; } = new();   // by person: a line for each topic, and a mood
    public Dictionary<int, GoodDef[]> Stalls { get; set; } = new();                   // by building
    public Dictionary<int, GearLine[]> Shelves { get; set; } = new();                 // by smithy
    public DeedDef[] Deeds { get; set; } = [];
    public QuestDef[] Quests { get; set; } = [];
    public WorkDef[] Work { get; set; } = [];
    public TerrorDef[] Terrors { get; set; } = [];
    public CompanionDef[] Companions { get; set; } = [];
    public HealDef[] Healing { get; set; } = [];
    public SpellDef[] Spells { get; set; } = [];
    public BookDef Spellbook { get; set; } = new("", 0, 0);
    public FeatDef[] Feats { get; set; } = [];
    public RoadDef[] Roads { get; set; } = [];
    public MapDef WorldMap { get; set; } = new(new(), 0, [], []);
}

/// A good at a stall: Buy is what you pay, Sell what they pay you (0: they do not buy it); a usable one heals, restores or cures,
/// and one to Throw (in a fight) does Hurt.
public sealed record GoodDef(string Good, string Unit, int Buy, int Sell, int Stock, float Weight, string? Use = null, string? What = null,
    int Hp = 0, int Mp = 0, bool Cures = false, int Hurt = 0);

/// A deed at a kind of building, or toward a person ("person"); Does says what it does.
public sealed record DeedDef(string Id, string At, string Label, string Text, string Does, long Price = 0, string? Input = null, DeedChoiceDef[]? Choices = null);
public sealed record DeedChoiceDef(string Arg, string Label, string? Text = null, long Price = 0, int St = 0, int Hp = 0, int Xp = 0);

/// Work posted at a town's guild hall.
public sealed record QuestDef(int Id, int Town, string Kind, string Title, string Text, string Rank, int Level, long Reward, string Where,
    int Days, int DaysLeft, bool Playable = false);
/// A day's work, fought on the battle map of its Fight.
public sealed record WorkDef(int Id, int Town, string Kind, string Title, string Text, int Lo, int Hi, long Pay, string With, DungeonDef? Fight = null);
/// A terror, its haunt a number of days from the town it is near.
public sealed record TerrorDef(int Id, string Name, string Kind, int Level, string Rank, string Where, int Near, int Days, string Deeds,
    long Bounty, bool AtSea = false);
/// One of a guild hall's own adventurers: a fee up front for a job, a wage a week as a retainer.
public sealed record CompanionDef(long Id, string Name, int Town, int Level, string Class, string Role, string Rank, long Fee, long Wage, string? Bond = null);
/// A temple's care: it restores "hp", "mp" or a "wound", for a base price and a price a point.
public sealed record HealDef(string Service, string Label, string Detail, string Restores, long Base, long PerPoint = 0);
/// A spell, taught at the kinds of building in At: it heals, boosts (stats, armour, damage) for minutes, or moves you.
public sealed record SpellDef(int Id, string Name, string School, int Tier, string Kind, int Mana, string Effects, string Description,
    long Price, int Hours, string[] At, int Heal = 0, int[]? Boost = null, int Minutes = 0, bool Self = false, bool Moves = false);
public sealed record BookDef(string Name, int Capacity, long Price);
/// An ability a level-up may offer: to the classes named, or to anyone.
public sealed record FeatDef(string Name, string Rarity, string Role, string Description, string Detail, string Leans, string[]? Classes = null);
/// A road between two towns and its ways; a convoy goes only on its weekdays.
public sealed record RoadDef(int From, int To, string Way, string Warn, WayDef[] Ways);
public sealed record WayDef(string Mode, string Label, int Days, long Price, int[]? Weekdays = null);
/// The world's land, a letter a cell (Legend: the letter's index in the client's WorldMapWindow.Land), and the towns on it.
public sealed record MapDef(Dictionary<string, int> Legend, int Reach, MapTownDef[] Towns, string[] Rows);
public sealed record MapTownDef(int Town, int X, int Y, int Size, bool Port = false);

/// What a character keeps of the services.
public sealed partial class Hero
{
    public Tome? Book;                                          // the spellbook carried
    public readonly List<Tome> Shelf = [];                      // the others, at the lodging
    public readonly List<string> Feats = [];                    // abilities chosen at level-ups
    public readonly List<PendingChoiceInfo> Pending = [];
    public readonly HashSet<int> Answered = [];
    public readonly List<RetainerLine> Retainers = [];
    public readonly List<(SpellDef Spell, long Until)> Boons = [];
    public readonly HashSet<int> Seen = [];                     // towns stood in, for the world map
    public (long Fee, long Since)? Call;                        // a standing call for a healer
    public PartyGroup? Party;
    public bool Resting;
    public int SparLeft = 3;                                    // bouts left today in the guild's yard
}

public sealed class Tome(string name, int capacity)
{
    public readonly string Name = name;
    public readonly int Capacity = capacity;
    public readonly List<int> Spells = [];
}

public sealed class PartyGroup
{
    public readonly List<Hero> Members = [];
    public Hero Leader = null!;
}

public sealed partial class Game
{
    IEnumerable<Hero> Street() => Sessions.Select(x => x.Hero).OfType<Hero>();
    Session? SessionOf(Hero h) => Sessions.FirstOrDefault(x => x.Hero == h);

    partial void ServicesSheet(Hero h, ref CharacterSheet sheet)
    {
        h.Boons.RemoveAll(b => b.Until <= Minute);
        var boost = new int[10];
        foreach (var (sp, _) in h.Boons)
            for (int k = 0; k < 10; k++) boost[k] += sp.Boost![k];
        SpellDef Spell(int id) => World.Spells.First(x => x.Id == id);
        var sys = sheet.System;
        sheet = sheet with
        {
            Skills = [.. sheet.Skills, .. h.Feats],
            System = sys with
            {
                Abilities = [.. sys.Abilities, .. h.Feats.Select(n => World.Feats.First(f => f.Name == n))
                    .Select(f => new SkillLine(f.Name, 1, true, 0, f.Detail, f.Description, "Chosen at a level"))],
                Spells = h.Book?.Spells.Select(Spell).Select(x => new SpellLine(x.Name, x.School, x.Tier, x.Mana, x.Kind, x.Description, x.Id, x.Effects,
                    h.Mp >= x.Mana, h.Mp >= x.Mana ? null : "Too little mana.", x.Self, x.Moves)).ToArray() ?? [],
                Spellbook = h.Book?.Name,
                BookCapacity = h.Book?.Capacity ?? 0,
                Library = h.Shelf.Count == 0 ? null : h.Shelf.Select((k, i) => new LibraryBook(i, Cap(k.Name), k.Capacity,
                    k.Spells.Select(Spell).Select(x => new LibrarySpell(x.Id, x.Name, x.School, x.Tier, x.Kind)).ToArray())).ToArray(),
                LibraryWhere = $"Your shelf is in your room at {h.Stay}.",
                LibraryHere = AtLodging(h),
                Bag = sys.Bag.Select(g => g with { CanWear = g.Level <= h.Level }).ToArray(),
                Boosts = boost,
                Effects = h.Boons.Select(b => new ActiveLine(b.Spell.Name, b.Spell.Effects, (int)(b.Until - Minute), h.Name)).ToArray(),
                Resting = h.Resting,
                Choices = h.Pending.Count,
                Retainers = h.Retainers.ToArray(),
            },
        };
    }

    partial void ServicesTick()
    {
        bool calls = false;
        foreach (var s in Sessions.ToList())
        {
            if (s.Hero is not { } h) continue;
            h.Seen.Add(h.Town);
            if (Minute % 1440 == 6 * 60) h.SparLeft = 3;   // the yard opens at dawn
            Grow(s, h);
            if (h.Resting) Rest(s, h);
            if (h.Call != null && h.Hp >= h.HpMax && h.Wound is null) { h.Call = null; calls = true; }
        }
        if (Minute % 1440 == 0) Wages();
        if (calls || Minute % 10 == 0 && Street().Any(o => o.Call != null)) Calls();
    }

    void Rest(Session s, Hero h)
    {
        h.Hp = Math.Min(h.HpMax, h.Hp + Step(h.HpMax));
        h.Mp = Math.Min(h.MpMax, h.Mp + Step(h.MpMax));
        h.St = Math.Min(h.StMax, h.St + Step(h.StMax));
        if (ToWhole(h) == 0) { Rise(s, h, "You get up, rested and whole."); return; }
        s.Send(new Resting(true, ToWhole(h)));
        Sheet(s, h);
    }

    // A week's wage falls due every seventh day; a retainer not paid leaves.
    void Wages()
    {
        foreach (var h in _retained.Values.Distinct().ToList())
            for (int i = h.Retainers.Count - 1; i >= 0; i--)
            {
                var r = h.Retainers[i];
                if (r.NextPay > 1) { h.Retainers[i] = r with { NextPay = r.NextPay - 1 }; continue; }
                bool paid = h.Copper >= r.Wage;
                if (paid) { h.Copper -= r.Wage; h.Retainers[i] = r with { NextPay = 7 }; }
                else { h.Retainers.RemoveAt(i); _retained.Remove(r.Id); }
                if (SessionOf(h) is { } s) Tell(s, h, paid ? $"You pay {r.Name} a week's wage, {Coins(r.Wage)}." : $"{r.Name} leaves your service: you could not pay the week's wage.");
            }
    }

    // ---- healers and teachers ----

    static long Need(Hero h, HealDef x) => x.Restores switch { "hp" => h.HpMax - h.Hp, "mp" => h.MpMax - h.Mp, _ => h.Wound is null ? 0 : 1 };

    HealOption Care(Hero h, HealDef x)
    {
        long need = Need(h, x), price = x.Base + x.PerPoint * need;
        string? why = need == 0 ? x.Restores switch { "hp" => "You are whole.", "mp" => "Your mana is full.", _ => "You have no wound to cure." }
            : h.Copper < price ? $"Too little money: you have {Coins(h.Copper)}." : null;
        return new HealOption(x.Service, x.Label, x.Detail, price, why is null, why);
    }

    /// What the temple would ask to mend your hurts and your wound: a call for a healer offers half of it, or all.
    long HealersPrice(Hero h) => World.Healing.Where(x => x.Restores != "mp" && Need(h, x) > 0).Sum(x => x.Base + x.PerPoint * Need(h, x));

    HealInfo Healers(Hero h, Building b, string? result)
    {
        var priest = World.Town(h.Town)!.Scene.People.FirstOrDefault(p => p.At == b.Id);
        return new HealInfo(b.Id, "The healers of the " + b.Name, $"{priest?.Name ?? "The priests"} and the acolytes tend the sick here, for the temple's price.",
            World.Healing.Select(x => Care(h, x)).ToArray(), result);
    }

    string? Unteachable(Hero h, SpellDef x) =>
        h.Book?.Spells.Contains(x.Id) == true || h.Shelf.Any(k => k.Spells.Contains(x.Id)) ? "You know it already."
        : h.Book is null ? "You carry no spellbook to write it in: the Mage Tower sells one."
        : h.Book.Spells.Count >= h.Book.Capacity ? "The book you carry is full."
        : h.Copper < x.Price ? $"Too little money: it costs {Coins(x.Price)}." : null;

    // A second book waits on a shelf at your lodging.
    string? NoBook(Hero h) => h.Copper < World.Spellbook.Price ? $"Too little money: it costs {Coins(World.Spellbook.Price)}."
        : h.Book != null && h.StayAt < 0 ? "You carry a book already: take a room, to keep another on a shelf there." : null;

    LearnInfo Lessons(Hero h, Building b, string? result)
    {
        var book = World.Spellbook;
        bool tower = b.Kind == "tower";
        var spells = World.Spells.Where(x => x.At.Contains(b.Kind)).Select(x => (x, Why: Unteachable(h, x)))
            .Select(o => new LearnOption(o.x.Id, o.x.Name, o.x.School, o.x.Tier, o.x.Kind, o.x.Effects, o.x.Price, o.x.Hours, o.Why is null, o.Why)).ToArray();
        string note = (tower ? "The tower's scholars teach for coin, and sell the book that spells are written in." : "The temple teaches its prayers to any who will learn; they are written in a spellbook.")
            + (h.Book is null ? " You carry no spellbook yet." : $" You carry {h.Book.Name} ({h.Book.Spells.Count} of {h.Book.Capacity} spells).");
        return new LearnInfo(b.Id, b.Name, note, spells, tower ? $"{Cap(book.Name)}: holds {book.Capacity} spells" : null, book.Price,
            tower && NoBook(h) is null, null, result);
    }

    void Learn(Session s, Hero h, LearnBuy l)
    {
        if (Teachers(s, h, l.BuildingId) is not { } b) return;
        var spell = World.Spells.FirstOrDefault(x => x.Id == l.SpellId && x.At.Contains(b.Kind));
        string? no = l.SpellId < 0 ? (b.Kind == "tower" ? NoBook(h) : "Books are sold at the Mage Tower.")
            : spell is null ? "Nobody here teaches that." : Unteachable(h, spell);
        if (no != null) { No(s, no); return; }
        string said;
        if (spell is null)
        {
            var bk = World.Spellbook;
            h.Copper -= bk.Price;
            var book = new Tome(bk.Name, bk.Capacity);
            if (h.Book is null) h.Book = book; else h.Shelf.Add(book);
            said = h.Book == book ? $"You buy {bk.Name}: the spells you learn are written in it (C, Spells)." : $"You buy {bk.Name}; it waits on your shelf at {h.Stay}.";
        }
        else
        {
            h.Copper -= spell.Price;
            h.Book!.Spells.Add(spell.Id);
            said = $"You learn {spell.Name}, for {Coins(spell.Price)}: it is in your spellbook (C, Spells).";
        }
        s.Send(new LearnMsg(Lessons(h, b, said)));
        Sheet(s, h);   // the teachers' pane says what was bought: the log has it from there
    }

    // ---- rest and magic ----

    static int Step(int max) => Math.Max(1, (max + 29) / 30);   // a thirtieth each game minute: whole in half an hour
    static int Left(int v, int max) => (max - v + Step(max) - 1) / Step(max);
    static int ToWhole(Hero h) => Math.Max(Left(h.Hp, h.HpMax), Math.Max(Left(h.Mp, h.MpMax), Left(h.St, h.StMax)));

    void Rise(Session s, Hero h, string text)
    {
        h.Resting = false;
        s.Send(new Resting(false, 0));
        Tell(s, h, text);
    }

    void Cast(Session s, Hero h, CastMagic c)
    {
        var sp = World.Spells.FirstOrDefault(x => x.Id == c.Id);
        if (c.Source != 0 || sp is null || h.Book?.Spells.Contains(sp.Id) != true) { No(s, "You have no such spell in the book you carry."); return; }
        if (h.Mp < sp.Mana) { No(s, $"Too little mana: {sp.Name} takes {sp.Mana}, and you have {h.Mp}."); return; }
        var scene = World.Town(h.Town)!.Scene;
        if (sp.Moves)
        {
            if (scene.Buildings.FirstOrDefault(b => b.Id == c.Place) is not { } to) { No(s, "Choose a place in this town to step to."); return; }
            h.Mp -= sp.Mana;
            (h.X, h.Z) = Door(to);
            (h.At, h.Moving) = (to.Id, false);
            s.Send(new Place(h.X, h.Z, h.At));
            SendTown(h.Town, PresenceOf(h.Town));
            Tell(s, h, $"{sp.Name}: one step, and you stand at {to.Name}.");
            return;
        }
        var other = c.Target == "player" ? Street().FirstOrDefault(o => o.Id == c.TargetId && o.Town == h.Town) : null;
        var npc = c.Target == "npc" ? scene.People.FirstOrDefault(p => p.Id == c.TargetId) : null;
        if (c.Target != "self" && (sp.Self || other is null && npc is null)) { No(s, sp.Self ? $"{sp.Name} falls only on you." : "They are not here to cast on."); return; }
        h.Mp -= sp.Mana;
        var on = other ?? h;
        if (sp.Boost != null) { h.Boons.RemoveAll(x => x.Spell == sp); h.Boons.Add((sp, Minute + sp.Minutes)); }
        int was = on.Hp;
        if (npc is null) on.Hp = Math.Min(on.HpMax, on.Hp + sp.Heal);
        string said = npc != null ? $"You cast {sp.Name} on {npc.Name}, who looks the better for it."
            : sp.Heal > 0 ? $"You cast {sp.Name}{(on == h ? "" : " on " + on.Name)}: {on.Hp - was} health, {on.Hp}/{on.HpMax} now."
            : $"You cast {sp.Name}: {sp.Effects}.";
        if (other != null && other != h)
        {
            // Healing a call for a healer answers it, and its fee is paid.
            string paid = "";
            if (other.Call is { } call)
            {
                long fee = Math.Min(call.Fee, other.Copper);
                (other.Copper, h.Copper, other.Call) = (other.Copper - fee, h.Copper + fee, null);
                if (fee > 0) { paid = $" You pay them the {Coins(fee)} you offered."; said += $" {other.Name} pays you {Coins(fee)}."; }
            }
            if (SessionOf(other) is { } os) Tell(os, other, $"{h.Name} casts {sp.Name} on you: health {other.Hp}/{other.HpMax}.{paid}");
            Calls();
        }
        Tell(s, h, said);
    }

    // ---- levels and their choices ----

    /// A level for each step of experience reached, with points to place and a choice of ability, told at once.
    void Grow(Session s, Hero h)
    {
        if (h.Xp < 100L * h.Level * h.Level) return;
        var cl = World.Class(h.Class).Name;
        while (h.Xp >= 100L * h.Level * h.Level)
        {
            h.Level++;
            h.FreePoints += 3;
            (h.HpMax, h.MpMax, h.StMax) = (h.HpMax + 4, h.MpMax + 2, h.StMax + 3);
            var options = World.Feats.Where(f => (f.Classes is null || f.Classes.Contains(cl)) && !h.Feats.Contains(f.Name)
                    && !h.Pending.Any(p => p.Options.Any(o => o.Name == f.Name)))
                .OrderBy(f => f.Classes is null).Take(3)
                .Select(f => new ChoiceOption(Array.IndexOf(World.Feats, f), f.Name, f.Rarity, f.Role, f.Description, f.Detail, f.Leans)).ToArray();
            if (options.Length > 0)
                h.Pending.Add(new PendingChoiceInfo((int)NextId(), "level", 0, h.Level, $"Level {h.Level}: choose an ability",
                    $"You have reached level {h.Level}. The System offers you one of these; the others pass you by.", options));
        }
        s.Send(new ChoicesMsg(h.Pending.ToArray()));
        Tell(s, h, $"You reach level {h.Level}: three points to place (C), and a choice waits (K).");
    }

    void Choose(Session s, Hero h, MakeChoice c)
    {
        var p = h.Pending.Find(x => x.Id == c.ChoiceId);
        var o = p?.Options.FirstOrDefault(x => x.Id == c.OptionId);
        if (p is null || o is null) { s.Send(new Error("choice", p is null ? "That choice is answered already." : "That is not one of its options.")); return; }
        h.Pending.Remove(p);
        h.Answered.Add(p.Id);
        h.Feats.Add(o.Name);
        s.Send(new ChoicesMsg(h.Pending.ToArray(), $"You learn {o.Name}: {o.Detail}."));
        Sheet(s, h);
    }

    // ---- calls for a healer ----

    void Call(Session s, Hero h, HealCallAsk c)
    {
        // Asked with -1: the fees to offer, none, half the healers' price, or all of it.
        if (!c.On && c.Fee < 0) { long p = HealersPrice(h); s.Send(CallsFor(h) with { Fees = [0, p / 2, p] }); return; }
        if (c.On && h.Hp >= h.HpMax && h.Wound is null) { No(s, "You are whole: there is nothing for a healer to do."); return; }
        if (c.On && c.Fee > h.Copper) { No(s, $"Too little money: you have {Coins(h.Copper)} to offer."); return; }
        h.Call = c.On ? (Math.Max(0, c.Fee), Minute) : null;
        s.Send(new Chat("", c.On ? "You call for a healer: the players in town hear you, and your party wherever they are." : "You stop calling for a healer.", "system"));
        Calls();
    }

    HealCallLine CallOf(Hero o, Hero me) => new(o.Id, o.Name, o.Hp * 100 / Math.Max(1, o.HpMax), o.Wound!, o.Call!.Value.Fee,
        World.Town(o.Town)!.Scene.Name, o.Town == me.Town, o.Party != null && o.Party == me.Party, (int)(Minute - o.Call.Value.Since));

    /// The calls one player hears, those in their town and their party's, and their own.
    HealCallsMsg CallsFor(Hero me) => new(Street().Where(o => o.Call != null && o != me && (o.Town == me.Town || o.Party != null && o.Party == me.Party))
        .Select(o => CallOf(o, me)).ToArray(), me.Call is null ? null : CallOf(me, me));

    void Calls() { foreach (var x in Sessions) if (x.Hero is { } o) x.Send(CallsFor(o)); }

    // ---- the world map ----

    /// The world as a character knows it: the land about the towns it has stood in, the towns it has heard of, where it is.
    public WorldMapInfo MapOf(Hero h, bool deep)
    {
        var map = World.WorldMap;
        int w = map.Rows[0].Length, hh = map.Rows.Length, r2 = map.Reach * map.Reach;
        h.Seen.Add(h.Home);
        h.Seen.Add(h.Town);
        var seen = map.Towns.Where(t => h.Seen.Contains(t.Town)).ToList();
        var cells = new byte[w * hh];
        for (int y = 0; y < hh; y++)
            for (int x = 0; x < w; x++)
                if (seen.Any(t => (t.X - x) * (t.X - x) + (t.Y - y) * (t.Y - y) <= r2)) cells[y * w + x] = (byte)(map.Legend[map.Rows[y][x].ToString()] + 1);
        int known = cells.Count(c => c != 0);
        using var packed = new MemoryStream();
        using (var gz = new GZipStream(packed, CompressionLevel.Optimal)) gz.Write(deep ? new byte[w * hh] : cells);
        var here = map.Towns.FirstOrDefault(t => t.Town == h.Town);
        var town = World.Town(h.Town)!;
        return new WorldMapInfo(w, hh, 1, deep, Convert.ToBase64String(packed.ToArray()),
            deep ? [] : map.Towns.Select(t => new MapTown(World.Town(t.Town)!.Scene.Name, t.X, t.Y, t.Size, t.Port, "", !h.Seen.Contains(t.Town))).ToArray(), [],
            deep || here is null ? -1 : here.X, deep || here is null ? -1 : here.Y, $"{town.Scene.Name}, in {town.Land}", known, w * hh, 0, w * hh, [],
            deep ? null : $"You know the land a few days about {(seen.Count == 1 ? "the town" : $"the {seen.Count} towns")} you have stood in; the others you know by name.");
    }

    // ---- the party ----

    PartyMsg PartyFor(Hero me) => me.Party is { } p
        ? new(p.Members.Select(x => new PartyMember(x.Id, x.Name, x.Level, World.Class(x.Class).Name, x.Town == me.Town && SessionOf(x) != null)).ToArray(), p.Leader.Id)
        : new([], 0);

    /// Each member of a character's party who is signed in gets the party box as it now stands.
    void PartyTold(Hero? h)
    {
        foreach (var x in h?.Party?.Members ?? [])
            foreach (var xs in Sessions.Where(o => o.Hero == x || o.Away == x)) xs.Send(PartyFor(x));
    }

    readonly Dictionary<Hero, Hero> _invites = new();   // who was asked, and by whom

    void Invite(Session s, Hero h, string name)
    {
        var other = Street().FirstOrDefault(o => o.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase) || o.First.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        string? no = other is null ? $"Nobody called {name.Trim()} is in the world's towns now." : other == h ? "You cannot ask yourself."
            : h.Party is { } p && p.Leader != h ? "Only your party's leader asks others in." : other.Party != null ? $"{other.Name} is in a party already." : null;
        if (no != null) { No(s, no); return; }
        _invites[other!] = h;
        SessionOf(other!)!.Send(PartyFor(other!) with { InviteFrom = h.Name });
        s.Send(new Chat("", $"You ask {other!.Name} into your party.", "system"));
    }

    void Join(Session s, Hero h, bool yes)
    {
        if (!_invites.Remove(h, out var from)) { No(s, "Nobody has asked you into a party."); return; }
        if (!yes || SessionOf(from) is null || from.Party is { } fp && fp.Leader != from)
        {
            s.Send(PartyFor(h));
            SessionOf(from)?.Send(new Chat("", $"{h.Name} does not join your party.", "system"));
            return;
        }
        var party = from.Party ??= new PartyGroup { Leader = from, Members = { from } };
        party.Members.Add(h);
        h.Party = party;
        foreach (var x in party.Members)
            if (SessionOf(x) is { } xs) { xs.Send(PartyFor(x)); xs.Send(new Chat("", $"{h.Name} joins {from.Name}'s party.", "system")); }
    }

    void LeaveParty(Session s, Hero h)
    {
        if (h.Party is not { } p) { No(s, "You are in no party."); return; }
        p.Members.Remove(h);
        h.Party = null;
        s.Send(PartyFor(h));
        // One left alone is no party; a leader who goes hands it to the next.
        if (p.Members.Count == 1) p.Members[0].Party = null;
        else if (p.Leader == h) p.Leader = p.Members[0];
        foreach (var x in p.Members)
            if (SessionOf(x) is { } xs) { xs.Send(PartyFor(x)); xs.Send(new Chat("", $"{h.Name} leaves the party.", "system")); }
    }
}
