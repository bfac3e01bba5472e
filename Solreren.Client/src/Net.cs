using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Solreren.Protocol;

namespace Solreren.Client;

/// <summary>
/// Frames go over a WebSocket at /game/ws, as text.
///
/// Inbound frames are queued rather than delivered, because the game loop drains
/// everything that has arrived each time round.
/// </summary>
public sealed class Connection : IDisposable
{
    /// <param name="server">
    /// Where to connect, in any of the forms a player is likely to type:
    /// "host:port" → ws://, "host:port" with port 443 → wss://,
    /// a ws:// or wss:// URL as-is, an http(s):// URL to its websocket, anything else is
    /// taken to be a hostname.
    /// </param>
    public static async Task<Connection> OpenAsync(string server)
    {
        var c = new Connection(server);
        var url = Url(server);
        // Url has already normalised the text, so a failure here means it cannot form any absolute
        // URI.
        if (!System.Uri.TryCreate(url, UriKind.Absolute, out var u))
            throw new System.IO.IOException("\"" + server + "\" is not a server address.");
        // A bare address over cleartext would put a password in front of anyone between the
        // player and the server; only a host on the player's own network may use it.
        if (u.Scheme == "ws" && !Nearby(u.Host))
            throw new System.IO.IOException(
                $"{u.Host} would be reached without encryption, and your password with it. " +
                $"Use {u.Host}:443 or https://{u.Host}.");

        // The 8 seconds bound only the handshake, not the connection's lifetime.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));

        c._ws.Options.CollectHttpResponseDetails = true; // what the server answered instead, if it wasn't the game

        try { await c._ws.ConnectAsync(new Uri(url), timeout.Token); }
        catch (Exception ex)
        {
            // A hosting platform often puts the site on 443 and nothing answers the websocket path.
            // The status code is what says so; otherwise the innermost exception's message is
            // the clearest account of what went wrong.
            var status = (int)c._ws.HttpStatusCode;
            Exception root = ex; while (root.InnerException != null) root = root.InnerException;
            string why = status > 0 ? $"the server answered HTTP {status} {c._ws.HttpStatusCode} instead of opening the game ({url})"
                       : timeout.IsCancellationRequested ? $"no answer in 8 seconds ({url})"
                       : $"{root.Message} ({url})";
            c._ws.Dispose();
            throw new System.IO.IOException(why, ex);
        }
        // Hello goes through the write channel like any message, and being the first queued, it is
        // written first.
        _ = Task.Run(c.ReadLoop);
        _ = Task.Run(c.WriteLoop);
        c.Send(new Hello(Wire.Version, "solreren-client/" + Updater.Version));
        return c;
    }

    /// <summary>
    /// The form a server address is asked for and written down in, passed through to
    /// <see cref="OpenAsync"/>. "host:443" means encrypted websocket - port 443 is https,
    /// and a player pasting an https link gets what they pasted.
    /// </summary>
    public static string Url(string server)
    {
        server = server.Trim().TrimEnd('/');
        if (server.StartsWith("ws://") || server.StartsWith("wss://")) return server;
        if (server.StartsWith("https://")) return "wss://" + server[8..] + Wire.Path;
        if (server.StartsWith("http://")) return "ws://" + server[7..] + Wire.Path;
        // Dropping ":443" loses nothing, since wss already defaults to 443.
        if (server.EndsWith(":443")) return "wss://" + server[..^4] + Wire.Path;
        return "ws://" + server + Wire.Path;
    }

    /// <summary>Whether a host is one that never crosses a network between the player and the
    /// server - loopback, a name on the local network, or a private address range.</summary>
    public static bool Nearby(string host)
    {
        // ".local" matches in any case, but "localhost" only in lower case.
        if (host == "localhost" || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
        // Uri.Host writes IPv6 literals in brackets, which IPAddress.TryParse does not accept.
        if (!System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var ip)) return false; // a name, not an address
        if (System.Net.IPAddress.IsLoopback(ip)) return true;
        // An IPv4-mapped IPv6 address is judged by the IPv4 ranges below.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6UniqueLocal || ip.IsIPv6LinkLocal;
        var b = ip.GetAddressBytes();
        // 10.x.x.x, 172.16–31.x.x and 192.168.x.x.
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>Only while the socket is actually open and the connection has not given a
    /// reason for closing in <see cref="Closed"/>.</summary>
    public bool Open => _ws.State == WebSocketState.Open && Closed == null;

    public void Send(Msg m)
    {
        // Messages sent while not open are dropped without notice.
        if (!Open) return;
        _out.Writer.TryWrite(Encoding.UTF8.GetBytes(Wire.Write(m)));
    }

    public readonly ConcurrentQueue<Msg> Inbox = new();
    public volatile string? Closed;
    public string Server { get; }

    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// WriteLoop is the only reader, so frames go out in the order Send queued them.
    /// </summary>
    private readonly Channel<byte[]> _out = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

    private Connection(string server) => Server = server;

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var b in _out.Reader.ReadAllAsync(_cts.Token))
                await _ws.SendAsync(b, WebSocketMessageType.Text, true, _cts.Token);
        }
        catch (Exception x) { if (Closed == null) Closed = x is OperationCanceledException ? "Disconnected." : $"Lost the connection: {x.Message}"; }
    }

    private async Task ReadLoop()
    {
        // A message larger than 64 KiB arrives in parts and is collected in ms until EndOfMessage.
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(buf, _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    var desc = _ws.CloseStatusDescription;
                    // An empty description or "bye" becomes a generic message; any other
                    // description is shown as the server wrote it.
                    if (Closed == null) Closed = string.IsNullOrWhiteSpace(desc) || desc == "bye" ? "The server closed the connection." : desc;
                    break;
                }
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                // GetBuffer avoids a copy; only ms.Length bytes are valid, since the buffer may be
                // larger.
                var text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                ms.SetLength(0);
                var msg = Wire.Read(text);
                // A frame Wire.Read returns null for is skipped, and the loop goes on.
                if (msg != null) Inbox.Enqueue(msg);
            }
        }
        catch (Exception x) { if (Closed == null) Closed = x is OperationCanceledException ? "Disconnected." : $"Lost the connection: {x.Message}"; }
        finally { Closed ??= "Disconnected."; }
    }

    public void Dispose()
    {
        // Cancelling stops both loops, and Abort closes the socket without a closing handshake.
        try { _cts.Cancel(); } catch { }
        try { _ws.Abort(); _ws.Dispose(); } catch { }
    }
}

/// <summary>
/// The settings: where the server is, and the user. Written to %APPDATA%\Solreren\client.json,
/// so the game keeps its way home.
/// </summary>
public sealed class ClientSettings
{
    public string Server { get; set; } = PublicServer;
    public string User { get; set; } = "";

    /// <summary>The server a copy of the game opens by default.</summary>
    public const string PublicServer = "game-host.example:443";

    private static string PathOf() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Solreren", "client.json");

    public static ClientSettings Load()
    {
        // A missing or unreadable file gives the defaults.
        try { return System.Text.Json.JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(PathOf())) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        // A failed save is ignored, and the settings stay in memory for this run.
        try { Directory.CreateDirectory(Path.GetDirectoryName(PathOf())!); File.WriteAllText(PathOf(), System.Text.Json.JsonSerializer.Serialize(this)); }
        catch { }
    }
}
