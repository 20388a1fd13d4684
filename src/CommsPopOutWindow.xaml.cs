using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace dorvonix;

/// <summary>
/// Second-screen window that takes the main window's comms pages (NETS, MAP, COMPACT, STATS) while
/// undocked. It has its own view switcher, which calls back into the main window, and its own
/// 70–400 % zoom.
/// </summary>
public partial class CommsPopOutWindow : Window
{
    private readonly Action<string> _setCommsViewMode;
    private double _zoom = 1.0;

    public CommsPopOutWindow(MainViewModel viewModel, Action<string> setCommsViewMode)
    {
        InitializeComponent();
        // The moved pages bind against the main view model, as they did in the main window.
        DataContext = viewModel;
        _setCommsViewMode = setCommsViewMode;
        ApplyZoom(1.0);
    }

    public void AttachContent(UIElement content) => ContentHost.Child = content;

    public void DetachContent(UIElement content)
    {
        if (ReferenceEquals(ContentHost.Child, content)) ContentHost.Child = null;
    }

    /// <summary>The active mode's button is disabled, the others are enabled.</summary>
    public void SyncActiveMode(string mode)
    {
        foreach (var button in new[] { CommsModeBtn, StarmapModeBtn, CompactModeBtn, StatsModeBtn })
            button.IsEnabled = !string.Equals(button.Tag as string, mode, StringComparison.OrdinalIgnoreCase);
    }

    private void Mode_Click(object sender, RoutedEventArgs e) => _setCommsViewMode((sender as FrameworkElement)?.Tag as string ?? "COMMS");

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(_zoom - 0.1);

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(_zoom + 0.1);

    private void ZoomReset_Click(object sender, RoutedEventArgs e) => ApplyZoom(1.0);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        switch (e.Key)
        {
            case Key.OemPlus or Key.Add: ApplyZoom(_zoom + 0.1); break;
            case Key.OemMinus or Key.Subtract: ApplyZoom(_zoom - 0.1); break;
            case Key.D0 or Key.NumPad0: ApplyZoom(1.0); break;
            default: return;
        }
        e.Handled = true;
    }

    private void ApplyZoom(double zoom)
    {
        _zoom = Math.Round(Math.Clamp(zoom, 0.7, 4.0), 2);
        ContentScale.ScaleX = _zoom;
        ContentScale.ScaleY = _zoom;
        ZoomText.Content = $"{_zoom * 100:F0}%";
    }
}
