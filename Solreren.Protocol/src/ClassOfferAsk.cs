using System.Text.Json.Serialization;
namespace Solreren.Protocol;

/// <summary>Client→server: ask the server for class offers for the
/// character being created (<paramref name="Who"/>), along with the
/// given <paramref name="Answers"/>.</summary>
public sealed record ClassOfferAsk(CreateCharacter Who,
    [property: JsonConverter(typeof(IndexValuesConverter))] int[] Answers) : Msg;
