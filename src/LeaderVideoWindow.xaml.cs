/*
 * Shows the leader's video feed tiles, bound to a LeaderVideoViewModel. The handlers turn tile
 * clicks, each tile's close button and the stop-all button into view model calls, and do nothing
 * when the DataContext is not that view model.
 */
using System.Windows;
using System.Windows.Input;

namespace dorvonix;

public partial class LeaderVideoWindow : Window
{
    public LeaderVideoWindow(LeaderVideoViewModel viewModel)
    {
        InitializeComponent();
        dorvonix.Services.UiScaleService.AttachPopoutWindow(this);
        DataContext = viewModel;
    }

    /// <summary>
    /// Clicking a camera tile (anywhere except its close button) toggles solo focus on it.
    /// </summary>
    private void TileHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not LeaderVideoViewModel viewModel) return;
        // The clicked element's own DataContext is the tile, which gives the feed's client id.
        if ((sender as FrameworkElement)?.DataContext is not VideoFeedTileVm tile) return;
        viewModel.ToggleSoloFocus(tile.ClientId);
    }

    private void CloseTile_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LeaderVideoViewModel viewModel) return;
        // The close button carries the feed's client id in its Tag; a Tag that is not a Guid is
        // ignored.
        if ((sender as FrameworkElement)?.Tag is Guid clientId)
        {
            viewModel.StopWatch(clientId);
        }
    }

    private void StopAll_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as LeaderVideoViewModel)?.StopAllWatches();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
