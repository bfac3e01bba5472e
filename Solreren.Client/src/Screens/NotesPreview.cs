using System.Text;
using Raylib_cs;
using Solreren.Protocol;

namespace Solreren.Client.Screens;

/// <summary>A way to look at the release notes window without the ceremony of joining the world. It reads
/// RELEASE-NOTES.md from the source tree, and shows the latest five.</summary>
public sealed class NotesPreview : IScreen
{
    private readonly App _app;
    private readonly NotesWindow _win;
    private readonly string _shot;
    private int _steps;
    private readonly double _start = Raylib.GetTime();

    public NotesPreview(App app)
    {
        _app = app; _win = new NotesWindow(app);
        // _shot stays null without the argument, and then no screenshot is taken.
        app.Args.TryGetValue("shot", out _shot);
        _steps = app.Args.TryGetValue("scroll", out var s) && int.TryParse(s, out int n) ? n : 0;
        // An empty value or "true" falls back to searching for the file.
        string path = app.Args.TryGetValue("notes", out var p) && p.Length > 0 && p != "true" ? p : Find();
        var notes = new List<ReleaseNote>();
        if (File.Exists(path))
        {
            // Ids count down from 1000, so the first note in the file gets the highest id.
            string? title = null; int id = 1000; var body = new StringBuilder();
            bool comment = false;
            foreach (string raw in File.ReadAllText(path).Replace("\r", "").Split('\n'))
            {
                string line = raw.TrimEnd();
                // The format guide is one multi-line comment at the top of the file; it is markup, not content.
                if (comment) { if (line.Contains("-->")) comment = false; continue; }
                // A comment that opens and closes on one line is skipped whole. Only an unclosed
                // one sets the flag.
                if (line.TrimStart().StartsWith("<!--")) { if (!line.Contains("-->")) comment = true; continue; }
                // The text after " — " becomes the title and the text before it goes in the second
                // field. A heading without the dash keeps all of it as the title.
                if (line.StartsWith("## "))
                {
                    // "## 0.2.1 — Saving, an old CS fix" names the version and what it was called.
                    if (title != null) notes.Add(new ReleaseNote(id--, title.Contains(" — ") ? title[(title.IndexOf(" — ") + 3)..] : title,
                        title.Contains(" — ") ? title[..title.IndexOf(" — ")] : "", body.ToString().Trim('\n')));
                    title = line[3..].Trim(); body.Clear();
                }
                else if (!line.StartsWith("# ") && title != null) body.Append(line).Append('\n');
            }
            // The last note has no heading after it to close it, so it is added here.
            if (title != null) notes.Add(new ReleaseNote(id--, title.Contains(" — ") ? title[(title.IndexOf(" — ") + 3)..] : title,
                title.Contains(" — ") ? title[..title.IndexOf(" — ")] : "", body.ToString().Trim('\n')));
        }
        else app.Say("No release notes at " + path + ".", bad: true);
        // These are the first five in file order, shown as unread.
        _win.Show(new ReleaseNotesMsg(notes.Take(5).ToArray(), true));
    }

    private static string Find()
    {
        // The source tree, which is what `dotnet run` points at and where the file sits at the top.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "RELEASE-NOTES.md"))) return Path.Combine(d.FullName, "RELEASE-NOTES.md");
        // If nothing is found, the name is tried relative to the working directory.
        return "RELEASE-NOTES.md";
    }

    public void Frame()
    {
        double t = Raylib.GetTime() - _start;
        // One press a frame, from half a second in, until the count is spent: pressed keys are a set.
        if (_steps > 0 && t > 0.5) { In.ScriptPressed.Add(KeyboardKey.Down); _steps--; }
        // Closing the window ends the preview.
        if (!_win.Draw()) _app.Quit = true;
        // The shot comes at 1.5 s, a second after the scripted presses begin.
        if (_shot != null && t > 1.5) { Rlgl.DrawRenderBatchActive(); Raylib.TakeScreenshot(_shot); _app.Quit = true; }
    }
}
