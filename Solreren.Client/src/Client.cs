using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Solreren.Client;
using Solreren.Protocol;
using Velopack;

/// Entry point. Velopack's own hooks run here, before anything loads, so the start-menu
/// shortcut is already there on the first run after an install.
static class Program {
    static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => StartMenu.Make())
            .OnAfterUpdateFastCallback(_ => StartMenu.Make())
            .OnBeforeUninstallFastCallback(_ => StartMenu.Remove())
            .Run();
        // An uninstall request ends here, before any window opens.
        if (StartMenu.UninstallAsked(args)) return;

        // Installed before App is built, so a failure in its constructor or Run is still written
        // down.
        Diag.Install();
        var app = new App(args);
        app.Run();
    }
}

namespace Solreren.Client
{

/// <summary>
/// Bug reports and crash reports. The game writes small JSON files into a folder when
/// something goes wrong - an unhandled exception, or the player typing a bug in the
/// Tools tab - and sends them on the next connection.
///
/// These are text files on a disk, not <see cref="ClientReport"/> frames, because the one
/// thing worth writing down is the crash that just closed the game. Whatever a client
/// knows about itself is lost with it; a file is not.
/// </summary>
public static class Diag
{
    /// <summary>Log lines kept in memory for the next report.</summary>
    const int LogLines = 150;

    /// <summary>Ceiling on a report body. The log and the stack trace are cut short
    /// rather than sent whole.</summary>
    const int BodyMax = 40000;

    /// <summary>How many report files to keep before the oldest go. A player who is
    /// offline for a while accumulates some - thirty is plenty, and a full drive is not.</summary>
    const int KeepFiles = 30;

    /// <summary>Where pending reports wait to be sent, under LocalAppData on the
    /// player's machine.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Solreren", "reports");

    /// <summary>Recent log lines, oldest first. Anything can Note; the game does, on the
    /// things worth having in a report - a disconnect, a reconnect.</summary>
    static readonly ConcurrentQueue<string> _log = new();
    static readonly DateTime _started = DateTime.UtcNow;

    /// <summary>Report files sent this run, so a file that is still on disk is not sent
    /// twice - which it is until the server confirms it.</summary>
    static readonly HashSet<string> _sentThisRun = new();

    /// <summary>Crash signatures already reported this run. A crash caught on the render
    /// thread is often rethrown a moment later by the UI thread, and the player should
    /// not file two reports about one mistake.</summary>
    static readonly HashSet<string> _seenSignatures = new();
    static readonly object _gate = new();

    public static string Os => $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} " +
        $"({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";

    /// <summary>
    /// One line in the log a report will carry. States what happened, not what was on
    /// the screen. Cheap enough to call freely, and the reason a report includes the
    /// history before it rather than just the crash itself.
    /// </summary>
    public static void Note(string text)
    {
        var t = DateTime.UtcNow - _started;
        // Minutes and seconds since start, with minutes not wrapping, e.g. 75 min 3 s gives
        // "75:03".
        _log.Enqueue($"{(int)t.TotalMinutes:00}:{t.Seconds:00} {text}");
        while (_log.Count > LogLines) _log.TryDequeue(out _);
    }

    public static string RecentLog() => string.Join("\n", _log);

    /// <summary>
    /// Catch what would otherwise close the game without a word. Not for expected
    /// failures - those have a message - only for the ones nobody wrote handling for.
    /// </summary>
    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Write("crash", ex, null);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("error", e.Exception, "a background task failed");
            // Marks the exception observed, so the runtime does not escalate it.
            e.SetObserved();
        };
    }

    /// <summary>
    /// A key for "have we already reported this one". The message is left out on purpose:
    /// it carries memory addresses, line numbers and ids, which change between runs.
    /// Four leaf frames are what identify a bug.
    /// </summary>
    public static string Signature(Exception ex)
    {
        var frames = (ex.StackTrace ?? "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.StartsWith("at ")).Take(4);
        // Cutting at " in " drops the file path and line number, so the same frames hash alike
        // across builds.
        var raw = ex.GetType().FullName + "|" + string.Join("|", frames.Select(l => l.Split(" in ")[0]));
        // 16 hex characters, i.e. the first 8 bytes of the SHA-256.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Write a report to disk for the next connection to carry. Returns the file name,
    /// or null for a crash that has already been reported - which is possible: a crash
    /// caught on the render thread is rethrown a moment later by the UI thread, and the
    /// player should not find two reports about one mistake in their inbox.
    /// </summary>
    public static string? Write(string kind, Exception? ex, string? note, string? where = null)
    {
        try
        {
            var sig = ex != null ? Signature(ex) : "player";
            // Only exceptions are deduplicated; player reports share "player" but are never
            // skipped.
            lock (_gate) if (ex != null && !_seenSignatures.Add(sig)) return null;

            string summary = ex != null ? ex.GetType().Name + ": " + OneLine(ex.Message) : OneLine(note ?? "A report from the player");
            if (where != null && ex != null) summary += $" (in {where})";

            var sb = new StringBuilder();
            sb.AppendLine($"Solreren {Updater.Version} · {Os} · .NET {Environment.Version} · started {_started:u} · now {DateTime.UtcNow:u}");
            if (where != null) sb.AppendLine($"Where: {where}");
            if (ex != null) { sb.AppendLine(); sb.AppendLine(ex.ToString()); }
            sb.AppendLine();
            sb.AppendLine("Recent log:");
            sb.AppendLine(RecentLog());
            string body = sb.ToString();
            // The cut is measured in characters, and the marker is added after the cut.
            if (body.Length > BodyMax) body = body[..BodyMax] + "\n(cut short)";

            var pending = new Pending(kind, Updater.Version, Os,
                summary.Length > 280 ? summary[..280] : summary, body,
                ex == null && note != null ? note : null);

            Directory.CreateDirectory(Folder);
            // Kind comes first because Route recognises player reports by the "player-" prefix.
            // The six GUID characters keep two reports within one second apart.
            string file = $"{kind}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.json";
            File.WriteAllText(Path.Combine(Folder, file), System.Text.Json.JsonSerializer.Serialize(pending));
            // Pruning after the write keeps the newest files, so the one just written always
            // survives.
            Prune();
            Note("[report] " + kind + ": " + summary);
            return file;
        }
        catch { return null; } // a failure to file a report is not worth a second crash
    }

    /// <summary>
    /// One line, however many the text came on. Newlines in a report's summary
    /// are noise.
    /// </summary>
    static string OneLine(string s) =>
        string.Join(' ', s.Split('\n', '\r').Select(x => x.Trim()).Where(x => x.Length > 0));

    static void Prune()
    {
        var dir = new DirectoryInfo(Folder);
        // Newest first, so everything past the thirtieth newest is deleted.
        foreach (var f in dir.GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
            try { f.Delete(); } catch { }
    }

    /// <summary>
    /// Send everything waiting, oldest first, up to the cap. The cap keeps the first
    /// connection after a stretch offline from spending its budget on old news.
    /// </summary>
    public static int SendWaiting(Action<Msg> send, int max = 5)
    {
        int n = 0;
        try
        {
            if (!Directory.Exists(Folder)) return 0;
            foreach (var f in new DirectoryInfo(Folder).GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc))
            {
                if (n >= max) break;
                // Only sends that happen count toward max; files already sent this run are skipped
                // without using the cap.
                if (SendFile(f.Name, send)) n++;
            }
        }
        catch { }
        return n;
    }

    /// <summary>
    /// Send one report file, once per run. Used by the periodic timer as well as the
    /// connect loop, so it needs the same guard the loop has; keeping the guard here is
    /// what stops a caller from sending the same file twice and the server filing it twice.
    /// </summary>
    public static bool SendFile(string name, Action<Msg> send)
    {
        // The name is marked before reading, so even an unreadable file is not tried again until
        // the next run.
        lock (_gate) { if (!_sentThisRun.Add(name)) return false; }
        var path = Path.Combine(Folder, name);
        try
        {
            var p = System.Text.Json.JsonSerializer.Deserialize<Pending>(File.ReadAllText(path));
            // Null deserialisation means the file holds no report, so it is removed rather than
            // kept.
            if (p == null) { File.Delete(path); return false; } // an empty file, from a write that did not finish
            send(new ClientReport(name, p.Kind, p.Version, p.Os, p.Summary, p.Body, p.Note));
            return true;
        }
        catch (System.Text.Json.JsonException) { try { File.Delete(path); } catch { } return false; }
        catch { return false; } // unreadable; will be tried again next time
    }

    /// <summary>The server confirmed a report and gave it a number. From here it belongs
    /// to the inbox, where the game can say how it was handled, so the local copy goes -
    /// otherwise there would be two copies of every report ever sent.</summary>
    public static void Taken(string reference)
    {
        // A reference with an invalid file-name character such as a separator, or not ending in
        // ".json", deletes nothing. So only a file directly inside Folder can go.
        if (reference.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !reference.EndsWith(".json")) return;
        try { File.Delete(Path.Combine(Folder, reference)); } catch { }
    }

    /// <summary>From the Tools tab: what the player typed, with what the game had been
    /// doing, sent now if there is a connection and kept if not.</summary>
    public static void PlayerReport(string words, Action<Msg>? sendNow)
    {
        var file = Write("player", null, words.Trim().Length > 0 ? words.Trim() : "(no words given)");
        if (file != null && sendNow != null) SendFile(file, sendNow);
    }

    /// <summary>How many reports are waiting, for the Tools tab.</summary>
    public static int Waiting()
    {
        // Counts every report file still on disk, including ones sent this run but not yet
        // confirmed.
        try { return Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json").Length : 0; }
        catch { return 0; }
    }

    /// <summary>What is on disk.</summary>
    public sealed record Pending(string Kind, string Version, string Os, string Summary, string Body, string? Note);
}

}
