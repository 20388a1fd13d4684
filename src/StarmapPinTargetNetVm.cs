using System.Windows.Media;

namespace dorvonix;

/// <summary>
/// One squadron net's checkbox row in the pin-edit panel's target list. It
/// decides which of your nets a starmap pin's drop should be reported to.
/// </summary>
public sealed class StarmapPinTargetNetVm : VoipObservable
{
    private bool _isSelected;
    /// <summary>
    /// Invoked after every real change to IsSelected, whether it comes from the checkbox or from
    /// code, but not from SetSelectedSilent.
    /// </summary>
    private readonly Action _onChanged;

    /// <summary>
    /// Rows start unselected. Prior selections are restored through SetSelectedSilent, which
    /// matches them by NetId after a rebuild.
    /// </summary>
    public StarmapPinTargetNetVm(string netId, string name, Brush accent, Action onChanged)
    {
        NetId = netId;
        Name = name;
        Accent = accent;
        _onChanged = onChanged;
    }

    /// <summary>Stable key for this net. It lets <see cref="IsSelected"/> be
    /// carried across a rebuild of the list.</summary>
    public string NetId { get; }

    public string Name { get; }

    public Brush Accent { get; }

    /// <summary>True when this net is among the selected target networks the
    /// pin's drop should be reported to. Changing it invokes the change
    /// callback.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Set returns false when the value is already equal, so repeated writes of the same
            // value never re-fire the callback.
            if (Set(ref _isSelected, value))
            {
                _onChanged();
            }
        }
    }

    /// <summary>
    /// Sets the displayed selection WITHOUT firing <see cref="_onChanged"/>.
    /// </summary>
    internal void SetSelectedSilent(bool value) => Set(ref _isSelected, value, nameof(IsSelected));
}
