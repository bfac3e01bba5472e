/* One numbered person — their id, name, race, occupation+level (and class), position/facing, and optional title/at/sex/rank.
 * {id,name,race,occupation,level,class,x,z,facing} + optional title/at/sex/rank (at defaults to -1). Never rename a wire‑key property. */
namespace Solreren.Protocol;

/// <summary>
/// New required fields must go before Title: C# lets optional parameters only trail the required
/// ones.
/// </summary>
public sealed record Npc(long Id, string Name, string Race, string Occupation, int Level, string Class, float X, float Z, float Facing, string? Title = null, int At = -1, string? Sex = null, string? Rank = null);
