using System.Text.Json.Serialization;
namespace Solreren.Protocol;

/// <summary>Client→server: enter the realm with an existing character.</summary>
public sealed record Play([property: JsonConverter(typeof(IndexValueConverter))] long CharacterId) : Msg;
