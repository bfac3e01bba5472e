/*
 * Immutable message records deriving from Msg, with the plain records YearsInfo, YearLine and
 * ReleaseNote nested inside them as payload.
 */
namespace Solreren.Protocol;

public sealed record YearsMsg(YearsInfo Years) : Msg;

public sealed record YearsInfo(
    string Name,
    YearLine[] Years,
    string? Note = null);

public sealed record YearLine(
    int Year,
    string Title,
    string Body,
    string State);

public sealed record ClientReport(
    string Ref,
    string Kind,
    string Version,
    string Os,
    string Summary,
    string Body,
    string? Note = null) : Msg;

/// <summary>
/// Kept defaults to true when a caller omits it.
/// </summary>
public sealed record ReportTaken(
    string Ref,
    string Text,
    bool Kept = true) : Msg;

public sealed record ReleaseNote(
    int Id,
    string Title,
    string Date,
    string Body);

/// <summary>
/// Record equality compares the Notes array by reference, not element by element.
/// </summary>
public sealed record ReleaseNotesMsg(
    ReleaseNote[] Notes,
    bool Unread) : Msg;

public sealed record NotesRead(int UpTo) : Msg;

public sealed record NotesAsk() : Msg;
