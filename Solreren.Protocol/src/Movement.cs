/*
 * Defines a Msg record carrying X/Z position, facing and a moving flag.
 */
namespace Solreren.Protocol;
public sealed record Move(float X, float Z, float Facing, bool Moving) : Msg;
