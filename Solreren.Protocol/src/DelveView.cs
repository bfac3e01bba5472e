/*
 * Declares three sealed, immutable records, compared by value, that carry positioned or keyed
 * entries for the protocol.
 */
namespace Solreren.Protocol;

public sealed record DelveLightLine(int X, int Y, int R,
    string Kind, int Who = -1);

public sealed record DelveGear(int Key, GearLine Piece,
    bool Worn, bool Found, string? Replaces);

public sealed record DelveDraught(int Key, string Name,
    int Count, bool Throw, string? Family, string? What);
