namespace Solreren.Protocol;

/// <summary>Client→server: ask for the active character's pending choices.</summary>
public sealed record ChoicesAsk() : Msg;
