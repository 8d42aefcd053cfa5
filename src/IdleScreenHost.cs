/*
 * Keeps one rain session alive for the process lifetime. A 250 ms background dispatcher timer
 * polls user activity, opening a session once physical idle reaches the configured minutes and
 * closing it when the pointer is deliberately moved during business hours. Session lock,
 * disconnect and power events arrive from SystemEvents, are queued onto the dispatcher, and close
 * settings and any session while blocking new ones. The tray, settings window and update
 * controller reach the host through callbacks into ShowNow, OpenSettings, Quit, PrepareForUpdate
 * and ResumeAfterUpdateFailure. Nothing acts until Start has run, and Dispose runs at most once,
 * including on application exit.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ValnoTia;

/// <summary>
/// Owns the trigger states for the process lifetime. A closed session returns to
/// waiting; the tray is the only recovery surface while waiting or suspended.
/// </summary>
internal sealed class IdleScreenHost : IDisposable
{
    internal RainSettings Settings { get; }
    internal RainCoordinator? Session { get; private set; }
    internal SettingsWindow? SettingsWindow { get; private set; }
    /// <summary>
    /// True only after Start, before Dispose, with no session open; it does not look at suspension
    /// or session availability.
    /// </summary>
    internal bool IsWaiting => !disposed && started && Session is null;
    /// <summary>
    /// An update may replace the program only when nothing is on screen or in use; a missing tray
    /// counts as a closed menu because null is not true.
    /// </summary>
    internal bool CanApplyUpdate => !disposed && started && !sessionUnavailable && !suspended && !updating
        && Session is null && SettingsWindow is null && tray?.IsMenuOpen != true && !Settings.IsSaturationPreviewing;

    private readonly Application application;
    private readonly IUserActivity activity;
    private readonly Func<DateTime> localNow;
    private readonly Func<long> uptime;
    private readonly Func<IReadOnlyList<DisplayMonitor>>? displays;
    private readonly DispatcherTimer timer;
    private readonly PreferencesStore? preferences;
    private readonly bool desktopIntegration;
    private readonly bool enableUpdates;
    private ScreenTray? tray;
    private UpdateController? updates;
    /// <summary>
    /// Cumulative pointer travel and uptime tick from which dismissal is measured; both are set
    /// together by ResetMouseDismissalBaseline.
    /// </summary>
    private long activationMouseTravel;
    private long mouseArmedAt;
    /// <summary>
    /// Business-hours state seen on the previous tick, compared to detect a boundary crossing while
    /// a session is open.
    /// </summary>
    private bool lastBusinessHours;
    private bool sessionUnavailable;
    private bool suspended;
    private bool disposed;
    private bool started;
    private bool updating;

    /// <summary>
    /// Null dependencies fall back to physical input, DateTime.Now and Environment.TickCount64;
    /// displays stays null when not supplied and is passed unchanged to each RainCoordinator. No
    /// input is observed until Start.
    /// </summary>
    internal IdleScreenHost(
        Application app, IUserActivity? activity = null, Func<DateTime>? localNow = null,
        Func<long>? uptime = null,
        Func<IReadOnlyList<DisplayMonitor>>? displays = null, bool desktopIntegration = true,
        bool rememberPreferences = true, string? preferencesPath = null, bool enableUpdates = true)
    {
        this.application = app;
        this.activity = activity ?? new PhysicalActivity();
        this.localNow = localNow ?? (() => DateTime.Now);
        this.uptime = uptime ?? (() => Environment.TickCount64);
        this.displays = displays;
        this.desktopIntegration = desktopIntegration;
        this.enableUpdates = enableUpdates;
        Settings = new RainSettings();
        if (rememberPreferences)
            preferences = new PreferencesStore(Settings, preferencesPath);
        Settings.ControlsPreviewChanged += ResetMouseDismissalBaseline;
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) => Tick();
        // Exit runs Dispose, so system event handlers are detached even when Quit is not the path
        // out.
        app.Exit += OnApplicationExit;
    }

    /// <summary>
    /// Repeat calls and calls after Dispose are ignored; automaticTicks false leaves the timer
    /// stopped so the caller drives Tick itself.
    /// </summary>
    internal void Start(bool showNow, bool automaticTicks = true)
    {
        if (started || disposed) return;
        activity.Start();
        // Idle time is counted from Start, not from whatever the activity source saw earlier.
        activity.ResetIdle();
        started = true;
        if (desktopIntegration)
        {
            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            // The tray's settings command is queued with BeginInvoke rather than run inline; the
            // "Starting" and false fallbacks cover the time before updates exists or when updates
            // are disabled.
            tray = new ScreenTray(
                () => ShowNow(), () => application.Dispatcher.BeginInvoke(OpenSettings),
                Quit, () => Session is not null, CheckForUpdates,
                () => updates?.Version ?? "Starting", () => updates?.Status ?? "Starting",
                () => updates?.CanCheck ?? false);
            if (enableUpdates)
            {
                // The controller asks CanApplyUpdate, calls PrepareForUpdate before replacing the
                // program and ResumeAfterUpdateFailure if that fails, and reports through tray
                // notifications.
                updates = new UpdateController(() => CanApplyUpdate, PrepareForUpdate,
                    ResumeAfterUpdateFailure, text => tray?.Notify(text));
                updates.Start();
            }
        }
        if (automaticTicks) timer.Start();
        if (showNow) ShowNow();
    }

    /// <summary>
    /// With a session open, each tick decides dismissal; without one, it decides whether idle time
    /// has been reached.
    /// </summary>
    internal void Tick()
    {
        if (disposed || !started || sessionUnavailable || suspended || updating) return;
        // Settings, their preview return or the tray menu own the pointer. Keep
        // physical idle measured from when they close so the preview cannot start
        // a session by itself.
        if (SettingsWindow?.IsVisible == true || tray?.IsMenuOpen == true)
        {
            activity.ResetIdle();
            ResetMouseDismissalBaseline();
            return;
        }
        if (Session is { } session)
        {
            bool businessHours = ScreenSchedule.IsBusinessHours(localNow());
            if (businessHours != lastBusinessHours)
            {
                // The business-hours boundary is not mouse travel. Rebase while the
                // session remains open so travel gathered before the boundary cannot
                // dismiss the session once dismissal comes into force.
                ResetMouseDismissalBaseline();
                lastBusinessHours = businessHours;
            }
            // The saturation preview and the on-screen controls use the pointer;
            // movement while they are open is not proof that the user has returned.
            bool guiOpen = Settings.IsSaturationPreviewing
                || session.Windows.Any(window => window.Controls.IsOpen);
            MouseMotion motion = activity.Motion;
            // Motion is owned from the later of the baseline and the start of the current
            // movement, so a movement that began before the baseline is timed only from the
            // baseline.
            long mouseOwnership = Math.Max(mouseArmedAt, motion.StartedAt);
            // Every condition must hold: business hours, no pointer-using controls, at least 3
            // units of travel since the baseline, at least 1000 ms of owned movement, and the last
            // movement within the quiet gap of now. Example: armed at 10,000, motion started 9,500
            // and last 11,200 gives ownership 10,000 and 1,200 ms, enough to close. Outside
            // business hours the pointer never dismisses.
            if (businessHours
                && !guiOpen
                && activity.MouseTravel - activationMouseTravel >= 3
                && motion.LastAt - mouseOwnership >= 1000
                && uptime() - motion.LastAt <= MouseMotion.QuietGapMilliseconds)
                session.CloseSession();
        }
        else
        {
            // Clamped at zero in case the last activity tick is later than the uptime reading.
            long idleTicks = Math.Max(0, uptime() - activity.LastActivityTick);
            // Example: IdleMinutes of 5 gives a threshold of 300,000 ms.
            if (idleTicks >= Settings.IdleMinutes * 60_000.0) ShowNow();
        }
    }

    internal void ShowNow()
    {
        if (disposed || !started || sessionUnavailable || suspended || updating) return;
        // An open session is never duplicated; it only picks up display changes and resumes any
        // settings preview.
        if (Session is { } session)
        {
            session.ReconcileDisplays();
            SettingsWindow?.ResumePreview();
            return;
        }
        // The last callback tells the coordinator when the settings window or tray menu holds the
        // pointer.
        session = new RainCoordinator(application, displays, OnSessionClosed, false,
            null, Settings, () => SettingsWindow?.IsVisible == true || tray?.IsMenuOpen == true);
        Session = session;
        // Seeded here so the first tick does not mistake the opening state for a boundary
        // crossing.
        lastBusinessHours = ScreenSchedule.IsBusinessHours(localNow());
        session.MainWindow.Show();
        // Set after the windows show, so travel before the session opened never counts toward
        // dismissal.
        ResetMouseDismissalBaseline();
        // An open settings window is raised above the new rain windows and kept topmost while the
        // session lasts.
        if (SettingsWindow?.IsVisible == true)
        {
            SettingsWindow.Topmost = true;
            SettingsWindow.ResumePreview();
            SettingsWindow.Activate();
        }
        tray?.SetShowing(true);
    }

    /// <summary>
    /// Called by the coordinator when its session closes; resetting idle means a full idle period
    /// must pass before the next session.
    /// </summary>
    private void OnSessionClosed()
    {
        Session?.Dispose();
        Session = null;
        preferences?.Flush();
        activity.ResetIdle();
        if (SettingsWindow?.IsVisible == true) SettingsWindow.Topmost = false;
        tray?.SetShowing(false);
    }

    internal void OpenSettings()
    {
        if (disposed || !started || sessionUnavailable || suspended || updating)
            return;
        // A second request only brings the existing window forward.
        if (SettingsWindow?.IsVisible == true)
        {
            SettingsWindow.Activate();
            return;
        }
        // The settings window replaces the on-screen controls of every rain window.
        if (Session is { } session)
            foreach (var rainWindow in session.Windows) rainWindow.Controls.CloseWithoutExit();
        SettingsWindow = new SettingsWindow(Settings, () => Session is not null)
        {
            Topmost = Session is not null
        };
        var window = SettingsWindow;
        // The handler captures this window and clears SettingsWindow only if it is still the
        // current one, so a later window is not lost.
        window.Closed += (_, _) =>
        {
            if (SettingsWindow == window) SettingsWindow = null;
            preferences?.Flush();
            activity.ResetIdle();
            ResetMouseDismissalBaseline();
        };
        window.Show();
    }

    private void CloseSettings() => SettingsWindow?.CloseWithoutExit();

    internal void CheckForUpdates() => updates?.CheckAsync(true);

    /// <summary>
    /// Returns false to veto the update; on success the updating flag blocks Tick, ShowNow and
    /// OpenSettings until the process is replaced or ResumeAfterUpdateFailure runs.
    /// </summary>
    private bool PrepareForUpdate()
    {
        if (!CanApplyUpdate) return false;
        // Preferences must be saved before the update replaces the program; the
        // running process remains the fallback if saving fails.
        if (preferences?.Flush() == false) return false;
        updating = true;
        timer.Stop();
        return true;
    }

    private void ResumeAfterUpdateFailure()
    {
        if (disposed) return;
        // Idle is reset so time spent on the failed update cannot open a session at the next tick.
        updating = false;
        activity.ResetIdle();
        timer.Start();
    }

    // Pointer travel is measured from here, so movement made while settings or
    // previews owned the pointer does not count toward dismissal.
    private void ResetMouseDismissalBaseline()
    {
        activationMouseTravel = activity.MouseTravel;
        mouseArmedAt = uptime();
        // The preview is resumed only while editing and not during a saturation preview, which
        // uses the pointer itself.
        if (SettingsWindow is { IsEditing: true } && !Settings.IsSaturationPreviewing)
            SettingsWindow.ResumePreview();
    }

    internal void SetSessionAvailable(bool available)
    {
        // Availability and suspension are separate flags; either one blocks new sessions until it
        // clears.
        sessionUnavailable = !available;
        ResetAfterDesktopChange();
    }

    internal void SetSuspended(bool value)
    {
        suspended = value;
        ResetAfterDesktopChange();
    }

    /// <summary>
    /// Any desktop change closes settings and the session, and restarts idle timing.
    /// </summary>
    private void ResetAfterDesktopChange()
    {
        CloseSettings();
        Session?.CloseSession();
        activity.ResetIdle();
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs args)
    {
        // SystemEvents raise these off the UI thread, so work is queued to the dispatcher; the
        // disposed check covers callbacks that run after Dispose. Reasons not listed are ignored.
        application.Dispatcher.BeginInvoke(() =>
        {
            if (disposed) return;
            // A locked, disconnected or logged-off session shows nothing.
            // Unlock, logon or reconnect resumes.
            switch (args.Reason)
            {
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                case SessionSwitchReason.SessionLogoff:
                case SessionSwitchReason.SessionLock:
                    SetSessionAvailable(false);
                    break;
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                case SessionSwitchReason.SessionLogon:
                case SessionSwitchReason.SessionUnlock:
                    SetSessionAvailable(true);
                    break;
            }
        });
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs args)
    {
        application.Dispatcher.BeginInvoke(() =>
        {
            if (disposed) return;
            if (args.Mode == PowerModes.Suspend) SetSuspended(true);
            else if (args.Mode == PowerModes.Resume) SetSuspended(false);
        });
    }

    private void Quit()
    {
        // Quitting is refused while a session is open.
        if (Session is not null) return;
        Dispose();
        application.Shutdown();
    }

    private void OnApplicationExit(object sender, ExitEventArgs args) => Dispose();

    public void Dispose()
    {
        if (disposed) return;
        // Set first so queued callbacks and re-entrant calls return early.
        disposed = true;
        timer.Stop();
        updates?.Dispose();
        Settings.ControlsPreviewChanged -= ResetMouseDismissalBaseline;
        // Detached under the same condition that attached them in Start.
        if (desktopIntegration && started)
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
        CloseSettings();
        Session?.CloseSession();
        activity.Dispose();
        preferences?.Dispose();
        tray?.Dispose();
        tray = null;
        application.Exit -= OnApplicationExit;
    }
}
