using System.Text.Json.Serialization;

namespace Solreren.Protocol;

// Class-progression data over the wire. The server precomputes the class
// data it sends, because the character sheet and offer cards read it back.

public sealed record ClassOffer(
    string[] Life,
    string Grew,
    ClassChoice[] Choices);

/// <summary>
/// Each parameter name becomes a serialized property name, so renaming one changes the wire format
/// the client reads.
/// </summary>
public sealed record ClassChoice(
    int ClassId,
    string Name,
    string Rarity,
    string Role,
    string Description,
    string Leans,
    string[] Abilities,
    string Element);

// The class-choice menu sent when a server step needs the player to choose
// something.
public sealed record ChoicesMsg(
    PendingChoiceInfo[] Choices,
    string? Result = null) : Msg;

public sealed record PendingChoiceInfo(
    int Id,
    string Kind,
    int Which,
    int Level,
    string Title,
    string Text,
    ChoiceOption[] Options);

/// <summary>
/// The trailing parameters default to null, so callers that build simple options can omit them and
/// still compile.
/// </summary>
public sealed record ChoiceOption(
    int Id,
    string Name,
    string Rarity,
    string Role,
    string Description,
    string? Detail = null,
    string? Leans = null,
    string? Element = null,
    string[]? Draws = null);
