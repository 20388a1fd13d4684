/*
 * Holds one network's id, name and accent with an enabled flag that starts true and reports
 * toggles to its owner through the supplied callback.
 */
using System.Windows.Media;

namespace dorvonix;

/// <summary>One comm network's visibility toggle, exposed to the starmap's filter flyout.</summary>
public sealed class StarmapNetFilterVm : VoipObservable
{
    private readonly Action _onChanged;
    private bool _isEnabled = true;

    public StarmapNetFilterVm(string netId, string name, Brush accent, Action onChanged)
        => (NetId, Name, Accent, _onChanged) = (netId, name, accent, onChanged);

    public string NetId { get; }
    public string Name { get; }
    public Brush Accent { get; }

    public bool IsEnabled
    {
        get => _isEnabled;
        // The owner's callback runs only when Set reports a change, not on every write.
        set { if (Set(ref _isEnabled, value)) _onChanged(); }
    }
}
