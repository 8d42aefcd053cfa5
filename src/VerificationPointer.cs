/*
 * Saves the screen pointer position when constructed and restores it on Dispose. The static MoveTo
 * centres the pointer on an element in between, so the instance must be created before moving.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace ValnoTia;

/// <summary>Puts the pointer back where it was when verification moved it.</summary>
internal sealed class VerificationPointer : IDisposable
{
    private readonly CursorPoint saved;

    internal VerificationPointer() => GetCursorPos(out saved);

    internal static void MoveTo(FrameworkElement element)
    {
        // For a 100×40 element the local point (50, 20) is converted to screen coordinates.
        var centre = element.PointToScreen(new Point(element.ActualWidth / 2, element.ActualHeight / 2));
        SetCursorPos((int)Math.Round(centre.X), (int)Math.Round(centre.Y));
    }

    public void Dispose() => SetCursorPos(saved.X, saved.Y);

    private struct CursorPoint
    {
        public int X, Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out CursorPoint point);
    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);
}
