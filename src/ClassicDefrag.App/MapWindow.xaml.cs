/*
 * Gives a second, larger window a live mirror of the main window's drive name, phase, status text,
 * map note and pause/stop buttons. It copies nothing: one-way bindings point straight at the main
 * window's controls, so their changes show here at once. Clicks on the mirrored buttons are
 * forwarded to the main window's buttons, so the main window's handlers stay the only place that
 * acts. The window closes through Return or Escape.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Controls = System.Windows.Controls;

namespace ClassicDefrag.App;

/// <summary>Large normal window whose stable layout is owned by XAML.</summary>
public partial class MapWindow : Window
{
    /// <summary>
    /// The window reads from and forwards clicks to this owner for its whole lifetime.
    /// </summary>
    private readonly MainWindow main;

    internal MapWindow(MainWindow main)
    {
        this.main = main;
        InitializeComponent();
        // The binding path follows the picker's current selection, so the heading changes whenever
        // another drive is chosen.
        DriveText.SetBinding(Controls.TextBlock.TextProperty,
            new Binding("SelectedItem.Content") { Source = main.DrivePicker });
        PhaseText.SetBinding(Controls.TextBlock.TextProperty,
            new Binding("Text") { Source = main.ModeBadge });
        ProgressText.SetBinding(Controls.TextBlock.TextProperty,
            new Binding("Text") { Source = main.StatusText });
        MapDescription.SetBinding(Controls.TextBlock.TextProperty,
            new Binding("Text") { Source = main.MapNote });
        // Content, enabled state and tooltip are all bound, so the copies change label, such as a
        // pause/resume toggle, and grey out exactly when the originals do.
        PopPauseButton.SetBinding(Controls.ContentControl.ContentProperty,
            new Binding("Content") { Source = main.PauseButton });
        PopPauseButton.SetBinding(UIElement.IsEnabledProperty,
            new Binding("IsEnabled") { Source = main.PauseButton });
        PopPauseButton.SetBinding(FrameworkElement.ToolTipProperty,
            new Binding("ToolTip") { Source = main.PauseButton });
        PopStopButton.SetBinding(Controls.ContentControl.ContentProperty,
            new Binding("Content") { Source = main.StopButton });
        PopStopButton.SetBinding(UIElement.IsEnabledProperty,
            new Binding("IsEnabled") { Source = main.StopButton });
        PopStopButton.SetBinding(FrameworkElement.ToolTipProperty,
            new Binding("ToolTip") { Source = main.StopButton });
    }

    private void PauseClicked(object sender, RoutedEventArgs e)
    {
        // RaiseEvent fires Click handlers even on a disabled button, so this check keeps the
        // mirror from acting when the main window has turned the action off.
        if (main.PauseButton.IsEnabled)
        {
            // Raising the routed Click on the main button runs the main window's own handler, with
            // no copy of its logic here.
            main.PauseButton.RaiseEvent(new RoutedEventArgs(Controls.Primitives.ButtonBase.ClickEvent));
        }
    }

    private void StopClicked(object sender, RoutedEventArgs e)
    {
        if (main.StopButton.IsEnabled)
        {
            main.StopButton.RaiseEvent(new RoutedEventArgs(Controls.Primitives.ButtonBase.ClickEvent));
        }
    }

    private void ReturnClicked(object sender, RoutedEventArgs e)
        => Close();

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        // The handler is wired to PreviewKeyDown, so Escape is seen before any child control;
        // marking it handled stops it from being processed further.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
