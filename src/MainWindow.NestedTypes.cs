/*
 * Handles the walkthrough overlay's input in the main window and supplies lookups, overlay
 * placement steps and Win32 interop types for low-level hooks. Escape ends an active guide.
 * Clicking a tab or changing the active pane restarts the walkthrough for the current pane, but
 * not while a tour is running. The restart is queued at Loaded priority so that it runs after the
 * pending pane switch.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using dorvonix.Controls;

namespace dorvonix;

public partial class MainWindow : Window
{
    private static readonly Brush InteractiveCanvasBrush = CreateInteractiveCanvasBrush();

    private void Walkthrough_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && WalkthroughOverlay.IsGuideActive)
        {
            WalkthroughOverlay.StopGuide();
            e.Handled = true;
        }
    }
    /// <summary>
    /// The click only counts if its original source sits inside a TabItem, found by walking up the
    /// visual tree. Clicks elsewhere leave the current guide as it is.
    /// </summary>
    private void Walkthrough_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!WalkthroughOverlay.IsGuideActive || WalkthroughOverlay.IsTouring)
            return;
        if (FindVisualAncestor<TabItem>(e.OriginalSource as DependencyObject) == null)
            return;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(StartWalkthroughForActivePane));
    }
    private void Walkthrough_ActivePaneChanged(object sender, RoutedEventArgs e)
    {
        if (!WalkthroughOverlay.IsGuideActive || WalkthroughOverlay.IsTouring)
            return;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(StartWalkthroughForActivePane));
    }

    private FrameworkElement? FindStarmapElement(string name) => CommsStarmapPane.FindName(name) as FrameworkElement;
    private FrameworkElement? FindCompactElement(string name) => CommsCompactPane.FindName(name) as FrameworkElement;
    private FrameworkElement? FindStatisticsElement(string name) => CommsStatisticsPane.FindName(name) as FrameworkElement;

    /// <summary>
    /// The order matters: the position is applied first, then clamped to the screen, then raised to
    /// topmost. Nothing happens while the overlay is disabled.
    /// </summary>
    private void RefreshOverlayPlacement()
    {
        if (!_overlayEnabled)
            return;
        ApplyNameplatePosition();
        FitNameplateToScreen();
        PromoteOverlayTopmost();
    }
    private void RefitNameplate()
    {
        if (_overlayEnabled)
            FitNameplateToScreen();
    }

    private enum HudMoveKeySlot
    {
        Hold = 0,
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
    }

    /// <summary>
    /// Mirrors the Win32 KBDLLHOOKSTRUCT, so field order and sizes must match the native layout,
    /// with nint for the pointer-sized extra info.
    /// </summary>
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private enum VideoHotkeySlot
    {
        Toggle = 0,
        Next = 1,
        Prev = 2,
    }
}
