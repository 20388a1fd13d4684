/*
 * Edits the G-force alert thresholds, dose limits, baseline and recovery rate and G-safe bonus,
 * and manages learned-envelope data and greyout/blackout calibration points for the connected
 * ship. Values go from the view model into the text boxes through LoadSettings. On save they come
 * back out through TryReadSettings and TryNumber validation, and the view model stores them either
 * in the current ship's profile or in the global default. Each learning action calls the view
 * model first, then reloads the fields and runs RefreshLearning so the buttons' enabled states
 * match the new data. A command-line switch renders the window to a PNG file and shuts the
 * application down.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace dorvonix;

public partial class GForceSettingsWindow : Window
{
    private readonly MainViewModel _viewModel;

    public GForceSettingsWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        // Named controls exist only after InitializeComponent, so it must run before LoadSettings
        // and the checkbox setup below touch them.
        InitializeComponent();
        Services.UiScaleService.AttachPopoutWindow(this, null, 52);
        DataContext = this;
        // MaxHeight is the work area minus 40 but never below 480, e.g. a 1040 work area gives
        // 1000 and a 400 one gives 480; Height is then clipped to it.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 40);
        Height = Math.Min(Height, MaxHeight);
        LoadSettings(viewModel.GetCurrentGForceSettings());
        var shipIsConnected = !string.IsNullOrWhiteSpace(viewModel.CurrentShipClass);
        SaveForShipCheck.IsEnabled = shipIsConnected;
        SaveForShipCheck.IsChecked = shipIsConnected;
        DeleteProfileButton.IsEnabled = viewModel.HasCurrentShipGProfile;
        AutoLearnCheck.IsEnabled = shipIsConnected;
        // RefreshLearning below overrides both AutoLearnCheck states, adding the requirement that
        // the ship already has a profile.
        AutoLearnCheck.IsChecked = shipIsConnected && viewModel.CurrentShipAutoLearn;
        RefreshTexts();
        RefreshLearning();

        // The path is the argument right after "--gsettings-shot", e.g. "--gsettings-shot
        // out\g.png"; if the switch is the last argument nothing is captured, and the capture task
        // is not awaited.
        Loaded += (_, _) =>
        {
            var args = Environment.GetCommandLineArgs();
            var shot = Array.FindIndex(args, arg => arg.Equals("--gsettings-shot", StringComparison.OrdinalIgnoreCase));
            if (shot >= 0 && shot + 1 < args.Length) _ = CaptureAndExitAsync(args[shot + 1]);
        };
    }

    public string GModelProfileText => _viewModel.GModelProfileText;

    /// <summary>
    /// Both this and ProfileModeText are recomputed on every read; RefreshTexts copies them into
    /// the text blocks after the ship or profile changes.
    /// </summary>
    public string ShipText =>
        string.IsNullOrWhiteSpace(_viewModel.CurrentShipClass)
            ? "NO SHIP CONNECTED — GLOBAL PROFILE ONLY"
            : $"CURRENT SHIP: {_viewModel.CurrentShipDisplay} ({_viewModel.CurrentShipClass})";

    /// <summary>
    /// Three cases: no ship means the global default, a ship with a profile edits that profile, and
    /// a ship without one gets a profile created on save.
    /// </summary>
    public string ProfileModeText =>
        string.IsNullOrWhiteSpace(_viewModel.CurrentShipClass)
            ? "EDITING GLOBAL DEFAULT"
            : _viewModel.HasCurrentShipGProfile
                ? "EDITING CURRENT SHIP PROFILE"
                : "CURRENT SHIP HAS NO PROFILE — SAVE TO CREATE ONE";

    public string LiveText => _viewModel.GForceLiveText;

    /// <summary>
    /// Every call also resets the status line to the muted prompt, so callers that want their own
    /// message set it after calling this.
    /// </summary>
    private void LoadSettings(Models.GForceSettings settings)
    {
        CautionG.Text = F(settings.CautionG);
        CautionSeconds.Text = F(settings.CautionSeconds);
        WarningG.Text = F(settings.WarningG);
        WarningSeconds.Text = F(settings.WarningSeconds);
        CriticalG.Text = F(settings.CriticalG);
        CriticalSeconds.Text = F(settings.CriticalSeconds);
        UseDoseCheck.IsChecked = settings.UseDose;
        DoseCaution.Text = F(settings.DoseCaution);
        DoseWarning.Text = F(settings.DoseWarning);
        DoseCritical.Text = F(settings.DoseCritical);
        BaselineG.Text = F(settings.BaselineG);
        RecoveryPerSecond.Text = F(settings.RecoveryPerSecond);
        UseGSafeCheck.IsChecked = settings.UseGSafe;
        GSafeBonus.Text = F(settings.GSafeBonusG);
        StatusText.Text = "ADJUST VALUES AND SAVE.";
        StatusText.Foreground = UiBrushes.Muted;
    }

    private void RefreshTexts()
    {
        HeaderProfileText.Text = GModelProfileText;
        ShipTextBlock.Text = ShipText;
        ProfileModeTextBlock.Text = ProfileModeText;
        LiveTextBlock.Text = LiveText;
    }

    /// <summary>
    /// Calibration events are recorded only for a connected ship with live telemetry, and reset is
    /// offered only when there are sessions or calibrations to clear.
    /// </summary>
    private void RefreshLearning()
    {
        var info = _viewModel.GetGLearningInfo();
        var shipIsConnected = !string.IsNullOrWhiteSpace(_viewModel.CurrentShipClass);

        LearningSummaryText.Text = info.SummaryText;
        LearningPeaksText.Text = info.EnvelopeText;
        LearningSuggestionText.Text = info.SuggestionText;
        AutoLearnCheck.IsEnabled = shipIsConnected && info.HasProfile;
        AutoLearnCheck.IsChecked = shipIsConnected && info.AutoLearn;
        AdoptLearnedButton.IsEnabled = info.HasSuggestion;
        ResetLearningButton.IsEnabled = info.HasProfile && (info.Sessions > 0 || info.Calibrations > 0);

        var liveRecordable = shipIsConnected && _viewModel.IsTelemetryLive;
        GreyoutButton.IsEnabled = liveRecordable;
        BlackoutButton.IsEnabled = liveRecordable;

        // The last flight time is shown in local time with invariant formatting, and as "—" when
        // there is none.
        CalibrationText.Text = info.Calibrations == 0
            ? "NO CALIBRATION EVENTS"
            : $"{info.Calibrations} CALIBRATION EVENT(S) // LAST {info.LastFlight?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "—"} // CAPS ENVELOPE LEARNING";
    }

    /// <summary>
    /// Has no effect when no ship is connected; afterwards the checkbox is re-read from the view
    /// model's learning info.
    /// </summary>
    private void AutoLearnChanged(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_viewModel.CurrentShipClass)) return;
        _viewModel.SetGAutoLearn(AutoLearnCheck.IsChecked == true);
        RefreshLearning();
    }

    private void AdoptLearned_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.AdoptGLearnedSettings();
        // The view model has already saved the learned values, so the fields are reloaded from the
        // current settings rather than from the suggestion.
        LoadSettings(_viewModel.GetCurrentGForceSettings());
        RefreshLearning();
        StatusText.Text = "LEARNED VALUES ADOPTED — SAVED TO THE SHIP PROFILE.";
        StatusText.Foreground = UiBrushes.Green;
    }

    private void ResetLearning_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this,
            "Clear all learned G data and calibration points for this ship?\n\nThe applied thresholds are kept.",
            "DORNETIA // RESET LEARNING", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        // A false result means there was no ship profile, so the learning panel is left as it was.
        if (!_viewModel.ResetGLearning())
        {
            StatusText.Text = "NO SHIP PROFILE TO RESET.";
            StatusText.Foreground = UiBrushes.Amber;
            return;
        }

        RefreshLearning();
        StatusText.Text = "LEARNED DATA AND CALIBRATION CLEARED.";
        StatusText.Foreground = UiBrushes.Amber;
    }

    private void Greyout_Click(object sender, RoutedEventArgs e) => RecordCalibration(blackout: false);
    private void Blackout_Click(object sender, RoutedEventArgs e) => RecordCalibration(blackout: true);

    private void RecordCalibration(bool blackout)
    {
        var level = blackout ? "BLACKOUT" : "GREYOUT";
        var result = MessageBox.Show(this,
            $"Record a {level} calibration point at the current G load?\n\n{_viewModel.GForceLiveText}\n\nThis caps the learned thresholds below that point.",
            "DORNETIA // G CALIBRATION", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // On success the thresholds may have been capped, so the fields are reloaded to show the
        // stored values.
        if (!_viewModel.RecordGCalibration(blackout))
        {
            StatusText.Text = "NO LIVE TELEMETRY — CALIBRATION NOT RECORDED.";
            StatusText.Foreground = UiBrushes.Red;
            return;
        }
        LoadSettings(_viewModel.GetCurrentGForceSettings());
        RefreshLearning();
        StatusText.Text = $"{level} CALIBRATION RECORDED — THRESHOLDS CAPPED AND SAVED.";
        StatusText.Foreground = UiBrushes.Green;
    }

    private void OpenXml_Click(object sender, RoutedEventArgs e)
    {
        var path = Services.GForceProfileStore.FilePath;
        try
        {
            if (!File.Exists(path))
            {
                StatusText.Text = "PROFILE XML IS CREATED WHEN A SHIP IS DETECTED.";
                StatusText.Foreground = UiBrushes.Amber;
                return;
            }
            // UseShellExecute opens the XML with the program the shell associates with it; any
            // failure lands in the catch and is shown in red.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "COULD NOT OPEN THE XML FILE: " + ex.Message;
            StatusText.Foreground = UiBrushes.Red;
        }
    }

    /// <summary>
    /// Only the mode label changes here; Save_Click decides where the settings actually go.
    /// </summary>
    private void SaveForShipChanged(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_viewModel.CurrentShipClass)) return;
        ProfileModeTextBlock.Text = SaveForShipCheck.IsChecked == true
            ? (_viewModel.HasCurrentShipGProfile
                ? "SAVING TO CURRENT SHIP PROFILE"
                : "WILL CREATE A PROFILE FOR THIS SHIP")
            : "SAVING TO GLOBAL DEFAULT";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadSettings(out var settings, out var error))
        {
            StatusText.Text = error;
            StatusText.Foreground = UiBrushes.Red;
            return;
        }

        // Saving to a ship requires both the checkbox and a connected ship; the auto-learn flag is
        // passed only then and is null for a global save.
        var saveForShip = SaveForShipCheck.IsChecked == true && !string.IsNullOrWhiteSpace(_viewModel.CurrentShipClass);
        _viewModel.SaveGForceSettings(settings, saveForShip, saveForShip ? AutoLearnCheck.IsChecked == true : null, resetMonitor: true);
        DialogResult = true;
        Close();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Defaults are only put into the fields; nothing is stored until Save is pressed.
        LoadSettings(Models.GForceSettings.Default);
        StatusText.Text = "DEFAULTS LOADED — PRESS SAVE & APPLY TO USE THEM.";
        StatusText.Foreground = UiBrushes.Amber;
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.DeleteCurrentShipGProfile();
        // With the ship profile gone, the current settings come from the global default.
        LoadSettings(_viewModel.GetCurrentGForceSettings());
        DeleteProfileButton.IsEnabled = false;
        SaveForShipCheck.IsChecked = false;
        AutoLearnCheck.IsChecked = false;
        RefreshTexts();
        RefreshLearning();
        StatusText.Text = "SHIP PROFILE DELETED — GLOBAL DEFAULTS RESTORED.";
        StatusText.Foreground = UiBrushes.Amber;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private bool TryReadSettings(out Models.GForceSettings settings, out string error)
    {
        settings = Models.GForceSettings.Default;
        error = string.Empty;
        // The || chain stops at the first field that fails, so error holds that field's message,
        // and settings stays at Default whenever false is returned.
        if (!TryNumber("CAUTION G", CautionG, 1, 30, out var cg, out error) ||
            !TryNumber("CAUTION SECONDS", CautionSeconds, 0.1, 60, out var cs, out error) ||
            !TryNumber("WARNING G", WarningG, 1, 30, out var wg, out error) ||
            !TryNumber("WARNING SECONDS", WarningSeconds, 0.1, 60, out var ws, out error) ||
            !TryNumber("CRITICAL G", CriticalG, 1, 30, out var kg, out error) ||
            !TryNumber("CRITICAL SECONDS", CriticalSeconds, 0.1, 60, out var ks, out error) ||
            !TryNumber("DOSE CAUTION", DoseCaution, 0.1, 10000, out var dc, out error) ||
            !TryNumber("DOSE WARNING", DoseWarning, 0.1, 10000, out var dw, out error) ||
            !TryNumber("DOSE CRITICAL", DoseCritical, 0.1, 10000, out var dk, out error) ||
            !TryNumber("BASELINE G", BaselineG, 0, 20, out var bg, out error) ||
            !TryNumber("RECOVERY", RecoveryPerSecond, 0, 50, out var rps, out error) ||
            !TryNumber("G-SAFE BONUS", GSafeBonus, 0, 10, out var gsb, out error))
            return false;

        // G levels must strictly increase and the baseline must sit below caution, e.g. caution 4
        // with warning 4 is rejected; the three durations need no order.
        if (wg <= cg) { error = "WARNING G must be higher than CAUTION G."; return false; }
        if (kg <= wg) { error = "CRITICAL G must be higher than WARNING G."; return false; }
        if (bg >= cg) { error = "BASELINE G must be lower than CAUTION G."; return false; }
        if (dw <= dc || dk <= dw) { error = "DOSE thresholds must increase: caution < warning < critical."; return false; }

        settings = new Models.GForceSettings
        {
            CautionG = cg,
            CautionSeconds = cs,
            WarningG = wg,
            WarningSeconds = ws,
            CriticalG = kg,
            CriticalSeconds = ks,
            UseDose = UseDoseCheck.IsChecked == true,
            DoseCaution = dc,
            DoseWarning = dw,
            DoseCritical = dk,
            BaselineG = bg,
            RecoveryPerSecond = rps,
            UseGSafe = UseGSafeCheck.IsChecked == true,
            GSafeBonusG = gsb
        };
        return true;
    }

    private static bool TryNumber(string label, TextBox box, double min, double max, out double value, out string error)
    {
        value = 0;
        error = string.Empty;
        var text = box.Text.Trim();
        // && binds tighter than ||, so this fails when neither culture parses the text or the
        // value falls outside the inclusive range; e.g. "3,5" fails invariant parsing (Float
        // allows no group separators) but gives 3.5 under a culture with a decimal comma.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
            !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
            value < min || value > max)
        {
            error = $"{label} must be a number between {F(min)} and {F(max)}.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps up to three decimals, drops trailing zeros and uses a dot: 4.5 gives "4.5", 2.0 gives
    /// "2", 1.23456 gives "1.235".
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private async Task CaptureAndExitAsync(string path)
    {
        // The delay gives the window time to lay out and render before it is captured.
        await Task.Delay(1200);
        UpdateLayout();
        // The window is rendered at 96 DPI at its actual size, never smaller than 1×1 pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // working directory.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        await using var stream = File.Create(path);
        encoder.Save(stream);
        Application.Current.Shutdown();
    }
}
