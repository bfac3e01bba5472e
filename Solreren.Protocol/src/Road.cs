/* One road/path segment — its two endpoints, width, and kind.
 * {x1,z1,x2,z2,width,kind}. Never rename a wire‑key property. */
namespace Solreren.Protocol;

/// <summary>
/// Equality compares all six values, so the same segment with its endpoints swapped counts as a
/// different road.
/// </summary>
public sealed record Road(float X1, float Z1, float X2, float Z2, float Width, string Kind);
