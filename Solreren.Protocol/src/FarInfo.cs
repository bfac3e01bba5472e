/*
 * Immutable positional record holding one building's quest details, routes and play flags; Result
 * may be omitted and then stays null.
 */
namespace Solreren.Protocol;

public sealed record FarInfo(
    int BuildingId,
    int QuestId,
    string Title,
    string Hall,
    string Realm,
    WayLine[] Ways,
    long GuildShare,
    int ToWork,
    int HomeDays,
    bool Playable,
    bool PlayedOnly,
    string Note,
    string? Result = null);
