namespace Solreren.Protocol;

// ─── World ──────────────────────────────────────────────────────────────────
public sealed record EnterScene(
    SceneInfo Scene, CharacterSheet You, float X, float Z, int At = -1) : Msg;
public sealed record Presence(PlayerPos[] Players) : Msg;
public sealed record Chat(string From, string Text, string Kind) : Msg;

/// <summary>
/// Any new field goes at the end with a default, since C# requires optional parameters to follow
/// required ones, and a field placed earlier would shift every positional argument after it.
/// </summary>
public sealed record Clock(
    long Hour, string Date, string Season, bool RealTime, double Pace,
    // The living world: today's weekday, the moon, a festival,
    // the weather's voice and a temperature. All optional, so an
    // older peer's clock reads unchanged.
    string? Weekday = null, string? Moons = null,
    string? Festival = null, string? Sky = null,
    int? TempC = null,
    string? Plague = null) : Msg;

public sealed record SheetMsg(CharacterSheet Sheet) : Msg;
public sealed record TownMsg(TownInfo Town) : Msg;
public sealed record Pong(long Sent) : Msg;
public sealed record TradeMsg(TradeInfo Offer) : Msg;

// Your station at a scene's board. At = -1 tells the server to place
// you by entry.
public sealed record Place(float X, float Z, int At = -1) : Msg;
