/*
 * Declares two positional records, one for loot entries and one for actions.
 */
namespace Solreren.Protocol;

public sealed record DelveLootLine(

    int Id, int X, int Y, string Kind, string Name, bool Locked, bool Jammed, string Trap, bool Safe
);

/// <summary>
/// Bundles an action's costs, range, targeting flags and its usability flag Can.
/// </summary>
public sealed record DelveAction(

    int Key, string Name, string Source, int Tier, int Mana, int Stamina, int Range,
    bool Bonus, bool OnFoe, bool OnFriend, bool OnTile, bool Area, string What, bool Can, string Why, int ReadyRound
);
