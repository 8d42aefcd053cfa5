/*
 * Runs an end-to-end scripted check of the idle-screen host and reports every outcome through the
 * check callback as a pass flag plus a description. It first checks the schedule boundaries and
 * the legacy preference load. It then drives one host through a long timeline: waiting,
 * activation, editing, mouse dismissal, after-hours and weekend protection, the settings window,
 * session loss, suspend, repeated cycles and disposal. The locals tick and localTime are captured
 * by the closures handed to the host and to ManualActivity, so changing them between Tick calls is
 * how time passes. The steps must run in order, because each one starts from the state the
 * previous one left behind.
 */
namespace ValnoTia;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

internal static class IdleVerification
{
    /// <summary>
    /// The host receives Application.Current and the run creates WPF windows, so this expects to
    /// run on a thread with a running WPF application. It writes a preferences subfolder and a
    /// settings-window.png screenshot under outputDirectory. The displays list is returned
    /// unchanged by the host's display provider.
    /// </summary>
    internal static async Task RunAsync(
        string outputDirectory,
        IReadOnlyList<DisplayMonitor> displays,
        Action<bool, string> check)
    {
        // Fixed Monday anchor for every simulated time: day offsets 0 to 4 are weekdays, 5 and 6
        // the weekend, and 7 the following Monday.
        var monday = new DateTime(2026, 10, 19);
        check(
            Enumerable.Range(0, 5).All(day =>
            {
                // Probes both sides of each boundary one tick apart. For each weekday,
                // 5:59:59.9999999 must be outside business hours, 6:00 inside, 17:59:59.9999999
                // inside and 18:00 outside, which makes business hours the half-open range from
                // 6:00 up to but not including 18:00.
                var day6 = monday.AddDays(day).AddHours(6);
                if (ScreenSchedule.IsBusinessHours(day6.AddTicks(-1)))
                {
                    return false;
                }

                if (!ScreenSchedule.IsBusinessHours(day6))
                {
                    return false;
                }

                var day18 = monday.AddDays(day).AddHours(18);
                if (!ScreenSchedule.IsBusinessHours(day18.AddTicks(-1)))
                {
                    return false;
                }

                return !ScreenSchedule.IsBusinessHours(day18);
            }),
            "Every weekday changes dismissal rules at exactly 6 AM and 6 PM local time");
        // Checks every whole hour, 0 through 23, on both weekend days.
        check(
            new[] { monday.AddDays(5), monday.AddDays(6) }.All(
                day => Enumerable.Range(0, 24).All(
                    hour => !ScreenSchedule.IsBusinessHours(day.AddHours(hour)))),
            "All of Saturday and Sunday require saturation dismissal");

        // A fresh GUID folder keeps a file left by an earlier run from being read.
        var legacyFolder = Path.Combine(outputDirectory, "preferences", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(legacyFolder);
        var legacyFile = Path.Combine(legacyFolder, "legacy.json");
        // Version-1 content with no idle delay or saturation fields, so the check below can only
        // pass if those two fall back to 10 and 100.
        File.WriteAllText(legacyFile, "{\"version\":1,\"theme\":\"Fire\",\"speed\":1.5,\"density\":1.4,\"color\":45}");
        var legacySettings = new RainSettings();
        // The check runs right after construction inside the using, so the store must load the
        // file into the settings object in its constructor.
        using (new PreferencesStore(legacySettings, legacyFile))
        {
            check(
                legacySettings.Theme == DisplayTheme.Fire &&
                legacySettings.Hue == 45 &&
                legacySettings.IdleMinutes == 10 &&
                legacySettings.Saturation == 100,
                "Existing preferences keep their theme and color while gaining the ten-minute default and full saturation");
        }

        // The setter clamps the value: 999 reads back as 120.
        legacySettings.IdleMinutes = 999;
        check(legacySettings.IdleMinutes == 120,
            "Idle delay is constrained to one through 120 minutes");

        // The millisecond clock starts above zero because ManualActivity treats a Motion.LastAt of
        // 0 as "no earlier movement".
        var tick = 10_000L;
        // 10:00 on Monday, inside business hours, so mouse movement can dismiss the animation.
        var localTime = monday.AddHours(10);
        var activity = new ManualActivity(() => tick);
        // Both clock delegates read the captured locals, so every later assignment to localTime or
        // tick is seen on the next host call.
        var host = new IdleScreenHost(
            Application.Current,
            activity,
            () => localTime,
            () => tick,
            () => displays,
            true,
            false,
            null,
            false);
        try
        {
            host.Start(false, false);
            check(
                host.IsWaiting &&
                host.Session is null &&
                activity.IsActive &&
                host.Settings.IdleMinutes == 10 &&
                host.Settings.Saturation == 100,
                "Sign-in background mode waits with a ten-minute default and no animation or keyboard blocking");

            // 600,000 ms is ten minutes. Stopping 1 ms short leaves the idle time at 599,999 ms,
            // so no session may open.
            tick += (10 * 60_000L) - 1;
            host.Tick();
            check(host.Session is null,
                "The animation does not launch before ten complete idle minutes");

            // PressKey moves LastActivityTick to the current tick, so the following 599,999 ms
            // again falls just short of the delay.
            activity.PressKey();
            tick += (10 * 60_000L) - 1;
            host.Tick();
            check(host.Session is null, "Human keyboard activity restarts the idle countdown");

            // The extra millisecond makes the idle time exactly 600,000 ms, which must open the
            // session. The delay gives the windows time to appear.
            tick++;
            host.Tick();
            await Task.Delay(100);
            var session = host.Session;
            // The window count of 3 assumes that displays holds three monitors.
            check(session is not null &&
                  session.IsFullScreen &&
                  session.Windows.Count == 3 &&
                  session.KeyboardGuard.IsActive,
                "Ten idle minutes activate full-screen animation on three displays");
            var windows = session!.Windows.ToArray();
            // Runs further checks on the same session with the same callback before editing
            // starts.
            CoverVerification.Run(session, check);

            // The controls of the last window are anchored to that window's Grid content and
            // opened. Waiting for IsSaturationPreviewing confirms the host has noticed that
            // editing began.
            var editing = windows.Last().Controls;
            editing.PlacementTarget = (Grid)windows.Last().Content;
            editing.IsOpen = true;
            await UntilAsync(() => host.Settings.IsSaturationPreviewing);
            // Frame baseline that the next check compares against to prove rendering continued
            // while editing.
            var editingFrames = windows.Sum(window => window.Surface.Frames);

            // This loop pattern makes six moves at test times 0, 250, …, 1,250 ms with no advance
            // before the first one. That is 1,250 ms of motion and 18 units of travel, longer than
            // the one second that later dismisses a session.
            for (var milliseconds = 0; milliseconds <= 1_250; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            // Speed 150 must read back as 1.5, and the idle slider value 12 as 12 minutes.
            editing.SpeedSlider.Value = 150;
            editing.DensitySlider.Value = 120;
            editing.ColorSlider.Value = 180;
            editing.IdleDelaySlider.Value = 12;
            await Task.Delay(100);
            check(host.Session == session &&
                  editing.IsOpen &&
                  windows.All(window => window.IsVisible && window.Surface.IsAnimating) &&
                  windows.Sum(window => window.Surface.Frames) > editingFrames &&
                  host.Settings.Speed == 1.5 &&
                  host.Settings.IdleMinutes == 12,
                "Business-hours mouse movement while editing controls keeps all three monitors animating and settings usable");

            // Places the pointer over the theme selector and opens its dropdown before the same
            // 1,250 ms of motion. Selecting Ribbons must reach every window's surface.
            VerificationPointer.MoveTo(editing.ThemeSelector);
            editing.ThemeSelector.Focus();
            editing.ThemeSelector.IsDropDownOpen = true;
            editing.ThemeSelector.SelectedValue = DisplayTheme.Ribbons;
            for (var milliseconds = 0; milliseconds <= 1_250; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            await Task.Delay(80);
            check(host.Session == session &&
                  editing.IsOpen &&
                  editing.ThemeSelector.IsDropDownOpen &&
                  windows.All(window => window.Surface.Theme == DisplayTheme.Ribbons) &&
                  session.KeyboardGuard.IsActive,
                "The theme dropdown also protects the animation across every monitor during business hours");
            editing.ThemeSelector.IsDropDownOpen = false;

            // The tick has not moved since the last loop, so this move continues the same motion
            // span and adds 50 to the travel. Closing the controls must not let that travel,
            // collected while editing, count toward dismissal.
            activity.MoveMouse(50);
            editing.IsOpen = false;
            await UntilAsync(() => !host.Settings.IsSaturationPreviewing);
            host.Tick();
            check(host.Session == session,
                "Closing the controls does not dismiss the animation using accumulated slider movement");

            // Opens and closes the controls, with movement in between, before a single Tick, so
            // the host must catch the whole cycle without seeing the intermediate state.
            editing.IsOpen = true;
            await UntilAsync(() => host.Settings.IsSaturationPreviewing);
            activity.MoveMouse(50);
            editing.IsOpen = false;
            await UntilAsync(() => !host.Settings.IsSaturationPreviewing);
            host.Tick();
            check(host.Session == session,
                "A controls open-and-close cycle between idle timer ticks still waits for fresh mouse movement");

            // Puts the settings back to default values, with the idle delay at 10, which the tray
            // Settings slider later shows.
            host.Settings.Theme = DisplayTheme.JalbevikRain;
            host.Settings.Speed = 1;
            host.Settings.Density = 1;
            host.Settings.Hue = 0;
            host.Settings.IdleMinutes = 10;
            activity.MoveMouse(2);
            host.Tick();
            check(host.Session == session,
                "Tiny pointer jitter does not immediately dismiss a new animation");
            // After a one-unit move, 1,100 ms pass with no movement. A Tick at that point must not
            // treat the earlier flick as sustained motion.
            activity.MoveMouse(1);
            host.Tick();
            tick += 1_100;
            host.Tick();
            check(host.Session == session,
                "A brief mouse flick does not dismiss the screen later when movement has stopped");

            // Four moves at 0, 250, 500 and 750 ms span 750 ms of the test clock, short of one
            // second.
            for (var milliseconds = 0; milliseconds <= 750; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            check(host.Session == session,
                "Less than one second of sustained mouse movement leaves the animation running");

            // Opening the controls while that 750 ms span is pending must cancel it, even though
            // 1,250 ms of motion follows.
            editing.IsOpen = true;
            await UntilAsync(() => host.Settings.IsSaturationPreviewing);
            for (var milliseconds = 0; milliseconds <= 1_250; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            check(host.Session == session &&
                  editing.IsOpen,
                "Opening controls during the mouse grace period cancels dismissal while editing continues");

            editing.IsOpen = false;
            await UntilAsync(() => !host.Settings.IsSaturationPreviewing);
            // After the controls close, a new span starts: moves at 0 to 750 ms leave 250 ms still
            // missing.
            for (var milliseconds = 0; milliseconds <= 750; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            check(host.Session == session,
                "Closing controls requires a fresh full second of mouse movement");

            // The fifth move, 250 ms later, brings the post-close span to 1,000 ms, which must
            // close all windows, stop the surfaces and release the keyboard guard.
            tick += 250;
            activity.MoveMouse(3);
            host.Tick();
            check(host.IsWaiting &&
                  host.Session is null &&
                  session.IsClosed &&
                  !session.KeyboardGuard.IsActive &&
                  windows.All(w => !w.IsVisible && !w.Surface.IsAnimating),
                "A full second of business-hours mouse movement closes every animation window and releases the keyboard while monitoring continues");

            // An immediate Tick with no time passing must find the idle countdown restarted by the
            // dismissal.
            host.Tick();
            check(host.Session is null,
                "Dismissal starts a fresh idle period instead of immediately reopening the animation");

            // 18:00 is outside business hours. Ten more idle minutes reopen the animation, and the
            // 100-unit move afterwards must not close it.
            localTime = monday.AddHours(18);
            tick += 10 * 60_000L;
            host.Tick();
            await Task.Delay(80);
            activity.MoveMouse(100);
            host.Tick();
            check(host.Session != null, "Mouse movement after 6 PM does not dismiss the animation");
            var controls = host.Session!.Windows.Last().Controls;
            controls.PlacementTarget = (Grid)host.Session.Windows.Last().Content;
            controls.IsOpen = true;
            await Task.Delay(80);
            check(controls.IsOpen &&
                  host.Settings.IsSaturationPreviewing &&
                  controls.SaturationSlider.Value == 100,
                "Every active-screen control menu starts at 100 percent saturation");
            // While the menu stays open, a saturation of 69 must leave the session running. The
            // dismissal and the reset to 100 are expected only after the menu closes.
            controls.SaturationSlider.Value = 69;
            await Task.Delay(80);
            check(host.Session != null,
                "After-hours saturation at 69 waits for the control menu to close");
            controls.IsOpen = false;
            await UntilAsync(() => host.Session is null);
            check(host.IsWaiting &&
                  host.Session is null &&
                  host.Settings.Saturation == 100 &&
                  activity.IsActive,
                "Closing the after-hours menu at 69 dismisses the animation, resets saturation to 100 and keeps idle monitoring alive");

            // No session is running here. The slider reads 10 because the idle delay was reset
            // above.
            host.OpenSettings();
            await Task.Delay(120);
            var settingsWindow = host.SettingsWindow;
            var backgroundControls = settingsWindow.Controls;
            check(settingsWindow.IsVisible &&
                  backgroundControls.IdleDelaySlider.Value == 10,
                "Tray Settings opens a persistent window while no animation is showing");

            host.OpenSettings();
            check(host.SettingsWindow == settingsWindow,
                "Repeated tray Settings requests reuse the existing window");
            // The delay drops to 2 minutes and the clock jumps 10 minutes past both delays. The
            // following motion must neither dismiss nor activate anything while tray Settings is
            // open.
            backgroundControls.IdleDelaySlider.Value = 2;
            tick += 10 * 60_000L;
            host.Tick();
            for (var milliseconds = 0; milliseconds <= 1_250; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            check(host.Session == null && settingsWindow.IsVisible,
                "Moving the mouse or reaching the idle deadline leaves tray Settings open and pauses activation");

            // A separate small window takes focus. Settings must survive losing focus, and is then
            // activated again before the screenshot.
            using (var focusProbe = new FocusProbe())
            {
                focusProbe.Show();
                focusProbe.Activate();
                await Task.Delay(80);
                check(settingsWindow.IsVisible,
                    "Tray Settings remains open after another window takes focus");
            }
            settingsWindow.Activate();

            // Renders the settings window at 96 DPI, sized to its ActualWidth and ActualHeight
            // truncated to whole pixels, and saves it as a single-frame PNG.
            var settingsImage = new RenderTargetBitmap(
                (int)settingsWindow.ActualWidth,
                (int)settingsWindow.ActualHeight,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32);
            settingsImage.Render(settingsWindow);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(settingsImage));
            using (var stream = File.Create(Path.Combine(outputDirectory, "settings-window.png")))
            {
                encoder.Save(stream);
            }

            // While a session runs, the settings window is expected to be Topmost. After
            // CloseSession it must stay visible but lose Topmost.
            host.ShowNow();
            await Task.Delay(80);
            check(host.SettingsWindow == settingsWindow &&
                  settingsWindow.IsVisible &&
                  settingsWindow.Topmost &&
                  host.Session != null,
                "Start now can preview the animation without closing the existing Settings window");
            host.Session!.CloseSession();
            check(settingsWindow.IsVisible && !settingsWindow.Topmost && host.Session == null,
                "The Settings window also survives the preview session being dismissed");
            // A saturation of 69 on the background window is applied only when that window closes.
            // The check then expects saturation back at 100 and the 2-minute delay kept.
            backgroundControls.SaturationSlider.Value = 69;

            settingsWindow.Close();
            await UntilAsync(() => host.SettingsWindow is null);
            check(host.IsWaiting &&
                  host.SettingsWindow == null &&
                  host.Settings.IdleMinutes == 2 &&
                  host.Settings.Saturation == 100,
                "Closing idle tray Settings at 69 keeps the waiting app alive and applies the new idle delay");

            // Sunday noon. The tick has not moved since the last simulated mouse move, so adding
            // 119,999 ms falls 1 ms short of the new 2-minute delay, and the following millisecond
            // reaches it.
            localTime = monday.AddDays(6).AddHours(12);
            tick += 2 * 60_000L - 1;
            host.Tick();
            check(host.Session is null,
                "Changing the idle delay takes effect for the next countdown");
            tick++;
            host.Tick();
            await Task.Delay(80);
            activity.MoveMouse(100);
            host.Tick();
            check(host.Session != null,
                "Weekend animation ignores physical mouse movement");
            // Opens tray Settings over a running weekend session. Motion must not close either
            // one, and speed 150 must reach every window's scene as 1.5.
            host.OpenSettings();
            await Task.Delay(100);
            var activeSettings = host.SettingsWindow;
            for (var milliseconds = 0; milliseconds <= 1_250; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            activeSettings.Controls.SpeedSlider.Value = 150;
            check(activeSettings.IsVisible &&
                  activeSettings.Topmost &&
                  host.Session != null &&
                  host.Session.Windows.All(window => window.Surface.Scene.Speed == 1.5),
                "Tray Settings also works above a running full-screen session and updates every display");
            host.ShowNow();
            check(activeSettings.IsVisible && host.Settings.IsSaturationPreviewing,
                "A repeated full-screen request keeps the Settings window available for live editing");
            activeSettings.Close();
            await UntilAsync(() => host.SettingsWindow is null);
            check(host.Session != null,
                "Closing active tray Settings normally keeps the animation running");

            // Closing active Settings with saturation at 69 must end the session and restore 100,
            // while the host keeps waiting.
            host.OpenSettings();
            await Task.Delay(80);
            host.SettingsWindow!.Controls.SaturationSlider.Value = 69;
            host.SettingsWindow.Close();
            await UntilAsync(() => host.Session is null);
            check(host.IsWaiting &&
                  host.SettingsWindow == null &&
                  host.Settings.Saturation == 100,
                "Closing active tray Settings at 69 dismisses the screen and restores full saturation without quitting the monitor");

            host.ShowNow();
            await Task.Delay(80);
            // One second before 6:00 on the following Monday the weekend rules still hold, so a
            // 100-unit move must not dismiss the session.
            localTime = monday.AddDays(7).AddHours(6).AddSeconds(-1);
            activity.MoveMouse(100);
            host.Tick();
            check(host.Session != null,
                "The weekend protection continues through Monday at 5:59:59 AM");

            // Crossing into business hours while the session is showing must not dismiss it by
            // itself. Dismissal needs new movement made after the controls close.
            localTime = monday.AddDays(7).AddHours(6);
            var morningSession = host.Session!;
            var morningControls = morningSession.MainWindow.Controls;
            morningControls.PlacementTarget = (Grid)morningSession.MainWindow.Content;
            morningControls.IsOpen = true;
            await UntilAsync(() => host.Settings.IsSaturationPreviewing);
            host.Tick();
            check(host.Session != null,
                "The 6 AM rule change waits for fresh mouse movement");
            for (var milliseconds = 0; milliseconds <= 1_250; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            check(host.Session != null && morningControls.IsOpen,
                "Crossing into business hours leaves active controls usable while the mouse moves");
            morningControls.IsOpen = false;
            await UntilAsync(() => !host.Settings.IsSaturationPreviewing);
            host.Tick();
            check(host.Session != null,
                "Closing controls after the 6 AM boundary still waits for new mouse movement");
            // Five moves at 0 to 1,000 ms make a full second of motion after the controls closed,
            // so the session must close.
            for (var milliseconds = 0; milliseconds <= 1_000; milliseconds += 250)
            {
                if (milliseconds > 0)
                {
                    tick += 250;
                }

                activity.MoveMouse(3);
                host.Tick();
            }

            check(host.IsWaiting && host.Session is null,
                "Fresh mouse movement dismisses an existing animation after the 6 AM boundary");

            // The session is started at 17:59:59 and the clock then moves to 18:00. The same
            // session object must survive a 100-unit move.
            localTime = monday.AddDays(7).AddHours(18).AddSeconds(-1);
            host.ShowNow();
            await Task.Delay(80);
            var eveningSession = host.Session!;
            localTime = monday.AddDays(7).AddHours(18);
            activity.MoveMouse(100);
            host.Tick();
            check(host.Session == eveningSession,
                "An already-visible animation becomes protected at the 6 PM boundary");
            // With the session unavailable, one hour passes. The check expects the windows closed
            // and keyboard filtering released.
            host.SetSessionAvailable(false);
            tick += 60 * 60_000L;
            host.Tick();
            check(host.Session is null &&
                  eveningSession != null &&
                  eveningSession.IsClosed &&
                  !eveningSession.KeyboardGuard.IsActive,
                "Windows session locking or disconnection releases animation windows and keyboard filtering");

            host.ShowNow();
            check(host.Session is null, "ValnoTia does not activate while its Windows session is unavailable");
            // Although an hour passed with no activity, the first Tick after the session becomes
            // available again must not open the animation, which shows the idle countdown
            // restarted.
            host.SetSessionAvailable(true);
            host.Tick();
            check(host.Session is null,
                "Windows sign-in or reconnection restarts the idle timer without an immediate popup");

            host.ShowNow();
            await Task.Delay(80);
            // Suspend is set while a session is showing, and two hours pass. Neither that time nor
            // a session-available signal may open or keep a session while suspended.
            host.SetSuspended(true);
            tick += 2 * 60 * 60_000L;
            host.Tick();
            check(host.Session is null,
                "Sleep suspends activation and stops rendering the previous animation");
            host.SetSessionAvailable(true);
            host.Tick();
            check(host.Session is null,
                "A session-connect event cannot activate the app while the computer is suspended");
            host.SetSuspended(false);
            host.Tick();
            check(host.Session is null,
                "Resuming from sleep starts a fresh idle countdown");

            // Back to 10:00 on Monday. Each of the 12 cycles forces a session and then makes one
            // second of motion. A cycle counts only if the session is gone, closed and has
            // released its keyboard guard.
            localTime = monday.AddHours(10);
            var completedCycles = 0;
            for (var cycle = 0; cycle < 12; cycle++)
            {
                host.ShowNow();
                await Task.Delay(50);
                var cycleSession = host.Session!;
                for (var milliseconds = 0; milliseconds <= 1_000; milliseconds += 250)
                {
                    if (milliseconds > 0)
                    {
                        tick += 250;
                    }

                    activity.MoveMouse(3);
                    host.Tick();
                }

                if (host.Session is null &&
                    cycleSession.IsClosed &&
                    !cycleSession.KeyboardGuard.IsActive)
                {
                    completedCycles++;
                }
            }

            check(completedCycles == 12 && activity.IsActive,
                "Twelve repeated three-monitor sessions release rendering windows and keyboard filters while the idle monitor survives");
            host.ShowNow();
            await Task.Delay(80);
            var lastSession = host.Session!;
            // Disposal must stop the activity source and close the last session. The finally block
            // also disposes the host if any earlier step throws.
            host.Dispose();
            check(!activity.IsActive && host.Session is null &&
                  lastSession.IsClosed && !lastSession.KeyboardGuard.IsActive,
                "Exiting the resident app releases its input observer, animation windows and keyboard filter");
        }
        finally
        {
            host?.Dispose();
        }

        // Pure classification checks. For the two message values probed, flag values 0 and 32 are
        // accepted as physical, 0x10 and 0x12 are rejected, and a first argument of -1 rejects
        // even otherwise accepted input.
        check(
            PhysicalActivity.IsPhysicalKeyboard(0, 0x100, 0) &&
            PhysicalActivity.IsPhysicalKeyboard(0, 0x105, 32) &&
            !PhysicalActivity.IsPhysicalKeyboard(0, 0x100, 0x10) &&
            !PhysicalActivity.IsPhysicalKeyboard(0, 0x100, 0x12) &&
            !PhysicalActivity.IsPhysicalKeyboard(-1, 0x100, 0),
            "Idle detection distinguishes physical keyboard input from injected automation");
        // The mouse rules follow the same pattern: flag 0 is accepted for both message values
        // probed, 1 and 3 are rejected, and a first argument of -1 is rejected.
        check(
            PhysicalActivity.IsPhysicalMouse(0, 0x200, 0) &&
            PhysicalActivity.IsPhysicalMouse(0, 0x20A, 0) &&
            !PhysicalActivity.IsPhysicalMouse(0, 0x200, 1) &&
            !PhysicalActivity.IsPhysicalMouse(0, 0x200, 0x3) &&
            !PhysicalActivity.IsPhysicalMouse(-1, 0x200, 0),
            "Idle and mouse-dismissal detection exclude injected mouse movements and clicks");

        // Uses the real native observers rather than ManualActivity, together with a real
        // KeyboardGuard.
        var nativeActivity = new PhysicalActivity();
        try
        {
            nativeActivity.Start();
            check(nativeActivity.IsActive,
                "Native keyboard and mouse activity observers start on their message thread");
            using (var probe = new KeyboardGuardVerification())
            using (var guard = new KeyboardGuard())
            {
                guard.Start();
                // Counters are read before the injected input is sent. The waits below then look
                // for at least two more ignored keyboard events and at least one more ignored
                // mouse event.
                var beforeKeyboard = nativeActivity.IgnoredKeyboardEvents;
                check(await probe.AutomationPassesGuardAsync(guard),
                    "Injected keyboard automation passes through while both idle detection and keyboard suppression are active");
                var beforeMouse = nativeActivity.IgnoredMouseEvents;
                check(KeyboardGuardVerification.SendMouseAutomation(),
                    "Native mouse automation can still send input while ValnoTia is active");
                // The observers update their counters off this call path, so the code polls for up
                // to two seconds before checking.
                await UntilAsync(() =>
                    nativeActivity.IgnoredKeyboardEvents >= beforeKeyboard + 2 &&
                    nativeActivity.IgnoredMouseEvents > beforeMouse);
                check(nativeActivity.IgnoredKeyboardEvents >= beforeKeyboard + 2 &&
                    nativeActivity.IgnoredMouseEvents > beforeMouse,
                    $"The real native observers identify and ignore injected keyboard and mouse activity (keyboard={nativeActivity.IgnoredKeyboardEvents - beforeKeyboard}, mouse={nativeActivity.IgnoredMouseEvents - beforeMouse})");
            }
            // Disposed here so IsActive can be checked. The finally block repeats the call for the
            // case where an earlier step throws.
            nativeActivity.Dispose();
            check(!nativeActivity.IsActive,
                "The native activity observers detach on resident-app shutdown");
        }
        finally
        {
            nativeActivity?.Dispose();
        }
    }

    /// <summary>
    /// Polls the condition every 20 ms for up to 2,000 ms of Environment.TickCount64. It returns
    /// silently on timeout, so the check that follows reports any failure.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = Environment.TickCount64 + 2_000;
        while (!condition() && Environment.TickCount64 < deadline)
        {
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Scripted activity source whose time comes from the supplied clock. Key presses and mouse
    /// moves only happen when the script calls them, and each one resets the idle start.
    /// </summary>
    private sealed class ManualActivity(Func<long> clock) : IUserActivity
    {
        public long LastActivityTick { get; private set; }
        public long MouseTravel { get; private set; }
        /// <summary>
        /// Tracks the current motion span: StartedAt is when continuous movement began and LastAt
        /// is the latest move.
        /// </summary>
        public MouseMotion Motion { get; private set; }
        internal bool IsActive { get; private set; }
        public void Start()
        {
            IsActive = true;
            ResetIdle();
        }
        public void ResetIdle() => LastActivityTick = clock();
        internal void PressKey() => ResetIdle();
        /// <summary>
        /// Continues the span when the previous move is within MouseMotion.QuietGapMilliseconds,
        /// and otherwise starts a new one. For example, moves at 10,000 and 10,250 ms keep
        /// StartedAt at 10,000 when that gap is at least 250 ms. Travel only grows.
        /// </summary>
        internal void MoveMouse(long travel)
        {
            var now = clock();
            var startedAt = Motion.LastAt != 0 && now - Motion.LastAt <= MouseMotion.QuietGapMilliseconds
                ? Motion.StartedAt
                : now;
            Motion = new MouseMotion(startedAt, now);
            MouseTravel += travel;
            ResetIdle();
        }
        /// <summary>
        /// Only clears IsActive, which the checks read after the host is disposed.
        /// </summary>
        public void Dispose() => IsActive = false;
    }

    /// <summary>
    /// Small tool window, kept off the taskbar, that is shown and activated to pull focus away from
    /// the settings window. Disposing it closes it.
    /// </summary>
    private sealed class FocusProbe : Window, IDisposable
    {
        internal FocusProbe()
        {
            Width = 80;
            Height = 60;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.ToolWindow;
        }

        public void Dispose() => Close();
    }
}
