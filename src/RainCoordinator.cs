/*
 * Runs a full-screen rain session across every display: one main window plus one companion window
 * per other display, keyed by display Id. Once the main window's native handle exists,
 * EnterFullScreen starts keyboard filtering, reconciles windows against the current displays and
 * starts a 500 ms timer that re-raises any window no longer covering its display. Display-settings
 * changes are debounced through a one-shot 300 ms timer before reconciling again. CloseSession is
 * the single teardown path: it is idempotent, closes every window, flushes preferences and finally
 * runs the session-closed callback, which by default shuts the application down.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ValnoTia;

internal sealed class RainCoordinator : IDisposable
{
    private readonly Application application;
    private readonly DispatcherTimer displayTimer;
    private readonly DispatcherTimer coverTimer;
    /// <summary>
    /// While this returns true, EnsureCoverage leaves every window where it is.
    /// </summary>
    private readonly Func<bool> isOverlayUiActive;
    private readonly Func<IReadOnlyList<DisplayMonitor>> getDisplays;
    private readonly Action sessionClosed;
    private readonly PreferencesStore? preferences;
    /// <summary>
    /// Set while a deferred close is queued, so repeated ExitRequested events before the dispatcher
    /// runs queue only one close.
    /// </summary>
    private bool exitPending;

    internal RainSettings Settings { get; }
    internal KeyboardGuard KeyboardGuard { get; } = new();
    internal RainWindow MainWindow { get; }
    /// <summary>
    /// Keyed by DisplayMonitor.Id; after ReconcileDisplays it holds exactly the non-main displays.
    /// </summary>
    private readonly Dictionary<string, RainWindow> companions = new();
    internal bool IsFullScreen { get; private set; }
    internal bool IsClosed { get; private set; }
    /// <summary>
    /// Empty once closed, so anything iterating windows after CloseSession sees none.
    /// </summary>
    internal IReadOnlyList<RainWindow> Windows
        => IsClosed ? [] : [MainWindow, .. companions.Values];

    internal RainCoordinator(
        Application app,
        Func<IReadOnlyList<DisplayMonitor>>? displays = null,
        Action? onSessionClosed = null,
        bool rememberPreferences = true,
        string? preferencesPath = null,
        RainSettings? sharedSettings = null,
        Func<bool>? isOverlayUiActive = null)
    {
        application = app;
        this.isOverlayUiActive = isOverlayUiActive ?? (() => false);
        Settings = sharedSettings ?? new RainSettings();
        if (rememberPreferences)
            preferences = new PreferencesStore(Settings, preferencesPath);
        // The default ends the whole application; a caller-supplied action lets the app outlive
        // the session.
        sessionClosed = onSessionClosed ?? (() => app.Shutdown());
        getDisplays = displays ?? DisplayMonitors.GetAll;

        MainWindow = CreateWindow();
        // Full screen is entered only after the main window's native handle has been created.
        MainWindow.SourceInitialized += (_, _) => EnterFullScreen();
        // Closing the main window ends the whole session, companions included.
        MainWindow.Closed += (_, _) => CloseSession();
        app.MainWindow = MainWindow;
        app.Exit += OnApplicationExit;

        // Acts as a debounce: each display change restarts this timer and the tick stops it, so a
        // burst of changes yields one reconcile 300 ms after the last.
        displayTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
        displayTimer.Tick += (_, _) =>
        {
            displayTimer.Stop();
            if (IsFullScreen)
                ReconcileDisplays();
        };
        // Coverage checks run at Background priority, below input and rendering work.
        coverTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        coverTimer.Tick += (_, _) => EnsureCoverage();
        // SystemEvents is static and keeps this coordinator referenced until Dispose unsubscribes.
        SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
        Settings.ExitRequested += OnExitRequested;
    }

    private RainWindow CreateWindow() => new(Settings);

    internal void EnterFullScreen()
    {
        if (IsClosed)
            return;
        // Only InvalidOperationException and TimeoutException are handled here; the close is
        // queued with BeginInvoke rather than run inline, so it happens after this handler
        // returns.
        try
        {
            KeyboardGuard.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            MessageBox.Show(
                MainWindow,
                $"Full screen could not start because keyboard filtering was unavailable.\n\n{ex.Message}",
                "ValnoTia");
            MainWindow.Dispatcher.BeginInvoke(CloseSession);
            return;
        }
        // If any later step throws, keyboard filtering is stopped before the exception propagates.
        try
        {
            Settings.Saturation = 100;
            IsFullScreen = true;
            ReconcileDisplays();
            MainWindow.Activate();
            coverTimer.Start();
        }
        catch
        {
            KeyboardGuard.Stop();
            throw;
        }
    }

    internal void EnsureCoverage()
    {
        // During any of these conditions, no window is raised or repositioned.
        if (!IsFullScreen || isOverlayUiActive() || Settings.IsSaturationPreviewing || Windows.Any(w => w.Controls.IsOpen))
            return;
        foreach (var window in Windows)
        {
            // A window is skipped if it has no assigned display, or if it is already topmost,
            // fills its display and has no shell overlay above it; any other window is raised,
            // placed over its display and marked.
            if (window.Display is not { } display
                || (FullscreenCover.IsTopmost(window)
                    && DisplayMonitors.FillsDisplay(window, display)
                    && !FullscreenCover.HasShellOverlayAbove(window)))
                continue;
            window.Topmost = true;
            DisplayMonitors.Place(window, display, topmost: true);
            FullscreenCover.Mark(window, true);
        }
    }

    internal void ReconcileDisplays()
    {
        if (!IsFullScreen)
            return;
        Settings.CancelControlsPreview();
        var displays = getDisplays();
        // Prefers the display the main window was last given, then the one it currently lies on,
        // then the first; the list must hold at least one display.
        var mainDisplay = displays.FirstOrDefault(m => m.Id == MainWindow.Display?.Id)
            ?? displays.FirstOrDefault(m => m.Id == DisplayMonitors.FromWindow(MainWindow).Id)
            ?? displays[0];
        MainWindow.EnterFullScreen(mainDisplay);
        // Example: displays A, B, C with main on A and companions {B, D}: D is closed, C is
        // created, B is reused.
        var companionIds = displays.Where(m => m.Id != mainDisplay.Id).Select(m => m.Id).ToHashSet();
        // ToArray snapshots the keys because the dictionary is modified inside the loop;
        // AllowClose is set before Close on each stale window.
        foreach (var id in companions.Keys.Where(id => !companionIds.Contains(id)).ToArray())
        {
            companions[id].AllowClose = true;
            companions[id].Close();
            companions.Remove(id);
        }
        foreach (var display in displays.Where(m => m.Id != mainDisplay.Id))
        {
            if (!companions.TryGetValue(display.Id, out var window))
            {
                window = CreateWindow();
                // New companions stay out of the taskbar and do not take focus from the main
                // window when shown.
                window.ShowInTaskbar = false;
                window.ShowActivated = false;
                companions.Add(display.Id, window);
                window.Show();
            }
            // Reapplied to existing companions too, so a changed display size or position is
            // picked up.
            window.EnterFullScreen(display);
        }
    }

    private void OnExitRequested()
    {
        if (!IsFullScreen || exitPending)
            return;
        exitPending = true;
        // The queued close rechecks IsFullScreen because the session may have closed before it
        // runs.
        MainWindow.Dispatcher.BeginInvoke(() =>
        {
            exitPending = false;
            if (IsFullScreen)
                CloseSession();
        });
    }

    internal void CloseSession()
    {
        if (IsClosed)
            return;
        // Windows becomes empty once IsClosed is set, so the snapshot must be taken first.
        var windows = Windows.ToArray();
        IsClosed = true;
        IsFullScreen = false;
        KeyboardGuard.Stop();
        preferences?.Flush();
        displayTimer.Stop();
        coverTimer.Stop();
        Settings.CancelControlsPreview();
        foreach (var window in windows)
        {
            window.AllowClose = true;
            window.Controls.CloseWithoutExit();
            // Skips windows no longer shown, such as the main window when this runs from its
            // Closed handler.
            if (window.IsVisible) window.Close();
        }
        companions.Clear();
        // Runs last, after all windows and timers are shut down.
        sessionClosed();
    }

    private void OnDisplaysChanged(object? sender, EventArgs args)
    {
        // The event can be raised off the UI thread, so the timer restart is marshalled onto the
        // main window's dispatcher.
        MainWindow.Dispatcher.BeginInvoke(() =>
        {
            displayTimer.Stop();
            displayTimer.Start();
        });
    }
    private void OnApplicationExit(object sender, ExitEventArgs args)
    {
        // Covers an application exit that happens without CloseSession having run.
        KeyboardGuard.Stop();
        preferences?.Flush();
    }

    public void Dispose()
    {
        // CloseSession returns at once if the session is already closed, so Dispose may follow it.
        CloseSession();
        KeyboardGuard.Dispose();
        preferences?.Dispose();
        application.Exit -= OnApplicationExit;
        SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
        Settings.ExitRequested -= OnExitRequested;
        displayTimer.Stop();
        coverTimer.Stop();
        foreach (var window in companions.Values.ToArray())
        {
            window.AllowClose = true;
            window.Close();
        }
        companions.Clear();
    }
}
