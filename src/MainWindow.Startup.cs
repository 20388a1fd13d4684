/*
 * Sets up the main window. The constructor loads saved hotkeys and UI scale, binds the window to a
 * MainViewModel, and creates three dispatcher timers: a view-model tick, a one-shot debounced
 * layout save and a repeating topmost refresh. On Loaded, command-line switches can connect,
 * enable the overlay or open dialogs; then the tick starts and a time-capped update check runs.
 * Click handlers pass voice-net and player actions to the view model, with net deletion held until
 * an exit animation ends. Closing stops the timers, saves the layout and disposes the view model.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using dorvonix.Controls;
using dorvonix.Models;
using dorvonix.Services;

namespace dorvonix;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();
    private readonly List<int> _registeredHotkeys = new();
    /// <summary>
    /// Loaded in a field initializer, so it already exists when the constructor body passes its
    /// tuning to the view model.
    /// </summary>
    private readonly OverlayLayout _overlayLayout = OverlayLayoutStore.Load();
    private double[] _commsAccordionFrom = Array.Empty<double>();
    private double[] _commsAccordionTo = Array.Empty<double>();
    private double _commsAccordionDurationMs = 1;
    /// <summary>
    /// Default hotkeys. Each is kept as display text plus a Win32 virtual-key code, and combos also
    /// carry WPF modifier flags. Letter keys use their ASCII code as the virtual-key value, for
    /// example 65 for the A in CTRL+ALT+A. The Load* calls in the constructor run after these
    /// initializers.
    /// </summary>
    private string _telemetryToggleKeyText = "F9";
    private uint _telemetryKeyVirtualKey = VkF9;
    private string _mouseHoldKeyText = "END";
    private uint _mouseHoldKeyVirtualKey = VkEnd;
    private string _aiPushToTalkKeyText = "CTRL+ALT+A";
    private uint _aiPushToTalkVirtualKey = 65;
    private ModifierKeys _aiPushToTalkModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    private string _cargoCaptureKeyText = "CTRL+ALT+C";
    private uint _cargoCaptureVirtualKey = 67;
    private ModifierKeys _cargoCaptureModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    private string _cargoOptimizeKeyText = "CTRL+ALT+R";
    private uint _cargoOptimizeVirtualKey = 82;
    private ModifierKeys _cargoOptimizeModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    /// <summary>
    /// HUD nudge keys have no display text: one hold key plus four direction keys.
    /// </summary>
    private uint _hudMoveHoldVk = VkRMenu;
    private uint _hudMoveUpVk = VkUp;
    private uint _hudMoveDownVk = VkDown;
    private uint _hudMoveLeftVk = VkLeft;
    private uint _hudMoveRightVk = VkRight;
    private string _nameplateToggleKeyText = "F10";
    private uint _nameplateKeyVirtualKey = VkF10;
    private string _nameplateSizeUpKeyText = "CTRL+ALT+PAGEUP";
    private uint _nameplateSizeUpVirtualKey = VkPageUp;
    private ModifierKeys _nameplateSizeUpModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    private string _nameplateSizeDownKeyText = "CTRL+ALT+PAGEDOWN";
    private uint _nameplateSizeDownVirtualKey = VkPageDown;
    private ModifierKeys _nameplateSizeDownModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    private string _videoToggleKeyText = "CTRL+ALT+V";
    private uint _videoToggleVirtualKey = 86;
    private ModifierKeys _videoToggleModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    private string _videoNextKeyText = "CTRL+ALT+N";
    private uint _videoNextVirtualKey = 78;
    private ModifierKeys _videoNextModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    private string _videoPrevKeyText = "CTRL+ALT+B";
    private uint _videoPrevVirtualKey = 66;
    private ModifierKeys _videoPrevModifiers = ModifierKeys.Control | ModifierKeys.Alt;
    private string _currentCommsViewMode = "COMMS";
    /// <summary>
    /// 1.0 means unscaled for the overlay, nameplate and desktop UI.
    /// </summary>
    private double _overlayScale = 1.0;
    private double _nameplateScale = 1.0;
    private double _desktopUiScale = 1.0;
    private readonly HashSet<uint> _swallowedKeys = new();
    /// <summary>
    /// Ids of nets just added whose card should play the entry animation when it first loads.
    /// Case-insensitive, like the snapshot in AddNet_Click.
    /// </summary>
    private readonly HashSet<string> _pendingAddNetAnimIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of nets whose exit animation is running, so a second delete click on the same net is
    /// ignored until the animation ends.
    /// </summary>
    private readonly HashSet<string> _deletingNetIds = new(StringComparer.OrdinalIgnoreCase);

    public MainWindow()
    {
        // Must run first so that named elements such as AppVersionText and the relay boxes exist
        // before they are used below.
        InitializeComponent();
        InitWalkthroughGuide();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        AppVersionText.Text = version is null ? "" : $"v{version.Major}.{version.Minor}.{version.Build}";
        if (AppPaths.HasProfile) Title = "DORNETIA // TACTICAL LINK [" + AppPaths.ProfileName + "]";

        ApplyDesktopUiScale(true);
        PreviewKeyDown += DesktopUiScale_PreviewKeyDown;
        LocationChanged += MainWindow_LocationChanged;
        UiScaleService.ScalePreferenceChanged += OnUiScalePreferenceChanged;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        LoadMouseHoldKey();
        LoadTelemetryKey();
        LoadNameplateKey();
        LoadNameplateSizeKeys();
        LoadVideoHotkeys();
        LoadAiPushToTalkKey();
        LoadCargoHotkeys();
        LoadHudMoveKeysAndOffset();
        UpdateNameplateCornerButtons();

        App.Log("window constructed");
        DataContext = _viewModel;
        // The AI view model asks for key edits through events, and the window handles them because
        // it owns the hotkey state.
        _viewModel.Ai.PushToTalkKeyEditRequested += EditAiPushToTalkKey;
        _viewModel.Ai.CargoCaptureKeyEditRequested += EditCargoCaptureKey;
        _viewModel.Ai.CargoOptimizeKeyEditRequested += EditCargoOptimizeKey;
        // SaveTuningLayout is handed over as a callback, so tuning edits made in the view model
        // can persist the shared layout object.
        _viewModel.AttachOverlayTuning(_overlayLayout.ValueTuning, SaveTuningLayout);
        InitializeOverlayValueSettings();
        _viewModel.Comms.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "HasNameplateRows")
                UpdateNameplateVisibility();
        };
        _viewModel.Link.Video.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "HasActiveFeeds" or "IsOverlayVideoVisible")
                UpdateVideoFeedOverlayVisibility();
        };
        // Relay settings are copied into the boxes once, not bound. The admin password goes
        // through PasswordBox.Password, which WPF does not expose for data binding.
        RelayHostBox.Text = _viewModel.Link.Host;
        RelayPortBox.Text = _viewModel.Link.PortText;
        RelayRoomBox.Text = _viewModel.Link.Room;
        RelayUserBox.Text = _viewModel.Link.UserName;
        RelayAdminBox.Password = _viewModel.Link.AdminPassword;
        // Created here but started only at the end of Loaded, so the first tick comes after
        // startup work is done.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => _viewModel.Tick();
        _viewModel.Link.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "UiRefreshIntervalMs")
                _timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(_viewModel.Link.UiRefreshIntervalMs, 50, 500));
            else if (e.PropertyName == "IsAdmin")
                Dispatcher.BeginInvoke(new Action(UpdateAdminAccessVisibility));
            else if (e.PropertyName == "IsConnected")
            {
                // Read when the event is raised, not when the queued action runs, so each queued
                // action compares the state that was current at that moment.
                var connected = _viewModel.Link.IsConnected;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateAdminAccessVisibility();
                    // Animations run only on a real change. Repeated notifications with the same
                    // state leave _lastRelayConnected as it is and replay nothing.
                    if (connected != _lastRelayConnected)
                    {
                        _lastRelayConnected = connected;
                        StartRelayTerminalAnimation(connected);
                        StartVoiceNetsHoloAnimation(connected);
                    }

                    // Runs on every disconnect notification, even one that repeats the previous
                    // state.
                    if (!connected) ReturnToNetViewIfNeeded();
                }));
            }
        };

        // Debounce: the tick stops the timer before saving, so each start leads to at most one
        // save 600 ms later.
        _layoutSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _layoutSaveTimer.Tick += (_, _) =>
        {
            _layoutSaveTimer.Stop();
            SaveOverlayLayout();
        };
        // Unlike the save timer, this one keeps firing every 750 ms until it is stopped.
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        _topmostTimer.Tick += (_, _) => KeepOverlayTopmost();
        OverlayCanvas.SizeChanged += (_, _) =>
        {
            // Clamping applies only while the overlay is on. Size changes with the overlay off do
            // not move the nameplate or the video panel.
            if (!_overlayEnabled) return;
            ClampNameplateToScreen();
            ClampVideoFeedOverlayToScreen();
        };
        CommsNameplate.SizeChanged += (_, _) =>
        {
            if (_overlayEnabled) FitNameplateToScreen();
        };
        VideoFeedOverlay.SizeChanged += (_, _) =>
        {
            if (_overlayEnabled && VideoFeedOverlay.Visibility == Visibility.Visible)
                ClampVideoFeedOverlayToScreen();
        };
        Loaded += (_, _) =>
        {
            App.Log("loaded: " + string.Join(' ', Environment.GetCommandLineArgs()));
            // One manual tick fills the view model before any UI work or timer start.
            _viewModel.Tick();
            EnsureCursorWindow();
            ApplyOverlayCellVisibility();
            InitializeCommsAccordion();
            var args = Environment.GetCommandLineArgs();
            // Switches must match a whole argument, ignoring case: "--Overlay" matches,
            // "--overlay=1" does not. The connect switches act independently, and ToggleAsync is
            // not awaited.
            if (args.Any(arg => arg.Equals("--connect", StringComparison.OrdinalIgnoreCase))) _viewModel.Connect();
            if (args.Any(arg => arg.Equals("--connect-relay", StringComparison.OrdinalIgnoreCase))) _viewModel.Link.ToggleAsync();
            if (args.Any(arg => arg.Equals("--overlay", StringComparison.OrdinalIgnoreCase)))
            {
                // Both overlay flags are set before EnableOverlay, so the overlay starts with the
                // flight HUD and VOIP parts on.
                _flightHudOverlayOn = true;
                _voipOverlayOn = true;
                EnableOverlay();
            }
            // With --setup the wizard opens at once, and its modal ShowDialog holds the rest of
            // this handler (including the timer start) until it closes. Otherwise a first-run
            // guide is queued at Loaded priority and opens after this handler returns.
            if (args.Any(arg => arg.Equals("--setup", StringComparison.OrdinalIgnoreCase)))
                Setup_Click(this, new RoutedEventArgs());
            else if (!SettingsStore.LoadSetupGuideShown())
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Setup_Click(this, new RoutedEventArgs())));
            if (args.Any(arg => arg.Equals("--gsettings", StringComparison.OrdinalIgnoreCase)))
                GForceSettings_Click(this, new RoutedEventArgs());
            _timer.Start();
            // Not awaited. The method catches its own exceptions, so startup carries on whatever
            // the check does.
            CheckForUpdateOnStartupAsync();
            App.Log("loaded done");
        };
        Closed += (_, _) =>
        {
            App.Log("closing");
            // Timers stop before the view model is disposed, so no tick or topmost refresh runs
            // afterwards. The layout is saved here even if no debounced save is pending.
            _timer.Stop();
            _layoutSaveTimer.Stop();
            _topmostTimer.Stop();
            StopMouseMode();
            StopLocalRelayServer();
            SaveOverlayLayout();
            _viewModel.Dispose();
        };
    }

    private void ToggleGameLink_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: a linked game is disconnected and nothing else happens.
        if (_viewModel.IsGameLinked)
        {
            _viewModel.Disconnect();
            return;
        }

        if (string.IsNullOrWhiteSpace(_viewModel.GamePath))
        {
            // With no stored path, the locator is tried first, then a browse dialog. If browsing
            // returns false, no connection is attempted.
            var found = StarCitizenLocator.Find();
            if (found is not null) _viewModel.SetGamePath(found);
            else if (!BrowseForGame()) return;
        }

        _viewModel.Connect();
    }

    private void Setup_Click(object sender, RoutedEventArgs e)
    {
        var wizard = new SetupWindow { Owner = this };
        // The wizard can report a path while it is still open. The path is also applied again when
        // the dialog closes with true.
        wizard.GameExeSelected += path => _viewModel.SetGamePath(path);
        if (wizard.ShowDialog() == true && !string.IsNullOrWhiteSpace(wizard.SelectedExePath))
            _viewModel.SetGamePath(wizard.SelectedExePath);
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The dialog takes the window's current Topmost value, so it is not hidden behind a
        // topmost main window.
        var dialog = new UpdateWindow(SettingsStore.LoadUpdateFeedUrl()) { Owner = this, Topmost = Topmost };
        dialog.ShowDialog();
        // Only a non-null result changes the update flag. Closing without a result leaves it as it
        // was.
        if (dialog.UpdateAvailable is { } available)
            _viewModel.SetUpdateAvailable(available);
    }

    private async Task CheckForUpdateOnStartupAsync()
    {
        try
        {
            // A missing or blank feed URL turns the startup check off without logging anything.
            var feedUrl = SettingsStore.LoadUpdateFeedUrl()?.Trim();
            if (string.IsNullOrWhiteSpace(feedUrl)) return;
            if (!feedUrl.EndsWith('/')) feedUrl += "/";

            // Only https is accepted, or plain http to a loopback host such as 127.0.0.1. Any
            // other scheme or host ends the check silently.
            if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var feedUri)
                || (feedUri.Scheme != Uri.UriSchemeHttps
                    && !(feedUri.Scheme == Uri.UriSchemeHttp && feedUri.IsLoopback)))
                return;

            // The check runs on the thread pool under a 12-second cap. On timeout the check keeps
            // running, but its result is dropped.
            var check = Task.Run(() => CheckFeedForUpdateAsync(feedUrl));
            var timeout = Task.Delay(TimeSpan.FromSeconds(12));
            if (await Task.WhenAny(check, timeout) != check)
            {
                App.Log("UPDATE CHECK TIMEOUT");
                return;
            }

            // The await resumes on the captured dispatcher context, so SetUpdateAvailable runs on
            // the UI thread.
            _viewModel.SetUpdateAvailable(await check);
        }
        catch (Exception ex)
        {
            App.Log("UPDATE CHECK", ex);
        }
    }

    /// <summary>
    /// Returns true only when a newer release is found. Any error is logged and counts as no
    /// update.
    /// </summary>
    private static async Task<bool> CheckFeedForUpdateAsync(string url)
    {
        try
        {
            Velopack.UpdateManager? mgr = null;
            try
            {
                // If the constructor throws InvalidOperationException, the error is swallowed and
                // mgr stays null, which sends the check down the plain HTTP path.
                mgr = new Velopack.UpdateManager(url);
            }
            catch (InvalidOperationException)
            {
            }

            // An installed app uses Velopack's own check, where a non-null result counts as an
            // update.
            if (mgr is not null && mgr.IsInstalled) return await mgr.CheckForUpdatesAsync() is not null;

            // The 8-second request timeout falls inside the caller's 12-second cap.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await client.GetStringAsync(url.TrimEnd('/') + "/releases.stable.json");
            var feed = Velopack.VelopackAssetFeed.FromJson(json);
            // Only full packages are considered, and the highest version wins. A feed with no full
            // package gives false.
            var latest = feed.Assets.Where(asset => asset.Type == Velopack.VelopackAssetType.Full)
                .OrderByDescending(asset => asset.Version)
                .FirstOrDefault();
            if (latest is null) return false;
            var current = Velopack.SemanticVersion.Parse(GetAssemblyVersion());
            return latest.Version > current;
        }
        catch (Exception ex)
        {
            App.Log("UPDATE CHECK", ex);
            return false;
        }
    }

    private static string GetAssemblyVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // "0.0.0" is used when the assembly has no version, so any released version compares as
        // newer.
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private void GForceSettings_Click(object sender, RoutedEventArgs e)
    {
        new GForceSettingsWindow(_viewModel) { Owner = this }.ShowDialog();
        // Runs after the modal dialog closes, so changes made in it are picked up.
        _viewModel.RefreshGForceTuning();
    }

    private void VoiceAudioSettings_Click(object sender, RoutedEventArgs e)
    {
        new VoiceAudioSettingsWindow(_viewModel) { Owner = this }.ShowDialog();
    }

    private void ResetPlayerVolume_Click(object sender, RoutedEventArgs e)
    {
        // The sender's DataContext is the row's player view model. Other senders are ignored.
        if (sender is FrameworkElement { DataContext: VoipPlayerVm player })
            player.ResetVolume();
    }

    private void PlayerVolumeSlider_MouseDoubleClick(
        object sender,
        MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: VoipPlayerVm player })
            player.ResetVolume();
    }

    private void PlayerName_Click(object sender, MouseButtonEventArgs e)
    {
        // Only remote players have a volume popup to toggle. Marking the event handled stops the
        // click from reaching parent elements.
        if (sender is not FrameworkElement { DataContext: VoipPlayerVm player } || !player.IsRemote)
            return;

        player.IsVolumeOpen = !player.IsVolumeOpen;
        e.Handled = true;
    }

    private void NetVolumeSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: VoipNetVm net })
            net.ResetVolume();
    }

    private void NetPan_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: VoipNetVm net })
            _viewModel.Comms.CycleNetPan(net);
    }

    private void NetMute_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: VoipNetVm net })
            _viewModel.Comms.ToggleNetMute(net);
    }

    /// <summary>
    /// Permissions are read from the link on every call, so they follow role changes without being
    /// cached.
    /// </summary>
    private bool CanManageNets => _viewModel.Link.CanManageNets;
    private bool CanMovePlayers => _viewModel.Link.CanMovePlayers;

    private void AddNet_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageNets) return;
        // Ids are snapshotted before AddNet. Any net id missing from the snapshot afterwards is
        // treated as new, whether AddNet created one net, several or none.
        var beforeNetIds = new HashSet<string>(_viewModel.Comms.Nets.Select(n => n.Id), StringComparer.OrdinalIgnoreCase);
        _viewModel.Comms.AddNet();
        foreach (var net in _viewModel.Comms.Nets)
        {
            if (!beforeNetIds.Contains(net.Id))
                _pendingAddNetAnimIds.Add(net.Id);
        }
    }

    private void NetCard_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Border card || card.DataContext is not VoipNetVm net) return;
        // Remove succeeds only once per id, so later Loaded events for the same card do not replay
        // the entry animation.
        if (!_pendingAddNetAnimIds.Remove(net.Id)) return;
        RunNetCardHoloAnimation(card, true, null);
    }

    private void DeleteNet_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageNets) return;
        if (sender is not FrameworkElement { DataContext: VoipNetVm net }) return;
        if (_deletingNetIds.Contains(net.Id)) return;

        // Walks up from the clicked button to the card border. If no card is found, the net is
        // deleted at once with no animation.
        var card = FindNetCardRoot(sender as DependencyObject);
        if (card is null)
        {
            _viewModel.Comms.DeleteNet(net);
            return;
        }

        _deletingNetIds.Add(net.Id);
        // The card stops taking clicks while it animates out.
        card.IsHitTestVisible = false;
        RunNetCardHoloAnimation(card, false, () =>
        {
            // The id is cleared and the net deleted inside the callback, not at the time of the
            // click.
            _deletingNetIds.Remove(net.Id);
            _viewModel.Comms.DeleteNet(net);
        });
    }

    private static Border? FindNetCardRoot(DependencyObject? current)
    {
        while (current is not null)
        {
            // The card is found by its element name, not by its type.
            if (current is Border border && border.Name == "NetCardRoot")
                return border;
            current = GetSafeParent(current);
        }
        return null;
    }

    private (string Title, List<WalkthroughStep> Steps) BuildAiWalkthrough()
    {
        var steps = new List<WalkthroughStep>();
        // Looked up in AiTabPanel's name scope. If it is missing, there is no sub-view step and
        // the header falls back to "COPILOT".
        var aiSubTabs = AiTabPanel.FindName("AiSubTabs") as TabControl;

        if (aiSubTabs != null)
        {
            steps.Add(new WalkthroughStep(() => aiSubTabs, "AI SUB-VIEWS", "Switch between Copilot (live voice/text assistant), Cargo Router (contract screenshot optimizer), Providers & Voice setup, and Knowledge & Privacy."));
        }

        var activeSubView = (aiSubTabs?.SelectedItem as TabItem)?.Header?.ToString()?.Trim().ToUpperInvariant() ?? "COPILOT";

        switch (activeSubView)
        {
            case "COPILOT":
                // Each step gets its target as a delegate, not as an element.
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxAsk, "ASK DORNETIA COPILOT", "Type or speak questions about Star Citizen ships, routes, combat tactics, or your live flight telemetry and get instant spoken or text answers."));
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxCopilotRail, "FLIGHT CONTROLS & STATUS", "Configure AI Push-to-Talk, toggle spoken voice callouts, and control whether your live Star Citizen ship telemetry is shared with the Copilot."));
                break;

            case "CARGO ROUTER":
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxCargo, "AI CARGO ROUTE TRACKER & OPTIMIZER", "Capture Star Citizen hauling contracts from your screen, automatically calculate the fastest multi-stop route, assign crew, and plot the live route directly on the Starmap."));
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxCargoKeys, "CARGO HOTKEYS", "Bind global hotkeys so you can scan contracts and advance cargo stops without alt-tabbing out of Star Citizen."));
                break;

            case "PROVIDERS & VOICE":
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxLlm, "LLM PROVIDER", "Choose the AI model provider (OpenAI, Gemini, Anthropic, or local Ollama) and enter your API key to power the Copilot and Cargo Router."));
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxTts, "TEXT TO SPEECH (AI VOICE)", "Select how DORNETIA speaks back to you — choose a voice provider, speaker voice, and playback volume."));
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxStt, "SPEECH TO TEXT (MICROPHONE)", "Configure how your spoken questions are transcribed into text when using AI Push-to-Talk."));
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxProviderFooter, "CREDENTIALS & LOCAL MODELS", "Manage saved API keys securely on this PC or verify local model endpoints."));
                break;

            case "KNOWLEDGE & PRIVACY":
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxKnowledge, "KNOWLEDGE & LIVE DATA", "Connect live Star Citizen trade and item databases (like UEX / SC Trade) so the Copilot gives up-to-date commodity prices and locations."));
                steps.Add(new WalkthroughStep(() => AiTabPanel.AiBoxPrivacy, "PRIVACY & MEMORY", "Control what conversation history or telemetry context DORNETIA remembers across sessions, or clear stored memory anytime."));
                break;

            default:
                // Any header not listed above gets one general step that points at the whole
                // panel.
                steps.Add(new WalkthroughStep(() => AiTabPanel, "DORNETIA TACTICAL AI ASSISTANT", "Use Copilot, Cargo Router, and voice providers to get live tactical assistance while flying."));
                break;
        }

        return ($"AI · {activeSubView}", steps);
    }

    /// <summary>
    /// Adds one step per headered control whose trimmed header text is a key in descriptions, in
    /// visual-tree order. Key matching uses the dictionary's own comparer, and controls with a
    /// blank or unknown header are skipped.
    /// </summary>
    private static void AddHeaderedControlSteps(
        DependencyObject root,
        List<WalkthroughStep> steps,
        Dictionary<string, string> descriptions)
    {
        var controls = new List<HeaderedContentControl>();
        CollectVisualDescendants(root, controls);
        foreach (var control in controls)
        {
            var title = control.Header?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(title)) continue;
            if (!descriptions.TryGetValue(title, out var description)) continue;

            var captured = control;
            steps.Add(new WalkthroughStep(() => captured, title.ToUpperInvariant(), description));
        }
    }

    /// <summary>
    /// Depth-first search that does not descend into a match, so a T nested inside another T is not
    /// collected.
    /// </summary>
    private static void CollectVisualDescendants<T>(DependencyObject root, List<T> results)
        where T : DependencyObject
    {
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
            {
                results.Add(typed);
            }
            else
            {
                CollectVisualDescendants(child, results);
            }
        }
    }

    /// <summary>
    /// The start element itself is returned if it is a T. The result is null once the visual root
    /// is passed without a match.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T parent) return parent;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}
