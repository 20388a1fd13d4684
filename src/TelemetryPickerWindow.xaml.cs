/*
 * Shows a dialog for ticking telemetry values from the overlay catalog. The constructor pre-ticks
 * the rows whose keys were passed in, and the buttons tick or clear every row. Callers read
 * SelectedKeys after the dialog returns true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using dorvonix.Services;

namespace dorvonix;

public partial class TelemetryPickerWindow : Window
{
    public TelemetryPickerWindow(IEnumerable<string> selectedKeys)
    {
        InitializeComponent();
        UiScaleService.AttachPopoutWindow(this);
        // Matching ignores case, so a saved key that differs only in case still pre-ticks its
        // catalog row.
        var selected = new HashSet<string>(selectedKeys, StringComparer.OrdinalIgnoreCase);
        Rows = new ObservableCollection<TelemetryPickRow>(OverlayValueCatalog.All.Select(definition =>
            new TelemetryPickRow(definition, selected.Contains(definition.Key))));
        DataContext = this;
    }

    public ObservableCollection<TelemetryPickRow> Rows { get; }

    /// <summary>
    /// Recomputed on each read, in catalog order. Keys passed to the constructor that have no
    /// catalog row never appear here.
    /// </summary>
    public IReadOnlyList<string> SelectedKeys => Rows.Where(row => row.IsSelected).Select(row => row.Key).ToList();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, so the state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows)
        {
            row.IsSelected = true;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows)
        {
            row.IsSelected = false;
        }
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
