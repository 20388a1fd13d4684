/*
 * View-model state for a telemetry setup screen: it finds game installs, wraps each one as a
 * ChannelOption that reports whether its user.cfg and the Windows flag are ready, and applies the
 * chosen settings. Load runs from the constructor, fills Channels, selects the channel matching
 * the saved game path or else the first one, and sets the headline status. Changing the selection
 * or the port text calls RefreshState, which re-inspects every channel and copies the selected
 * channel's state text and brush. Apply patches user.cfg and/or sets the environment variable,
 * records overall success in Applied, saves the exe path and rebuilds the status and detail text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using dorvonix.Services;

namespace dorvonix;

/// <summary>
/// Wraps one InstallInfo for display in a list, exposing its paths plus a state line and colour
/// that Refresh recomputes from a fresh inspection.
/// </summary>
public sealed class ChannelOption : INotifyPropertyChanged
{
    private string _stateText = "";
    private Brush _stateBrush = UiBrushes.Muted;

    public ChannelOption(InstallInfo install)
    {
        Install = install;
    }

    public InstallInfo Install { get; }
    public string Channel => Install.Channel;
    public string Folder => Install.Folder;
    public string ExePath => Install.ExePath;
    public string CfgPath => Install.UserCfgPath;

    public string StateText
    {
        get => _stateText;
        private set
        {
            _stateText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateText)));
        }
    }

    public Brush StateBrush
    {
        get => _stateBrush;
        private set
        {
            _stateBrush = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateBrush)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        CfgInspection inspection = GameSetupService.Inspect(Install);
        if (inspection.Ready)
        {
            // Falls back to 50051 when the inspection found no port, the same default the setup
            // view model starts with.
            int port = inspection.Port ?? 50051;
            StateText = $"✓ READY — Telemetry enabled in user.cfg & Windows (Port {port})";
            StateBrush = UiBrushes.Green;
            return;
        }

        var missing = new List<string>();
        // A missing file is reported on its own; the else-if skips the cfg-lines check because
        // there is nothing to read yet.
        if (!inspection.Exists)
            missing.Add("user.cfg not created yet");
        else if (!inspection.Enabled || !inspection.Telemetry)
            missing.Add("user.cfg telemetry lines");
        if (!inspection.EnvEnabled)
            missing.Add("Windows telemetry flag");

        // If nothing specific is listed but Ready is still false, the text asks for Apply instead
        // of naming items.
        StateText = missing.Count > 0
            ? "⚠ NEEDS SETUP — Missing: " + string.Join(", ", missing)
            : "⚠ NEEDS SETUP — Click APPLY SETUP below";
        // Amber means the file exists but is incomplete; red means user.cfg has not been created.
        StateBrush = inspection.Exists ? UiBrushes.Amber : UiBrushes.Red;
    }
}

public sealed class SetupViewModel : INotifyPropertyChanged
{
    public ObservableCollection<ChannelOption> Channels { get; } = [];
    /// <summary>
    /// The port is held as text so any typed value can be bound; TryPort validates it when needed.
    /// </summary>
    private ChannelOption? _selectedChannel;
    private string _portText = 50051.ToString();
    private bool _writeConfig = true;
    private bool _setEnvironment = true;
    private string _statusText = "SCANNING FOR INSTALLS…";
    private string _detailText = "";
    private Brush _statusBrush = UiBrushes.Muted;
    private string _stateText = "—";
    private Brush _stateBrush = UiBrushes.Muted;

    /// <summary>
    /// Load runs here so the install list and selection exist before any binding reads them.
    /// </summary>
    public SetupViewModel()
    {
        Load();
    }

    public ChannelOption? SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            // Compares by reference, so reselecting the same option does nothing; a real change
            // also renotifies the two path properties derived from it and re-runs RefreshState.
            if (ReferenceEquals(_selectedChannel, value)) return;
            _selectedChannel = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedExePath));
            OnPropertyChanged(nameof(SelectedCfgPath));
            RefreshState();
        }
    }

    public string PortText
    {
        get => _portText;
        set
        {
            // Any change, valid or not, re-runs RefreshState, which also renotifies CanApply.
            if (_portText == value) return;
            _portText = value;
            OnPropertyChanged();
            RefreshState();
        }
    }

    public bool WriteConfig
    {
        get => _writeConfig;
        set
        {
            if (_writeConfig == value) return;
            _writeConfig = value;
            OnPropertyChanged();
            // CanApply depends on this flag, so it must be renotified here.
            OnPropertyChanged(nameof(CanApply));
        }
    }

    public bool SetEnvironment
    {
        get => _setEnvironment;
        set
        {
            if (_setEnvironment == value) return;
            _setEnvironment = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanApply));
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    public string DetailText
    {
        get => _detailText;
        private set { _detailText = value; OnPropertyChanged(); }
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set { _statusBrush = value; OnPropertyChanged(); }
    }

    public string StateText
    {
        get => _stateText;
        private set { _stateText = value; OnPropertyChanged(); }
    }

    public Brush StateBrush
    {
        get => _stateBrush;
        private set { _stateBrush = value; OnPropertyChanged(); }
    }

    public string SelectedExePath => SelectedChannel?.ExePath ?? "";
    public string SelectedCfgPath => SelectedChannel?.CfgPath ?? "";
    /// <summary>
    /// True only with a selected channel, a port parsing to 1–65535 and at least one action
    /// checked; port text "70000" or both boxes cleared makes it false.
    /// </summary>
    public bool CanApply => SelectedChannel is not null && TryPort(out _) && (WriteConfig || SetEnvironment);
    /// <summary>
    /// Set only by Apply, and true only after an Apply in which every chosen step succeeded.
    /// </summary>
    public bool Applied { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Load()
    {
        Channels.Clear();
        string? savedGamePath = SettingsStore.LoadGamePath();
        foreach (InstallInfo install in StarCitizenLocator.FindInstalls(savedGamePath))
            Channels.Add(new ChannelOption(install));

        if (Channels.Count == 0)
        {
            SelectedChannel = null;
            SetStatus("NO STAR CITIZEN INSTALL FOUND AUTOMATICALLY", UiBrushes.Red,
                "Click BROWSE GAME EXE in Step 1 and select StarCitizen.exe (usually inside …\\StarCitizen\\LIVE\\Bin64\\StarCitizen.exe).");
            return;
        }

        // The saved exe path is reduced to its channel folder and matched case-insensitively
        // against each option's Folder; with no saved path or no match, the first install is
        // chosen.
        string? preferredFolder = string.IsNullOrWhiteSpace(savedGamePath)
            ? null
            : StarCitizenLocator.ChannelFolder(savedGamePath);
        SelectedChannel = Channels.FirstOrDefault(option =>
            string.Equals(option.Folder, preferredFolder, StringComparison.OrdinalIgnoreCase))
            ?? Channels[0];

        // Setting SelectedChannel has already refreshed the state line; this separate inspection
        // only picks the headline message.
        CfgInspection inspection = GameSetupService.Inspect(SelectedChannel.Install);
        if (inspection.Ready)
        {
            SetStatus("THIS CHANNEL IS ALREADY CONFIGURED", UiBrushes.Green,
                "Telemetry is already enabled for the selected channel. You can close this window, or click APPLY SETUP again if you changed the port.");
        }
        else
        {
            SetStatus("READY TO APPLY — CLICK \"APPLY SETUP\" BELOW", UiBrushes.Cyan,
                "Your Star Citizen folder was found. Keep the default checkboxes in Step 2 and click the green APPLY SETUP button at the bottom-right.");
        }
    }

    /// <summary>
    /// Returns false only when the locator rejects the path as the game exe; a folder already
    /// listed is just selected, leaving the status unchanged.
    /// </summary>
    public bool AddInstall(string exePath)
    {
        if (!StarCitizenLocator.IsGameExe(exePath))
        {
            SetStatus("INVALID EXE — SELECT Bin64\\StarCitizen.exe", UiBrushes.Red, "");
            return false;
        }

        string folder = StarCitizenLocator.ChannelFolder(exePath);
        ChannelOption? existing = Channels.FirstOrDefault(option =>
            string.Equals(option.Folder, folder, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            SelectedChannel = existing;
            return true;
        }

        // The channel name is the folder's last segment in upper case, so a folder ending in \PTU
        // becomes PTU.
        var option = new ChannelOption(new InstallInfo(Path.GetFileName(folder).ToUpperInvariant(), folder));
        Channels.Add(option);
        SelectedChannel = option;
        SetStatus("MANUAL INSTALL ADDED", UiBrushes.Muted, "");
        return true;
    }

    /// <summary>
    /// Re-inspects every channel so each list entry shows current state, then refreshes the
    /// selected one and copies its text and brush; with no selection CanApply is not renotified.
    /// </summary>
    public void RefreshState()
    {
        if (SelectedChannel is null)
        {
            StateText = "NO CHANNEL SELECTED";
            StateBrush = UiBrushes.Muted;
            return;
        }

        foreach (ChannelOption option in Channels)
            option.Refresh();

        SelectedChannel.Refresh();
        StateText = SelectedChannel.StateText;
        StateBrush = SelectedChannel.StateBrush;
        OnPropertyChanged(nameof(CanApply));
    }

    public void Apply()
    {
        // Re-checks CanApply and parses the port again to obtain its value; on failure only the
        // headline changes and the existing detail text is kept.
        if (!CanApply || SelectedChannel is null || !TryPort(out int port))
        {
            SetStatus("CHECK CHANNEL, PORT AND OPTIONS", UiBrushes.Red, DetailText);
            return;
        }

        var results = new List<string>();
        bool configOk = true;
        bool environmentOk = true;
        string cfgPath = SelectedChannel.CfgPath;

        if (WriteConfig)
        {
            try
            {
                GameSetupService.PatchConfig(cfgPath, port, out string line);
                results.Add(line);
            }
            catch (UnauthorizedAccessException)
            {
                results.Add("user.cfg requires administrator access. Requesting elevation…");
                if (GameSetupService.TryPatchElevated(cfgPath, port, out string elevated))
                {
                    results.Add(elevated);
                }
                else
                {
                    configOk = false;
                    results.Add(elevated);
                }
            }
            catch (Exception ex)
            {
                configOk = false;
                results.Add("USER.CFG ERROR: " + ex.Message);
            }
        }

        if (SetEnvironment)
        {
            if (GameSetupService.EnableEnvironment())
            {
                results.Add("Windows user variable set: GRPC_CLIENT_SERVER_ENABLED=true");
            }
            else
            {
                environmentOk = false;
                results.Add("Could not write the Windows user environment variable (HKCU).");
            }
        }

        // A skipped step counts as success because its flag stays true, so Applied needs only the
        // chosen steps to succeed.
        Applied = configOk && environmentOk;
        // The exe path is saved even when a step failed, so the next Load preselects this channel.
        SettingsStore.SaveGamePath(SelectedChannel.ExePath);
        // State is refreshed before the status is set, so the indicator reflects what was just
        // written.
        RefreshState();
        if (Applied)
        {
            // The empty entry leaves a blank line between the results and the next-step
            // instructions in the joined detail text.
            results.Add("");
            results.Add("NEXT: Fully quit the RSI Launcher from your Windows taskbar tray, reopen it, start Star Citizen, then click LINK GAME in DORNETIA.");
            SetStatus("✓ SETUP COMPLETE — RESTART RSI LAUNCHER NOW", UiBrushes.Green, string.Join(Environment.NewLine, results));
        }
        else
        {
            SetStatus("SETUP INCOMPLETE — SEE DETAILS BELOW", UiBrushes.Amber, string.Join(Environment.NewLine, results));
        }
    }

    /// <summary>
    /// With no selection RefreshState returns before notifying CanApply, so this extra notification
    /// keeps the Apply binding current in that case.
    /// </summary>
    public void RefreshDetails()
    {
        RefreshState();
        OnPropertyChanged(nameof(CanApply));
    }

    private bool TryPort(out int port)
    {
        // Whitespace is trimmed before parsing, so " 50051 " passes, while 0, negatives and values
        // above 65535 fail.
        if (!int.TryParse(PortText.Trim(), out port))
            return false;
        return port is > 0 and <= 65535;
    }

    private void SetStatus(string status, Brush brush, string detail)
    {
        StatusText = status;
        StatusBrush = brush;
        DetailText = detail;
    }

    /// <summary>
    /// CallerMemberName lets each property setter call this without passing its own name.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
