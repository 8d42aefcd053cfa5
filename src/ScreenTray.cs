/*
 * Owns a tray icon whose right-click menu runs actions passed to the constructor. Item states are
 * not kept current between showings. Each Opening refreshes them from the passed functions just
 * before the menu appears.
 */
using Forms = System.Windows.Forms;

namespace ValnoTia;

/// <summary>The tray icon and its menu, the resident program's only surface while it waits.</summary>
internal sealed class ScreenTray : IDisposable
{
    private readonly Forms.NotifyIcon icon;
    private readonly Forms.ContextMenuStrip menu = new();
    private readonly Forms.ToolStripMenuItem quitItem;
    internal bool IsMenuOpen { get; private set; }

    internal ScreenTray(Action showNow, Action openSettings, Action quit, Func<bool> isShowing,
        Action checkForUpdates, Func<string> version, Func<string> status, Func<bool> canCheck)
    {
        // Kept in locals so the Opening handler can change their state and text.
        Forms.ToolStripMenuItem checkItem = new("Check for updates", null, (_, _) => checkForUpdates());
        Forms.ToolStripMenuItem infoItem = new() { Enabled = false };
        quitItem = new("Quit", null, (_, _) => quit());
        menu.Items.AddRange(
        [
            new Forms.ToolStripMenuItem("Start now", null, (_, _) => showNow()),
            new Forms.ToolStripMenuItem("Settings", null, (_, _) => openSettings()),
            checkItem, infoItem, quitItem
        ]);
        menu.Opening += (_, _) =>
        {
            checkItem.Enabled = canCheck();
            infoItem.Text = $"{version()} — {status()}";
            SetShowing(isShowing());
        };
        // IsMenuOpen is true only between the menu's Opened and Closed events, not while Opening
        // runs.
        menu.Opened += (_, _) => IsMenuOpen = true;
        menu.Closed += (_, _) => IsMenuOpen = false;
        icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ValnoTia",
            ContextMenuStrip = menu,
            Visible = true
        };
    }

    /// <summary>Shows a balloon message from the tray icon.</summary>
    internal void Notify(string text) => icon.ShowBalloonTip(5000, "ValnoTia", text, Forms.ToolTipIcon.Info);

    /// <summary>Quit is unavailable while an animation shows.</summary>
    internal void SetShowing(bool showing) => quitItem.Enabled = !showing;

    public void Dispose()
    {
        // Hiding the icon before disposing it removes it from the tray at once rather than leaving
        // it there until the area redraws.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
    }
}
