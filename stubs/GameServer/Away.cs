// A stand-in for the game's server: away from the streets. Journeys, the board's work, the dungeon's door, and coming back.
using Solreren.Protocol;

namespace Solreren.GameServer;

/// <summary>One going away, shared by the company that went: a journey, a job, a dungeon's door, a delve or a bout.</summary>
public sealed class Trip
{
    public string Kind = "quest", Quest = "", Text = "", Phase = "", Where = "", Won = "", Lost = "";
    public int Days, Ticks, Town, Odds = 100;   // Town: where it ends
    public long Reward, Start;
    public readonly List<Hero> Who = [];
    public List<CompanionDef> Hired = [];
    public readonly List<string> Story = [];
    public PerilDef? Peril;
    public PendingChoiceInfo? Offer;
    public DungeonDef? Dungeon;
    public Delve? Delve;
}

public sealed partial class Hero
{
    public Trip? Trip;          // where it is while away; null on the streets
    public Account? Owner;      // whose list it is on, for its heir
}

public sealed partial class Session
{
    public Hero? Away;          // the character away that this connection watches
}

public sealed partial class World
{
    public PerilDef[] Perils { get; set; } = [];
}

/// A question on the road: each option may cost coin or days, and rolls on a stat ("" for none) for how it turns out.
public sealed record PerilDef(string Title, string Text, PerilOption[] Options);
public sealed record PerilOption(string Name, string Description, string Good, string Bad = "", string Stat = "", long Cost = 0, int Days = 0, int Hurt = 0);

public sealed partial class Game
{
    const int DaySeconds = 3;   // a day away passes in three real seconds
    readonly List<Trip> _trips = [];

    partial void Away(Session s, Msg m, ref bool done)
    {
        if (m is Quit) { Quitting(s); return; }   // the core sends the list, where the note says where it is
        done = true;
        switch (m)
        {
            case Play p when s.Account!.Heroes.Find(x => x.Id == p.CharacterId) is { Trip: not null } h:
                Leave(s);
                s.Away = h;
                // Back in a fight that waited for its players: the turns go on.
                if (h.Trip.Delve is { } d && !Playing(d.Now)) { Next(d); Moved(d); }
                else Show(s, h);
                break;
            case WorldMapAsk w when s.Away is { } h: s.Send(new WorldMapMsg(MapOf(h, w.Deep))); break;
            case MakeChoice c when s.Away?.Trip is { Offer: { } o } t && o.Id == c.ChoiceId: Resolve(s, t, c.OptionId); break;
            case SetOutTo or TakeQuest or TakeFar or TerrorHunt or WorkTake or DelveTake or SparAsk when s.Hero is null:
                s.Send(new Error("world", "You are not in a town."));
                break;
            case SetOutTo o: SetOut(s, s.Hero!, o); break;
            case TakeQuest or TakeFar or TerrorHunt or WorkTake or DelveTake or SparAsk: Job(s, s.Hero!, m); break;
            case DelveEnter when s.Away?.Trip is { Kind: "door" } t: Begin(t); break;
            case DelveEnter: s.Send(new Error("delve", "You are at no dungeon's mouth.")); break;
            case DelveAsk or DelveMove or DelveDo: Delving(s, m); break;
            default: done = false; break;
        }
    }

    void SetOut(Session s, Hero h, SetOutTo o)
    {
        if (Departure(s, h, o.BuildingId) is null) return;
        if (WaysTo(h, o.To).FirstOrDefault(w => w.Mode == o.Mode) is not { Can: true } way)
        { No(s, WaysTo(h, o.To).FirstOrDefault(w => w.Mode == o.Mode)?.Why ?? "There is no such way from here."); return; }
        var to = World.Town(o.To)!.Scene;
        var t = Depart(h, new Trip { Kind = "journey", Quest = "The road to " + to.Name, Text = $"{way.Label}. Beware: {Road(h.Town, o.To)!.Warn}.",
            Phase = "On the road", Where = "the road to " + to.Name, Days = way.Days, Town = to.Id }, way.Price);
        t.Story.Add($"You set out from {World.Town(h.Town)!.Scene.Name}: {way.Label.ToLowerInvariant()}, {(way.Price > 0 ? Coins(way.Price) + " paid" : "for nothing but shoe leather")}.");
        _trips.Add(t);
        Shout(t);
    }

    /// The guild's board: work to be away for, a dungeon's door, or a bout in the yard.
    void Job(Session s, Hero h, Msg m)
    {
        int b = m switch { TakeQuest x => x.BuildingId, TakeFar x => x.BuildingId, TerrorHunt x => x.BuildingId, WorkTake x => x.BuildingId, DelveTake x => x.BuildingId, _ => ((SparAsk)m).BuildingId };
        if (Guild(s, h, b) is null) return;
        string home = World.Town(h.Town)!.Scene.Name;
        Trip t;
        switch (m)
        {
            case TakeQuest or TakeFar or DelveTake:
            {
                var (id, picks) = m switch { TakeQuest x => (x.QuestId, x.Companions), TakeFar x => (x.QuestId, x.Companions), _ => (((DelveTake)m).QuestId, ((DelveTake)m).Companions) };
                if (World.Quests.FirstOrDefault(x => x.Id == id) is not { } q) { No(s, "There is no such work on the board."); return; }
                var offer = Offer(h, q);
                var dungeon = World.Dungeons.FirstOrDefault(d => d.Quest == q.Id);
                var way = m is TakeFar f ? WaysTo(h, q.Town).FirstOrDefault(w => w.Mode == f.Mode) : null;
                string? no = !offer.CanTake ? offer.Locked : m is DelveTake && (dungeon is null || q.Town != h.Town) ? "That work is not one you can go down into from here."
                    : m is TakeFar && way is not { Can: true } ? way?.Why ?? "There is no such way there." : null;
                if (no != null || Hire(s, h, picks) is not { } hired) { if (no != null) No(s, no); return; }
                var hall = World.Town(q.Town)!.Scene.Name;
                t = new Trip { Quest = q.Title, Text = q.Text, Phase = "Away at " + q.Where, Where = q.Where, Days = offer.Days, Town = h.Town, Hired = hired,
                    Odds = Math.Clamp(offer.Odds + 8 * (hired.Count - offer.Party.Length), 5, 95), Reward = q.Reward,
                    Won = $"{q.Title}: done, and done well. You are paid {{0}}.", Lost = $"{q.Title}: it went badly. You come back hurt, with {{0}} for your trouble." };
                if (m is TakeFar tf)
                {
                    (t.Days, t.Reward) = (way!.Days + q.Days + (tf.Stay ? 0 : Road(h.Town, q.Town)!.Ways.Min(w => w.Days)), q.Reward - q.Reward / 10);
                    (t.Town, t.Text) = (tf.Stay ? q.Town : h.Town, $"{q.Text} {way.Label}, and {q.Days} days' work for the hall of {hall}.");
                    t.Won = $"{q.Title}: done for the hall of {hall}. You are paid {{0}}, its tenth kept.";
                }
                if (dungeon != null && m is DelveTake)
                    (t.Kind, t.Dungeon, t.Phase, t.Text, t.Days) = ("door", dungeon, "At the mouth of " + dungeon.Name, dungeon.About, 0);
                t = Depart(h, t, way?.Price ?? 0);
                t.Story.Add(dungeon != null && m is DelveTake ? $"You stand at the mouth of {dungeon.Name}. Go in when you are ready."
                    : $"You set out from {home} for {q.Where}; the guild puts your chances at {t.Odds} in a hundred.");
                break;
            }
            case TerrorHunt th:
            {
                if (World.Terrors.FirstOrDefault(x => x.Id == th.TerrorId) is not { } x) { No(s, "The guild's roll has no such terror."); return; }
                if (Array.IndexOf(Ranks, x.Rank) > Array.IndexOf(Ranks, h.Rank) + 1) { No(s, $"{x.Rank} rank: beyond you yet."); return; }
                t = Depart(h, new Trip { Quest = "The hunt for " + x.Name, Text = x.Deeds, Phase = "On the hunt", Where = x.Where, Town = h.Town, Reward = x.Bounty,
                    Days = x.Days + (x.Near == h.Town ? 0 : Road(h.Town, x.Near)?.Ways.Min(w => w.Days) ?? 0), Odds = Math.Clamp(60 + 8 * (h.Level - x.Level), 5, 95),
                    Won = $"{x.Name} is dead by your hand. The guild pays the bounty: {{0}}.", Lost = $"{x.Name} got away from you, and left its mark on you; {{0}} for the tracking." });
                t.Story.Add($"You go after {x.Name}, a {x.Kind.ToLowerInvariant()} of level {x.Level}, in {x.Where}.");
                break;
            }
            case WorkTake wt:
            {
                var w = World.Work.FirstOrDefault(x => x.Id == wt.WorkId && x.Town == h.Town);
                if (w is null || h.Level < w.Lo || h.Level > w.Hi) { No(s, w is null ? "There is no such work here." : $"That work is for levels {w.Lo}–{w.Hi}."); return; }
                // Done now, on the battle map.
                t = Depart(h, new Trip { Kind = "work", Quest = w.Title, Text = w.Text, Town = h.Town, Reward = w.Pay, Dungeon = w.Fight });
                Begin(t);
                return;
            }
            default:
            {
                if (h.SparLeft <= 0) { No(s, "No more bouts today: the yard opens again at dawn."); return; }
                h.SparLeft--;
                t = Depart(h, new Trip { Kind = "spar", Quest = "A bout in the guild's yard", Town = h.Town, Dungeon = World.Yard }, 0, alone: true);
                Begin(t);
                return;
            }
        }
        if (t.Kind != "door") _trips.Add(t);
        Shout(t);
    }

    /// The companions picked for a job, their fees paid up front (a retainer's wage is paid by the week); null when the purse is short.
    List<CompanionDef>? Hire(Session s, Hero h, long[]? picks)
    {
        var hired = (picks ?? []).Select(id => World.Companions.FirstOrDefault(c => c.Id == id)).OfType<CompanionDef>()
            .Where(c => h.Retainers.Any(r => r.Id == c.Id) || !_retained.ContainsKey(c.Id)).Take(3).ToList();
        long fees = hired.Where(c => !h.Retainers.Any(r => r.Id == c.Id)).Sum(c => c.Fee);
        if (fees > h.Copper) { No(s, $"Too little money: their fees come to {Coins(fees)}, and you have {Coins(h.Copper)}."); return null; }
        h.Copper -= fees;
        return hired;
    }

    /// Takes the hero off the streets, with the members of the party it leads who are in town and can pay the fare.
    Trip Depart(Hero h, Trip t, long fare = 0, bool alone = false)
    {
        t.Who.Add(h);
        if (!alone && h.Party is { } p && p.Leader == h)
            t.Who.AddRange(p.Members.Where(x => x != h && x.Town == h.Town && SessionOf(x) != null && x.Copper >= fare));
        t.Start = Minute;
        foreach (var x in t.Who)
        {
            var xs = SessionOf(x)!;
            (x.Trip, x.Owner, x.Copper, x.Resting) = (t, xs.Account, x.Copper - fare, false);
            Leave(xs);
            xs.Away = x;
        }
        return t;
    }

    /// A connection that quits or drops: a fight passes over the character it played, and the rest of that
    /// character's party see the party as it now stands.
    void Quitting(Session s)
    {
        var h = s.Away ?? s.Hero;
        s.Away = null;
        Leave(s);
        if (h?.Trip?.Delve is { } d && d.Now.Hero == h) { Next(d); Moved(d); }
        PartyTold(h);
    }

    /// Where a character away stands, as its screen shows it: the road or the job, or the dungeon it is in.
    void Show(Session s, Hero h)
    {
        var t = h.Trip!;
        if (t.Delve is { } d) { s.Send(new DelveMsg(Snap(d, d.F.First(f => f.Hero == h)))); return; }
        int days = t.Ticks / DaySeconds;
        s.Send(new AwayMsg(new AwayInfo(h.Id, h.Name, t.Quest, t.Text, t.Phase, t.Days == 0 ? 0 : Math.Min(1f, t.Ticks / (float)(t.Days * DaySeconds)),
            Math.Max(0, t.Days - days), DateAt(t.Start + days * 1440L),
            [.. t.Who.Where(x => x != h).Select(x => $"{x.Name}, level {x.Level} {World.Class(x.Class).Name}"), .. t.Hired.Select(c => $"{c.Name}, level {c.Level} {c.Class}")],
            t.Story.ToArray(), false, t.Kind == "door" ? "Nothing moves on until you go in." : $"A day away passes in {DaySeconds} seconds here.", t.Kind, t.Offer)));
    }

    /// Every watcher of the company sees the trip as it stands now, and the characters list says where they are.
    void Shout(Trip t)
    {
        int left = t.Days - t.Ticks / DaySeconds;
        foreach (var h in t.Who)
        {
            h.Note = t.Kind switch
            {
                "journey" => $"On the road to {World.Town(t.Town)!.Scene.Name}, {left} day{(left == 1 ? "" : "s")} to go.",
                "door" => $"At the mouth of {t.Dungeon!.Name}.",
                "quest" => $"Away at {t.Where}, back in {left} day{(left == 1 ? "" : "s")}.",
                _ => $"In {t.Dungeon!.Name}.",
            };
            foreach (var s in Sessions.Where(x => x.Away == h)) Show(s, h);
        }
    }

    string DateAt(long minute)
    {
        long day = minute / 1440;
        return $"{day % 30 + 1} {Months[day / 30 % 12]}, year {day / 360}";
    }

    partial void AwayTick()
    {
        foreach (var t in _trips.ToList())
        {
            if (t.Offer != null) continue;   // the road waits for an answer
            t.Ticks++;
            if (t.Ticks % DaySeconds == 0 && t.Ticks < t.Days * DaySeconds)
            {
                string sky = ClockOf(t.Town).Sky switch { "clear" => "under clear skies", "cloudy" => "under grey cloud", "fog" => "in fog", "snow" => "in falling snow", var w => "in the " + w };
                t.Story.Add($"Day {t.Ticks / DaySeconds}: {t.Where}, {sky}.");
            }
            if (t.Kind == "journey" && t.Peril is null && World.Perils.Length > 0 && t.Ticks * 2 >= t.Days * DaySeconds) Ask(t);
            else if (t.Ticks >= t.Days * DaySeconds) { Home(t); continue; }
            Shout(t);
        }
    }

    /// Halfway, the road puts a question; the one who leads answers it for the company.
    void Ask(Trip t)
    {
        var h = t.Who[0];
        t.Peril = World.Perils[(int)((t.Start / 1440 + h.Id) % World.Perils.Length)];
        t.Offer = new PendingChoiceInfo((int)NextId(), "road", 0, h.Level, t.Peril.Title, t.Peril.Text, t.Peril.Options.Select((o, i) =>
            new ChoiceOption(i, o.Name, "", "", o.Description + (o.Cost > 0 ? $" It costs {Coins(o.Cost)}." : "") + (o.Days > 0 ? $" It takes {o.Days} more day{(o.Days == 1 ? "" : "s")}." : ""),
                h.Copper < o.Cost ? $"Too little money: you have {Coins(h.Copper)}." : null, o.Stat.Length > 0 ? o.Stat : null)).ToArray());
    }

    void Resolve(Session s, Trip t, int option)
    {
        var h = s.Away!;
        var o = t.Peril!.Options.ElementAtOrDefault(option);
        if (o is null || h.Copper < o.Cost) { s.Send(new Error("choice", o is null ? "That is not one of its options." : $"Too little money: it costs {Coins(o.Cost)}.")); return; }
        bool good = o.Stat.Length == 0 || Random.Shared.Next(1, 21) + (h.Stats[Array.IndexOf(World.Stats, o.Stat)] - 10) / 2 >= 10;
        h.Copper -= o.Cost;
        t.Days += o.Days;
        if (!good) foreach (var x in t.Who) x.Hp = Math.Max(1, x.Hp - o.Hurt);
        t.Story.Add($"{t.Peril.Title}: {h.First} chose to {o.Name.ToLowerInvariant()}. {(good ? o.Good : o.Bad)}");
        t.Offer = null;
        Shout(t);
    }

    /// The end of a journey or a job: the company stands in the town it ends in, paid, with a line of how it went.
    void Home(Trip t)
    {
        _trips.Remove(t);
        bool won = Random.Shared.Next(100) < t.Odds;
        long share = (won ? t.Reward : t.Reward / 4) / t.Who.Count;
        string line = t.Kind == "journey" ? $"You arrive in {World.Town(t.Town)!.Scene.Name} after {t.Days} days on the road." : string.Format(won ? t.Won : t.Lost, Coins(share));
        foreach (var h in t.Who)
        {
            (h.Trip, h.Note, h.Copper) = (null, null, h.Copper + share);
            if (!won) h.Hp = Math.Max(1, h.Hp - h.HpMax / 3);
            if (h.Town != t.Town) Settle(h, t.Town);
            foreach (var s in Sessions.Where(x => x.Away == h).ToList())
            {
                s.Away = null;
                Enter(s, h);
                s.Send(new Chat("", line, "system"));
            }
        }
    }
}
