using System.Reflection;
using Solreren.Client;
using Solreren.Client.Screens;
using Solreren.Protocol;

namespace Solreren.Tests;

/// Away and in the dungeon, there and back: App routing the stand-in's answers to the away, dungeon and town screens.
public class AwayTests
{
    /// In town at a building of a kind, with App showing the town.
    static async Task<(App App, Connection Net, EnterScene Scene, Building At)> At(string kind)
    {
        // Routing the EnterScene first puts App on the town screen, so the screens the tests route
        // to later are changes from the town.
        var (net, scene) = await StandIn.InTown();
        var app = new App([]) { Net = net };
        app.Route(scene);
        var b = scene.Scene.Buildings.First(x => x.Kind == kind);
        // Waiting for Place makes sure the character stands at the building before the caller
        // sends requests that name its Id.
        net.Send(new Go(b.Id));
        await net.Next<Place>();
        return (app, net, scene, b);
    }

    [Fact]
    public async Task AJourneyAsksItsQuestionOnceAndArrivesInTheOtherTown()
    {
        var (app, net, scene, gate) = await At("gate");
        using var _ = net;
        net.Send(new TravelAsk(gate.Id));
        // The journey goes to the first place the gate offers; its Id is checked against the town
        // finally entered.
        var to = (await net.Next<TravelMsg>()).Travel.Places[0];
        net.Send(new RouteAsk(gate.Id, to.Id));
        // Only a way with Can set may be taken, and its Mode is what SetOutTo sends.
        var way = (await net.Next<RouteMsg>()).Route.Ways.First(w => w.Can);
        net.Send(new SetOutTo(gate.Id, to.Id, way.Mode));
        // The predicate skips any AwayMsg of another kind until the journey's own arrives.
        app.Route(await net.Next<AwayMsg>(a => a.Away.Kind == "journey"));
        Assert.IsType<AwayScreen>(app.Screen);

        net.Send(new Quit());                                       // back to the characters, and the road goes on
        var list = await net.Next<Characters>();
        Assert.Contains("On the road to " + to.Name, list.List[0].Note);
        net.Send(new Play(list.List[0].Id));
        // Playing the character again resumes the road, and the question comes as an AwayMsg
        // carrying an Offer.
        var asked = (await net.Next<AwayMsg>(a => a.Away.Offer != null)).Away.Offer!;
        net.Send(new MakeChoice(asked.Id, asked.Options.First(o => o.Detail == null).Id));
        // Once answered, the offer is gone and the story gains a line that begins with the
        // question's title.
        Assert.Contains((await net.Next<AwayMsg>(a => a.Away.Offer == null)).Away.Story, line => line.StartsWith(asked.Title));
        net.Send(new MakeChoice(asked.Id, 0));                      // answered already: it is not taken twice
        Assert.NotNull(await net.Next<Error>());

        // With the question answered, the journey ends in the town that was picked.
        var there = await net.Next<EnterScene>();
        app.Route(there);
        Assert.Equal(to.Id, there.Scene.Id);
        Assert.IsType<TownScreen>(app.Screen);
    }

    /// Takes the board's first work for a newcomer: its fight's first snapshot.
    static async Task<(App App, Connection Net, EnterScene Scene, DelveMsg First)> ToWork()
    {
        var (app, net, scene, guild) = await At("guild");
        net.Send(new BoardAsk(guild.Id));
        // Only work with Can set is taken; WorkTake answers with the fight's snapshot straight
        // away, with no door step as a quest has.
        var work = (await net.Next<BoardMsg>()).Board.Work!.First(w => w.Can);
        net.Send(new WorkTake(guild.Id, work.Id));
        return (app, net, scene, await net.Next<DelveMsg>());
    }

    [Fact]
    public async Task ADaysWorkIsFoughtOnTheBattleMapThenPaidInTown()
    {
        var (app, net, scene, fight) = await ToWork();
        using var _ = net;
        app.Route(fight);
        var screen = Assert.IsType<DelveScreen>(app.Screen);
        // With strike set, the hero attacks an adjacent foe on its turn instead of only closing
        // in.
        var last = await WaitItOut(net, fight, strike: true);
        Assert.Equal(("work", "Done"), (last.Delve.Kind, last.Delve.Result));
        app.Route(last);
        var back = await net.Next<EnterScene>();
        app.Route(back);                                            // held while the end is read
        // App shows the TownScreen only after the finished screen is left; the pay is checked
        // against the copper held on first entering town.
        screen.Leave();
        Assert.IsType<TownScreen>(app.Screen);
        Assert.True(back.You.Copper > scene.You.Copper);
    }

    /// Sends one of the dungeon's requests, and takes what answers it: the snapshot, or the refusal.
    static async Task<Msg> Try(Connection net, Msg m)
    {
        net.Send(m);
        // Other messages that arrive meanwhile, such as the hour or party news, are passed over
        // until a snapshot or a refusal comes.
        return await net.Next<Msg>(x => x is DelveMsg or Error);
    }

    [Fact]
    public async Task OnOpenGroundYouRunForItUnpaid()
    {
        var (_, net, scene, fight) = await ToWork();
        using var __ = net;
        // The work's fight is on open ground with retreat allowed, which is what lets "run"
        // succeed.
        Assert.True(fight.Delve.Edges && !fight.Delve.NoRetreat);
        Assert.Equal("Fled", Assert.IsType<DelveMsg>(await Try(net, new DelveDo("run"))).Delve.Result);
        // Copper after fleeing equals copper before the work, so nothing was paid.
        Assert.Equal(scene.You.Copper, (await net.Next<EnterScene>()).You.Copper);
    }

    /// Takes the board's playable dungeon, the door shown by App, and goes in: the first snapshot.
    /// A good named is bought at the first stall on the way.
    static async Task<(App App, Connection Net, QuestOffer Quest, DelveMsg First)> IntoTheDungeon(string? buying = null)
    {
        var (app, net, scene, guild) = await At("guild");
        // A purchase detours to the first stall and back to the guild before the board is asked.
        if (buying != null)
        {
            var stall = scene.Scene.Buildings.First(b => b.Kind == "stall");
            net.Send(new Go(stall.Id));
            await net.Next<Place>();
            net.Send(new Trade(stall.Id, buying, 1));
            await net.Next<SheetMsg>();
            net.Send(new Go(guild.Id));
            await net.Next<Place>();
        }
        net.Send(new BoardAsk(guild.Id));
        // The first quest that is both Playable and CanTake is the one taken.
        var quest = (await net.Next<BoardMsg>()).Board.Quests.First(q => q.Playable && q.CanTake);
        net.Send(new DelveTake(guild.Id, quest.Id));
        // DelveTake answers with a door, which App shows on the AwayScreen; DelveEnter then goes
        // inside.
        app.Route(await net.Next<AwayMsg>(a => a.Away.Kind == "door"));
        Assert.IsType<AwayScreen>(app.Screen);
        net.Send(new DelveEnter());
        return (app, net, quest, await net.Next<DelveMsg>());
    }

    [Fact]
    public async Task ADelveLeftByTheWayOutHoldsTheTownUntilYouLeaveItsScreen()
    {
        var (app, net, quest, first) = await IntoTheDungeon();
        using var _ = net;
        app.Route(first);
        var delve = Assert.IsType<DelveScreen>(app.Screen);

        net.Send(new DelveDo("leave"));                             // not on the way out yet: refused, and said why
        app.Route(await net.Next<Error>());
        // Moving onto ExitX, ExitY puts the hero on the way out, after which "leave" is accepted.
        net.Send(new DelveMove(first.Delve.ExitX, first.Delve.ExitY));
        await net.Next<DelveMsg>();
        net.Send(new DelveDo("leave"));
        app.Route(await net.Next<DelveMsg>(d => d.Delve.Result != null));
        Assert.True(delve.Finished);

        var back = await net.Next<EnterScene>();
        delve.Hold(back);                                            // as App holds it while the delve is finished
        app.Route(await net.Next<Clock>());                          // the town's hour, come after it, is kept for the town
        Assert.Same(delve, app.Screen);
        delve.Leave();
        var town = Assert.IsType<TownScreen>(app.Screen);
        // Reads the private _clock field to show that the Clock routed while the delve screen held
        // the town reached the TownScreen.
        Assert.NotNull(typeof(TownScreen).GetField("_clock", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(town));
    }

    /// Walks up to the nearest foe and stands there (striking it, if told to), turn after turn, until the fight is over for you.
    static async Task<DelveMsg> WaitItOut(Connection net, DelveMsg now, bool strike = false)
    {
        // The cap of 300 replies keeps a fight that never ends from looping forever; the caller
        // then gets a snapshot whose Result is still null.
        for (int i = 0; i < 300 && now.Delve.Result is null; i++)
        {
            var d = now.Delve;
            var me = d.Fighters.First(f => f.Id == d.You);
            // Distance is the larger of the two axis gaps, so diagonal tiles count as one step: a
            // foe at (5,3) and the hero at (4,4) give max(1,1) = 1, adjacent.
            var foe = d.Fighters.Where(f => f.Side == "foe" && f.Alive).MinBy(f => Math.Max(Math.Abs(f.X - me.X), Math.Abs(f.Y - me.Y)));
            // A strike needs the hero's turn, an action left and a foe within one tile; "act" is
            // sent with 0 and the foe's tile.
            if (d.YourTurn && strike && d.ActionLeft && foe != null && Math.Max(Math.Abs(foe.X - me.X), Math.Abs(foe.Y - me.Y)) <= 1)
            { net.Send(new DelveDo("act", 0, foe.X, foe.Y)); now = await net.Next<DelveMsg>(); continue; }
            if (d.YourTurn && foe != null && Math.Max(Math.Abs(foe.X - me.X), Math.Abs(foe.Y - me.Y)) > 1)
            {
                // The floor tile nearest the foe that is within your moves, by the steps the map allows.
                var steps = new Dictionary<(int, int), int> { [(me.X, me.Y)] = 0 };
                // Breadth-first search from the hero's tile over all eight neighbours, each
                // costing one step, expanding no tile that is already d.Moves away. It skips tiles
                // off the map, tiles whose map character appears in the blocking string, tiles
                // already reached and tiles with a living fighter on them.
                var queue = new Queue<(int X, int Y)>([(me.X, me.Y)]);
                while (queue.TryDequeue(out var at))
                    foreach (var (x, y) in from dx in new[] { -1, 0, 1 } from dy in new[] { -1, 0, 1 } select (at.X + dx, at.Y + dy))
                        if (steps[at] < d.Moves && y >= 0 && y < d.H && x >= 0 && x < d.Map[y].Length && "# TRHMoP~".IndexOf(d.Map[y][x]) < 0
                            && !steps.ContainsKey((x, y)) && !d.Fighters.Any(f => f.Alive && f.X == x && f.Y == y))
                        { steps[(x, y)] = steps[at] + 1; queue.Enqueue((x, y)); }
                // Of the reachable tiles, the one closest to the foe by the same distance is
                // chosen, and it may be the hero's own tile.
                var to = steps.Keys.MinBy(k => Math.Max(Math.Abs(foe.X - k.Item1), Math.Abs(foe.Y - k.Item2)));
                // When no reachable tile is closer, the code falls through and ends the turn.
                if (to != (me.X, me.Y)) { net.Send(new DelveMove(to.Item1, to.Item2)); now = await net.Next<DelveMsg>(); continue; }
            }
            // On another fighter's turn it only waits for the next snapshot; with no living foe
            // left it just ends its own turns.
            if (d.YourTurn) net.Send(new DelveDo("end"));
            now = await net.Next<DelveMsg>();
        }
        return now;
    }

    [Fact]
    public async Task AFallInTheDungeonLosesTheCharacterAndAnHeirIsTakenUp()
    {
        var (app, net, quest, first) = await IntoTheDungeon();
        using var _ = net;
        // Without striking, the hero never attacks, and this test expects the fight to end with
        // the hero fallen.
        var last = await WaitItOut(net, first);
        Assert.Equal("Fallen", last.Delve.Result);

        var list = await net.Next<Characters>();
        var lost = Assert.Single(list.List);
        Assert.False(lost.Alive);
        // The lost character's note names where the quest was.
        Assert.Contains(quest.Where, lost.Note, StringComparison.OrdinalIgnoreCase);
        net.Send(new Play(lost.Id));                                 // the lost do not play
        Assert.NotNull(await net.Next<Error>());
        // Taking up the first heir adds a living character to the list.
        net.Send(new TakeUp(list.Heirs![0].Id));
        list = await net.Next<Characters>();
        Assert.Contains(list.List, c => c.Alive);
        net.Send(new ForgetCharacter(lost.Id));
        Assert.DoesNotContain((await net.Next<Characters>()).List, c => c.Id == lost.Id);
    }

    [Fact]
    public async Task ASparIsLostToTheTrainerButNotTheCharacterAndCountsDown()
    {
        var (app, net, scene, guild) = await At("guild");
        using var _ = net;
        net.Send(new BoardAsk(guild.Id));
        // The spars left are read before the bout, so the count after it can be compared.
        int left = (await net.Next<BoardMsg>()).Board.SparLeft;
        net.Send(new SparAsk(guild.Id));
        var bout = await net.Next<DelveMsg>();
        Assert.Equal("spar", bout.Delve.Kind);
        Assert.Equal("Beaten", (await WaitItOut(net, bout)).Delve.Result);
        app.Route(await net.Next<EnterScene>());
        Assert.IsType<TownScreen>(app.Screen);
        // After the bout the character walks back to the guild, since the board request names that
        // building.
        net.Send(new Go(guild.Id));
        await net.Next<Place>();
        net.Send(new BoardAsk(guild.Id));
        Assert.Equal(left - 1, (await net.Next<BoardMsg>()).Board.SparLeft);
    }

    [Fact]
    public async Task ADashSpendsTheActionTheStairLeadsDownTheBeatenAreBoundAndALockIsForced()
    {
        var (_, net, _, first) = await IntoTheDungeon("Flask of Fire");
        using var __ = net;
        var d = first.Delve;
        // The first snapshot is depth 1 of a two-floor dungeon.
        Assert.Equal((1, 2), (d.Depth, d.Floors));
        Assert.IsType<Error>(await Try(net, new DelveDo("run")));                  // no open ground in a cellar
        Assert.IsType<Error>(await Try(net, new DelveDo("down")));                 // not on the stair
        d = Assert.IsType<DelveMsg>(await Try(net, new DelveDo("dash"))).Delve;
        // The dash gives 10 moves and spends the action.
        Assert.Equal((10, false), (d.Moves, d.ActionLeft));
        Assert.IsType<Error>(await Try(net, new DelveDo("defend")));               // the action is spent
        await Try(net, new DelveMove(d.DownX, d.DownY));
        d = Assert.IsType<DelveMsg>(await Try(net, new DelveDo("down"))).Delve;
        // On the last floor DownX is -1, since there is no stair further down.
        Assert.Equal((2, -1), (d.Depth, d.DownX));

        var thief = d.Fighters.Single(f => f.Name == "Cutpurse");
        // Ending the turn restores the moves; the hero then stops five tiles west of the thief as
        // the floor's snapshot placed it.
        await Try(net, new DelveDo("end"));
        await Try(net, new DelveMove(thief.X - 5, thief.Y));
        // The only throwable draught is the Flask of Fire bought on the way.
        var flask = d.Draughts!.Single(x => x.Throw);
        d = Assert.IsType<DelveMsg>(await Try(net, new DelveDo("draught", flask.Key, thief.X, thief.Y))).Delve;
        Assert.Equal("beaten", d.Fighters.Single(f => f.Id == thief.Id).State);
        Assert.IsType<Error>(await Try(net, new DelveDo("bind", thief.Id)));       // not beside them yet
        // It takes two moves over a turn's end to stand right beside the thief.
        await Try(net, new DelveMove(thief.X - 3, thief.Y));
        await Try(net, new DelveDo("end"));
        await Try(net, new DelveMove(thief.X - 1, thief.Y));
        d = Assert.IsType<DelveMsg>(await Try(net, new DelveDo("bind", thief.Id))).Delve;
        Assert.Equal("bound", d.Fighters.Single(f => f.Id == thief.Id).State);

        var chest = d.Loot!.Single();
        Assert.IsType<Error>(await Try(net, new DelveDo("loot", chest.Id)));       // too far, and locked
        await Try(net, new DelveMove(chest.X, chest.Y - 1));
        Assert.IsType<Error>(await Try(net, new DelveDo("loot", chest.Id)));       // locked
        Assert.IsType<Error>(await Try(net, new DelveDo("force", chest.Id)));      // the bind took the action
        await Try(net, new DelveDo("end"));
        // A fresh turn restores the action; forcing the chest takes its loot and spends that
        // action.
        d = Assert.IsType<DelveMsg>(await Try(net, new DelveDo("force", chest.Id))).Delve;
        Assert.Empty(d.Loot!);
        Assert.False(d.ActionLeft);
    }

    [Fact]
    public async Task AMemberWhoQuitsMidDelveIsPassedOverAndThePartySentAsItStands()
    {
        var (_, a, _, guild) = await At("guild");
        var (b, there) = await StandIn.InTown();
        using var __ = a;
        using var ___ = b;
        // The invitation names the second character, and b waits for the PartyMsg that carries it.
        a.Send(new PartyInvite(there.You.Name));
        await b.Next<PartyMsg>(m => m.InviteFrom != null);
        b.Send(new PartyAnswer(true));
        // The leader waits until the party shows both members before taking the quest.
        await a.Next<PartyMsg>(m => m.Members.Length == 2);
        a.Send(new BoardAsk(guild.Id));
        var quest = (await a.Next<BoardMsg>()).Board.Quests.First(q => q.Playable && q.CanTake);
        a.Send(new DelveTake(guild.Id, quest.Id));
        await a.Next<AwayMsg>(m => m.Away.Kind == "door");
        a.Send(new DelveEnter());
        Assert.True((await a.Next<DelveMsg>()).Delve.YourTurn);                    // the leader first
        a.Send(new DelveDo("end"));
        // After the leader ends its turn, it is the second member's turn.
        await b.Next<DelveMsg>(m => m.Delve.YourTurn);
        b.Send(new Quit());                                                          // on their own turn
        // The member's quit ended its turn, so the leader's next turn is in round 2.
        Assert.Equal(2, (await a.Next<DelveMsg>(m => m.Delve.YourTurn)).Delve.Round);
        // The party news now shows the member who quit as not Here.
        Assert.False((await a.Next<PartyMsg>()).Members.Single(m => m.Id == there.You.Id).Here);
        a.Send(new DelveDo("end"));                                                  // and passed over after
        // The leader's turn comes again in round 3, so the member who quit was passed over.
        Assert.Equal(3, (await a.Next<DelveMsg>(m => m.Delve.YourTurn)).Delve.Round);
    }
}
