using System.Collections;
using System.Reflection;
using Solreren.Client;
using Solreren.Client.Screens;
using Solreren.Client.Town;
using Solreren.Protocol;

namespace Solreren.Tests;

/// Standing in a town: the town screen as App builds it, fed what the stand-in answers.
public class TownTests
{
    static object? Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    /// Feeds the screen, through App, everything that has come so far.
    static void Pump(App app, Connection c)
    {
        while (c.Inbox.TryDequeue(out var m)) app.Route(m);
    }

    [Fact]
    public async Task APlaceMovesYouAndPresenceListsTheOthersButYou()
    {
        var (mine, scene) = await StandIn.InTown();
        using var _ = mine;
        var app = new App([]) { Net = mine };
        app.Route(scene);
        var town = Assert.IsType<TownScreen>(app.Screen);

        var (theirs, _) = await StandIn.InTown();
        using var __ = theirs;
        await Task.Delay(300);
        Pump(app, mine);
        var others = (IDictionary)Field(town, "_others")!;
        Assert.Single(others);
        Assert.DoesNotContain(scene.You.Id, others.Keys.Cast<long>());

        var temple = scene.Scene.Buildings.First(b => b.Kind == "temple");
        mine.Send(new Go(temple.Id));
        var place = await mine.Next<Place>();
        Assert.Equal(temple.Id, place.At);
        app.Route(place);
        Assert.Equal(temple.Id, ((PlaceDef)Field(town, "_here")!).Anchor);
        Assert.Equal(place.X, (float)Field(town, "_x")!);
    }
}
