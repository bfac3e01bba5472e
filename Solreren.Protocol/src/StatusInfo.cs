/*
 * Declares immutable positional records that carry a character's status data, with equality based
 * on their values, so that two instances with the same fields compare equal.
 */
namespace Solreren.Protocol;

using System.Text.Json.Serialization;

/// <summary>
/// The first fourteen parameters must always be supplied; every later one has a default of null,
/// false or zero, so callers can leave it out.
/// </summary>
public sealed record StatusInfo(
    ClassLine[] Classes,
    string Rank,
    string Noble,
    int Renown,
    int FreePoints,
    int[] GearBonus,
    int Attack,
    int Defence,
    SkillLine[] Abilities,
    SpellLine[] Spells,
    string Spellbook,
    TitleLine[] Titles,
    GearLine[] Equipped,
    GearLine[] Bag,
    string? Companion = null,
    string? Affliction = null,
    string[]? Relics = null,
    QuestLogLine[]? Quests = null,
    string[]? Life = null,
    int[]? Boosts = null,
    ActiveLine[]? Effects = null,
    string? Studying = null,
    bool Resting = false,
    int Choices = 0,
    string[]? Living = null,
    RetainerLine[]? Retainers = null,
    LibraryBook[]? Library = null,
    string? LibraryWhere = null,
    bool LibraryHere = false,
    int BookCapacity = 0,
    string? LibrarySend = null,
    string? RankToward = null,
    GeneralLine[]? General = null,
    LangLine[]? Languages = null,
    RaceLine? Race = null);

/// <summary>
/// Every field is required; arrays are absent here, so equality compares every field by value.
/// </summary>
public sealed record LangLine(string Name, int Level, string Words, string Note, bool Own);
