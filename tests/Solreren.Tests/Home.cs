using System.Runtime.CompilerServices;

namespace Solreren.Tests;

static class Home
{
    /// The client keeps reports, settings and its start-menu entry under the player's home:
    /// the tests get a home of their own, so none of them touches the machine's.
    [ModuleInitializer]
    internal static void Own()
    {
        // The process id is in the name, so runs happening at once do not share a home.
        string home = Path.Combine(Path.GetTempPath(), "solreren-tests-" + Environment.ProcessId);
        // GetFolderPath answers "" for a folder that is not there: make them first.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
    }
}
