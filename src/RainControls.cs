/*
 * Builds a fixed-width context menu whose single panel holds a theme picker and five sliders, and
 * keeps it in step with a shared RainSettings and one RainSurface in both directions. User edits
 * flow from the control handlers into settings. Each Changed event from settings runs Apply, which
 * pushes settings to the surface and back into the controls while applying is set, so those writes
 * are not sent back. Opening and closing the menu begin and end the controls preview, and Detach
 * drops the Changed subscription.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace ValnoTia;

/// <summary>
/// The theme and slider controls of one animation, shown as a context menu. Opening it
/// starts the saturation preview; closing it at exactly 69 percent asks to end the animation.
/// </summary>
internal sealed class RainControls : ContextMenu
{
    private static readonly Brush Dark = new SolidColorBrush(Color.FromRgb(24, 24, 28));
    private static readonly Brush Edge = new SolidColorBrush(Color.FromRgb(90, 90, 100));
    private readonly RainSurface surface;
    private readonly RainSettings settings;
    private readonly bool allowExit;
    /// <summary>
    /// True only while Apply writes control values; every change handler checks it and ignores
    /// those writes.
    /// </summary>
    private bool applying;

    internal ComboBox ThemeSelector { get; } = new()
    {
        ItemsSource = ThemeChoice.Choices,
        DisplayMemberPath = nameof(ThemeChoice.Name),
        SelectedValuePath = nameof(ThemeChoice.Theme),
        Template = ThemeTemplate(),
        Background = Dark,
        BorderBrush = Edge,
        Foreground = Brushes.White,
        MinHeight = 26
    };
    /// <summary>
    /// The ranges are in the units the labels show. The speed and density sliders are percentages,
    /// so 25 to 300 stands for a settings.Speed of 0.25 to 3.0.
    /// </summary>
    internal Slider IdleDelaySlider { get; } = NewSlider(1, 120);
    internal Slider SpeedSlider { get; } = NewSlider(25, 300);
    internal Slider DensitySlider { get; } = NewSlider(20, 200);
    internal Slider ColorSlider { get; } = NewSlider(0, 360);
    internal Slider SaturationSlider { get; } = NewSlider(0, 100);

    // MenuBase closes a context menu on any click outside it or loss of focus, whatever
    // StaysOpen says; these controls stay open while StaysOpen is set, so clear it to close them.
    static RainControls() => IsOpenProperty.OverrideMetadata(typeof(RainControls), new FrameworkPropertyMetadata(
        false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null,
        (d, open) => (bool)open || d is RainControls { StaysOpen: true, IsOpen: true }));

    internal RainControls(RainSurface surface, RainSettings settings, bool allowExit)
    {
        this.surface = surface;
        this.settings = settings;
        this.allowExit = allowExit;
        Background = Dark;
        BorderBrush = Edge;
        Foreground = Brushes.White;
        // One panel, its own container, in a plain border: no MenuItem wraps the fields,
        // so no click on them counts as a menu item's click that closes the menu.
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        chrome.SetValue(Border.PaddingProperty, new Thickness(14, 10, 14, 14));
        chrome.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        // A bare Border around an ItemsPresenter replaces the usual menu look, and the
        // TemplateBindings let the Background and BorderBrush set above show.
        Template = new ControlTemplate(typeof(ContextMenu)) { VisualTree = chrome };
        var panel = new StackPanel { Width = 280 };
        void Add(string label, Control field)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
            panel.Children.Add(field);
        }
        Add("Theme", ThemeSelector);
        Add("Idle delay (minutes)", IdleDelaySlider);
        Add("Speed (%)", SpeedSlider);
        Add("Density (%)", DensitySlider);
        Add("Colour", ColorSlider);
        Add("Saturation (%)", SaturationSlider);
        // The panel is the menu's only item, and it stays unwrapped because
        // IsItemItsOwnContainerOverride returns true.
        Items.Add(panel);

        ThemeSelector.SelectionChanged += (_, _) =>
        {
            // SelectedValue is the chosen ThemeChoice's Theme, through SelectedValuePath. A null
            // selection fails the pattern and changes nothing.
            if (!applying && ThemeSelector.SelectedValue is DisplayTheme theme) settings.Theme = theme;
        };
        Follow(IdleDelaySlider, value => settings.IdleMinutes = value);
        // The percentage is divided by 100 here and multiplied by 100 in Apply, so a slider at 150
        // sets Speed to 1.5, and a Speed of 1.5 shows as 150.
        Follow(SpeedSlider, value => settings.Speed = value / 100);
        Follow(DensitySlider, value => settings.Density = value / 100);
        Follow(ColorSlider, value => settings.Hue = value);
        Follow(SaturationSlider, value => settings.Saturation = value);
        // Running Apply once before subscribing makes the controls and surface show the current
        // settings from the start.
        Apply();
        settings.Changed += Apply;
    }

    /// <summary>Ends the preview without the 69 exit and closes the controls.</summary>
    internal void CloseWithoutExit()
    {
        // While StaysOpen is set, the IsOpen coercion in the static constructor keeps the menu
        // open, so this line then only ends the preview.
        settings.EndControlsPreview(this, false);
        IsOpen = false;
    }

    /// <summary>Stops following the shared settings.</summary>
    internal void Detach() => settings.Changed -= Apply;

    protected override bool IsItemItsOwnContainerOverride(object item) => true;

    protected override void OnOpened(RoutedEventArgs e)
    {
        settings.BeginControlsPreview(this);
        base.OnOpened(e);
    }

    protected override void OnClosed(RoutedEventArgs e)
    {
        // allowExit, fixed at construction, decides whether ending the preview on close may end
        // the animation.
        settings.EndControlsPreview(this, allowExit);
        base.OnClosed(e);
    }

    private void Follow(Slider slider, Action<double> apply)
        => slider.ValueChanged += (_, e) => { if (!applying) apply(e.NewValue); };

    /// <summary>
    /// The surface values are set before applying is raised, because only the control writes need
    /// suppressing. The surface gets RenderSaturation while the slider shows Saturation.
    /// </summary>
    private void Apply()
    {
        surface.Theme = settings.Theme;
        surface.Hue = settings.Hue;
        surface.Saturation = settings.RenderSaturation;
        surface.Scene.Speed = settings.Speed;
        surface.Scene.Density = settings.Density;
        // Without this flag, each slider write below would raise ValueChanged and send its value
        // straight back into settings.
        applying = true;
        ThemeSelector.SelectedValue = settings.Theme;
        IdleDelaySlider.Value = settings.IdleMinutes;
        SpeedSlider.Value = settings.Speed * 100;
        DensitySlider.Value = settings.Density * 100;
        ColorSlider.Value = settings.Hue;
        SaturationSlider.Value = settings.Saturation;
        applying = false;
    }

    /// <summary>
    /// Sliders move in whole units with snapping on, and a click on the track moves the thumb to
    /// that point instead of paging by LargeChange.
    /// </summary>
    private static Slider NewSlider(double minimum, double maximum) => new()
    {
        Minimum = minimum,
        Maximum = maximum,
        SmallChange = 1,
        LargeChange = 10,
        TickFrequency = 1,
        IsSnapToTickEnabled = true,
        IsMoveToPointEnabled = true,
        AutoToolTipPlacement = AutoToolTipPlacement.TopLeft
    };

    // The stock ComboBox template names no part that shows the chosen theme, so this one
    // shows it in the TextBlock "SelectedThemeName" and lists the themes in "PART_Popup".
    private static ControlTemplate ThemeTemplate()
    {
        static FrameworkElementFactory Box()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            return border;
        }
        var toggle = new FrameworkElementFactory(typeof(ToggleButton));
        toggle.SetValue(Control.TemplateProperty, new ControlTemplate(typeof(ToggleButton)) { VisualTree = Box() });
        toggle.SetValue(Control.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        toggle.SetValue(Control.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        // Focus stays on the ComboBox, and ClickMode.Press opens the list on mouse down rather
        // than on release.
        toggle.SetValue(UIElement.FocusableProperty, false);
        toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
        // Two-way binding to IsDropDownOpen means that checking the toggle opens the list, and
        // closing the popup unchecks the toggle.
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ComboBox.IsDropDownOpen))
        { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });

        var name = new FrameworkElementFactory(typeof(TextBlock), "SelectedThemeName");
        // Shows the Name of the templated ComboBox's SelectedItem. Hit testing is turned off so
        // clicks fall through to the toggle beneath.
        name.SetBinding(TextBlock.TextProperty, new Binding("SelectedItem." + nameof(ThemeChoice.Name))
        { RelativeSource = RelativeSource.TemplatedParent });
        name.SetValue(FrameworkElement.MarginProperty, new Thickness(7, 0, 24, 0));
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetValue(UIElement.IsHitTestVisibleProperty, false);

        var arrow = new FrameworkElementFactory(typeof(TextBlock));
        arrow.SetValue(TextBlock.TextProperty, "▾");
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        arrow.SetValue(UIElement.IsHitTestVisibleProperty, false);

        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        var list = Box();
        // The list is at least as wide as the box and no taller than MaxDropDownHeight; taller
        // content scrolls.
        list.SetBinding(FrameworkElement.MinWidthProperty, new Binding(nameof(ComboBox.ActualWidth)) { RelativeSource = RelativeSource.TemplatedParent });
        list.SetValue(FrameworkElement.MaxHeightProperty, new TemplateBindingExtension(ComboBox.MaxDropDownHeightProperty));
        list.AppendChild(scroll);
        // ComboBox finds its drop-down by the name PART_Popup, so the name must stay as it is.
        var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(ComboBox.IsDropDownOpen))
        { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
        popup.AppendChild(list);

        // All four children share the Grid's single cell, and later children draw over earlier
        // ones, so the name and arrow appear on top of the toggle.
        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(toggle);
        root.AppendChild(name);
        root.AppendChild(arrow);
        root.AppendChild(popup);
        return new ControlTemplate(typeof(ComboBox)) { VisualTree = root };
    }
}
