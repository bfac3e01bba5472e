/*
 * Declares the messages client and server exchange, each a sealed record deriving from Msg and
 * grouped by direction. Positional parameters form each message's fields, and those with defaults
 * may be left out by the sender.
 */
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

// Everything either side can put on the wire.

// ---- Client -> Server ----

// A verb addressed at a place.
public sealed record DelveDo(string Kind, int Key = -1, int X = -1, int Y = -1) : Msg;

public sealed record PartyInvite(string Name) : Msg;
public sealed record PartyAnswer(bool Yes) : Msg;
public sealed record PartyLeave : Msg;

// ---- Server -> Client ----

public sealed record Welcome(int Version, string World, string Date, bool RealTime) : Msg;
public sealed record Error(string Code, string Text) : Msg;
public sealed record LoggedIn(string User) : Msg;
/// <summary>
/// Heirs is nullable and defaults to null, so a sender can pass only List.
/// </summary>
public sealed record Characters(CharacterSummary[] List, CharacterSummary[]? Heirs = null) : Msg;
public sealed record TakeUp(long Id) : Msg;
public sealed record ForgetCharacter(long Id) : Msg;
/// <summary>
/// Questions is optional and defaults to null, unlike Races and Towns.
/// </summary>
public sealed record CreateOptions(
    RaceChoice[] Races,
    TownChoice[] Towns,
    LifeQuestion[]? Questions = null
) : Msg;

public sealed record ClassOfferMsg(ClassOffer Offer) : Msg;
