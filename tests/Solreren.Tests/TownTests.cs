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
    /// <summary>
    /// Reads a private instance field by name; a misspelled or renamed field makes GetField return
    /// null and the call throw.
    /// </summary>
    static object? Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    [Fact]
    public async Task APlaceMovesYouAndPresenceListsTheOthersButYou()
    {
        var (mine, scene) = await StandIn.InTown();
        using var _ = mine;
        var app = new App([]) { Net = mine };
        app.Route(scene);
        var town = Assert.IsType<TownScreen>(app.Screen);

        var (theirs, their) = await StandIn.InTown();
        using var __ = theirs;
        // Earlier Presence messages may not list the second player yet, so this waits for one that
        // does.
        app.Route(await mine.Next<Presence>(p => p.Players.Any(o => o.Id == their.You.Id)));
        var others = ((IDictionary)Field(town, "_others")!).Keys.Cast<long>();
        Assert.Contains(their.You.Id, others);
        Assert.DoesNotContain(scene.You.Id, others);

        var temple = scene.Scene.Buildings.First(b => b.Kind == "temple");
        mine.Send(new Go(temple.Id));
        var place = await mine.Next<Place>();
        Assert.Equal(temple.Id, place.At);
        app.Route(place);
        Assert.Equal(temple.Id, ((PlaceDef)Field(town, "_here")!).Anchor);
        Assert.Equal(place.X, (float)Field(town, "_x")!);
    }
}
