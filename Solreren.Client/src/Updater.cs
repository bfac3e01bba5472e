using Velopack;

namespace Solreren.Client;

/// Velopack finds updates on the download page, says what it is doing and applies it.
/// From the door a new build is fetched and applied with a restart ("Updating to 1.2 …").
/// In the game it is only downloaded and goes in quietly when the game closes
/// (WaitExitThenApplyUpdates), so no session is ever cut short.
public static class Updater
{
    public static volatile string State = "";     // what the bar at the door says
    public static volatile int Progress = -1;     // 0..100 while downloading
    public static volatile bool Busy;
    public static volatile bool Holding;          // in the game: leaving is only after the download
    public static volatile bool Waiting;          // finished; applying nearly certain

    public static DateTime LastCheck = DateTime.MinValue;

    public const string Feed = "https://updates.example/client/";
    static UpdateManager _mgr;

    /// The installed version, or "build" when it cannot be told.
    public static string Version
    {
        get
        {
            // Falls back from the manager to the locator, then to "build"; any exception also
            // gives "build".
            try { return _mgr?.CurrentVersion?.ToString() ?? Installed()?.ToString() ?? "build"; }
            catch { return "build"; }
        }
    }

    /// The installed version, when Velopack's locator is already set up.
    static Velopack.SemanticVersion Installed()
    {
        // Checked first, so an unset locator yields null and Version falls back.
        if (!Velopack.Locators.VelopackLocator.IsCurrentSet) return null;
        return Velopack.Locators.VelopackLocator.Current.CurrentlyInstalledVersion;
    }

    /// Finds an update on the page and fetches it. From the door (now) it is applied with a
    /// restart; in the game it is applied when the game closes. Does nothing when already busy
    /// or when an update is already waiting, unless forced from the door.
    public static void Check(bool now, bool force = false)
    {
        // A waiting update blocks further checks; only a forced check from the door gets past it,
        // to apply it now.
        if (Busy || (Waiting && !(now && force))) return;
        Busy = true;
        LastCheck = DateTime.UtcNow;
        // Runs on the thread pool and never returns a task; callers watch the volatile fields
        // instead.
        Task.Run(async () =>
        {
            try
            {
                _mgr ??= new UpdateManager(Feed);
                if (!_mgr.IsInstalled) return;   // run from a plain build folder

                // Already fetched: from the door it is applied now, in the game it waits for the close.
                VelopackAsset fetched = _mgr.UpdatePendingRestart;
                if (fetched != null)
                {
                    if (now)
                    {
                        Holding = true;
                        State = $"Updating to {fetched.Version}…";
                        _mgr.ApplyUpdatesAndRestart(fetched);   // restarts here, on purpose
                    }
                    else Waiting = true;
                    return;
                }

                // In the game the check runs quietly, so the bar stays empty.
                State = now ? "Looking for a new version…" : "";
                UpdateInfo found = await _mgr.CheckForUpdatesAsync();
                // Null means no newer release on the page.
                if (found == null) { State = ""; return; }

                SemanticVersion v = found.TargetFullRelease.Version;
                // Only the door holds the player during the download.
                Holding = now;
                State = now ? $"Downloading version {v}…" : "";
                await _mgr.DownloadUpdatesAsync(found, p => Progress = p);
                Progress = -1;
                if (now)
                {
                    // The door: apply and restart.
                    State = $"Updating to {v}…";
                    _mgr.ApplyUpdatesAndRestart(found.TargetFullRelease);
                    return;
                }
                // In the game: nothing is torn down. The next close applies the fetched build
                // silently and without a restart.
                _mgr.WaitExitThenApplyUpdates(found.TargetFullRelease, silent: true, restart: false);
                // Set after scheduling, so later in-game checks return early instead of fetching
                // again.
                Waiting = true;
                State = $"Version {v} is downloaded: it goes in when you close the game.";
            }
            catch (Exception e)
            {
                // At the door the bar is cleared; in the game its text is left as it was.
                State = now ? "" : State;
                Holding = false;
                Console.Error.WriteLine("update check: " + e.Message);
            }
            finally { Busy = false; Progress = -1; }
        });
    }
}
