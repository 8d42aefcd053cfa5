/*
 * Schedules update work from a dispatcher timer: Start sets the first check 5 to 15 seconds out,
 * and each 10-second tick either installs a verified pending package when canApply allows or
 * starts a due check. CheckAsync downloads and verifies a newer release and stores it as pending;
 * ApplyAsync re-verifies it, calls prepare, then hands off to the installer, calling resume on
 * failure. The busy and applying flags keep checks and installs from overlapping, and each status
 * change is written to update-status.json.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;

namespace ValnoTia;

/// <summary>
/// Owns discovery, download, and apply scheduling. Callers supply the suspension/shutdown hooks so
/// update code does not need to know how displays or preferences are initialized.
/// </summary>
internal sealed class UpdateController : IDisposable
{
    private readonly SignedUpdateSource source = new(null, null, null);
    private readonly VerifiedUpdateManager manager;
    private readonly DispatcherTimer timer;
    private readonly Func<bool> canApply;
    private readonly Func<bool> prepare;
    private readonly Action resume;
    private readonly Action<string> notify;
    private readonly CancellationTokenSource stopped = new();
    private VelopackAsset? pending;
    private bool busy, disposed, applying;
    private DateTime nextCheck = DateTime.MinValue;

    internal string Version => manager.CurrentVersion?.ToString()
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "unknown";
    internal string Status { get; private set; } = "Waiting to check for updates";
    internal bool CanCheck => !busy && !disposed && manager.IsInstalled;
    internal static string StateDirectory => Path.GetDirectoryName(PreferencesStore.DefaultPath)!;

    internal UpdateController(Func<bool> canApply, Func<bool> prepare, Action resume, Action<string> notify)
    {
        this.canApply = canApply;
        this.prepare = prepare;
        this.resume = resume;
        this.notify = notify;
        manager = new VerifiedUpdateManager(source);
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += (_, _) => Tick();
    }

    internal void Start()
    {
        if (!manager.IsInstalled) { SetStatus("Install ValnoTia Setup to enable updates"); return; }
        nextCheck = DateTime.UtcNow.AddSeconds(Random.Shared.Next(5, 16));
        SetStatus("Automatic updates enabled");
        timer.Start();
    }

    private void Tick()
    {
        // A tick that arrives while a check or install is running does nothing; the next tick
        // tries again.
        if (disposed || busy || applying) return;
        // Install an already-verified package as soon as nothing is in use,
        if (pending is not null && canApply()) { _ = ApplyAsync(); return; }
        // and look for a new release on the normal cadence.
        if (DateTime.UtcNow >= nextCheck) _ = CheckAsync(false);
    }

    internal async Task CheckAsync(bool manual)
    {
        // Manual checks go through the same guard, so one made while another is running, or on an
        // uninstalled copy, returns silently.
        if (!CanCheck) return;
        busy = true;
        SetStatus("Checking for updates");
        try
        {
            UpdateInfo? update = await manager.CheckForUpdatesAsync();
            // The controller may have been disposed during the await; returning here leaves state
            // and status untouched.
            if (disposed) return;
            // After a successful query the next check waits four hours, whether or not a release
            // was found.
            nextCheck = DateTime.UtcNow.AddHours(4);
            if (update is null)
            {
                pending = null;
                SetStatus("Up to date");
                if (manual) notify("ValnoTia " + Version + " is up to date.");
                return;
            }
            SetStatus($"Downloading {update.TargetFullRelease.Version}");
            await manager.DownloadUpdatesAsync(update, null, stopped.Token);
            // A download whose bytes fail verification throws, so pending is only set for a
            // package that passed.
            await source.VerifyPreparedPackageAsync(update.TargetFullRelease, manager.PreparedPackagePath(update.TargetFullRelease), stopped.Token);
            if (disposed) return;
            pending = update.TargetFullRelease;
            SetStatus($"Update {pending.Version} ready");
            if (manual) notify($"Version {pending.Version} is ready. It will install when the animation and controls are closed.");
        }
        catch (OperationCanceledException) when (stopped.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Any other failure drops the pending package and retries in 15 minutes instead of
            // four hours.
            if (disposed) return;
            pending = null;
            nextCheck = DateTime.UtcNow.AddMinutes(15);
            SetStatus("Update check unavailable; retrying later");
            Log(error);
            if (manual) notify("The update check could not finish. ValnoTia will keep running and retry later.");
        }
        finally { busy = false; }
    }

    private async Task ApplyAsync()
    {
        VelopackAsset? update = pending;
        if (update is null || !canApply()) return;
        busy = true;
        applying = true;
        try
        {
            // Re-verify the prepared bytes just before installing, then confirm nothing is in use.
            await source.VerifyPreparedPackageAsync(update, manager.PreparedPackagePath(update), stopped.Token);
            // The host can become busy during re-verification, so canApply is asked again; prepare
            // is called last and may refuse, in which case pending is kept and a later tick
            // retries.
            if (disposed || !canApply() || !prepare()) return;
            SetStatus($"Installing {update.Version}");
            manager.ApplyUpdatesAndRestart(update, ["--background"]);
        }
        catch (OperationCanceledException) when (stopped.IsCancellationRequested) { }
        catch (Exception error)
        {
            // The package is discarded so it is downloaded and verified afresh, and resume hands
            // control back to the host.
            pending = null;
            nextCheck = DateTime.UtcNow.AddMinutes(15);
            resume();
            SetStatus("Update postponed; current version retained");
            Log(error);
        }
        finally { busy = false; applying = false; }
    }

    private void SetStatus(string status)
    {
        Status = status;
        try
        {
            Directory.CreateDirectory(StateDirectory);
            // Writes to a .tmp file and moves it over the target so a reader never sees a
            // half-written status file.
            string path = Path.Combine(StateDirectory, "update-status.json"), temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                new { Version, Status = status, CheckedUtc = DateTime.UtcNow, Pending = pending?.Version.ToString(), Installed = manager.IsInstalled }));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception diagnostic) when (diagnostic is IOException or UnauthorizedAccessException) { }
    }

    internal static void Log(Exception error)
    {
        try
        {
            Directory.CreateDirectory(StateDirectory);
            string path = Path.Combine(StateDirectory, "update.log");
            // Once the log passes 256 KiB it becomes update.log.previous, replacing any older
            // copy, so at most two log files exist.
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                File.Move(path, path + ".previous", overwrite: true);
            // Each entry is one line: a round-trip UTC timestamp, the exception type name and its
            // message.
            File.AppendAllText(path, $"{DateTime.UtcNow:O} {error.GetType().Name}: {error.Message}{Environment.NewLine}");
        }
        catch (Exception diagnostic) when (diagnostic is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        // Cancelling the token makes awaited downloads and verifications end with
        // OperationCanceledException, which the async methods' filtered catch swallows.
        stopped.Cancel();
        source.Dispose();
    }
}

/// <summary>Uses the release manager's package layout while supplying our signed downloader.</summary>
internal sealed class VerifiedUpdateManager : UpdateManager
{
    /// <summary>
    /// Pins the release channel to win-x64, the same channel the verification run requests.
    /// </summary>
    public VerifiedUpdateManager(SignedUpdateSource source) : base(source,
        new UpdateOptions { ExplicitChannel = "win-x64" }, null) { }

    /// <summary>
    /// Resolves where the manager keeps a downloaded package, so the same file can be re-verified
    /// before install.
    /// </summary>
    internal string PreparedPackagePath(VelopackAsset asset) => Path.Combine(Locator.PackagesDir, asset.FileName);
}
