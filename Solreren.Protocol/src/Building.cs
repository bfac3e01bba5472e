/* One built structure in a district — its id, kind, name, position, footprint (w/d/h), orientation (rot), and optional owner, trading flag and district.
 * Never rename a wire‑key property. */
namespace Solreren.Protocol;

/// <summary>
/// Omitted Owner, Trades and District take these defaults; a null District is guessed from Kind.
/// </summary>
public sealed record Building(int Id, string Kind, string Name, float X, float Z, float W, float D, float H, int Rot, string? Owner = null, bool Trades = false, string? District = null);
