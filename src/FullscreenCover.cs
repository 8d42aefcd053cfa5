/*
 * Wraps the Win32 and shell calls used on full-screen windows. Mark flags a window as full screen
 * to the taskbar through an ITaskbarList2 COM object, which is created and initialised on first
 * use. IsTopmost reads the window's extended style. HasShellOverlayAbove walks the windows above a
 * given one in z-order and reports whether a visible taskbar window overlaps it.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace ValnoTia;

/// <summary>Tells the shell about full-screen windows and reads what could cover them.</summary>
internal static class FullscreenCover
{
    private static ITaskbarList2? taskbar;

    internal static void Mark(Window window, bool fullScreen)
    {
        if (taskbar is null)
        {
            // The COM object is kept in a static field and reused, and HrInit runs once before any
            // other call on it.
            taskbar = (ITaskbarList2)new TaskbarList();
            taskbar.HrInit();
        }
        // EnsureHandle creates the native handle if it does not exist yet, so a window can be
        // marked before it is shown.
        taskbar.MarkFullscreenWindow(new WindowInteropHelper(window).EnsureHandle(), fullScreen);
    }

    internal static bool IsTopmost(Window window)
        => (GetWindowLong(new WindowInteropHelper(window).Handle, -20 /* GWL_EXSTYLE */) & 0x8 /* WS_EX_TOPMOST */) != 0;

    internal static bool HasShellOverlayAbove(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        var own = DisplayMonitors.WindowRect(handle);
        var name = new StringBuilder(32);
        // GW_HWNDPREV moves one window up the z-order each time until it returns 0, so every
        // window above this one is visited.
        for (nint above = GetWindow(handle, 3 /* GW_HWNDPREV */); above != 0; above = GetWindow(above, 3))
        {
            // The 32-character buffer holds both class names compared below, and a longer name is
            // cut short and fails to match.
            GetClassName(above, name, name.Capacity);
            if (IsWindowVisible(above) && name.ToString() is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd"
                && DisplayMonitors.WindowRect(above) is var r
                && r.Left < own.Right && own.Left < r.Right && r.Top < own.Bottom && own.Top < r.Bottom)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Methods must follow the native vtable order, which is why AddTab through SetActiveAlt are
    /// declared before MarkFullscreenWindow.
    /// </summary>
    [ComImport, Guid("602D4995-B13A-429b-A66E-1935E44F4317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList2
    {
        [PreserveSig] int HrInit();
        [PreserveSig] int AddTab(nint window);
        [PreserveSig] int DeleteTab(nint window);
        [PreserveSig] int ActivateTab(nint window);
        [PreserveSig] int SetActiveAlt(nint window);
        [PreserveSig] int MarkFullscreenWindow(nint window, [MarshalAs(UnmanagedType.Bool)] bool fullScreen);
    }

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    private class TaskbarList { }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);
}
