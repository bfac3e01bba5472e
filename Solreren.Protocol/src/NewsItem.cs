/*
 * Declares an immutable record of four values, compared by value equality rather than reference.
 */
namespace Solreren.Protocol;

public sealed record NewsItem(string Heard, string Text, string Via, int Severity);
