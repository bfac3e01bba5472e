namespace Solreren.Protocol;

/// <summary>
/// A spell as the client tabulates it. Only Name through Description are required; Id and Progress
/// default to -1 rather than zero, and Self defaults to true.
/// </summary>
public sealed record SpellLine(string Name, string School, int Tier,
                               int Mana, string Kind, string Description,
                               int Id = -1, string? Effects = null,
                               bool CanUse = false, string? Why = null,
                               bool Self = true, bool Moves = false,
                               int Level = 0, string? Standing = null,
                               float Progress = -1f);

/// <summary>A general as the client tabulates it: rank, standing, what it does.</summary>
public sealed record GeneralLine(string Name, string Family, int Level,
                                 string Standing, float Progress, string Does);

/// <summary>
///   One title a rank may be tied to: what it grants, what for, and when.
/// </summary>
public sealed record TitleLine(string Name, string Grants, string For, string When);
