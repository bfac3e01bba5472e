using System.Net;
using System.Net.Sockets;
using Solreren.Client;
using Solreren.Protocol;

namespace Solreren.Tests;

/// The stand-in server, started once in this process on a free loopback port, as its README line starts it.
static class StandIn
{
    public const string Invite = "TESTS";
    /// <summary>
    /// Lazy runs this once per process, on first use of Server. If the start fails, that exception
    /// is kept, so every later test gets the same TimeoutException.
    /// </summary>
    static readonly Lazy<string> _server = new(() =>
    {
        // Port 0 lets the system pick a free port. The probe is stopped so the server can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string[] args = ["--urls", $"http://127.0.0.1:{port}", "--invite", Invite, "--mfa", "guarded=123456"];
        // Invoke blocks for as long as the server runs, so it gets its own thread. Making it a
        // background thread lets the test process exit.
        new Thread(() => typeof(Solreren.GameServer.Game).Assembly.EntryPoint!.Invoke(null, [args])) { IsBackground = true }.Start();
        // Polls every 100 ms for up to 20 s. A refused connect throws SocketException and is
        // retried.
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return $"localhost:{port}"; }
            catch (SocketException) { }
        throw new TimeoutException("The stand-in did not start.");
    });

    public static string Server => _server.Value;

    /// A connection of the client's own, opened the way App opens it.
    public static async Task<Connection> Open() => await Connection.OpenAsync(Server);

    /// Waits for the next message of a kind, passing over the others.
    public static async Task<T> Next<T>(this Connection c, Func<T, bool>? when = null) where T : Msg
    {
        // Messages that don't match are dequeued and dropped, so a later Next never sees them.
        for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; await Task.Delay(10))
            while (c.Inbox.TryDequeue(out var m))
                if (m is T t && (when is null || when(t))) return t;
        throw new TimeoutException("No " + typeof(T).Name + " came.");
    }

    static int _made;

    /// A new account with one character standing in a town; returns its EnterScene.
    public static async Task<(Connection Net, EnterScene Scene)> InTown(string? name = null)
    {
        var c = await Open();
        // Interlocked keeps generated names unique when tests run in parallel.
        string user = name ?? "tester" + Interlocked.Increment(ref _made);
        c.Send(new Register(user, "a long password", Invite));
        await c.Next<Characters>();
        c.Send(new CreateOptionsAsk());
        var options = await c.Next<CreateOptions>();
        int[] answers = options.Questions!.Select(_ => 0).ToArray();
        var who = new CreateCharacter(user, "Tester", options.Races[0].Id, 0, options.Towns[0].Id, answers);
        c.Send(new ClassOfferAsk(who, answers));
        var offer = await c.Next<ClassOfferMsg>();
        c.Send(who with { ClassId = offer.Offer.Choices[0].ClassId });
        // Only a list with at least one character counts.
        var made = await c.Next<Characters>(l => l.List.Length > 0);
        c.Send(new Play(made.List[0].Id));
        return (c, await c.Next<EnterScene>());
    }
}
