/*
 * Holds one event's kind, actor, target, amount, path, critical flag and text.
 */
namespace Solreren.Protocol;

public sealed record DelveEventLine(

    string Kind, int Who, int Target, int Amount, int[] Path, bool Crit, string Text
);
