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
        var (net, scene) = await StandIn.InTown();
        var app = new App([]) { Net = net };
        app.Route(scene);
        var b = scene.Scene.Buildings.First(x => x.Kind == kind);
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
        var to = (await net.Next<TravelMsg>()).Travel.Places[0];
        net.Send(new RouteAsk(gate.Id, to.Id));
        var way = (await net.Next<RouteMsg>()).Route.Ways.First(w => w.Can);
        net.Send(new SetOutTo(gate.Id, to.Id, way.Mode));
        app.Route(await net.Next<AwayMsg>(a => a.Away.Kind == "journey"));
        Assert.IsType<AwayScreen>(app.Screen);

        net.Send(new Quit());                                       // back to the characters, and the road goes on
        var list = await net.Next<Characters>();
        Assert.Contains("On the road to " + to.Name, list.List[0].Note);
        net.Send(new Play(list.List[0].Id));
        var asked = (await net.Next<AwayMsg>(a => a.Away.Offer != null)).Away.Offer!;
        net.Send(new MakeChoice(asked.Id, asked.Options.First(o => o.Detail == null).Id));
        Assert.Contains((await net.Next<AwayMsg>(a => a.Away.Offer == null)).Away.Story, line => line.StartsWith(asked.Title));
        net.Send(new MakeChoice(asked.Id, 0));                      // answered already: it is not taken twice
        Assert.NotNull(await net.Next<Error>());

        var there = await net.Next<EnterScene>();
        app.Route(there);
        Assert.Equal(to.Id, there.Scene.Id);
        Assert.IsType<TownScreen>(app.Screen);
    }

    [Fact]
    public async Task ADaysWorkIsAwayThenBackInTownPaid()
    {
        var (app, net, scene, guild) = await At("guild");
        using var _ = net;
        net.Send(new BoardAsk(guild.Id));
        var work = (await net.Next<BoardMsg>()).Board.Work!.First(w => w.Can);
        net.Send(new WorkTake(guild.Id, work.Id));
        app.Route(await net.Next<AwayMsg>(a => a.Away.Kind == "quest"));
        Assert.IsType<AwayScreen>(app.Screen);
        var back = await net.Next<EnterScene>();
        app.Route(back);
        Assert.IsType<TownScreen>(app.Screen);
        Assert.True(back.You.Copper > scene.You.Copper);
    }

    [Fact]
    public async Task ADelveLeftByTheWayOutHoldsTheTownUntilYouLeaveItsScreen()
    {
        var (app, net, scene, guild) = await At("guild");
        using var _ = net;
        net.Send(new BoardAsk(guild.Id));
        var quest = (await net.Next<BoardMsg>()).Board.Quests.First(q => q.Playable && q.CanTake);
        net.Send(new DelveTake(guild.Id, quest.Id));
        app.Route(await net.Next<AwayMsg>(a => a.Away.Kind == "door"));
        net.Send(new DelveEnter());
        var first = await net.Next<DelveMsg>();
        app.Route(first);
        var delve = Assert.IsType<DelveScreen>(app.Screen);

        net.Send(new DelveDo("leave"));                             // not on the way out yet: refused, and said why
        app.Route(await net.Next<Error>());
        net.Send(new DelveMove(first.Delve.ExitX, first.Delve.ExitY));
        await net.Next<DelveMsg>();
        net.Send(new DelveDo("leave"));
        app.Route(await net.Next<DelveMsg>(d => d.Delve.Result != null));
        Assert.True(delve.Finished);

        var back = await net.Next<EnterScene>();
        delve.Hold(back);                                            // as App holds it while the delve is finished
        Assert.Same(delve, app.Screen);
        delve.Leave();
        Assert.IsType<TownScreen>(app.Screen);
    }
}
