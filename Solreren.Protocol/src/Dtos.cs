namespace Solreren.Protocol;

/// <summary>
/// The trade panel's data for a market building: the title, the note for this exchange, every
/// good with its price, the player's purse and load in numbers, the outcome of the last deal, and —
/// when the building sells gear — the weapons/armour for sale and the player's own spare gear.
/// </summary>
public sealed record TradeInfo(int BuildingId, string Title, string Note,
                               TradeLine[] Lines, long Copper, string Purse, float Carried, float Capacity,
                               string? Result = null, GearLine[]? Gear = null, GearLine[]? YourGear = null);

/// <summary>One stat line: its short form, its name and its value.</summary>
public sealed record StatLine(string Short, string Name, int Value);

/// <summary>
/// The Town panel's data: the town's id and name, its facts as plain sentences, its news,
/// and the prices at its markets.
/// </summary>
public sealed record TownInfo(int Id, string Name,
                              string[] Facts, NewsItem[] News, PriceLine[] Prices);

/// <summary>One good's price at the town's markets, right now.</summary>
public sealed record PriceLine(string Good, string Price);

/// <summary>
/// What an answered talk contains: the NPC's words and the kind of line they are.
/// </summary>
public sealed record TalkLine(string Text, string Kind);

/// <summary>One entry of the Talk form's topic picker.</summary>
public sealed record TopicChoice(string Id, string Label);
