// A stand-in for the game's server: the connections, the dispatcher, and the door (accounts, characters, making one).
using System.Net.WebSockets;
using System.Text;
using Solreren.Protocol;

namespace Solreren.GameServer;

public sealed partial class Game(World world, HashSet<string> invites, Dictionary<string, string> mfa)
{
    public readonly World World = world;
    /// Held while a message, a tick or a console line is handled: one thing happens at a time.
    public readonly object Gate = new();
    public readonly List<Session> Sessions = [];
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private long _lastId, _reports;

    public long NextId() => ++_lastId;

    // The later parts answer first, each in its own files: the town's services, and away and in the
    // dungeon. A part sets done when it has answered; what none answers falls to the switch below.
    partial void Services(Session s, Msg m, ref bool done);
    partial void Away(Session s, Msg m, ref bool done);

    public async Task Serve(WebSocket ws, CancellationToken ct)
    {
        var s = new Session();
        lock (Gate) Sessions.Add(s);
        var writing = s.Write(ws);
        var buf = new byte[64 * 1024];
        using var frame = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                frame.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
                frame.SetLength(0);
                lock (Gate)
                {
                    if (Wire.Read(text) is { } m) Dispatch(s, m);
                    else s.Send(new Error("bad", "That frame does not read as a message."));
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            // A dropped connection quits, so that every part lets its character go.
            lock (Gate) { if (s.Account != null) Dispatch(s, new Quit()); Sessions.Remove(s); }
            s.Done();
        }
        await writing;
        if (ws.State == WebSocketState.CloseReceived)
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
            catch (WebSocketException) { }
    }

    public void Dispatch(Session s, Msg m)
    {
        try
        {
            if (s.Account is null && m is not (Hello or Register or Login or Ping or ClientReport))
            { s.Send(new Error("signin", "Sign in first.")); return; }
            bool done = false;
            Away(s, m, ref done);
            if (!done) Services(s, m, ref done);
            if (!done) Answer(s, s.Account!, m);
        }
        catch (Exception e)
        {
            Console.WriteLine($"fault on {m.GetType().Name}: {e}");
            s.Send(new Error("fault", "The stand-in failed on that: " + e.Message));
        }
    }

    private void Answer(Session s, Account a, Msg m)
    {
        switch (m)
        {
            case Hello h:
                s.Send(h.Version == Wire.Version ? new Welcome(Wire.Version, World.Name, DateText(), false)
                    : new Error("version", $"This world speaks version {Wire.Version} of the game; your client speaks {h.Version}. Update it."));
                break;
            case Register r:
                if (r.Invite is null || !invites.Contains(r.Invite.Trim())) s.Send(new Error("invite", "That invite code does not open this world."));
                else if (_accounts.ContainsKey(r.User.Trim())) s.Send(new Error("taken", $"The name {r.User.Trim()} is taken."));
                else if (r.Password.Length < 8) s.Send(new Error("password", "A password needs at least 8 characters."));
                else SignIn(s, _accounts[r.User.Trim()] = new Account(r.User.Trim(), r.Password));
                break;
            case Login l:
                string? code = null;
                if (!_accounts.TryGetValue(l.User.Trim(), out var acc) || acc.Password != l.Password)
                    s.Send(new Error("auth", "No account has that name and password."));
                else if (mfa.TryGetValue(acc.User, out code) && string.IsNullOrEmpty(l.Code))
                    s.Send(new Error("need-code", "This account asks for the code from your authenticator app."));
                else if (code != null && l.Code != code) s.Send(new Error("bad-code", "That code is not the right one."));
                else SignIn(s, acc);
                break;
            case ListCharacters: s.Send(CharactersOf(a)); break;
            case CreateOptionsAsk:
                s.Send(new CreateOptions(
                    World.Races.Select(r => new RaceChoice(r.Id, r.Name, r.Blurb, r.Lifespan, World.Mods(r.Stats), r.Traits)).ToArray(),
                    World.Towns.Select(t => new TownChoice(t.Scene.Id, t.Scene.Name, t.Scene.Kind, t.Scene.Realm, t.Scene.Population, t.Land, t.Scene.Biome)).ToArray(),
                    World.Questions.Select(q => new LifeQuestion(q.Id, q.Text, q.Answers.Select(x => x.Text).ToArray())).ToArray()));
                break;
            case ClassOfferAsk c: s.Send(new ClassOfferMsg(Offer(c.Answers))); break;
            case CreateCharacter c: Create(s, a, c); break;
            case ForgetCharacter f:
                if (a.Heroes.Find(h => h.Id == f.Id) is { Alive: false } lost) a.Heroes.Remove(lost);
                else s.Send(new Error("forget", "Only a lost character can be taken off the list."));
                s.Send(CharactersOf(a));
                break;
            case TakeUp t:
                if (a.Heirs.Find(h => h.Id == t.Id) is not { } heir) s.Send(new Error("heir", "There is no such heir."));
                else if (a.Heroes.Count(h => h.Alive) >= 4) s.Send(new Error("full", "Four characters live already."));
                else { a.Heirs.Remove(heir); heir.Alive = true; heir.Note = null; a.Heroes.Add(heir); }   // alive, its line says where it is
                s.Send(CharactersOf(a));
                break;
            case Play p:
                var hero = a.Heroes.Find(h => h.Id == p.CharacterId);
                if (hero is null) s.Send(new Error("play", "You have no such character."));
                else if (!hero.Alive) s.Send(new Error("lost", $"{hero.Name} is lost: {hero.Note}"));
                else Enter(s, hero);
                break;
            case Move mv when s.Hero is { } h:
                (h.X, h.Z, h.Facing, h.Moving, h.At) = (mv.X, mv.Z, mv.Facing, mv.Moving, -1);
                SendTown(h.Town, PresenceOf(h.Town));
                break;
            case Go g when s.Hero is { } h:
                if (World.Town(h.Town)!.Scene.Buildings.FirstOrDefault(b => b.Id == g.BuildingId) is not { } at)
                { s.Send(new Error("go", "There is no such place in this town.")); break; }
                (h.X, h.Z) = Door(at);
                (h.At, h.Moving) = (at.Id, false);
                s.Send(new Place(h.X, h.Z, h.At));
                SendTown(h.Town, PresenceOf(h.Town));
                break;
            case Say say when s.Hero is { } h:
                if (say.Text?.Trim() is { Length: > 0 } words) SendTown(h.Town, new Chat(h.Name, words, "say"));
                break;
            case SheetAsk when s.Hero is { } h: s.Send(new SheetMsg(SheetOf(h))); break;
            case YearsAsk when s.Hero is { } h: s.Send(new YearsMsg(YearsOf(h))); break;
            case Move or Go or Say or SheetAsk or YearsAsk: s.Send(new Error("world", "You are not in a town.")); break;
            case Quit: Leave(s); s.Send(CharactersOf(a)); break;
            case NotesAsk: s.Send(new ReleaseNotesMsg(World.Notes, World.Notes.Any(n => n.Id > a.NotesRead))); break;
            case NotesRead n: a.NotesRead = Math.Max(a.NotesRead, n.UpTo); break;
            case ClientReport r:
                long number = ++_reports;
                Console.WriteLine($"report {number} ({r.Ref}, {r.Kind}) from {a?.User ?? "someone not signed in"}, {r.Version} on {r.Os}: {r.Summary}\n{r.Body}{(r.Note is null ? "" : "\n" + r.Note)}");
                s.Send(new ReportTaken(r.Ref, $"Thank you: your report is filed as number {number}.", true));
                break;
            case Ping p: s.Send(new Pong(p.Sent)); break;
            default: s.Send(new Error("unknown", $"The stand-in does not serve {m.GetType().Name} yet.")); break;
        }
    }

    private void SignIn(Session s, Account a)
    {
        Leave(s);
        s.Account = a;
        s.Send(new LoggedIn(a.User));
        s.Send(CharactersOf(a));
        var unread = World.Notes.Where(n => n.Id > a.NotesRead).ToArray();
        if (unread.Length > 0) s.Send(new ReleaseNotesMsg(unread, true));
    }

    public Characters CharactersOf(Account a) => new(a.Heroes.Select(Summary).ToArray(), a.Heirs.Select(Summary).ToArray());

    public CharacterSummary Summary(Hero h) => new(h.Id, h.Name, World.Race(h.Race).Name, h.Level, World.Class(h.Class).Name,
        World.Town(h.Town)!.Scene.Name, h.Alive, h.Note);

    /// The life the answers tell, what it added, and the classes it leans to: most leaned-to first, three at most.
    public ClassOffer Offer(int[]? answers)
    {
        var picked = Picked(answers);
        int Score(ClassDef c) => picked.Count(x => x.Leans.Contains(c.Name));
        var choices = World.Classes.Where(c => Score(c) >= Math.Max(1, c.Needs)).OrderByDescending(Score).Take(3).ToList();
        if (choices.Count == 0) choices.Add(World.Classes[0]);
        var grew = Grew(picked);
        string words = string.Join(", ", grew.Select((n, k) => n > 0 ? $"{World.Stats[k]} +{n}" : "").Where(w => w.Length > 0));
        return new ClassOffer(picked.Select(x => x.Life).ToArray(), words.Length > 0 ? words : "nothing yet",
            choices.Select(c => new ClassChoice(c.Id, c.Name, c.Rarity, c.Role, c.Description, c.Leans, c.Abilities, c.Element)).ToArray());
    }

    private AnswerDef[] Picked(int[]? answers) => World.Questions
        .Select((q, i) => answers is { } a && i < a.Length && a[i] >= 0 && a[i] < q.Answers.Length ? q.Answers[a[i]] : null)
        .OfType<AnswerDef>().ToArray();

    private static int[] Grew(AnswerDef[] picked) =>
        World.Stats.Select(st => picked.Sum(x => x.Grew.GetValueOrDefault(st))).ToArray();

    private void Create(Session s, Account a, CreateCharacter c)
    {
        string first = c.FirstName?.Trim() ?? "";
        if (first.Count(char.IsLetter) < 2) { s.Send(new Error("name", "A name needs at least two letters.")); return; }
        if (a.Heroes.Count(h => h.Alive) >= 4) { s.Send(new Error("full", "Four characters live already: that is the most an account may have.")); return; }
        var race = Array.Find(World.Races, r => r.Id == c.Race);
        var town = World.Town(c.TownId);
        if (race is null || town is null) { s.Send(new Error("create", "There is no such race or town.")); return; }
        if (!Offer(c.Answers).Choices.Any(o => o.ClassId == c.ClassId)) { s.Send(new Error("class", "That class was not offered to this life.")); return; }
        var cl = World.Class(c.ClassId);
        var grew = Grew(Picked(c.Answers));
        var h = new Hero
        {
            Id = NextId(), First = first, Family = c.FamilyName?.Trim() ?? "", Race = race.Id, Sex = c.Sex, Class = cl.Id,
            Answers = c.Answers ?? [], Made = Minute, Home = town.Scene.Id,
            HpMax = race.Hp + cl.Hp, MpMax = race.Mp + cl.Mp, StMax = race.St + cl.St, Copper = 500,
        };
        (h.Hp, h.Mp, h.St) = (h.HpMax, h.MpMax, h.StMax);
        for (int k = 0; k < h.Stats.Length; k++) h.Stats[k] = 10 + race.Stats.GetValueOrDefault(World.Stats[k]) + grew[k];
        Settle(h, town.Scene.Id);
        a.Heroes.Add(h);
        s.Send(CharactersOf(a));
    }

    public void SendAll(Msg m) { foreach (var s in Sessions) s.Send(m); }
}
