/*
 * Checks that RainCoordinator keeps its full-screen windows topmost and covering their displays.
 * It first tests every window as it stands. Then it clears topmost on the last window and shifts
 * it 7 units sideways, confirms that both tests now fail, and calls EnsureCoverage to see both
 * restored.
 */
namespace ValnoTia;

/// <summary>The checks that go with <see cref="RainCoordinator.EnsureCoverage"/>.</summary>
internal static class CoverVerification
{
    internal static void Run(RainCoordinator coordinator, Action<bool, string> check)
    {
        check(coordinator.Windows.All(w => FullscreenCover.IsTopmost(w) && DisplayMonitors.FillsDisplay(w, w.Display)),
            "Every full-screen window is topmost and covers its whole display");
        var window = coordinator.Windows[^1];
        var display = window.Display!;
        window.Topmost = false;
        DisplayMonitors.Place(window, display with { Left = display.Left + 7 }, false);
        bool knockedOut = !FullscreenCover.IsTopmost(window) && !DisplayMonitors.FillsDisplay(window, display);
        coordinator.EnsureCoverage();
        check(knockedOut && FullscreenCover.IsTopmost(window) && DisplayMonitors.FillsDisplay(window, display),
            "A window that loses topmost and moves off its display is put back by the coverage check");
    }
}
