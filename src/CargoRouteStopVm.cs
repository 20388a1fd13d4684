/*
 * Wraps one route stop for a list row, exposing model fields plus derived text, glyph, accent
 * brush and opacity. The select, toggle-done and remove commands change nothing here; they pass
 * the row's Index to callbacks from the owner. IsCompleted is copied from the model once at
 * construction and written back on each change. Selection and current-location flags live only in
 * this wrapper.
 */
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Services.Ai;

namespace dorvonix;

/// <summary>Selectable/removable row wrapper around a <see cref="CargoRouteStop"/>.</summary>
public sealed class CargoRouteStopVm : VoipObservable
{
    private bool _isCompleted;
    private bool _isSelected;
    private bool _isCurrentLocation;

    private readonly Action<int> _onSelect;
    private readonly Action<int> _onToggleDone;
    private readonly Action<int> _onRemove;

    public CargoRouteStopVm(
        CargoRouteStop model,
        int index,
        Action<int> onSelect,
        Action<int> onToggleDone,
        Action<int> onRemove)
    {
        Model = model;
        Index = index;
        _onSelect = onSelect;
        _onToggleDone = onToggleDone;
        _onRemove = onRemove;
        // Later changes made directly on the model are not seen by this copy.
        _isCompleted = model.IsCompleted;

        // Index is read-only, so every callback receives the position given at construction.
        SelectCommand = new RelayCommand(() => _onSelect(Index));
        ToggleDoneCommand = new RelayCommand(() => _onToggleDone(Index));
        RemoveCommand = new RelayCommand(() => _onRemove(Index));
    }

    public CargoRouteStop Model { get; }
    public int Index { get; }
    public int StopNumber => Model.StopNumber;
    public string StopBadge => $"#{Model.StopNumber}";
    public string NodeId => Model.NodeId;
    public string LocationName => Model.LocationName;
    public string SystemId => Model.SystemId;
    /// <summary>
    /// A case-insensitive "custom-" prefix marks a stop with no resolved map node.
    /// </summary>
    public bool IsUnresolved => Model.NodeId.StartsWith("custom-", StringComparison.OrdinalIgnoreCase);
    public bool HasPickups => Model.Pickups.Count > 0;
    public bool HasDeliveries => Model.Deliveries.Count > 0;
    public string PickupText => Model.PickupSummary;
    public string DeliveryText => Model.DeliverySummary;

    /// <summary>
    /// Checks run in order: unresolved first, then any distance not above 0.05 GM (NaN included)
    /// reads START / LOCAL. Example: 12.34 GM and 95 s gives "12.3 GM · ~1M 35S".
    /// </summary>
    public string LegMetaText
        => IsUnresolved
            ? "UNRESOLVED MAP NODE"
            : !(Model.LegDistanceGm > 0.05)
                ? "START / LOCAL"
                : $"{Model.LegDistanceGm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} GM · ~{FormatEta(Model.LegQtSeconds)}";

    public RelayCommand SelectCommand { get; }
    public RelayCommand ToggleDoneCommand { get; }
    public RelayCommand RemoveCommand { get; }

    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            if (Set(ref _isCompleted, value))
            {
                // Writes through so the completion is kept on the shared model object.
                Model.IsCompleted = value;
                Raise(nameof(StatusGlyph));
                Raise(nameof(AccentBrush));
                Raise(nameof(RowOpacity));
            }
        }
    }

    /// <summary>True while this stop is the selected one.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (Set(ref _isSelected, value)) Raise(nameof(AccentBrush)); }
    }

    /// <summary>True while the player is at this stop.</summary>
    public bool IsCurrentLocation
    {
        get => _isCurrentLocation;
        set { if (Set(ref _isCurrentLocation, value)) { Raise(nameof(StatusGlyph)); Raise(nameof(AccentBrush)); } }
    }

    /// <summary>
    /// A completed stop always shows a check, even at the current location; otherwise a dot marks
    /// the current stop, else its number.
    /// </summary>
    public string StatusGlyph
    {
        get
        {
            if (!IsCompleted)
            {
                return IsCurrentLocation ? "●" : $"{StopNumber}";
            }

            return "✓";
        }
    }
    public double RowOpacity => IsCompleted ? 0.52 : 1.0;
    /// <summary>
    /// Priority: completed is muted; then current location is green over selected cyan; any other
    /// row is amber.
    /// </summary>
    public Brush AccentBrush
    {
        get
        {
            if (!IsCompleted)
            {
                if (IsCurrentLocation) return UiBrushes.GreenBright;
                return IsSelected ? UiBrushes.Cyan : UiBrushes.Amber;
            }

            return UiBrushes.Muted;
        }
    }
    /// <summary>
    /// Example: 125 gives "2M 05S"; 45 gives "45S".
    /// </summary>
    private static string FormatEta(int seconds)
    {
        if (seconds >= 60) return $"{seconds / 60}M {seconds % 60:00}S";
        return $"{seconds}S";
    }
}
