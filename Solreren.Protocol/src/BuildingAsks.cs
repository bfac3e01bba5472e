/*
 * Declares immutable record messages deriving from Msg, most naming a building by id, for asking
 * about and acting on spells, travel, routes, setting out, items, quests and terrors.
 */
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

public sealed record LearnAsk(int BuildingId) : Msg;
public sealed record LearnBuy(int BuildingId, int SpellId) : Msg;

public sealed record TravelAsk(int BuildingId, string? Filter = null) : Msg;
public sealed record RouteAsk(int BuildingId, int To) : Msg;

public sealed record SetOutTo(int BuildingId, int To, string Mode, int Convoy = -1) : Msg;

public sealed record UseItem(string Good) : Msg;

public sealed record BoardAsk(int BuildingId) : Msg;
/// <summary>
/// Companions may be left out, which leaves it null.
/// </summary>
public sealed record TakeQuest(int BuildingId, int QuestId, long[]? Companions = null) : Msg;
public sealed record FarAsk(int BuildingId, int QuestId) : Msg;

public sealed record TerrorsAsk(int BuildingId) : Msg;
public sealed record TerrorHunt(int BuildingId, int TerrorId) : Msg;
