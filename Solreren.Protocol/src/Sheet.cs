/*
 * Defines a Msg record with no fields, so it carries no data.
 */
using System.Text.Json.Serialization;
namespace Solreren.Protocol;
public sealed record SheetAsk() : Msg;
