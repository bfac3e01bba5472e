using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Solreren.Client;

/// <summary>
/// The Player's Guide is a file that comes with the game. It opens in the player's
/// browser rather than in a pop-up of its own.
/// </summary>
public static class Guide
{
    public const string Page = "Solreren-Players-Guide.html";
    public const string Pdf = "Solreren-Players-Guide.pdf";

    /// <summary>
    /// Err is true only when the guide is missing or launching it throws.
    /// </summary>
    public static (string Text, bool Err) Open()
    {
        // The guide is in docs/ beside the executable.
        var dir = Path.Combine(AppContext.BaseDirectory, "docs");
        // Page is tried before Pdf, so the HTML guide wins when both exist; path is null only if
        // neither is in docs/.
        var path = new[] { Page, Pdf }.Select(f => Path.Combine(dir, f)).FirstOrDefault(File.Exists);
        if (path == null) return ("The Player's Guide is not with this copy of the game.", true);

        try
        {
            // On Windows UseShellExecute hands the file to whatever is registered for
            // .html / .pdf; elsewhere open or xdg-open does the same.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", path);
            return ("The Player's Guide is open in your browser.", false);
        }
        catch (Exception ex)
        {
            // The path is given so the player can still open the file by hand.
            return ("Could not open the Player's Guide (" + ex.Message + "). It is at " + path, true);
        }
    }

    public static void Open(App app)
    {
        var (text, err) = Open();
        app.Say(text, err);
    }
}
