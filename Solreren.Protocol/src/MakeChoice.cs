using System.Text.Json.Serialization;
namespace Solreren.Protocol;

/// <summary>Client→server: pick a chosen option.</summary>
public sealed record MakeChoice(
    [property: JsonConverter(typeof(IndexValueConverter))] int ChoiceId,
    [property: JsonConverter(typeof(IndexValueConverter))] int OptionId) : Msg;
