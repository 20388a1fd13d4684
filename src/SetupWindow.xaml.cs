/*
 * A setup dialog for locating the StarCitizen.exe install, with its state and actions kept in
 * SetupViewModel. Buttons forward to the view model, and GameExeSelected is raised with the path
 * when Apply succeeds with a non-blank path or when AddInstall accepts a browsed file. On load it
 * shows the guide overlay once and records that in SettingsStore. When started with "--setup-shot
 * <path>", it saves a PNG of the window to that path and shuts the application down.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace dorvonix;

public partial class SetupWindow : Window
{
    private readonly SetupViewModel _viewModel = new();

    public SetupWindow()
    {
        InitializeComponent();
        dorvonix.Services.UiScaleService.AttachPopoutWindow(this, null, 52, 0, 0);
        DataContext = _viewModel;
        Loaded += (_, _) =>
        {
            if (!dorvonix.Services.SettingsStore.LoadSetupGuideShown())
            {
                GuideOverlay.Visibility = Visibility.Visible;
                dorvonix.Services.SettingsStore.SaveSetupGuideShown(true);
            }
            var args = Environment.GetCommandLineArgs();
            var index = Array.FindIndex(args, arg => arg.Equals("--setup-shot", StringComparison.OrdinalIgnoreCase));
            // The flag needs a following value; a trailing flag with no path is ignored.
            if (index >= 0 && index + 1 < args.Length)
            {
                // The task is not awaited; the load handler returns while the capture runs later
                // on the UI thread.
                _ = CaptureAndExitAsync(args[index + 1]);
            }
        };
    }

    public bool Applied => _viewModel.Applied;

    public string SelectedExePath => _viewModel.SelectedExePath;

    public event Action<string>? GameExeSelected;

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Apply();
        if (_viewModel.Applied && !string.IsNullOrWhiteSpace(_viewModel.SelectedExePath))
        {
            GameExeSelected?.Invoke(_viewModel.SelectedExePath);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.RefreshDetails();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select …\\StarCitizen\\<CHANNEL>\\Bin64\\StarCitizen.exe",
            Filter = "Star Citizen (StarCitizen.exe)|StarCitizen.exe|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) == true && _viewModel.AddInstall(dialog.FileName))
        {
            GameExeSelected?.Invoke(dialog.FileName);
        }
    }

    private void OpenGuide_Click(object sender, RoutedEventArgs e)
    {
        GuideOverlay.Visibility = Visibility.Visible;
    }

    private void CloseGuide_Click(object sender, RoutedEventArgs e)
    {
        GuideOverlay.Visibility = Visibility.Collapsed;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The dialog result reports whether Apply succeeded, not whether a file was browsed.
        DialogResult = _viewModel.Applied;
        Close();
    }

    private async Task CaptureAndExitAsync(string path)
    {
        // The wait gives the window time to finish rendering, and UpdateLayout ensures the sizes
        // used below are current.
        await Task.Delay(1200);
        UpdateLayout();

        // Each size is kept at 1 or more, so the bitmap never has a zero dimension.
        int width = (int)Math.Max(1, ActualWidth);
        int height = (int)Math.Max(1, ActualHeight);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Missing folders in the target path are created; a bare file name is written to the
            // working directory.
            Directory.CreateDirectory(directory);
        }

        await using var stream = File.Create(path);
        encoder.Save(stream);
        // The whole application exits once the screenshot is written.
        Application.Current.Shutdown();
    }
}
