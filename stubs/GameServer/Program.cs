// A stand-in for the game's server: its switches, its world file, the WebSocket, the console and the clock.
// dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:5080 --invite CODE [--invite CODE2] [--mfa USER=CODE]
using Solreren.GameServer;
using Solreren.Protocol;

var invites = new HashSet<string>();
var mfa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--invite") invites.Add(args[++i]);
    else if (args[i] == "--mfa" && args[++i].Split('=', 2) is [var user, var code]) mfa[user] = code;
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var game = new Game(World.Load(Path.Combine(AppContext.BaseDirectory, "world.json")), invites, mfa);

app.UseWebSockets();
app.Map(Wire.Path, async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    await game.Serve(await ctx.WebSockets.AcceptWebSocketAsync(), ctx.RequestAborted);
});

// A line typed here goes to every client, the way the world's keeper speaks. Without a console there are no lines.
_ = Task.Run(() =>
{
    try
    {
        for (string? line; (line = Console.ReadLine()) != null;)
            if (line.Trim().Length > 0) lock (game.Gate) game.SendAll(new Chat("", line.Trim(), "server"));
    }
    catch (IOException) { }
});

_ = Task.Run(async () =>
{
    using var second = new PeriodicTimer(TimeSpan.FromSeconds(1));
    while (await second.WaitForNextTickAsync()) lock (game.Gate) game.Tick();
});

app.Run();
