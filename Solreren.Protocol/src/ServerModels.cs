using System.Text.Json;

namespace Solreren.Protocol;

// ---------------------------------------------------------------
// Read-type server models. Anything here is presented to the player, so everything is a
// record with an English ToString.
// ---------------------------------------------------------------

/// <summary>
/// One aid the healer can give, priced. Identity is the service id the server echoes
/// back on the call; the string is a human gloss used for logging and ToString.
/// </summary>
public sealed record HealOption(
    string Service,
    string Label,
    string Detail,
    long Price,
    bool Can,
    // WHY this aid is closed to you, when it is (no gold, over the healing reserve --
    // a card must explain its own gate; a disabled card with no reason is a dead end).
    string? Why = null);

/// <summary>One spell the library says you could take up -- a priced lesson, or
/// something to read at home.</summary>
public sealed record LearnOption(
    // The spell's id, echoed back on the call.
    int SpellId,
    string Name,
    string School,
    int Tier,
    string Kind,
    // What the spell does, off the books -- mark heal-or-harm plainly enough that
    // nobody has to read it twice.
    string Effects,
    long Price,
    int Hours,
    bool Can,
    // WHY it is closed to you ("You know it already", "A reaper cannot be taught")
    // when it is.
    string? Why = null);

/// <summary>
/// What the library building is for today. Nearly every detail here is presented to the
/// player, so everything is a record with an English ToString.
/// </summary>
public sealed record LearnInfo(
    int BuildingId,
    string Title,
    string Note,
    LearnOption[] Spells,
    string? Book,
    long BookPrice,
    bool CanBuyBook,
    string? Studying,
    string? Result = null);

/// <summary>One thing alive on a person -- a boon or a trouble, at a glance, without
/// anyone asking. `From` names who put it there, when there is one.</summary>
public sealed record ActiveLine(string Name, string What, int MinutesLeft, string? From);

/// <summary>One of the questions that makes up a sizing-up: what it asks, and what
/// each answer is.</summary>
public sealed record LifeQuestion(int Id, string Text, string[] Answers);
