/*
 * Declares sealed positional records deriving from Msg, one per request kind, each with value
 * equality and init-only properties as records provide.
 */
namespace Solreren.Protocol;

public sealed record SpendPoints(int Stat, int Count) : Msg;
public sealed record EquipItem(int ItemId) : Msg;                             // wear from inventory
public sealed record UnequipSlot(int Slot) : Msg;
public sealed record GearBuy(int BuildingId, int OfferId) : Msg;              // at the shop building
public sealed record GearSell(int BuildingId, int ItemId) : Msg;              // see GearBuy
/// <summary>
/// Callers that omit the optional arguments get Target "self", TargetId -1 and Place -1.
/// </summary>
public sealed record CastMagic(int Source, int Id, string Target = "self", long TargetId = -1, int Place = -1) : Msg;
public sealed record LibrarySwap(int Index) : Msg;
public sealed record LibraryMove(int SpellId, int ToBook) : Msg;
public sealed record RestAsk(bool On) : Msg;
public sealed record HealAsk(int BuildingId) : Msg;
public sealed record HealBuy(int BuildingId, string Service) : Msg;
public sealed record HealCallAsk(bool On, long Fee = 0) : Msg;
