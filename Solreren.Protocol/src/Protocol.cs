// The wire protocol of Solreren, the shared language of the game. Both the server and the
// client reference this library, so both ends speak the same records.

namespace Solreren.Protocol;

// ---- The map, server side ------------------------------------------------------------------
//
// A place of the world as the server supplies it: where it is, how many live there, how long
// the way takes, a warning, and whether a convoy goes there.
public sealed record Destination(int Id, string Name, string Kind, string Realm,
                                 long Population, int Days, string Way, string Warn, bool Convoy);


// ---- Buildings: ways out ---------------------------------------------------------------------
//
// A route offered by a building: where it leads and the fares that can take you there.
public sealed record RouteInfo(int BuildingId, int To, string Name, string About,
                               WayLine[] Ways, string Warn);

// One fare of a route: its mode, label, days and price, whether it can be taken and why not.
//
// `Convoy` is the count of convoys serving this response; -1 when there is none.
public sealed record WayLine(string Mode, string Label, int Days, long Price, bool Can, string Why,
                             int Convoy = -1);

// One message for all of the pupil's learning.
public sealed record LearnMsg(LearnInfo Teachers) : Msg;

// ---- Rest & healing ---------------------------------------------------------------------------
//
// Resting: whether it is on, and the seconds left until whole.
public sealed record Resting(bool On, int SecondsToWhole) : Msg;

// The healing stations of a place. `Result` is one line of what just happened; absent when
// nothing did.
public sealed record HealInfo(int BuildingId, string Title, string Note, HealOption[] Options,
                              string? Result = null);
