using System;
using System.IO;
using System.Linq;

namespace Solreren.Client;

/// <summary>
/// The start-menu entry that opens the installed game. Velopack's install and update hooks
/// write it, its uninstall hook removes it; <c>--uninstall</c> removes it by hand.
/// </summary>
public static class StartMenu
{
    /// On Windows an internet shortcut in the Start Menu's Programs folder (plain text, so no
    /// COM is needed); elsewhere a desktop entry where freedesktop menus look.
    static string Entry => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Solreren.url")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "applications", "solreren.desktop");

    public static void Make()
    {
        // ProcessPath can be null; fall back to the executable beside the app.
        string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Solreren");
        string icon = Path.Combine(AppContext.BaseDirectory, "art", "icon", "solreren.png");
        Directory.CreateDirectory(Path.GetDirectoryName(Entry)!);
        // The .url points at the exe as a file URI. Exec is quoted, so a path with spaces still
        // runs.
        File.WriteAllText(Entry, OperatingSystem.IsWindows()
            ? $"[InternetShortcut]\r\nURL={new Uri(exe).AbsoluteUri}\r\nIconFile={exe}\r\nIconIndex=0\r\n"
            : $"[Desktop Entry]\nType=Application\nName=Solreren\nComment=A living world\nExec=\"{exe}\"\nIcon={icon}\nTerminal=false\nCategories=Game;RolePlaying;\n");
    }

    public static void Remove()
    {
        // A missing entry is fine. I/O and permission errors are ignored too, so removal never
        // stops an uninstall.
        try { File.Delete(Entry); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// True when the game was started to uninstall: the entry is gone by then, and Main ends.
    public static bool UninstallAsked(string[] args)
    {
        if (!args.Contains("--uninstall")) return false;
        Remove();
        return true;
    }
}
