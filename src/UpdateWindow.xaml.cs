/*
 * Checks a Velopack update feed and, for a Velopack-installed app, downloads the newer release and
 * restarts into it. CheckAsync validates and saves the feed URL. It then asks the UpdateManager,
 * or for an uninstalled build reads the stable feed JSON itself and compares versions. SetBusy's
 * _busy flag keeps checks and downloads from overlapping. Download_Click relies on the _manager
 * and _update left by the last check. UpdateAvailable stays null until a check finishes, so
 * callers can tell an unknown result from no update.
 */
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using dorvonix.Services;
using Velopack;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;

namespace dorvonix;

public partial class UpdateWindow : Window
{
    private readonly Brush _green = new SolidColorBrush(Color.FromRgb(106, 247, 160));
    private readonly Brush _amber = new SolidColorBrush(Color.FromRgb(255, 180, 84));
    private readonly Brush _red = new SolidColorBrush(Color.FromRgb(255, 91, 91));

    private UpdateManager? _manager;
    private UpdateInfo? _update;
    /// <summary>
    /// Guards both async void handlers, which could otherwise start again while an earlier call is
    /// still awaiting.
    /// </summary>
    private bool _busy;
    public bool? UpdateAvailable { get; private set; }

    public UpdateWindow(string feedUrl)
    {
        InitializeComponent();
        UiScaleService.AttachPopoutWindow(this, null, 52);
        FeedUrlBox.Text = feedUrl?.Trim() ?? "";
        CurrentVersionText.Text = GetAssemblyVersion();
        if (!string.IsNullOrWhiteSpace(FeedUrlBox.Text))
        {
            StatusText.Text = "READY TO CHECK";
        }
    }

    /// <summary>
    /// Checks automatically on load only when a feed URL was supplied; otherwise focus goes to the
    /// URL box.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(FeedUrlBox.Text))
        {
            await CheckAsync();
        }
        else
        {
            FeedUrlBox.Focus();
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        if (_busy)
        {
            return;
        }

        var url = FeedUrlBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            SetStatus("ENTER THE UPDATE SERVER URL", _amber);
            FeedUrlBox.Focus();
            return;
        }

        // A trailing slash is added so the saved and used URL always names a base directory.
        if (!url.EndsWith('/'))
        {
            url += "/";
        }

        // Only HTTPS is accepted, apart from plain HTTP whose host is a loopback address such as
        // localhost.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            SetStatus("HTTPS REQUIRED // USE HTTPS:// FOR REMOTE FEEDS", _red);
            FeedUrlBox.Focus();
            return;
        }

        // The normalized URL is written back and saved before the check runs, so it persists even
        // if the check fails.
        FeedUrlBox.Text = url;
        SettingsStore.SaveUpdateFeedUrl(url);
        // Null marks the result as unknown while the check runs, and it stays null if the check
        // throws.
        UpdateAvailable = null;
        SetBusy(true);
        SetStatus("CHECKING FOR UPDATES...", _amber);
        AvailableVersionText.Text = "";
        NotesText.Text = "";
        DownloadButton.IsEnabled = false;
        DownloadProgress.Visibility = Visibility.Collapsed;

        try
        {
            _manager = new UpdateManager(url);
            // A build not installed by Velopack reads the feed directly instead. The return still
            // runs finally, and SetBusy then leaves download disabled.
            if (!_manager.IsInstalled)
            {
                await CheckDevFeedAsync(url);
                return;
            }
            _update = await _manager.CheckForUpdatesAsync();
            var currentVersion = _manager.CurrentVersion;
            if (currentVersion is not null)
            {
                CurrentVersionText.Text = currentVersion.ToString();
            }

            if (_update is null)
            {
                UpdateAvailable = false;
                SetStatus("UP TO DATE", _green);
                AvailableVersionText.Text = "No newer release is available.";
                return;
            }

            UpdateAvailable = true;
            var asset = _update.TargetFullRelease;
            AvailableVersionText.Text = $"AVAILABLE VERSION: {asset.Version}";
            // Markdown notes are preferred, with HTML notes as the fallback, and empty text if
            // both are missing.
            NotesText.Text = string.IsNullOrWhiteSpace(asset.NotesMarkdown) ? asset.NotesHTML ?? "" : asset.NotesMarkdown;
            SetStatus("UPDATE AVAILABLE", _green);
            DownloadButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            _update = null;
            DownloadButton.IsEnabled = false;
            var message = DescribeUpdateError(ex, url);
            // DescribeUpdateError starts TLS-related messages with that label, so the status shows
            // it while the notes hold the full text.
            SetStatus(message.StartsWith("TLS CERTIFICATE ERROR", StringComparison.Ordinal) ? "TLS CERTIFICATE ERROR" : "CHECK FAILED", _red);
            NotesText.Text = message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task CheckDevFeedAsync(string baseUrl)
    {
        // The 15-second timeout bounds the single request, and the client is disposed when the
        // method ends.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var stableJson = await client.GetStringAsync(baseUrl.TrimEnd('/') + "/releases.stable.json");
        var feed = VelopackAssetFeed.FromJson(stableJson);
        // Only full packages count. Ordering by version and taking the first gives the newest, or
        // null when there are none.
        var latestFull = feed.Assets
            .Where(asset => asset.Type == VelopackAssetType.Full)
            .OrderByDescending(asset => asset.Version)
            .FirstOrDefault();

        if (latestFull is null)
        {
            UpdateAvailable = false;
            SetStatus("NO FULL RELEASE IN FEED", _amber);
            AvailableVersionText.Text = "The feed contains no full packages.";
            return;
        }

        // Compares against the three-part assembly version. For example, 1.4.2 is up to date when
        // the feed's newest full release is 1.4.2 or lower.
        var currentVersion = SemanticVersion.Parse(GetAssemblyVersion());
        if (latestFull.Version <= currentVersion)
        {
            UpdateAvailable = false;
            SetStatus("UP TO DATE", _green);
            AvailableVersionText.Text = $"Current version {currentVersion} is the latest.";
            return;
        }

        UpdateAvailable = true;
        AvailableVersionText.Text = $"AVAILABLE VERSION: {latestFull.Version}\nDEV BUILD: auto-install is disabled until the app is packaged and installed by Velopack.";
        NotesText.Text = string.IsNullOrWhiteSpace(latestFull.NotesMarkdown) ? latestFull.NotesHTML ?? "" : latestFull.NotesMarkdown;
        SetStatus("UPDATE AVAILABLE // DEV BUILD", _amber);
        DownloadButton.IsEnabled = false;
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // Needs a completed check that found an update; a failed check clears _update, so the
        // click then does nothing.
        if (_busy || _manager is null || _update is null)
        {
            return;
        }

        if (!_manager.IsInstalled)
        {
            SetStatus("AUTO-INSTALL REQUIRES A VELOPACK-INSTALLED BUILD", _red);
            return;
        }

        SetBusy(true);
        DownloadProgress.Visibility = Visibility.Visible;
        DownloadProgress.Value = 0;
        SetStatus("DOWNLOADING...", _amber);
        try
        {
            // The progress callback is marshalled through the Dispatcher so the UI controls are
            // updated on their own thread.
            await _manager.DownloadUpdatesAsync(_update, progress =>
            {
                Dispatcher.Invoke(() =>
                {
                    DownloadProgress.Value = progress;
                    SetStatus($"DOWNLOADING {progress}%", _amber);
                });
            });
            DownloadProgress.Value = 100;
            SetStatus("DOWNLOAD COMPLETE // INSTALLING AND RESTARTING...", _green);
            // The restarted app receives the current arguments minus the first one, which is the
            // program path.
            var restartArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
            _manager.ApplyUpdatesAndRestart(_update.TargetFullRelease, restartArgs);
        }
        catch (Exception ex)
        {
            SetStatus("DOWNLOAD/INSTALL FAILED", _red);
            NotesText.Text = DescribeUpdateError(ex, FeedUrlBox.Text);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        CheckButton.IsEnabled = !busy;
        FeedUrlBox.IsEnabled = !busy;
        // Enabled only when an update is known and the app is Velopack-installed, so dev builds
        // keep it off after a check.
        DownloadButton.IsEnabled = !busy && _update is not null && _manager?.IsInstalled == true;
    }

    private void SetStatus(string text, Brush brush)
    {
        StatusText.Text = text;
        StatusText.Foreground = brush;
    }

    private string GetAssemblyVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "UNKNOWN" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Detects TLS trouble by searching the full exception text, including inner exceptions, for
    /// SSL, TLS or AuthenticationException. It then prepends guidance; other errors return the raw
    /// text.
    /// </summary>
    private static string DescribeUpdateError(Exception exception, string url)
    {
        var message = exception.ToString();
        if (!message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("TLS", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("AuthenticationException", StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        return $"TLS CERTIFICATE ERROR\n\nThe update feed at {url} uses HTTPS, but Windows does not trust the certificate.\n\nUse a DNS hostname with a valid trusted TLS certificate (e.g. Let's Encrypt / ACME) on the update server.\n\n{message}";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
