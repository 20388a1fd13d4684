/*
 * Code-behind for a popout window bound to the shared main view model; its slider double-clicks
 * and buttons forward to reset or test methods on the model's Comms and Link parts.
 */
using System.Windows;
using System.Windows.Input;
using dorvonix.Services;

namespace dorvonix;

public partial class VoiceAudioSettingsWindow : Window
{
    private readonly MainViewModel _viewModel;

    public VoiceAudioSettingsWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        UiScaleService.AttachPopoutWindow(this);
        DataContext = viewModel;
        // Caps the height at the work area minus 24 pixels but never below 480; a 1040-pixel work
        // area gives 1016.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 24);
    }

    private void ReceiveAgcSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        _viewModel.Comms.ResetReceiveAgcLevel();
    }

    private void MicGainSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        _viewModel.Comms.ResetMicGain();
    }

    private void TestDuck_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Link.TestGameDucking();
    }

    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Comms.ResetAudioProcessingDefaults();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
