/*
 * Declares an immutable value record holding an id, name, three floats and a flag.
 */
namespace Solreren.Protocol;

/// <summary>
/// At is optional; callers that leave it out get -1.
/// </summary>
public sealed record PlayerPos(long Id, string Name, float X, float Z, float Facing, bool Moving, int At = -1);
