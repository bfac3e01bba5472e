/*
 * Defines immutable records the server sends to the client for services, each deriving from Msg
 * and wrapping one payload; the roster message nests a RosterInfo whose People array holds one
 * CompanionLine per companion.
 */
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

// ── Server->Client: services ────────────────────────────────────
public sealed record HealMsg(HealInfo Healers) : Msg;

public sealed record FarMsg(FarInfo Far) : Msg;

public sealed record TerrorsMsg(TerrorRoll Roll) : Msg;

/// <summary>
/// RosterInfo's Result defaults to null, so a roster can be built and sent without one.
/// </summary>
public sealed record RosterMsg(RosterInfo Roster) : Msg;

// The recruiting list
public sealed record RosterInfo(
    int      BuildingId,
    int      QuestId,
    string   Title,
    string   Hall,
    bool     Far,
    CompanionLine[] People,
    int      MaxPicks,
    long     Purse,
    bool     CanHire,
    string   Note,
    string?  Result = null);

// One companion on the roster
public sealed record CompanionLine(
    long   Id,
    string Name,
    int    Level,
    string Class,
    string Role,
    string Rank,
    int    Health,
    long   Fee,
    string Why,
    bool   Retainer,
    bool   Picked,
    long   Wage,
    string Bond);
