/*
 * Two positional records carry flat data with init-only properties and value equality, and check
 * none of it.
 */
namespace Solreren.Protocol;

/// <summary>
/// Bounty and BountyText are set independently of each other.
/// </summary>
public sealed record TerrorLine(
    int Id,
    string Name,
    string Kind,
    int Level,
    string Rank,
    string Where,
    int Days,
    string Deeds,
    long Bounty,
    string BountyText,
    bool AtSea,
    bool Posted,
    bool CanHunt,
    string Locked);

/// <summary>
/// Nothing here requires Lo to be at most Hi.
/// </summary>
public sealed record WorkLine(
    int Id,
    string Kind,
    string Title,
    string Text,
    int Lo,
    int Hi,
    string Pay,
    string With,
    bool Can,
    string Locked);
