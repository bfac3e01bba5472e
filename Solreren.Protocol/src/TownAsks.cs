/*
 * Defines seven Msg records: three carry no fields, while the rest serialize every numeric id and
 * quantity through IndexValueConverter and keep Good and Topic as plain strings.
 */
using System.Text.Json.Serialization;
namespace Solreren.Protocol;
public sealed record YearsAsk() : Msg;
public sealed record TownAsk() : Msg;
public sealed record TradeAsk([property: JsonConverter(typeof(IndexValueConverter))] int BuildingId) : Msg;
public sealed record Trade([property: JsonConverter(typeof(IndexValueConverter))] int BuildingId, string Good, [property: JsonConverter(typeof(IndexValueConverter))] int Qty) : Msg;
public sealed record Go([property: JsonConverter(typeof(IndexValueConverter))] int BuildingId) : Msg;
public sealed record TalkAsk([property: JsonConverter(typeof(IndexValueConverter))] long NpcId, string Topic) : Msg;
public sealed record Quit() : Msg;
