/*
 * Two messages each wrap one info record; TravelInfo holds a destination array and an optional
 * filter that defaults to null.
 */
namespace Solreren.Protocol {
    public sealed record TravelMsg(TravelInfo Travel) : Msg;

    public sealed record RouteMsg(RouteInfo Route) : Msg;

    public sealed record TravelInfo(int BuildingId, string Here, string Note, Destination[] Places, string? Filter = null);
}
