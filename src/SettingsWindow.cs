using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ValnoTia;

/// <summary>
/// The tray's Settings window: a live preview that fills the window, with the controls
/// kept open on it. Closing it ends the saturation preview, at 69 with the exit allowed.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private readonly RainSettings settings;
    private readonly Func<bool> isSessionShowing;
    private bool closing;
    private bool exitAllowed = true;
    internal RainControls Controls { get; }
    internal bool IsEditing => IsLoaded && !closing;

    internal SettingsWindow(RainSettings settings, Func<bool> isSessionShowing)
    {
        this.settings = settings;
        this.isSessionShowing = isSessionShowing;
        Title = "ValnoTia Settings";
        Width = 900;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;
        var surface = new RainSurface();
        var root = new Grid { Background = Brushes.Black };
        root.Children.Add(surface);
        Content = root;
        // A ContextMenu cannot be part of the content, so it opens as this window's popup.
        Controls = new RainControls(surface, settings, true)
        {
            StaysOpen = true,
            PlacementTarget = root,
            Placement = PlacementMode.Relative,
            HorizontalOffset = 16,
            VerticalOffset = 16
        };
        Loaded += (_, _) => ResumePreview();
        // A popup keeps its place on screen; touching its offset moves it with the window.
        LocationChanged += (_, _) =>
        {
            Controls.HorizontalOffset++;
            Controls.HorizontalOffset--;
        };
        Closed += (_, _) =>
        {
            Controls.Detach();
            surface.SetAnimating(false);
        };
    }

    /// <summary>Starts the preview again, and opens the controls, while the window edits.</summary>
    internal void ResumePreview()
    {
        if (!IsEditing) return;
        if (!Controls.IsOpen) Controls.IsOpen = true;
        else if (!settings.IsSaturationPreviewing) settings.BeginControlsPreview(Controls);
    }

    /// <summary>Closes the window without the 69 exit; Closed is raised before this returns.</summary>
    internal void CloseWithoutExit()
    {
        exitAllowed = false;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Editing stops first, so ending the preview does not resume it. Only a session can exit.
        closing = true;
        settings.EndControlsPreview(Controls, exitAllowed && isSessionShowing());
        Controls.StaysOpen = false;
        Controls.IsOpen = false;
    }
}
