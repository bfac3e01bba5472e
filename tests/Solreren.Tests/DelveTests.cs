using Solreren.Client;
using Solreren.Client.Screens;
using Solreren.Protocol;

namespace Solreren.Tests;

/// The dungeon screen as App uses it: routed to on a delve, finished by a result, and the way on held until you leave.
public class DelveTests
{
    /// <summary>
    /// Result marks the delve finished, and Next is set only when there is a result.
    /// </summary>
    static DelveInfo Snapshot(string? result = null) => new("The Old Barrow", "D", 2, "fight", "", 3, 1, ["<.."], 0, 0,
        1, 1, true, 4, true, true, 1, false, [1], [], [], [], [], Result: result, Next: result is null ? null : "Back to town.");

    [Fact]
    public void TheWayOnIsHeldUntilYouLeaveTheFinishedDelve()
    {
        var app = new App([]);
        app.Screen = new CharactersScreen(app);
        app.Route(new DelveMsg(Snapshot()));
        var delve = Assert.IsType<DelveScreen>(app.Screen);
        Assert.False(delve.Finished);

        app.Route(new DelveMsg(Snapshot("cleared")));
        Assert.Same(delve, app.Screen);
        Assert.True(delve.Finished);

        // Leave does nothing until a way on has been held.
        delve.Leave();                                  // nothing held yet: you stay
        Assert.Same(delve, app.Screen);
        delve.Hold(new Characters([]));
        Assert.Same(delve, app.Screen);
        delve.Leave();
        Assert.IsType<CharactersScreen>(app.Screen);
    }
}
