using System.ComponentModel;

namespace dorvonix;

/// <summary>One editable overlay setting row as shown in the settings panel.</summary>
public interface IOverlaySettingVm : INotifyPropertyChanged
{
    string Label { get; }

    /// <summary>
    /// The only writable member, so the row's edited value travels as text, with Unit and
    /// DefaultText shown beside it.
    /// </summary>
    string ValueText { get; set; }

    string Unit { get; }

    string DefaultText { get; }

    string ToolTip { get; }

    void Refresh();
}
