/*
 * Defines a Msg record whose only content is one text string.
 */
namespace Solreren.Protocol;
public sealed record Say(string Text) : Msg;
