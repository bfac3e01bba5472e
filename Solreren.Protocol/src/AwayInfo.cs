// Snapshot of a hero who is away on a quest: name, the text to show, the phase,
// the progress bar and the days left, the day's date, the party, and where the
// hero's story stands.
namespace Solreren.Protocol;

/// <summary>
/// Record equality compares the Party and Story arrays by reference, not by their elements.
/// </summary>
public sealed record AwayInfo(long CharacterId, string Name, string Quest, string Text,
    string Phase, float Progress, int DaysLeft, string Date, string[] Party,
    string[] Story, bool RealTime, string Pace, string Kind = "quest",
    PendingChoiceInfo? Offer = null);
