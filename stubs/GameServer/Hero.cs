// A stand-in for the game's server: the accounts, their characters, and the connections playing them.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Solreren.Protocol;

namespace Solreren.GameServer;

public sealed class Account(string user, string password)
{
    public readonly string User = user, Password = password;
    public readonly List<Hero> Heroes = [];     // living and lost, in the order they were made
    public readonly List<Hero> Heirs = [];      // grown children of the lost, waiting to be taken up
    public int NotesRead;                       // the last release note the account has read
}

/// <summary>
/// One character: the fields of its sheet, its purse in copper, and where it stands. The later parts
/// change these, and keep what else they need in their own part of this class.
/// </summary>
public sealed partial class Hero
{
    public long Id;
    public string First = "", Family = "";
    public string Name => Family.Length > 0 ? First + " " + Family : First;
    public int Race, Sex, Class;
    public int[] Answers = [];
    public int[] Stats = new int[8];            // in World.Stats order
    public int Level = 1, FreePoints;
    public long Xp, Copper;
    public int Hp, HpMax, Mp, MpMax, St, StMax;
    public string Rank = "Iron";
    public string? Wound, Stay;
    public int StayAt = -1;
    public bool Alive = true;
    public string? Note;                        // on the characters list: where it is, or how it was lost
    public long Made;                           // the game minute it arrived in the world
    public int Home, Town;                      // the town it arrived in, and the one it is in
    public float X, Z, Facing;
    public bool Moving;
    public int At = -1;                         // the building it stands at, or -1
    public readonly List<ItemLine> Goods = [];
    public readonly GearLine?[] Equipped = new GearLine?[9];   // by slot: main hand, off hand, head, body, hands, feet, neck, ring, ring
    public readonly List<GearLine> Bag = [];
}

/// <summary>One connection. Hero is the character on the streets of its town: null at the door and while away.</summary>
public sealed partial class Session
{
    public Account? Account;
    public Hero? Hero;
    private readonly Channel<string> _out = Channel.CreateUnbounded<string>(new() { SingleReader = true });

    public void Send(Msg m) => _out.Writer.TryWrite(Wire.Write(m));

    internal void Done() => _out.Writer.TryComplete();

    // Sent in order by one writer, so a handler never waits on the network.
    internal async Task Write(WebSocket ws)
    {
        try
        {
            await foreach (var text in _out.Reader.ReadAllAsync())
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
    }
}
