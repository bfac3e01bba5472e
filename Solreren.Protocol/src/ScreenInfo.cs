/*
 * Immutable positional records holding party member, character summary and race choice data;
 * Traits in RaceChoice is null unless supplied.
 */
namespace Solreren.Protocol;

public sealed record PartyMember(long Id, string Name, int Level, string Class, bool Here);

public sealed record CharacterSummary(
    long Id,
    string Name,
    string Race,
    int Level,
    string Class,
    string Town,
    bool Alive,
    string Note
);

public sealed record RaceChoice(int Id, string Name, string Blurb, int Lifespan, string Mods, TraitShown[] Traits = null);
