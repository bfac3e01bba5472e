/*
 * Drives sign-in over a live connection opened by StandIn, where each refusal of Register or Login
 * comes back as an Error with a code. It then checks how App routes the Characters and EnterScene
 * messages to their screens. A refusal leaves the connection open, so the same connection tries
 * again straight after it.
 */
using Solreren.Client;
using Solreren.Client.Screens;
using Solreren.Protocol;

namespace Solreren.Tests;

/// The door: signing in through the client's Connection against the stand-in, and App routing what comes back.
public class DoorTests
{
    [Fact]
    public async Task RegisteringThenLoggingInAndTheRefusals()
    {
        using var c = await StandIn.Open();
        Assert.NotNull(await c.Next<Welcome>());
        c.Send(new Register("doorkeeper", "a long password", "NOT-A-CODE"));
        // The refusals come in turn on one connection: a bad invite first, then a short password
        // with a good invite, then the request that succeeds.
        Assert.Equal("invite", (await c.Next<Error>()).Code);
        c.Send(new Register("doorkeeper", "short", StandIn.Invite));
        Assert.Equal("password", (await c.Next<Error>()).Code);
        c.Send(new Register("doorkeeper", "a long password", StandIn.Invite));
        Assert.Equal("doorkeeper", (await c.Next<LoggedIn>()).User);
        // A successful register is followed by the character list, which is empty for a new
        // account, and by release notes marked unread.
        Assert.Empty((await c.Next<Characters>()).List);
        Assert.True((await c.Next<ReleaseNotesMsg>()).Unread);

        // A second connection finds the name taken and then tries login, first with a wrong
        // password and then with the right one.
        using var again = await StandIn.Open();
        again.Send(new Register("doorkeeper", "another password", StandIn.Invite));
        Assert.Equal("taken", (await again.Next<Error>()).Code);
        again.Send(new Login("doorkeeper", "wrong password"));
        Assert.Equal("auth", (await again.Next<Error>()).Code);
        again.Send(new Login("doorkeeper", "a long password"));
        Assert.Equal("doorkeeper", (await again.Next<LoggedIn>()).User);
    }

    [Fact]
    public async Task ASecondFactorIsAskedForAndAWrongCodeRefused()
    {
        using var c = await StandIn.Open();
        c.Send(new Register("guarded", "a long password", StandIn.Invite));
        await c.Next<LoggedIn>();
        using var d = await StandIn.Open();
        d.Send(new Login("guarded", "a long password"));
        // Unlike doorkeeper above, this account is asked for a code after the right password, and
        // need-code is the answer when none is sent.
        Assert.Equal("need-code", (await d.Next<Error>()).Code);
        d.Send(new Login("guarded", "a long password", "000000"));
        Assert.Equal("bad-code", (await d.Next<Error>()).Code);
        d.Send(new Login("guarded", "a long password", "123456"));
        await d.Next<LoggedIn>();
    }

    [Fact]
    public async Task AppTakesTheCharactersToTheirScreenAndTheSceneToTheTown()
    {
        var (net, scene) = await StandIn.InTown();
        using var _ = net;
        // App gets no connection here, because only Route is under test; net is held just so it is
        // disposed at the end.
        var app = new App([]) { Screen = new LoginScreenless() };
        app.Route(new Characters([new CharacterSummary(1, "Ada", "Human", 1, "Warrior", scene.Scene.Name, true, "")]));
        Assert.IsType<CharactersScreen>(app.Screen);
        Assert.Single(app.Characters);
        app.Route(scene);
        Assert.IsType<TownScreen>(app.Screen);
    }

    /// A screen that draws nothing: App needs one to hand messages to.
    sealed class LoginScreenless : IScreen { public void Frame() { } }
}
