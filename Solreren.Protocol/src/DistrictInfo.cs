/* One named place the player can go/travel to — a district OR a specific landmark — with its centre [x,z] and radius.
 * {kind,name,x,z,radius}. Never rename a wire‑key property. */
namespace Solreren.Protocol;

/// <summary>
/// TownModel.District looks a district up by its Kind.
/// </summary>
public sealed record DistrictInfo(string Kind, string Name, float X, float Z, float Radius);
