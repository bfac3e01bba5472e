namespace Solreren.Protocol;

// One row of the quest log, sent for the client to render.
public sealed record QuestLogLine(
    string Title,
    string Kind,        // quest kind noun
    string Rank,        // rank letter
    string State,       // open / taken / done / failed / expired
    string Board,       // posted at
    string Taken,       // " · taken 08:02", or ""
    string Ended,       // " · ended 11:40", or ""
    string Outcome,     // gold line, contract/progress fragment, or ""
    long Paid,          // gold paid
    string[] Party,     // who shared it
    string[] Story);    // each party member's own account

// One class on the class list.
public sealed record ClassLine(
    string Name,
    string Rarity,  // common / rare / epic / legendary
    string Role,    // melee / caster / protector
    string Description,
    string Which);

// One row of a skill tree page.
public sealed record SkillLine(
    string Name,
    int Level,
    bool Passive,
    int Cost,
    string Stat,        // e.g. "HP +2%/level"
    string Description,
    string From,
    int Id = -1,
    string Effects = null,
    bool CanUse = false,
    string Why = null,
    bool Self = true,
    bool Moves = false,
    string Standing = null,
    float Progress = -1f);  // how close the next level is, 0..1
