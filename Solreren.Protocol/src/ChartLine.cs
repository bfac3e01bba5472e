namespace Solreren.Protocol;

/// <summary>
/// One step of a character's chart (<c>name</c>, <c>how</c>, <c>tiles</c>, <c>day</c>).
/// </summary>
public sealed record ChartLine(string Name, string How, int Tiles, string Day);
