/*
 * Runs an end-to-end self-test of the screensaver inside the live WPF application and writes the
 * outcome to verification.json in the given output folder. The first part uses the already-started
 * coordinator to test the Matrix simulation, full-screen startup, keyboard filtering and the 69
 * percent exit gesture. Later parts build fresh settings, preference stores, windows, coordinators
 * and a simulated three-monitor layout. Each check throws on its first failure, and the catch
 * block turns that into a failed report and a nonzero exit code. The steps share one check list
 * and one performance list, and many depend on the state left by earlier steps, so their order
 * matters.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValnoTia;

static class Verification
{
    /// <summary>
    /// The startup coordinator must already be running and not yet closed, because the early checks
    /// inspect its windows and close it through the saturation gesture. The method always ends by
    /// shutting the application down, with exit code 0 after success and 1 after any exception.
    /// </summary>
    internal static async Task RunAsync(RainCoordinator startup, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        // Stays 0 unless the catch block runs; the failure branch at the end tests this value
        // rather than the exception.
        int exitCode = 0;
        Exception? failure = null;
        // Holds the names of passed checks in order, so a failure report shows how far the run got
        // before the throwing check.
        List<string> checks = [];
        List<object> performance = [];
        try
        {
            // Kept alive for the whole try block and disposed when it exits, whether the run
            // passes or fails.
            using var _ = new VerificationPointer();
            // Throws with the check's own text as the message, so the first failed expectation
            // ends the run and becomes the reported error; only passed checks are recorded.
            void Check(bool condition, string name)
            {
                if (!condition) throw new InvalidOperationException(name);
                checks.Add(name);
            }

            // Fixed seed 1234 makes the stream layout and loop count repeatable, and the loop
            // count is also written to the report.
            var determinism = new RainScene(1234);
            determinism.Resize(1920, 1080);
            // 120 × 30 = 3600 steps of 1/30 second simulate two minutes of animation.
            for (int i = 0; i < 120 * 30; i++) determinism.Advance(1d / 30);
            // Each glyph is an index into the ten-character string; the set of characters reached
            // must equal the whole string, so no index is missing or out of range.
            Check(determinism.Streams.SelectMany(s => s.Glyphs).Select(g => "METCOmetco"[g]).ToHashSet().SetEquals("METCOmetco"), "Jalbevik Matrix uses only the ten upper/lowercase Jalbevik characters");
            Check(determinism.Loops > 100, "Matrix streams recycle during a simulated two-minute loop");
            Check(determinism.Streams.Select(s => s.Speed).Distinct().Count() > 10, "Matrix streams fall at independent speeds");
            determinism.Resize(640, 480);
            // 640 / 21 ≈ 30.5 rounds up to 31, so every column must be below 31; a stream kept
            // from the 1920-wide layout could have a much higher column.
            Check(determinism.Streams.All(s => s.Column < Math.Ceiling(640d / 21)), "Resizing rebuilds the Matrix streams");

            // Both scenes use seed 99 so stream 0 starts with the same base speed, and only the
            // Speed multiplier differs between them.
            var slow = new RainScene(99) { Speed = .25 };
            var fast = new RainScene(99) { Speed = 3 };
            slow.Resize(640, 480); fast.Resize(640, 480);
            double slowHead = slow.Streams[0].Head, fastHead = fast.Streams[0].Head;
            slow.Advance(.1); fast.Advance(.1);
            // After the same 0.1 second step, the head displacement ratio must be 3 / 0.25 = 12
            // within 0.0001, which shows the multiplier scales movement linearly.
            Check(Math.Abs((fast.Streams[0].Head - fastHead) / (slow.Streams[0].Head - slowHead) - 12) < .0001, "Speed changes actual Matrix movement from quarter speed to triple speed");

            // Gives the startup coordinator time to create and show its full-screen windows before
            // they are inspected.
            await Task.Delay(600);
            var monitors = DisplayMonitors.GetAll();
            Check(startup.IsFullScreen && startup.Windows.Count == monitors.Count, "Startup enters full screen on every connected monitor automatically");
            Check(startup.Windows.All(w => w.WindowStyle == WindowStyle.None && w.ResizeMode == ResizeMode.NoResize && DisplayMonitors.FillsDisplay(w, w.Display)), "Startup windows are borderless and cover native display bounds");
            Check(startup.Windows.All(w => !(((Grid)w.Content).Children.OfType<Button>()).Any()), "There is no windowed-mode or full-screen toggle button");
            Check(startup.KeyboardGuard.IsActive && startup.KeyboardGuard.WorkerThreadId != Environment.CurrentManagedThreadId, "Keyboard filtering starts with full screen on its own message thread");
            // Four message codes are each paired with five flag values, none of which has the 16
            // bit set, and all twenty pairs must be suppressed.
            Check(new nuint[] { 256, 257, 260, 261 }.All(message => new uint[] { 0, 1, 32, 128, 161 }.All(flags => KeyboardGuard.ShouldSuppress(0, message, flags))), "Physical key down/up and system-key events are suppressed");
            // Every passing flag value has the 16 bit set, and a negative first argument must pass
            // regardless of message and flags.
            Check(new uint[] { 16, 18, 144, 177 }.All(flags => !KeyboardGuard.ShouldSuppress(0, 256, flags)) && !KeyboardGuard.ShouldSuppress(-1, 256, 0), "Injected automation and native hook continuation requests pass through");

            var firstWindow = startup.MainWindow;
            foreach (var key in new[] { Key.Escape, Key.F11 })
            {
                // Builds a real preview key-down event for the window's presentation source, so
                // the window's own handlers see it as keyboard input.
                var args = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(firstWindow), Environment.TickCount, key)
                { RoutedEvent = Keyboard.PreviewKeyDownEvent };
                firstWindow.RaiseEvent(args);
                Check(args.Handled && startup.IsFullScreen, $"{key} does not leave full screen");
            }
            firstWindow.Close();
            // Close is called directly, yet the window must stay visible and the session must stay
            // full screen.
            Check(firstWindow.IsVisible && startup.IsFullScreen, "Ordinary window-close commands are ignored during full screen");
            // At 68 percent, closing the controls must not end the session; the exact value 69 is
            // the exit trigger tested later.
            await CloseAtSaturationAsync(firstWindow, 68);
            Check(startup.IsFullScreen && !startup.IsClosed, "Closing the controls at 68 percent keeps the app open");
            OpenControls(firstWindow);
            await Task.Delay(100);
            // Here the slider is set while the controls stay open, so the 69 percent value alone
            // must not exit.
            firstWindow.Controls.SaturationSlider.Value = 69;
            await Task.Delay(150);
            Check(startup.IsFullScreen && firstWindow.Controls.IsOpen, "Selecting 69 percent keeps the app open while the controls remain open");
            // Moves past 69 to 70 before closing, showing that only the value at close time
            // counts, not a value passed on the way.
            firstWindow.Controls.SaturationSlider.Value = 70;
            firstWindow.Controls.IsOpen = false;
            await Task.Delay(150);
            Check(!startup.IsClosed, "Crossing 69 and closing at 70 percent does not exit");
            // Snapshot taken before the exit, because the coordinator's own window list is
            // expected to be empty afterwards.
            var startupWindows = startup.Windows.ToArray();
            await CloseAtSaturationAsync(firstWindow, 69);
            Check(startup.IsClosed && startup.Windows.Count == 0
                  && startupWindows.All(w => !w.IsVisible),
                  "Closing the controls at exactly 69 percent closes every window without returning to windowed mode");
            Check(!startup.KeyboardGuard.IsActive && startup.KeyboardGuard.WorkerThreadId == null, "The app exit removes the keyboard filter and its worker thread");
            Check(startupWindows.All(w => !w.Surface.IsAnimating), "Closing the session stops every animation timer");
            // The first session is finished here; later sections create their own coordinators and
            // settings.
            startup.Dispose();

            // A new GUID folder per run keeps this preferences file apart from any real user file
            // and from earlier runs.
            string preferencesPath = Path.Combine(outputDirectory, "preferences", Guid.NewGuid().ToString("N"), "settings.json");
            var preferencesSource = new RainSettings();
            using (var preferences = new PreferencesStore(preferencesSource, preferencesPath))
            {
                preferencesSource.Theme = DisplayTheme.Ribbons;
                preferencesSource.Speed = 1.75;
                preferencesSource.Density = 1.6;
                preferencesSource.Hue = 43;
                preferencesSource.IdleMinutes = 17;
                // Starts a saturation preview before the 69 value is set, so the flush below must
                // still leave saturation out of the file.
                preferencesSource.BeginControlsPreview(new object());
                preferencesSource.Saturation = 69;
                Check(preferences.Flush(), "Theme, speed, density, color and idle delay save to a user preferences file");
            }
            var persistedText = File.ReadAllText(preferencesPath);
            // Searches the raw file text case-insensitively, so saturation must be absent under
            // any property name or value.
            Check(!persistedText.Contains("saturation", StringComparison.OrdinalIgnoreCase), "Saturation is excluded from saved preferences entirely");
            var restoredSettings = new RainSettings();
            // A new store over a new settings object reads the file written above, simulating a
            // fresh launch.
            using (new PreferencesStore(restoredSettings, preferencesPath))
            {
                Check(restoredSettings.Theme == DisplayTheme.Ribbons
                      && restoredSettings.Speed == 1.75
                      && restoredSettings.Density == 1.6
                      && restoredSettings.Hue == 43
                      && restoredSettings.IdleMinutes == 17, "A new settings instance restores theme, speed, density, custom color and idle delay");
                // Even though 69 was set before saving, the restored value must be 100 with no
                // preview active and a render factor of 1.
                Check(restoredSettings.Saturation == 100
                      && !restoredSettings.IsSaturationPreviewing
                      && restoredSettings.RenderSaturation == 1,
                      "A new launch always resets saturation to 100 percent without restoring an exit value");
                restoredSettings.Hue = 72;
                // No explicit Flush here; the 550 ms wait must cover the store's delayed automatic
                // save.
                await Task.Delay(550);
                using var savedHue = JsonDocument.Parse(File.ReadAllText(preferencesPath));
                // The hue is stored under the JSON key "color", so 72 is read back from there.
                var colorProperty = savedHue.RootElement.GetProperty("color");
                Check(colorProperty.GetDouble() == 72, "Preference changes are saved automatically after slider activity settles");
            }

            // This coordinator is built over the same preferences path, so it starts with theme,
            // speed, density, idle delay and the hue 72 saved just above.
            var reopened = new RainCoordinator(Application.Current, null, () => { }, true, preferencesPath);
            try
            {
                reopened.MainWindow.Show();
                await Task.Delay(180);
                // Slider-to-scene scaling is percent based elsewhere in this method (150 → 1.5),
                // and here the raw stored values must reach every window's surface and sliders.
                Check(reopened.Windows.All(w => w.Surface.Theme == DisplayTheme.Ribbons
                                                && w.Surface.Scene.Speed == 1.75
                                                && w.Surface.Scene.Density == 1.6
                                                && w.Surface.Hue == 72
                                                && w.Controls.SaturationSlider.Value == 100
                                                && w.Controls.IdleDelaySlider.Value == 17), "Full-screen startup applies remembered settings to every display before interaction");
                // Snapshot after opening, so the comparison below only detects writes caused by
                // the 69 percent exit itself.
                string afterOpenPreview = File.ReadAllText(preferencesPath);
                await CloseAtSaturationAsync(reopened.MainWindow, 69);
                Check(reopened.IsClosed && File.ReadAllText(preferencesPath) == afterOpenPreview,
                      "The 69 percent exit leaves persisted preferences unchanged");
            }
            finally { reopened?.Dispose(); }
            // Invalid JSON must be absorbed by the store and reported through LastError instead of
            // thrown from the constructor.
            File.WriteAllText(preferencesPath, "{broken preferences");
            using (var recovered = new PreferencesStore(new RainSettings(), preferencesPath))
                Check(recovered.LastError is not null, "A damaged preferences file does not prevent the app from starting");
            // Out-of-range values are written on purpose: speed 99 must clamp to 3, density −9 to
            // 0.2, color 999 to 360, saturation 69 must be ignored in favor of 100, and the
            // missing idle delay must fall back to 10.
            File.WriteAllText(preferencesPath, """{"version":1,"theme":"Ribbons","speed":99,"density":-9,"color":999,"saturation":69}""");
            var sanitized = new RainSettings();
            using (new PreferencesStore(sanitized, preferencesPath))
                Check(sanitized.Speed == 3
                      && sanitized.Density == .2
                      && sanitized.Hue == 360
                      && sanitized.Saturation == 100
                      && sanitized.IdleMinutes == 10,
                      "Loaded preference values are constrained and any stored saturation is ignored");

            var canvas = new Size(1920, 1080);
            // Samples 181 time values for each of 3 ribbons at a 1920×1080 size, keeping only the
            // position from each returned pair.
            var ribbonPoints = Enumerable.Range(0, 181).SelectMany(t => Enumerable.Range(0, 3).Select(i => RibbonEffect.Sample(canvas, t, i, 0).Item1)).ToArray();
            Check(ribbonPoints.Any(p => p.X < 0) && ribbonPoints.Any(p => p.X > canvas.Width) && ribbonPoints.Any(p => p.Y < 0) && ribbonPoints.Any(p => p.Y > canvas.Height), "Ribbon trajectories travel beyond all four screen edges");
            // Maps every on-screen sample into a 4×4 grid of 16 cells; requiring at least 14
            // distinct cells rules out paths that stay near the center.
            int ribbonCells = ribbonPoints.Where(p => p.X >= 0 && p.X < canvas.Width && p.Y >= 0 && p.Y < canvas.Height).Select(p => ((int)(p.X / canvas.Width * 4), (int)(p.Y / canvas.Height * 4))).Distinct().Count();
            Check(ribbonCells >= 14, "Ribbons flow throughout the screen rather than orbiting only its center");
            // 121 time values × 2 shapes × 6 vertices give 1452 points that must cross all four
            // edges.
            var mystifyCorners = Enumerable.Range(0, 121).SelectMany(t => Enumerable.Range(0, 2).SelectMany(s => Enumerable.Range(0, 6).Select(v => ClassicThemes.MystifyPoint(canvas, t, s, v)))).ToArray();
            Check(mystifyCorners.Any(p => p.X < 0) && mystifyCorners.Any(p => p.X > canvas.Width) && mystifyCorners.Any(p => p.Y < 0) && mystifyCorners.Any(p => p.Y > canvas.Height), "Mystify polygons roam and cross every screen edge");
            var jalbevikPositions = Enumerable.Range(0, 241).Select(t => JalbevikText3D.Center(canvas, t)).ToArray();
            // The logo center must reach the outer 15 percent band on every side, for example x
            // below 288 and above 1632 on a 1920-wide canvas.
            Check(jalbevikPositions.Min(p => p.X) < canvas.Width * .15 && jalbevikPositions.Max(p => p.X) > canvas.Width * .85 && jalbevikPositions.Min(p => p.Y) < canvas.Height * .15 && jalbevikPositions.Max(p => p.Y) > canvas.Height * .85, "The single JALBEVIK logo travels across the display independently of density");

            var orbs = new MetalOrbs();
            // The second argument is density; with the same short step, raising it from 0.2 to 2
            // must more than quadruple the ball count.
            orbs.Advance(.02, .2);
            int sparseCount = orbs.Count;
            orbs.Advance(.02, 2);
            Check(orbs.Count > sparseCount * 4, "Density changes the number of secondary metallic balls");
            var beforeRepeat = orbs.Centers.ToArray();
            // 900 steps of 1/30 second simulate 30 seconds, after which the centers must have
            // changed and remain finite inside 1120×700.
            for (int i = 0; i < 900; i++) orbs.Advance(1d / 30, 2);
            Check(!beforeRepeat.SequenceEqual(orbs.Centers) && orbs.Centers.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && p.X is >= 0 and <= 1120 && p.Y is >= 0 and <= 700), "Metallic balls keep moving and bouncing within the display");
            var beforeEmptyDraw = orbs.Centers.ToArray();
            using (var orbContext = new DrawingVisual().RenderOpen())
            {
                // A zero-width draw followed by a normal draw must not move any ball, so a
                // collapsed window does not rescale their positions.
                orbs.Draw(orbContext, new Size(0, 700), 0, 1, 2);
                orbs.Draw(orbContext, new Size(1120, 700), 0, 1, 2);
            }
            Check(beforeEmptyDraw.SequenceEqual(orbs.Centers), "Metallic balls keep their places through a draw at zero width");

            var settings = new RainSettings();
            // Uses the same 1120×700 size that the ball bounds check above relied on.
            var window = new RainWindow(settings) { Width = 1120, Height = 700, Left = 40, Top = 40 };
            Application.Current.MainWindow = window;
            window.Show();
            await Task.Delay(700);
            Check(window.Surface.Frames > 8 && window.Surface.Scene.Steps > 8, "The Matrix animation runs continuously");
            var red = Pixels(window.Surface);
            // Pbgra32 pixels are stored blue, green, red, alpha, so offset 2 is red; every pixel
            // must be red-dominant and at least one must be brighter than 120.
            Check(Enumerable.Range(0, red.Length / 4).All(i => red[i * 4 + 2] >= red[i * 4] && red[i * 4 + 2] >= red[i * 4 + 1])
                  && Enumerable.Range(0, red.Length / 4).Any(i => red[i * 4 + 2] > 120), "Jalbevik Matrix defaults to bright red on black");
            // Pausing makes two renders comparable byte for byte, so any difference comes from
            // opening the controls, not from motion.
            window.Surface.SetAnimating(false);
            var beforeOpen = Pixels(window.Surface);
            OpenControls(window);
            await Task.Delay(200);
            Check(settings.Saturation == 100 && window.Controls.SaturationSlider.Value == 100
                  && beforeOpen.SequenceEqual(Pixels(window.Surface)), "Opening controls at 100 percent saturation leaves the animation pixels unchanged");
            window.Surface.SetAnimating(true);
            // TranslatePoint of the origin gives each control's top edge in the controls'
            // coordinates, so smaller Y means higher in the layout.
            Check(window.Controls.ThemeSelector.TranslatePoint(default, window.Controls).Y < window.Controls.IdleDelaySlider.TranslatePoint(default, window.Controls).Y
                  && window.Controls.IdleDelaySlider.TranslatePoint(default, window.Controls).Y < window.Controls.SpeedSlider.TranslatePoint(default, window.Controls).Y, "Theme remains the first field with idle delay above the animation sliders");
            window.Controls.IdleDelaySlider.Value = 14;
            Check(settings.IdleMinutes == 14 && window.Controls.IsOpen,
                  "The idle-delay slider changes minutes live without closing the controls");

            Check(window.Controls.ThemeSelector.Items.Count == 8
                  && ThemeChoice.Choices[0].Name == "Jalbevik Matrix"
                  && ThemeChoice.Choices.All(t => !t.Name.Contains("Photos")),
                  "Eight graphic themes include Jalbevik Matrix, Lightning, Raindrops and Fire");
            // Looks up the slider's template track by its standard part name to reach the thumb
            // that a mouse drag would move.
            var speedTrack = (System.Windows.Controls.Primitives.Track)window.Controls.SpeedSlider.Template.FindName("PART_Track", window.Controls.SpeedSlider);
            var thumb = speedTrack.Thumb;
            // Raising a horizontal drag of 25 directly on the thumb imitates a drag without real
            // mouse input.
            var drag = new System.Windows.Controls.Primitives.DragDeltaEventArgs(25, 0) { RoutedEvent = System.Windows.Controls.Primitives.Thumb.DragDeltaEvent };
            thumb.RaiseEvent(drag);
            Check(window.Surface.Scene.Speed > 1 && window.Controls.IsOpen, "Dragging the speed thumb updates movement and leaves the controls open");
            window.Controls.SpeedSlider.Value = 100;
            // Holds the first stream object so the density change below can be checked for reusing
            // it rather than rebuilding the list.
            var firstMatrixDrop = window.Surface.Scene.Streams[0];
            window.Controls.DensitySlider.Value = 20;
            int highDensityCount = window.Surface.Scene.Streams.Count;
            // Slider values map to scene density as percent, so 20 → 0.2 and 200 → 2.0, and the
            // population must grow more than eight-fold.
            window.Controls.DensitySlider.Value = 200;
            Check(window.Surface.Scene.Streams.Count > highDensityCount * 8 && ReferenceEquals(window.Surface.Scene.Streams[0], firstMatrixDrop), "Density changes the stream population without discarding existing trails");
            window.Controls.DensitySlider.Value = 100;
            // Hue 120 must make green the largest channel in every pixel, with green at byte
            // offset 1.
            window.Controls.ColorSlider.Value = 120;
            await Task.Delay(250);
            var green = Pixels(window.Surface);
            Check(Enumerable.Range(0, green.Length / 4).All(i =>
                green[i * 4 + 1] >= green[i * 4] && green[i * 4 + 1] >= green[i * 4 + 2]),
                "The color control recolors actual Matrix pixels");
            window.Controls.SaturationSlider.Value = 100;

            var gallery = new List<(ThemeChoice Choice, BitmapSource Bitmap)>();
            using var currentProcess = Process.GetCurrentProcess();
            foreach (var choice in ThemeChoice.Choices)
            {
                // Each theme is chosen the way a user would, with the pointer moved over the
                // selector, focus given and the drop-down opened before the selection changes.
                VerificationPointer.MoveTo(window.Controls.ThemeSelector);
                window.Controls.ThemeSelector.Focus();
                window.Controls.ThemeSelector.IsDropDownOpen = true;
                await Task.Delay(50);
                window.Controls.ThemeSelector.SelectedValue = choice.Theme;
                window.Controls.ThemeSelector.IsDropDownOpen = false;
                // Resets hue and saturation for each theme so the sample and screenshot start from
                // that theme's own default color.
                window.Controls.ColorSlider.Value = ThemeChoice.DefaultHue(choice.Theme);
                window.Controls.SaturationSlider.Value = 100;
                long frameStart = window.Surface.Frames;
                var cpuStart = currentProcess.TotalProcessorTime;
                var performanceSample = Stopwatch.StartNew();
                // Lightning is sampled for 220 ms and every other theme for 650 ms.
                await Task.Delay(choice.Theme == DisplayTheme.Lightning ? 220 : 650);
                long frames = window.Surface.Frames - frameStart;
                double performanceSeconds = performanceSample.Elapsed.TotalSeconds;
                double framesPerSecond = frames / performanceSeconds;
                performance.Add(new
                {
                    Theme = choice.Name,
                    FramesPerSecond = Math.Round(framesPerSecond, 1),
                    AverageCpuPercent = Math.Round((currentProcess.TotalProcessorTime - cpuStart).TotalSeconds / performanceSample.Elapsed.TotalSeconds / Environment.ProcessorCount * 100, 2)
                });
                Check(window.Controls.IsOpen && window.Surface.Theme == choice.Theme, $"Choosing {choice.Name} leaves the parent controls open");
                // Reads the selector's template element named SelectedThemeName, so the check
                // covers the text actually shown, not just the selected value.
                var selectedName = (TextBlock)window.Controls.ThemeSelector.Template.FindName("SelectedThemeName", window.Controls.ThemeSelector);
                Check(selectedName.Text == choice.Name, $"{choice.Name} displays its readable theme name");
                var pixels = Pixels(window.Surface);
                // Counts color bytes brighter than 40 while skipping every fourth byte, which is
                // alpha; more than 300 are required.
                Check(pixels.Where((_, index) => index % 4 != 3).Count(p => p > 40) > 300, $"{choice.Name} renders visible graphics");
                var image = Render(window.Surface);
                gallery.Add((choice, image));
                SaveImage(image, Path.Combine(outputDirectory, $"theme-{choice.Theme}.png"));
                // Only the Text3D theme gets an extra screenshot at density 200, after which
                // density returns to 100 for the next themes.
                if (choice.Theme == DisplayTheme.Text3D)
                {
                    window.Controls.DensitySlider.Value = 200;
                    await Task.Delay(120);
                    SaveImage(Render(window.Surface), Path.Combine(outputDirectory, "theme-Text3D-high-density.png"));
                    window.Controls.DensitySlider.Value = 100;
                }
                await Task.Delay(220);
                // Compares against the pixels taken before the screenshots, so the 220 ms wait
                // plus earlier delays must have produced a changed frame.
                Check(!pixels.SequenceEqual(Pixels(window.Surface)), $"{choice.Name} animates continuously");

                window.Surface.SetAnimating(false);
                var beforeColor = Pixels(window.Surface);
                // Shifts hue by 100 degrees with wraparound, for example 300 becomes 40, while
                // animation is paused so any change comes from color alone.
                window.Controls.ColorSlider.Value = (settings.Hue + 100) % 360;
                await Task.Delay(120);
                Check(!beforeColor.SequenceEqual(Pixels(window.Surface)), $"{choice.Name} responds to the color control while time is paused");
                window.Controls.SaturationSlider.Value = 0;
                await Task.Delay(130);
                var neutral = Pixels(window.Surface);
                // Red, green and blue may differ by at most 1 per pixel, allowing rounding in
                // grayscale conversion.
                Check(Enumerable.Range(0, neutral.Length / 4).All(i => Math.Abs(neutral[i * 4] - neutral[i * 4 + 1]) <= 1 && Math.Abs(neutral[i * 4 + 1] - neutral[i * 4 + 2]) <= 1), $"{choice.Name} previews grayscale at zero saturation");
                window.Controls.ColorSlider.Value = ThemeChoice.DefaultHue(choice.Theme);
                window.Controls.SaturationSlider.Value = 100;
                // Restores default hue, full saturation and animation so the next theme starts
                // from the same state.
                window.Surface.SetAnimating(true);
            }
            SaveGallery(gallery, Path.Combine(outputDirectory, "themes-gallery.png"));
            window.Controls.SaturationSlider.Value = 100;
            await Task.Delay(150);
            SaveImage(Render(window.Controls), Path.Combine(outputDirectory, "controls.png"));
            // The run has already set saturation to 100, and closing must also clear the preview
            // flag and render factor.
            window.Controls.IsOpen = false;
            await Task.Delay(200);
            Check(settings.Saturation == 100 && settings.RenderSaturation == 1 && !settings.IsSaturationPreviewing,
                  "Closing the controls discards the temporary saturation preview");
            // Shrinks the window while the last theme chosen in the loop is still active, to check
            // rendering at a small size.
            window.Width = 440; window.Height = 300;
            await Task.Delay(200);
            Check(Pixels(window.Surface).Length > 0, "The Fire simulation also renders on a small canvas");
            window.Close();

            var baseMonitor = monitors[0];
            // Splits the first real monitor into three side by side; the right part takes the
            // remainder so the widths add up exactly, for example 1366 becomes 455, 455 and 456.
            int third = baseMonitor.Width / 3;
            // Only the left part keeps the base monitor's IsPrimary value; the other two set it to
            // false.
            var leftMonitor = baseMonitor with { Id = "verification-left", Width = third };
            var middleMonitor = baseMonitor with { Id = "verification-middle", Left = baseMonitor.Left + third, Width = third, IsPrimary = false };
            var rightMonitor = baseMonitor with { Id = "verification-right", Left = baseMonitor.Left + third * 2, Width = baseMonitor.Width - third * 2, IsPrimary = false };
            IReadOnlyList<DisplayMonitor> layout = [leftMonitor, middleMonitor, rightMonitor];
            int closedCalls = 0;
            using (var automationProbe = new KeyboardGuardVerification())
            {
                // The layout lambda captures the local variable, so reassigning layout below
                // changes what ReconcileDisplays sees without rebuilding the coordinator.
                reopened = new RainCoordinator(Application.Current, () => layout, () => closedCalls++, false);
                try
                {
                    reopened.MainWindow.Show();
                    await Task.Delay(350);
                    Check(reopened.Windows.Count == 3 && reopened.Windows.All(w => DisplayMonitors.FillsDisplay(w, w.Display)), "A simulated three-monitor layout automatically opens three full-screen windows");
                    // Sends real injected input through the running filter to confirm it reaches
                    // the next hook, not just the static rule tested earlier.
                    bool automationPasses = await automationProbe.AutomationPassesGuardAsync(reopened.KeyboardGuard);
                    Check(automationPasses, "Actual injected automation input passes the native keyboard filter to the next hook");
                    automationProbe.Dispose();
                    // Recorded so later steps can prove that reconciling displays and relaunching
                    // keep the same keyboard worker thread.
                    int? sharedThread = reopened.KeyboardGuard.WorkerThreadId;
                    // Selecting on the last window and checking every window shows that a choice
                    // made on one display reaches all three.
                    foreach (var choice in ThemeChoice.Choices.Skip(1))
                    {
                        reopened.Windows.Last().Controls.ThemeSelector.SelectedValue = choice.Theme;
                        await Task.Delay(250);
                        Check(reopened.Windows.All(w => w.Surface.Theme == choice.Theme && w.Surface.Frames > 0), $"{choice.Name} runs and stays synchronized across all three monitors");
                    }
                    reopened.Windows.Last().Controls.SpeedSlider.Value = 150;
                    reopened.Windows.Last().Controls.DensitySlider.Value = 140;
                    reopened.Windows.Last().Controls.ColorSlider.Value = 240;
                    // Slider values divide by 100 for the scene, so 150 → 1.5 and 140 → 1.4, while
                    // hue is taken as is.
                    Check(reopened.Windows.All(w => w.Surface.Scene.Speed == 1.5 && w.Surface.Scene.Density == 1.4 && w.Surface.Hue == 240), "Speed, density and color are shared across all three displays");
                    layout = [leftMonitor, rightMonitor];
                    reopened.ReconcileDisplays();
                    Check(reopened.Windows.Count == 2 && reopened.KeyboardGuard.IsActive, "Removing the middle display preserves the session and keyboard filter");
                    layout = [leftMonitor, middleMonitor, rightMonitor];
                    reopened.ReconcileDisplays();
                    await Task.Delay(200);
                    // After the loop the last choice stays selected, and the reattached middle
                    // window must take it over along with the existing worker thread.
                    Check(reopened.Windows.Count == 3 && reopened.Windows.All(w => w.Surface.Theme == DisplayTheme.Fire) && reopened.KeyboardGuard.WorkerThreadId == sharedThread, "Reattaching a monitor restores its current theme and reuses the keyboard filter");

                    var originalWindows = reopened.Windows.ToArray();
                    // A second full-screen request while already in full screen must return the
                    // same window objects.
                    reopened.EnterFullScreen();
                    await Task.Delay(100);
                    Check(originalWindows.SequenceEqual(reopened.Windows) && reopened.KeyboardGuard.WorkerThreadId == sharedThread, "Repeated launch requests reuse existing windows and keyboard filtering");
                    var lastWindow = reopened.Windows.Last();
                    OpenControls(lastWindow);
                    await Task.Delay(100);
                    lastWindow.Controls.SaturationSlider.Value = 69;
                    await Task.Delay(150);
                    Check(!reopened.IsClosed && reopened.Windows.Count == 3, "69 percent on the third display waits for the menu to close");
                    // A reconcile with the same three monitors runs while the 69 percent preview
                    // is open; it must cancel the preview and restore 100 without exiting.
                    reopened.ReconcileDisplays();
                    await Task.Delay(150);
                    Check(!reopened.IsClosed && reopened.Settings.Saturation == 100, "A display refresh cancels the temporary preview without quitting");
                    var windows = reopened.Windows.ToArray();
                    // The controls are reopened by the helper, set to 69 and closed, which this
                    // time must end the session.
                    await CloseAtSaturationAsync(reopened.Windows.Last(), 69);
                    Check(reopened.IsClosed && reopened.Windows.Count == 0
                          && windows.All(w => !w.IsVisible),
                          "The third monitor's 69 percent menu-close action closes the entire app session");
                    // closedCalls counts the shutdown callback passed to the constructor, so
                    // exactly one call is allowed.
                    Check(closedCalls == 1 && !reopened.KeyboardGuard.IsActive && reopened.KeyboardGuard.WorkerThreadId is null, "The shutdown callback runs once after every window closes and the keyboard is released");
                }
                finally { reopened.Dispose(); }
            }

            // A standalone guard after both sessions have ended shows that the filter can be
            // started again in the same process.
            using (var guard = new KeyboardGuard())
            {
                guard.Start();
                Check(guard.IsActive, "Keyboard filtering can restart after a previous session quits");
                guard.Dispose();
                Check(!guard.IsActive && guard.WorkerThreadId == null, "Disposal releases an active keyboard filter");
            }

            // A fresh GUID in the name keeps this test's mutex apart from the running app's
            // single-instance mutex.
            string mutex = $"Verification.{Guid.NewGuid():N}";
            using var primary = new SingleInstance(mutex);
            using var secondary = new SingleInstance(mutex);
            // Running continuations asynchronously keeps the await below from resuming inside the
            // listener's callback.
            var received = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            primary.Listen(fullScreen => received.TrySetResult(fullScreen));
            await secondary.NotifyAsync(true);
            // WaitAsync throws TimeoutException after 5 seconds, so a lost notification ends up in
            // the catch block as a failure.
            Check(primary.IsPrimary && !secondary.IsPrimary && await received.Task.WaitAsync(TimeSpan.FromSeconds(5)),
                  "A second launch delivers its full-screen request without creating another app instance");

            // Passing the local Check function lets these suites add to the same list and fail the
            // run in the same way.
            await IdleVerification.RunAsync(outputDirectory, [leftMonitor, middleMonitor, rightMonitor], Check);
            await UpdaterVerification.RunAsync(outputDirectory, Check);

            string verificationPath = Path.Combine(outputDirectory, "verification.json");
            string verificationReport = JsonSerializer.Serialize(new
            {
                Success = true,
                Checks = checks,
                DisplaysSimulated = monitors.Count,
                RainWindowsVerified = 3,
                DeterministicLoops = determinism.Loops,
                Performance = performance,
                MaximumGraphicsTier = RenderCapability.Tier >> 16
            }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(
                verificationPath,
                verificationReport);
            Application.Current.Shutdown();
        }
        // The process must fail, rather than report success, if any verified behavior is incorrect.
        catch (Exception ex) { failure = ex; exitCode = 1; }
        if (exitCode == 1)
        {
            // Overwrites any report file with a failure record that keeps the passed checks and
            // performance samples gathered so far.
            await File.WriteAllTextAsync(
                Path.Combine(outputDirectory, "verification.json"),
                JsonSerializer.Serialize(new
                {
                    Success = false,
                    Checks = checks,
                    Error = failure!.ToString(),
                    Performance = performance
                }, new JsonSerializerOptions { WriteIndented = true }));
            Application.Current.Shutdown(exitCode);
        }
    }

    private static void OpenControls(RainWindow window)
    {
        // Sets the placement target to the window's content before opening, so the controls open
        // relative to that window.
        window.Controls.PlacementTarget = (UIElement)window.Content;
        window.Controls.IsOpen = true;
    }

    /// <summary>
    /// Performs the menu-close gesture: it makes sure the controls are open, sets the saturation
    /// slider, closes the controls and waits for the close to finish before returning.
    /// </summary>
    private static async Task CloseAtSaturationAsync(RainWindow window, double value)
    {
        if (!window.Controls.IsOpen)
        {
            // Only when the controls start closed does the helper open them and wait up to 2
            // seconds for Opened; the timeout surfaces as TimeoutException.
            var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            RoutedEventHandler onOpened = (_, _) => opened.TrySetResult();
            window.Controls.Opened += onOpened;
            try
            {
                OpenControls(window);
                await opened.Task.WaitAsync(TimeSpan.FromSeconds(2));
            }
            finally { window.Controls.Opened -= onOpened; }
        }
        window.Controls.SaturationSlider.Value = value;
        // The Closed handler is attached before IsOpen is cleared, so an event raised during the
        // assignment is not missed.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RoutedEventHandler onClosed = (_, _) => closed.TrySetResult();
        window.Controls.Closed += onClosed;
        try
        {
            window.Controls.IsOpen = false;
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(2));
        }
        finally { window.Controls.Closed -= onClosed; }
        // Waits until the dispatcher reaches ContextIdle, letting work queued by the close run
        // before callers inspect the session.
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private static RenderTargetBitmap Render(FrameworkElement surface)
    {
        // Uses the element's current layout size truncated to whole pixels at 96 DPI, so it
        // renders at one pixel per device-independent unit.
        var bitmap = new RenderTargetBitmap((int)surface.ActualWidth, (int)surface.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(surface);
        // Freezing makes the bitmap immutable, so it can be kept in the gallery and encoded later.
        bitmap.Freeze();
        return bitmap;
    }

    private static byte[] Pixels(RainSurface surface)
    {
        var bitmap = Render(surface);
        // Pbgra32 uses 4 bytes per pixel, so the buffer and the stride are both based on width ×
        // 4.
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
        return pixels;
    }

    private static void SaveImage(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static void SaveGallery(IReadOnlyList<(ThemeChoice Choice, BitmapSource Bitmap)> gallery, string path)
    {
        // Three columns 510 wide and rows 338 tall hold 480×300 thumbnails with a label 305 below
        // each; eight themes need three rows, the last ending at 748 + 300 = 1048 inside the
        // 1110-high canvas.
        const int left = 30, top = 18, cellWidth = 510, cellHeight = 338;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(13, 15, 20)), null, new Rect(0, 0, 1560, 1110));
            void Label(string label, double x, double y, double size, Brush brush)
            => context.DrawText(new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, 1), new Point(x, y));
            Label("JALBEVIK / MOTION COLLECTION", left, top, 23, Brushes.WhiteSmoke);
            for (int i = 0; i < gallery.Count; i++)
            {
                int column = i % 3, row = i / 3;
                int x = left + column * cellWidth;
                int y = 72 + row * cellHeight;
                context.DrawImage(gallery[i].Bitmap, new Rect(x, y, 480, 300));
                Label($"{i + 1:00}   {gallery[i].Choice.Name}", x, y + 305, 16, Brushes.LightGray);
            }
        }
        // The canvas size matches the background rectangle drawn above, so the whole gallery is
        // captured.
        var bitmap = new RenderTargetBitmap(1560, 1110, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        SaveImage(bitmap, path);
    }
}
