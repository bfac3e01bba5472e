/*
 * Declares immutable message records deriving from Msg, each carrying the data for one request,
 * such as building and quest ids, companion ids, map coordinates or a timestamp.
 */
namespace Solreren.Protocol;

/// <summary>
/// Companions defaults to null, so senders may omit it, and readers must handle null as well as an
/// empty array.
/// </summary>
public sealed record TakeFar(int BuildingId, int QuestId, string Mode, int Spell, bool Played, bool Stay, long[]? Companions = null) : Msg;
public sealed record RosterAsk(int BuildingId, int QuestId) : Msg;
public sealed record HireAsk(int BuildingId, int QuestId, long Id) : Msg;
public sealed record Dismiss(long Id) : Msg;
public sealed record Ping(long Sent) : Msg;
public sealed record DelveTake(int BuildingId, int QuestId, long[]? Companions = null) : Msg;
public sealed record WorkTake(int BuildingId, int WorkId) : Msg;
public sealed record SparAsk(int BuildingId) : Msg;
public sealed record DelveEnter() : Msg;
public sealed record DelveAsk() : Msg;
public sealed record DelveMove(int X, int Y) : Msg;
