/*
 * Immutable positional record for one quest offer; callers may omit the trailing Locked, Playable,
 * OddsHow, Far and Event arguments, which then default to null or false.
 */
namespace Solreren.Protocol;

public sealed record QuestOffer(
    int Id,
    string Kind,
    string Title,
    string Text,
    string Rank,
    int RankIndex,
    int Level,
    long Reward,
    string RewardText,
    string Board,
    int DaysLeft,
    string Where,
    int Days,
    int Odds,
    string[] Party,
    bool CanTake,
    string? Locked = null,
    bool Playable = false,
    string? OddsHow = null,
    bool Far = false,
    string? Event = null);
