/*
 * Code-behind for the HUD tuning panel, plus two one-way bool-to-Visibility converters. Reset All
 * uses the MainViewModel data context to reset every overlay row that reports it has settings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace dorvonix.Controls
{
    public partial class HudTuningPanel : UserControl
    {
        public HudTuningPanel()
        {
            InitializeComponent();
        }

        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the DataContext is a MainViewModel.
            if (DataContext is not MainViewModel vm) return;
            foreach (var row in vm.OverlayValues.Where(row => row.HasSettings))
                row.ResetSettings();
        }
    }

    /// <summary>
    /// Only false gives Hidden, which keeps the element's layout space. True, null and non-bool
    /// values give Visible.
    /// </summary>
    public sealed class BoolToHiddenVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return value is bool b && !b ? Visibility.Hidden : Visibility.Visible;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>
    /// Only true gives Collapsed; anything else, including null, gives Visible.
    /// </summary>
    public sealed class InverseBoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}
