/*
 * Borderless black window that hosts a RainSurface, with a RainControls context menu. In full
 * screen on a DisplayMonitor it stays topmost and refuses to close unless AllowClose is set. It
 * also swallows Escape, F11 and Alt+F4, blocks the system menu's maximise, minimise, close and
 * restore commands, and returns to Normal if the window state changes anyway. A three-second idle
 * timer hides the pointer in full screen while the menu is closed, and any mouse move shows it
 * again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ValnoTia;

internal sealed class RainWindow : Window
{
    private readonly DispatcherTimer idleTimer;
    internal RainSurface Surface { get; } = new();
    internal RainControls Controls { get; }
    internal DisplayMonitor? Display { get; private set; }
    internal bool IsFullScreen { get; private set; }
    internal bool AllowClose { get; set; }

    internal RainWindow(RainSettings settings)
    {
        Title = "ValnoTia";
        Width = 1120;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        var root = new Grid { Background = Brushes.Black };
        root.Children.Add(Surface);
        Controls = new RainControls(Surface, settings, true);
        root.ContextMenu = Controls;
        Content = root;
        idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        idleTimer.Tick += (_, _) =>
        {
            // Both checks run at tick time because full screen or the menu may have changed during
            // the wait.
            if (IsFullScreen && !Controls.IsOpen)
                Cursor = Cursors.None;
            idleTimer.Stop();
        };
        MouseMove += (_, _) => RevealPointer();
        Controls.Opened += (_, _) =>
        {
            RevealPointer();
            idleTimer.Stop();
            // Focus moves to the theme selector so the open menu can be used from the keyboard.
            Controls.ThemeSelector.Focus();
        };
        Controls.Closed += (_, _) => RevealPointer();
        Controls.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Controls.IsOpen = false;
                e.Handled = true;
                return;
            }
            // Inside the menu F11 is always swallowed and Alt+F4 only in full screen; other keys
            // reach the menu as usual.
            if (e.Key == Key.F11 || IsFullScreen && e.Key == Key.System && e.SystemKey == Key.F4)
                e.Handled = true;
        };
        PreviewKeyDown += (_, e) =>
        {
            if (IsFullScreen && (e.Key == Key.Escape || e.Key == Key.F11 ||
                e.Key == Key.System && e.SystemKey == Key.F4)) e.Handled = true;
        };
        SourceInitialized += (_, _) =>
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessage);
        };
        StateChanged += (_, _) =>
        {
            if (IsFullScreen && WindowState != WindowState.Normal)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsFullScreen && Display is not null)
                    {
                        WindowState = WindowState.Normal;
                        DisplayMonitors.Place(this, Display, false);
                    }
                }));
            // Animation pauses while minimised and, in any other state, resumes with a fresh
            // clock.
            Surface.SetAnimating(WindowState != WindowState.Minimized);
        };
        Closed += (_, _) =>
        {
            IsFullScreen = false;
            Display = null;
            Controls.CloseWithoutExit();
            Controls.Detach();
            idleTimer.Stop();
            Surface.SetAnimating(false);
        };
    }

    private IntPtr WindowMessage(IntPtr window, int message, IntPtr parameter, IntPtr data, ref bool handled)
    {
        // 0x112 is WM_SYSCOMMAND; the low four bits of its parameter are masked off before
        // comparing with the maximise, minimise, close and restore commands.
        if (IsFullScreen && message == 0x112 && (parameter.ToInt64() & 0xFFF0L) is 0xF030 or 0xF020 or 0xF060 or 0xF120)
            handled = true;
        return IntPtr.Zero;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // base.OnClosing runs after this so that Closing listeners see the cancel; they may also
        // cancel, which is why the check below reads e.Cancel afterwards.
        if (IsFullScreen && !AllowClose) e.Cancel = true;
        base.OnClosing(e);
        if (!e.Cancel && IsFullScreen) FullscreenCover.Mark(this, false);
    }

    private void RevealPointer()
    {
        Cursor = Cursors.Arrow;
        idleTimer.Stop();
        if (IsFullScreen) idleTimer.Start();
    }

    internal void EnterFullScreen(DisplayMonitor display)
    {
        Controls.CloseWithoutExit();
        IsFullScreen = true;
        Topmost = true;
        Display = display;
        WindowState = WindowState.Normal;
        DisplayMonitors.Place(this, display, true);
        FullscreenCover.Mark(this, true);
        // Placement is done again once the dispatcher reaches Loaded priority, this time with
        // false, and only if the window is still full screen on a display.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (IsFullScreen && Display is not null) DisplayMonitors.Place(this, Display, false);
        }));
        Keyboard.ClearFocus();
        RevealPointer();
    }

}
