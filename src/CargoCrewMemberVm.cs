/*
 * Presents one crew member as a bindable roster row whose sync flag can be flipped by a command.
 * Changing IsSynced raises change notices for the three overlay pill properties and then reports
 * the client id and new value through the callback given at construction. The two background
 * brushes are built once and shared by every row.
 */
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Services.Ai;

namespace dorvonix;

/// <summary>Crew roster row with a toggleable sync state.</summary>
public sealed class CargoCrewMemberVm : VoipObservable
{
    private static readonly Brush SyncedBgBrush = FreezeBrush(0x10, 0x2B, 0x1E);
    private static readonly Brush UnsyncedBgBrush = FreezeBrush(0x09, 0x17, 0x1B);

    private readonly Action<Guid, bool> _onToggle;
    private bool _isSynced;

    /// <summary>
    /// Freezing makes the brush immutable, so one static instance can be shared by all rows and
    /// read from any thread.
    /// </summary>
    private static Brush FreezeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public CargoCrewMemberVm(Guid clientId, string displayName, string? netName, bool isSynced, Action<Guid, bool> onToggle)
    {
        ClientId = clientId;
        DisplayName = displayName;
        NetName = netName;
        _isSynced = isSynced;
        _onToggle = onToggle;
        // The command goes through the IsSynced setter, so a toggle raises the same notices and
        // callback as a direct assignment.
        ToggleCommand = new RelayCommand(() => IsSynced = !IsSynced);
    }

    public Guid ClientId { get; }
    public string DisplayName { get; }
    public string? NetName { get; }
    public RelayCommand ToggleCommand { get; }

    public bool IsSynced
    {
        get => _isSynced;
        set
        {
            if (Set(ref _isSynced, value))
            {
                Raise(nameof(OverlayPillText));
                Raise(nameof(OverlayPillBrush));
                Raise(nameof(OverlayPillBgBrush));
                // Runs only when Set reports a real change, so assigning the current value never
                // calls back.
                _onToggle(ClientId, value);
            }
        }
    }

    /// <summary>
    /// Example: DisplayName "Pilot" with NetName "p7" gives "Pilot (p7)"; a null, empty or
    /// whitespace NetName gives just "Pilot".
    /// </summary>
    public string LabelText => string.IsNullOrWhiteSpace(NetName)
        ? DisplayName : $"{DisplayName} ({NetName})";

    /// <summary>Text for the overlay pill: "✓ LABEL" when synced, "+ LABEL" when not.</summary>
    public string OverlayPillText => _isSynced ? "✓ " + DisplayName : "+ " + DisplayName;

    public Brush OverlayPillBrush => _isSynced ? UiBrushes.GreenBright : UiBrushes.Cyan;

    public Brush OverlayPillBgBrush => _isSynced ? SyncedBgBrush : UnsyncedBgBrush;
}
