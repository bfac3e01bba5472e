/*
 * Immutable records for library spellbooks and their spells, a building's quest board, and a
 * building's terror list.
 */
namespace Solreren.Protocol;

public sealed record LibraryBook(int Index, string Name, int Capacity, LibrarySpell[] Spells);

public sealed record LibrarySpell(int Id, string Name, string School, int Tier, string Kind);

/// <summary>
/// Result through Focus are optional and default to null, or zero for SparLeft.
/// </summary>
public sealed record BoardInfo(int BuildingId, string Title, string Note, string YourRank,
    QuestOffer[] Quests, string? Result = null, WorkLine[]? Work = null,
    string? Spar = null, int SparLeft = 0, int? Focus = null);

public sealed record TerrorRoll(int BuildingId, string Note, TerrorLine[] Terrors);
