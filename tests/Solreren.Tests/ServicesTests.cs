/*
 * Plays each town service through the client's own code against a live StandIn. A Player wraps one
 * connection, its App, and the TownScreen that App built from the entering scene. Requests go out
 * either by invoking a private TownScreen method by reflection, as a key or button would, or
 * through App.Send. Until then drains the inbox, routes each message through App, and stops at the
 * awaited type. Assertions read the screen's private fields by name, so renaming one fails here at
 * run time. Players share the first town, so the class runs without parallel tests.
 */
using System.IO.Compression;
using System.Reflection;
using Raylib_cs;
using Solreren.Client;
using Solreren.Client.Screens;
using Solreren.Client.Town;
using Solreren.Protocol;

namespace Solreren.Tests;

/// The town's services end to end: the request the client's own code sends, the stand-in's answer routed
/// through App, and what the town screen's panes then read. Run alone: its players crowd the first town.
[CollectionDefinition(nameof(ServicesTests), DisableParallelization = true), Collection(nameof(ServicesTests))]
public class ServicesTests
{
    /// <summary>
    /// These flags reach private members, both instance and static; public members are left out
    /// because the Public flag is absent.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// A name that matches no field makes GetField return null, and the ! turns that into a
    /// NullReferenceException.
    /// </summary>
    static object? Field(object o, string name) => o.GetType().GetField(name, Hidden)!.GetValue(o);

    /// One player: the client's connection, its App, and the town screen App made of the scene.
    sealed class Player(Connection net, App app, EnterScene scene) : IDisposable
    {
        public readonly App App = app;
        public readonly EnterScene Scene = scene;
        /// <summary>
        /// Enter routes the scene before building the Player, so App.Screen is already a
        /// TownScreen; otherwise this cast throws.
        /// </summary>
        public readonly TownScreen Town = (TownScreen)app.Screen;
        /// <summary>
        /// Every message that Until routed, kept in arrival order so a test can later check that
        /// something never came.
        /// </summary>
        public readonly List<Msg> Seen = [];

        public T Get<T>(string field) => (T)Field(Town, field)!;
        /// <summary>
        /// GetMethod by name alone throws AmbiguousMatchException if TownScreen has overloads of
        /// that name; a void method returns null.
        /// </summary>
        public object? Do(string method, params object[] args) => typeof(TownScreen).GetMethod(method, Hidden)!.Invoke(Town, args);
        public CharacterSheet Me => Get<CharacterSheet>("_me");
        /// <summary>
        /// The pane field is an enum, so this yields its member name, such as Trade or Talk.
        /// </summary>
        public string Pane => Field(Town, "_pane")!.ToString()!;
        /// <summary>
        /// The newest line of the screen's log; an empty log throws here.
        /// </summary>
        public string LastLog => Get<List<(string Text, Color Colour)>>("_log")[^1].Text;

        /// Sends as the client does, and waits for the answer.
        public Task<T> Ask<T>(Msg m, Func<T, bool>? when = null) where T : Msg { App.Send(m); return Until(when); }

        /// One of the screen's own actions (a key, a button), and the answer to what it sent.
        public Task<T> Press<T>(string method, params object[] args) where T : Msg { Do(method, args); return Until<T>(); }

        /// Routes through App all that comes, up to the first T that passes; that one too unless told not to.
        public async Task<T> Until<T>(Func<T, bool>? when = null, bool route = true) where T : Msg
        {
            // Polls the inbox every 10 ms for up to 10 seconds, emptying it on each pass before
            // sleeping again.
            for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; await Task.Delay(10))
                while (net.Inbox.TryDequeue(out var m))
                {
                    // A message counts only if it is a T and, when a filter is given, passes it; a
                    // T that fails the filter is handled like any other message.
                    bool it = m is T t && (when is null || when(t));
                    // Everything before the match is routed and recorded so App stays current. The
                    // match itself skips routing only when route is false, for answers a test must
                    // read without App acting on them.
                    if (route || !it) { App.Route(m); Seen.Add(m); }
                    // Messages queued behind the match stay in the inbox for the next call.
                    if (it) return (T)m;
                }
            throw new TimeoutException("No " + typeof(T).Name + " came.");
        }

        /// Goes to a place by its name or kind, as the places drawer does.
        public async Task<PlaceDef> Go(string what)
        {
            // First throws if no place in the town model has that name or kind.
            var place = Get<TownModel>("_town").Places.First(p => p.Name == what || p.Kind == what);
            // Press invokes the screen's GoTo and waits for the Place answer.
            await Press<Place>("GoTo", place);
            return place;
        }

        /// Does a place's deed as its button does; the changed list and sheet come in.
        public async Task Deed(string where, string id, string? arg = null)
        {
            // The place's Anchor is sent as the building and -1 as the person. DeedsMsg replies
            // without a Note are routed and passed over until one with a Note arrives.
            await Ask<DeedsMsg>(new DoDeed(id, (await Go(where)).Anchor, -1, arg), d => d.List.Note != null);
            // The sheet follows the deed list, so waiting for it here leaves App's sheet current
            // for the caller.
            await Until<SheetMsg>();
        }

        /// Opens the teachers' pane at a place and buys there (-1 is the spellbook); the pane as it first came.
        public async Task<LearnInfo> Study(string where, params int[] spells)
        {
            await Go(where);
            // The pane is captured before any purchase. For example, Study("tower", -1, 3) returns
            // spell 3's Why and prices as they stood before the book was bought.
            var first = (await Press<LearnMsg>("OpenTeachers")).Teachers;
            // Each buy waits for its LearnMsg and then for the SheetMsg, so the next purchase
            // starts from the new purse.
            foreach (int id in spells) { await Ask<LearnMsg>(new LearnBuy(first.BuildingId, id)); await Until<SheetMsg>(); }
            return first;
        }

        public void Dispose() => net.Dispose();
    }

    /// A new player in the first town, standing at a place if one is named.
    static async Task<Player> Enter(string? at = null)
    {
        var (net, scene) = await StandIn.InTown();
        // Net is set so App.Send reaches this connection, and Route(scene) then makes App's screen
        // the TownScreen that the Player reads.
        var app = new App([]) { Net = net };
        app.Route(scene);
        var p = new Player(net, app, scene);
        // With no place named, the player stays where the scene put them.
        if (at != null) await p.Go(at);
        return p;
    }

    [Fact]
    public async Task TradeMovesPurseStockAndLoadAndTheShelfMovesGear()
    {
        using var p = await Enter("Greengrocer's Stall");
        // The TradeMsg answering OpenTrade gives the stall as it was before any change.
        var open = (await p.Press<TradeMsg>("OpenTrade")).Offer;
        var bread = open.Lines.Single(l => l.Good == "Bread");
        await p.Ask<SheetMsg>(new Trade(open.BuildingId, bread.Good, 5));            // Buy 5
        var bought = p.Get<TradeInfo>("_trade");
        var line = bought.Lines.Single(l => l.Good == bread.Good);
        // Buying 5 takes 5 from stock, adds 5 to what the player has, and costs 5 × Buy; with a
        // Buy of 3, a purse of 100 falls to 85.
        Assert.Equal(("Trade", bread.Stock - 5, 5, open.Copper - 5 * bread.Buy), (p.Pane, line.Stock, line.Have, bought.Copper));
        // Load is a fractional number, so it is compared to three decimal places.
        Assert.Equal(open.Carried + 5 * bread.Weight, bought.Carried, 3);
        // A negative count sells, so -line.Have sells every loaf just bought, each paid at the
        // Sell price.
        await p.Ask<SheetMsg>(new Trade(open.BuildingId, bread.Good, -line.Have));   // Sell all
        Assert.Equal((0, bought.Copper + 5 * bread.Sell), (p.Get<TradeInfo>("_trade").Lines.Single(l => l.Good == bread.Good).Have, p.Me.Copper));
        await p.Go("smithy");                                                       // leaving closed the stall's pane
        var shelf = (await p.Press<TradeMsg>("OpenTrade")).Offer;
        // The cheapest piece is chosen so the starting purse can most easily cover it.
        var piece = shelf.Gear!.MinBy(g => g.Price)!;
        await p.Ask<SheetMsg>(new GearBuy(shelf.BuildingId, piece.Id));
        var mine = p.Get<TradeInfo>("_trade");
        // The bought piece leaves the shelf, and its price leaves the purse.
        Assert.Equal((false, shelf.Copper - piece.Price), (mine.Gear!.Any(g => g.Id == piece.Id), mine.Copper));
        // Single requires the player to carry exactly one piece, the one just bought.
        await p.Ask<SheetMsg>(new GearSell(shelf.BuildingId, mine.YourGear!.Single().Id));
        // Selling puts the piece back on the shelf and pays the price the player's own list showed
        // for it.
        Assert.Equal((true, mine.Copper + mine.YourGear!.Single().Price), (p.Get<TradeInfo>("_trade").Gear!.Any(g => g.Id == piece.Id), p.Me.Copper));
    }

    [Fact]
    public async Task TheCounterRefusesBeyondPurseStockAndWhatYouCarry()
    {
        using var p = await Enter("Cloth Stall");
        var open = (await p.Press<TradeMsg>("OpenTrade")).Offer;
        // Try returns the Result text that the answering TradeMsg carries in its Offer.
        async Task<string> Try(string good, int n) =>
            (await p.Ask<TradeMsg>(new Trade(open.BuildingId, good, n))).Offer.Result!;
        // dear is a good whose whole stock costs more than the purse. kept is a good the stall
        // sells but never buys back, and whose whole stock the purse can pay for.
        var dear = open.Lines.First(l => l.Buy * l.Stock > open.Copper);
        var kept = open.Lines.First(l => l.Sell == 0 && l.Buy * l.Stock <= open.Copper);
        Assert.StartsWith("Too little money", await Try(dear.Good, dear.Stock));
        // -1 sells one unit of a good the stall buys, and a new player carries none of it.
        Assert.StartsWith("You have no", await Try(open.Lines.First(l => l.Sell > 0).Good, -1));
        Assert.StartsWith("They do not buy", await Try(kept.Good, -1));
        // None of the refusals moved any money.
        Assert.Equal(open.Copper, p.Get<TradeInfo>("_trade").Copper);
        // Buying the whole stock empties it, so even a single further unit is refused.
        await Try(kept.Good, kept.Stock);                                           // buys them out
        Assert.StartsWith("None in stock", await Try(kept.Good, 1));
    }

    [Fact]
    public async Task TalkAddsTheirWordsAndDOpensTheDeedsTowardThemWithChoices()
    {
        using var p = await Enter();
        // PeopleHere is invoked as the screen invokes it, and the first person listed is the one
        // talked to.
        var npc = ((List<Npc>)p.Do("PeopleHere")!)[0];
        await p.Press<TalkMsg>("Ask", npc, "hello");
        var talk = (await p.Press<TalkMsg>("Ask", npc, "news")).Talk;
        Assert.Equal(("Talk", 7), (p.Pane, talk.Topics.Length));
        // Each question adds two lines, the player's ask followed by the person's say.
        Assert.Equal(["ask", "say", "ask", "say"], p.Get<List<TalkLine>>("_talkLines").Select(l => l.Kind));
        // The pane switches to Deeds and remembers whose deeds it shows.
        var deeds = (await p.Press<DeedsMsg>("OpenDeeds", npc.Id, true)).List;       // D
        Assert.Equal(("Deeds", npc.Id), (p.Pane, p.Get<DeedList>("_deeds").PersonId));
        // Any deed that offers choices will do; its first choice's Arg is sent as the choice
        // button would send it.
        var give = deeds.Deeds.First(d => d.Choices is { Length: > 0 });
        long purse = p.Me.Copper;
        await p.Ask<SheetMsg>(new DoDeed(give.Id, deeds.BuildingId, deeds.PersonId, give.Choices![0].Arg));
        Assert.NotNull(p.Get<DeedList>("_deeds").Note);
        // Doing the deed sets the list's note and takes money from the purse.
        Assert.True(p.Me.Copper < purse);
    }

    [Fact]
    public async Task APlacesPageTakesARoomAndSignsInYourWords()
    {
        using var p = await Enter("inn");
        var here = (await p.Until<DeedsMsg>()).List;                                // asked by the screen on arriving
        // The assertion is Same rather than Equal because the screen keeps the very list that App
        // routed to it.
        Assert.Same(here, p.Get<DeedList>("_hereDeeds"));
        await p.Ask<SheetMsg>(new DoDeed("room", here.BuildingId, here.PersonId));
        // Taking the room makes it the player's StayAt, and the deed's note is what lands in the
        // log.
        Assert.Equal((here.BuildingId, p.Get<DeedList>("_hereDeeds").Note), (p.Me.StayAt, p.LastLog));
        Assert.NotNull(p.Get<DeedList>("_hereDeeds").Deeds.Single(d => d.Id == "room").Why);   // one room is enough
        var hall = await p.Go("hall");
        // The hall's single deed with an Input field is the one that signs.
        var sign = (await p.Until<DeedsMsg>()).List.Deeds.Single(d => d.Input != null);
        await p.Ask<SheetMsg>(new DoDeed(sign.Id, hall.Anchor, -1, "t:A stone bridge, please"));   // as its field sends
        // The signed words come back among the page's Said lines.
        Assert.Contains(p.Get<DeedList>("_hereDeeds").Said!, s => s.EndsWith("A stone bridge, please"));
    }

    [Fact]
    public async Task TheTownsPageIsAskedWhenOpened()
    {
        using var p = await Enter();
        // Pane is a private nested enum, so its Town member is parsed by name through reflection
        // before Toggle is invoked with it.
        var town = (await p.Press<TownMsg>("Toggle", Enum.Parse(typeof(TownScreen).GetNestedType("Pane", Hidden)!, "Town"))).Town;
        Assert.Equal(("Town", p.Scene.Scene.Name), (p.Pane, town.Name));
        // The town page is stored exactly as it was received.
        Assert.Same(town, p.Get<TownInfo>("_info"));
        Assert.NotEmpty(town.Prices);
    }

    [Fact]
    public async Task TheBoardItsFarWorkTerrorsAndRosterAndARetainerHiredAndLetGo()
    {
        using var p = await Enter("guild");
        var board = (await p.Press<BoardMsg>("OpenBoard")).Board;
        Assert.Equal(("Board", board), (p.Pane, p.Get<BoardInfo>("_board")));
        // The first far quest is asked about, and its answer must list ways to go.
        await p.Ask<FarMsg>(new FarAsk(board.BuildingId, board.Quests.First(q => q.Far).Id));
        Assert.NotEmpty(p.Get<FarInfo>("_far").Ways);
        await p.Ask<TerrorsMsg>(new TerrorsAsk(board.BuildingId));
        Assert.NotEmpty(p.Get<TerrorRoll>("_terrors").Terrors);
        // A roster is asked for a quest that is not far. The ids the screen pre-picks must be
        // exactly the people marked Picked, in the same order.
        var roster = (await p.Ask<RosterMsg>(new RosterAsk(board.BuildingId, board.Quests.First(q => !q.Far).Id))).Roster;
        Assert.Equal(roster.People.Where(c => c.Picked).Select(c => c.Id), p.Get<List<long>>("_rosterPick"));
        // A null Why means no reason is given against hiring this person.
        var hire = roster.People.First(c => c.Why == null && !c.Retainer);
        long purse = p.Me.Copper;
        await p.Ask<RosterMsg>(new HireAsk(roster.BuildingId, roster.QuestId, hire.Id));
        // The wage shows on the sheet only after the RosterMsg, so the purse is read once the
        // SheetMsg has come.
        await p.Until<SheetMsg>();
        Assert.True(p.Get<RosterInfo>("_roster").People.Single(c => c.Id == hire.Id).Retainer);
        Assert.Equal((purse - hire.Wage, hire.Id), (p.Me.Copper, Assert.Single(p.Me.System.Retainers!).Id));
        // Dismiss is answered with a Chat line, after which the sheet's retainer list is empty.
        await p.Ask<Chat>(new Dismiss(hire.Id));
        Assert.Empty(p.Me.System.Retainers!);
    }

    [Fact]
    public async Task TheHealersMendForTheirPrice()
    {
        using var p = await Enter();
        await p.Deed("guild", "train", "staves");                                   // a little hurt
        await p.Go("temple");
        var heal = (await p.Press<HealMsg>("OpenHealers")).Healers;
        // Single with a filter: exactly one service must be open to a lightly hurt player.
        var mend = Assert.Single(heal.Options, o => o.Can);
        long purse = p.Me.Copper;
        await p.Ask<SheetMsg>(new HealBuy(heal.BuildingId, mend.Service));
        // Mending restores HP to its maximum and costs exactly the listed price.
        Assert.Equal(("Heal", p.Me.HpMax, purse - mend.Price), (p.Pane, p.Me.Hp, p.Me.Copper));
        Assert.NotNull(p.Get<HealInfo>("_heal").Result);
    }

    [Fact]
    public async Task ACallForAHealerIsHeardInTownTakenBackAndPaidToWhoHeals()
    {
        using var caller = await Enter();
        using var healer = await Enter();
        // Both players must land in the same town, or the call would not reach the healer.
        Assert.Equal(caller.Scene.Scene.Id, healer.Scene.Scene.Id);
        await healer.Study("tower", -1);
        await healer.Study("temple", 1);                                            // Mend
        await caller.Deed("guild", "train", "staves");
        long purse = caller.Me.Copper;
        var fees = (await caller.Press<HealCallsMsg>("ToggleCall")).Fees!;          // U: the fees on offer
        Assert.Same(fees, caller.Get<long[]>("_feeOffer"));
        // OfferFee is invoked directly, as the fee key would be, and its answer is awaited on the
        // next line.
        caller.Do("OfferFee", fees[1]);                                             // 2: half the healers' price
        await caller.Until<HealCallsMsg>(m => m.Mine != null);
        // While a call stands, ToggleCall withdraws it. It is answered with a Chat line and then a
        // HealCallsMsg with no call of the caller's.
        await caller.Press<Chat>("ToggleCall");                                     // U again takes it back
        Assert.Null((await caller.Until<HealCallsMsg>()).Mine);
        // The call is made again at the same fee, so the healer has one to answer.
        caller.Do("OfferFee", (await caller.Press<HealCallsMsg>("ToggleCall")).Fees![1]);
        Assert.Equal(fees[1], (await caller.Until<HealCallsMsg>(m => m.Mine != null)).Mine!.Fee);
        // The healer waits until the caller's call appears in their list, marked as here.
        await healer.Until<HealCallsMsg>(m => m.Calls.Any(c => c.Id == caller.Me.Id && c.Here));
        // Targets is a function held by the system window, called here as the spell's picker would
        // call it.
        var on = healer.Get<SystemWindow>("_sys").Targets!().Single(t => t.Id == caller.Me.Id);   // the spell's picker offers them
        long earned = healer.Me.Copper;
        // Spell 1 from source 0 is cast on the caller's target and id. Everything before the "You
        // cast" line is routed first.
        await healer.Ask<Chat>(new CastMagic(0, 1, on.Target, on.Id, -1), c => c.Text.StartsWith("You cast"));
        // The fee reaches the healer; then the caller's call ends, with full HP and the fee gone
        // from the purse.
        Assert.Equal(earned + fees[1], healer.Me.Copper);
        await caller.Until<HealCallsMsg>(m => m.Mine == null);
        Assert.Equal((caller.Me.HpMax, purse - fees[1]), (caller.Me.Hp, caller.Me.Copper));
    }

    [Fact]
    public async Task TeachersSellTheBookThenASpellThatShowsOnTheSheet()
    {
        using var p = await Enter();
        long purse = p.Me.Copper;
        // -1 buys the book and 3 then buys the spell; first is the pane as it was before either
        // purchase.
        var first = await p.Study("tower", -1, 3);
        var spell = first.Spells.Single(s => s.SpellId == 3);
        var now = p.Get<LearnInfo>("_learn");
        // Before the book, spell 3 was refused for a reason naming the spellbook; once bought, it
        // is refused as already known.
        Assert.Contains("spellbook", spell.Why);
        Assert.Equal(("Learn", "You know it already."), (p.Pane, now.Spells.Single(s => s.SpellId == 3).Why));
        Assert.NotNull(now.Result);
        Assert.Contains(p.Me.System.Spells, s => s.Id == 3);
        // The purse fell by exactly the book's price plus the spell's price.
        Assert.Equal(purse - first.BookPrice - spell.Price, p.Me.Copper);
    }

    [Fact]
    public async Task TravelListsTheWaysOutFindsByNameAndPlansARoute()
    {
        using var p = await Enter("gates");
        var all = (await p.Press<TravelMsg>("OpenTravel")).Travel;
        Assert.True(all.Places.Length > 1);
        // The last place is sought by its first four letters in lower case, so Find must match
        // regardless of case. A name shorter than four letters would throw here.
        var one = all.Places[^1];
        var found = await p.Ask<TravelMsg>(new TravelAsk(all.BuildingId, one.Name[..4].ToLowerInvariant()));   // Find
        Assert.Equal([one.Id], found.Travel.Places.Select(d => d.Id));
        await p.Ask<RouteMsg>(new RouteAsk(all.BuildingId, one.Id));                // the place pressed
        var route = p.Get<RouteInfo>("_route");
        Assert.Equal(("Travel", one.Id), (p.Pane, route.To));
        // At least one way must be possible, cost money and take days.
        Assert.Contains(route.Ways, w => w.Can && w.Price > 0 && w.Days > 0);
    }

    [Fact]
    public async Task RestingAtYourRoomMendsYouOverTimeUntilYouGetUp()
    {
        using var p = await Enter();
        // Training hurts the player and taking the room gives them a place to lie down; resting
        // needs both.
        await p.Deed("guild", "train", "staves");
        await p.Deed("inn", "room");
        int hp = p.Me.Hp;
        await p.Press<Resting>("ToggleRest");                                       // R
        // The screen marks itself as resting and holds a positive count of seconds.
        Assert.True(p.Get<bool>("_resting") && p.Get<int>("_restSecs") > 0);
        // HP rising while the player still lies down shows the mending comes over time.
        await p.Until<SheetMsg>(s => s.Sheet.Hp > hp);                              // mending, still lying down
        Assert.True(p.Get<bool>("_resting") && p.Me.System.Resting);
        p.Do("ToggleRest");
        // Pressing again is answered by a Resting message with On false.
        await p.Until<Resting>(r => !r.On);
        Assert.False(p.Get<bool>("_resting"));
    }

    [Fact]
    public async Task TheSheetWearsAndTakesOffGearUsesAGoodAndTellsTheYears()
    {
        using var p = await Enter("smithy");
        var shelf = (await p.Press<TradeMsg>("OpenTrade")).Offer;
        var helm = shelf.Gear!.First(g => g.Slot == "Head");
        await p.Ask<SheetMsg>(new GearBuy(shelf.BuildingId, helm.Id));
        await p.Ask<Chat>(new EquipItem(helm.Id));
        // Equipped is indexed by slot, and FindIndex gives -1 if the helm is in no slot.
        int slot = Array.FindIndex(p.Me.System.Equipped, g => g?.Id == helm.Id);
        // Wearing the helm takes it out of the bag, which then holds nothing.
        Assert.True(slot >= 0 && p.Me.System.Bag.Length == 0);
        Assert.Contains(helm.Name, p.LastLog);
        await p.Ask<Chat>(new UnequipSlot(slot));
        Assert.Equal(helm.Id, Assert.Single(p.Me.System.Bag).Id);
        // The stall's Anchor serves as the building id for buying one Healing Draught.
        await p.Ask<SheetMsg>(new Trade((await p.Go("Greengrocer's Stall")).Anchor, "Healing Draught", 1));
        await p.Ask<Chat>(new UseItem("Healing Draught"));
        Assert.DoesNotContain(p.Me.Goods, g => g.Good == "Healing Draught");
        var sys = p.Get<SystemWindow>("_sys");
        sys.Toggle(6);                                                              // C, the Years tab
        // Opening the tab asks for the years, and the reply fills the window's Years.
        await p.Until<YearsMsg>();
        Assert.NotEmpty(sys.Years!.Years);
    }

    [Fact]
    public async Task ASpellIsCastOnYourselfAndOneThatMovesYouOpensTheMapFirst()
    {
        using var p = await Enter();
        await p.Study("tower", -1, 3, 4);                                           // Keen Eye, and Stride that moves you
        int mana = p.Me.Mp;
        // Spell 3 from source 0 is cast on self, with -1 given for both the person and the place.
        await p.Ask<Chat>(new CastMagic(0, 3, "self", -1, -1));
        Assert.Contains(p.Me.System.Effects!, e => e.Name == "Keen Eye");
        Assert.True(p.Me.Mp < mana);
        // OnMove is invoked as the Cast button would for spell 4; it opens the map and parks the
        // cast in _moveCast.
        p.Get<SystemWindow>("_sys").OnMove!(0, 4, "Stride");                          // Cast, on a spell that moves you
        Assert.True(p.Get<bool>("_mapOpen"));
        var (source, id, _) = p.Get<(int, int, string)?>("_moveCast")!.Value;
        var square = p.Get<TownModel>("_town").Square;
        // The parked source and id are cast on the square's anchor, and the Place answer moves the
        // player there.
        await p.Ask<Place>(new CastMagic(source, id, "self", -1, square.Anchor));   // the place clicked on the map
        Assert.Same(square, p.Get<PlaceDef>("_here"));
    }

    [Fact]
    public async Task ALevelsChoiceOpensTheCardIsMadeOnceAndPointsArePlaced()
    {
        using var p = await Enter();
        await p.Deed("guild", "train", "blades");
        await p.Deed("guild", "train", "blades");                                   // enough for level 2 at the next minute
        // The first waiting choice is kept so its option can be looked for on the sheet later.
        var waiting = (await p.Until<ChoicesMsg>()).Choices[0];
        var card = p.Get<ChoiceCard>("_choices");
        Assert.True(card.Open);                                                     // it opened by itself
        await p.Until<Chat>(c => c.Text.StartsWith("You reach level 2"));
        // Stat 0 is raised by 2, and one free point is left, so three were free before.
        int str = p.Me.Stats[0].Value;
        await p.Ask<Chat>(new SpendPoints(0, 2));
        Assert.Equal((str + 2, 1), (p.Me.Stats[0].Value, p.Me.System.FreePoints));
        card.Pick(0);
        var made = await p.Until<ChoicesMsg>(route: false);                         // its Result is flashed on a Raylib clock
        Assert.True(made.Choices.Length == 0 && made.Result != null);
        await p.Until<SheetMsg>();
        // The first option's name now appears among the sheet's skills.
        Assert.Contains(waiting.Options[0].Name, p.Me.Skills);
        p.App.Send(new MakeChoice(waiting.Id, waiting.Options[0].Id));
        Assert.Equal("choice", (await p.Until<Error>(route: false)).Code);          // answered already
        card.Ask();                                                                 // K
        await p.Until<ChoicesMsg>();
        // Asking again, after the choice is made, reports none waiting.
        Assert.Equal(0, card.Waiting);
    }

    [Fact]
    public async Task TheWorldMapComesAsKnownCellsOfTheClientsLand()
    {
        using var p = await Enter();
        var map = (await p.Press<WorldMapMsg>("OpenWorld")).Map;                     // O
        Assert.True(p.Get<WorldMapWindow>("_world").Open);
        Assert.Same(map, p.Get<WorldMapInfo>("_worldIn"));                          // painted at the next frame
        // Cells is base64 text of gzip data, and once unpacked it holds one byte per cell.
        using var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(map.Cells)), CompressionMode.Decompress);
        var cells = new MemoryStream();
        gz.CopyTo(cells);
        byte[] b = cells.ToArray();
        int lands = ((Array)typeof(WorldMapWindow).GetField("Land", Hidden)!.GetValue(null)!).Length;
        // There are W × H bytes in all, so a 4 × 3 map gives 12, and the number of non-zero bytes
        // equals Known.
        Assert.Equal((map.W * map.H, map.Known), (b.Length, b.Count(c => c != 0)));
        Assert.True(b.All(c => c <= lands));                                        // a cell is 1 + an index into Land
        // The player's own cell, at row HereY and column HereX, must be known.
        Assert.NotEqual(0, b[map.HereY * map.W + map.HereX]);
        // The player's own town is listed and not marked Heard.
        Assert.Contains(map.Towns, t => t.Name == p.Scene.Scene.Name && !t.Heard);
    }

    [Fact]
    public async Task AnInviteIsAnsweredAMemberWhoComesBackIsSeenAndThePartyLeft()
    {
        using var a = await Enter();
        using var b = await Enter();
        Assert.Equal(a.Scene.Scene.Id, b.Scene.Scene.Id);
        a.App.Send(new PartyInvite(b.Me.Name));                                     // /invite NAME
        await b.Until<PartyMsg>(m => m.InviteFrom != null);
        Assert.Equal(a.Me.Name, b.App.Party!.InviteFrom);
        b.App.Send(new PartyAnswer(true));                                          // Y
        await a.Until<PartyMsg>(m => m.Members.Length == 2);
        await b.Until<PartyMsg>(m => m.Members.Length == 2);
        // After joining, the inviter leads and the pending invite is cleared.
        Assert.Equal((a.Me.Id, null), (b.App.Party!.Leader, b.App.Party.InviteFrom));
        Assert.Equal([a.Me.Name, b.Me.Name], a.App.Party!.Members.Select(m => m.Name));
        b.App.Send(new Quit());                                                     // quits, then plays the same character
        // b is the second member, so that member's Here flag drops when b quits.
        await a.Until<PartyMsg>(m => !m.Members[1].Here);
        b.App.Send(new Play(b.Me.Id));
        await b.Until<PartyMsg>(m => m.Members.All(x => x.Here));                  // the one back in town, and the leader
        await a.Until<PartyMsg>(m => m.Members.All(x => x.Here));
        a.App.Send(new PartyLeave());
        await a.Until<PartyMsg>(m => m.Members.Length == 0);
        await b.Until<PartyMsg>(m => m.Members.Length == 0);                         // one left alone is no party
    }

    [Fact]
    public async Task AwayFromTheRightPlaceOrWholeTheClientAsksNothingAndTheStandInSaysWhyNot()
    {
        using var p = await Enter();                                                // at the well, whole, with no room
        foreach (var (key, said) in new[] { ("OpenTrade", "Nobody trades here"), ("OpenBoard", "The quest board is at"),
                     ("ToggleRest", "You can lie down at your room"), ("ToggleCall", "You are as whole") })
        {
            // Each action is refused on the client's side, with the reason written straight to the
            // log.
            p.Do(key);
            Assert.StartsWith(said, p.LastLog);
        }
        // Ping is sent and its Pong awaited, so every message that came before it has been routed
        // into Seen.
        await p.Ask<Pong>(new Ping(0));
        // None of the refused actions drew an answer: nothing they would have brought has arrived.
        Assert.DoesNotContain(p.Seen, m => m is TradeMsg or BoardMsg or Resting or HealCallsMsg { Fees: not null } or Error);
        var stall = p.Scene.Scene.Buildings.First(x => x.Trades);
        // Sent directly, the request is refused, and the Error's text becomes the newest log line.
        Assert.Equal((await p.Ask<Error>(new TradeAsk(stall.Id))).Text, p.LastLog);  // a pane left open as you walked
        Assert.Contains("no lodging", (await p.Ask<Error>(new RestAsk(true))).Text);
        await p.Go("temple");
        var heal = (await p.Press<HealMsg>("OpenHealers")).Healers;
        // A whole player can buy no mending at all.
        Assert.All(heal.Options, o => Assert.False(o.Can));
        // The refused buy is sent anyway, so the answer's text can be compared with the open pane.
        var no = await p.Ask<Error>(new HealBuy(heal.BuildingId, heal.Options[0].Service));
        Assert.Equal(no.Text, p.Get<string>("_paneErr"));                           // said in the open pane
    }

    [Fact]
    public void TheChoiceCardOpensWhenTheScreenIsFreeAndOnlyForWhatIsNew()
    {
        // Builds a ChoicesMsg with one waiting level choice per id, each offering a single option.
        static ChoicesMsg Waiting(params int[] ids) =>
            new(ids.Select(id => new PendingChoiceInfo(id, "level", 0, 2, "Level 2", "Choose.", [new(1, "Cleave", "Common", "Melee", "A blow.")])).ToArray());
        var card = new ChoiceCard(new App([]));
        // Opens runs the step, records whether the card opened, and shuts it again so each step is
        // judged on its own.
        bool Opens(Action a) { a(); bool open = card.Open; card.Open = false; return open; }
        Assert.False(Opens(() => card.Take(Waiting(1), canOpen: false)));           // a window is in front: it waits
        Assert.False(Opens(() => card.Tick(false)));
        Assert.True(Opens(() => card.Tick(true)));                                  // and opens when the screen is free
        Assert.False(Opens(() => card.Take(Waiting(1))));                           // the same one again: not reopened
        Assert.True(Opens(() => card.Take(Waiting(1, 2))));                         // a new one opens it
        Assert.False(Opens(() => card.Take(Waiting())));                            // nothing waits, nobody asked
        Assert.True(Opens(() => { card.Ask(); card.Take(Waiting()); }));            // K: the card says nothing waits
    }
}
