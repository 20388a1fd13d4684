/*
 * Drives this control's visibility, footer text and animations from an AiViewModel taken from its
 * DataContext. Attach subscribes to the view model's PropertyChanged, and each relevant change
 * queues RefreshState on the dispatcher. RefreshState checks the states in a fixed order:
 * recording, then thinking, then reply, then idle. Once streaming ends, a reply starts a
 * DispatcherTimer, and when the timer ticks in overlay mode with nothing active, the shell fades
 * and collapses. Idle in overlay mode also fades out, while the non-overlay panel switches to a
 * dimmed standby. ShowShell and FadeOut share the _fadingOut flag, so a fade that is still running
 * can be cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace dorvonix.Controls;

/// <summary>
/// Compact, in‑cockpit AI HUD panel. Listening / thinking icons show the
/// push‑to‑talk <-> AI loop without putting a full chat window in the
/// player's face. A reply holds for a fixed period after streaming
/// ends; in overlay mode the panel then fades out.
/// </summary>
public partial class AiHudPanel : UserControl
{
    /// <summary>
    /// Defaults to false. Every change schedules a RefreshState through OnIsOverlayModeChanged, so
    /// the panel moves between fade-out and standby behaviour without waiting for a view model
    /// event.
    /// </summary>
    public static readonly DependencyProperty IsOverlayModeProperty =
        DependencyProperty.Register(nameof(IsOverlayMode), typeof(bool), typeof(AiHudPanel),
            new PropertyMetadata(false, OnIsOverlayModeChanged));

    /// <summary>
    /// The reply-state footer hard-codes "30S". Changing this value without also changing that
    /// string leaves the footer wrong.
    /// </summary>
    private static readonly TimeSpan ReplyHoldTime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Counts down the reply hold. It is stopped in every non-reply state and restarted only by
    /// RestartHideTimer.
    /// </summary>
    private readonly DispatcherTimer _hideTimer;
    private AiViewModel? _viewModel;
    private Storyboard? _listeningStoryboard;
    private Storyboard? _thinkingStoryboard;
    /// <summary>
    /// These two flags record whether each storyboard was begun, so that SetIconAnimations begins
    /// or stops a storyboard only when its state changes.
    /// </summary>
    private bool _listeningRunning;
    private bool _thinkingRunning;
    /// <summary>
    /// Set while a fade-out animation is running. ShowShell clears it, and the fade's Completed
    /// handler reads it to decide whether to collapse the panel.
    /// </summary>
    private bool _fadingOut;
    /// <summary>
    /// Set on entering the reply state and cleared only when there is no reply text, so the reply
    /// text animates once per reply rather than on every refresh.
    /// </summary>
    private bool _showingReply;

    public AiHudPanel()
    {
        InitializeComponent();

        _hideTimer = new DispatcherTimer { Interval = ReplyHoldTime };
        _hideTimer.Tick += OnHideTimerTick;

        // Loaded and DataContextChanged can both call Attach for the same view model. Attach
        // unsubscribes before it subscribes, so the handler is never attached twice.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        DataContextChanged += (_, _) => Attach();
        // Becoming visible forces a refresh, so the panel reflects the current state and not the
        // last state it saw while hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                RefreshState();
        };
    }

    /// <summary>
    /// True when this panel is rendered inside an overlay window rather than
    /// the main cockpit surface. In overlay mode the panel fades out when
    /// idle; the main-window panel falls back to a standby display.
    /// </summary>
    public bool IsOverlayMode
    {
        get => (bool)GetValue(IsOverlayModeProperty);
        set => SetValue(IsOverlayModeProperty, value);
    }

    private static void OnIsOverlayModeChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        // BeginInvoke defers the refresh onto the dispatcher queue instead of running it inside
        // the property-change callback.
        if (dependencyObject is AiHudPanel panel)
            panel.Dispatcher.BeginInvoke(new Action(panel.RefreshState));
    }

    private void Attach()
    {
        // Detach from the previous view model first, so a replaced DataContext stops driving this
        // panel.
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        // A DataContext that is not an AiViewModel gives null, and RefreshState then collapses the
        // panel.
        _viewModel = DataContext as AiViewModel;

        if (_viewModel is not null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        RefreshState();
    }

    private void Detach()
    {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        // Detach does not call RefreshState. The panel keeps its last visibility until Attach runs
        // again.
        _viewModel = null;
        _hideTimer.Stop();
        StopIconAnimations();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty or null property name is the INotifyPropertyChanged signal that all properties
        // changed, so it also triggers a refresh.
        if (e.PropertyName is nameof(AiViewModel.HudText)
            or nameof(AiViewModel.IsRecording)
            or nameof(AiViewModel.IsStreaming)
            or nameof(AiViewModel.IsAiThinking)
            or nameof(AiViewModel.HudActive)
            or nameof(AiViewModel.HudStatusText)
            or ""
            or null)
        {
            // Queued on the control's dispatcher, so RefreshState runs on the UI thread whichever
            // thread raised the event.
            Dispatcher.BeginInvoke(new Action(RefreshState));
        }
    }

    private void RefreshState()
    {
        // Without a view model there is nothing to show, so the whole panel collapses. No fade
        // runs in this case.
        if (_viewModel is null)
        {
            RootPanel.Visibility = Visibility.Collapsed;
            return;
        }

        bool recording = _viewModel.IsRecording;
        bool thinking = _viewModel.IsAiThinking;
        bool streaming = _viewModel.IsStreaming;
        bool hasReply = !string.IsNullOrWhiteSpace(_viewModel.HudText);

        // Recording and thinking are not exclusive here. If both are true, both panels show, but
        // the footer reports listening because the recording branch returns first.
        ListeningPanel.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        ThinkingPanel.Visibility = thinking ? Visibility.Visible : Visibility.Collapsed;
        ReplyText.Visibility = !recording && !thinking && hasReply
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Icon storyboards follow the same two flags as the panels, whichever branch runs below.
        SetIconAnimations(recording, thinking);

        if (recording)
        {
            FooterText.Text = "AI LISTENING // RELEASE PTT TO SEND";
            _hideTimer.Stop();
            ShowShell();
            return;
        }

        if (thinking)
        {
            FooterText.Text = "AI PROCESSING // WAITING FOR RESPONSE";
            _hideTimer.Stop();
            ShowShell();
            return;
        }

        if (hasReply)
        {
            FooterText.Text = "AI REPLY // HOLDS FOR 30S AFTER STREAMING";
            ShowShell();

            // Animate the reply text once, when entering the reply state.
            if (!_showingReply)
            {
                _showingReply = true;
                AnimateReplyText();
            }

            // While streaming, the timer stays stopped. Once streaming ends, every later refresh
            // in the reply state restarts the full hold, including one caused only by a HudText
            // change.
            if (streaming)
            {
                _hideTimer.Stop();
            }
            else
            {
                RestartHideTimer();
            }

            return;
        }

        // No reply text. Overlay mode fades out; the main-window panel
        // switches to standby.
        if (IsOverlayMode)
        {
            // Overlay idle: clear the reply marker so the next reply animates, then fade the shell
            // out.
            _showingReply = false;
            _hideTimer.Stop();
            FadeOut();
            return;
        }

        _showingReply = false;
        _hideTimer.Stop();
        ShowStandby();
    }

    private void ShowShell()
    {
        // Skip when the shell is already fully shown. Restarting the fade-in would cause a visible
        // flicker.
        if (RootPanel.Visibility == Visibility.Visible && !_fadingOut && Shell.Opacity >= 0.99)
            return;

        if (_fadingOut)
        {
            // Clearing the running fade, and then the flag, stops the fade's Completed handler
            // from collapsing a panel that is being shown again.
            Shell.BeginAnimation(UIElement.OpacityProperty, null);
            _fadingOut = false;
        }

        // Coming from collapsed, the shell starts transparent and 8 units low, so it slides up
        // while fading in over 220 ms.
        if (RootPanel.Visibility != Visibility.Visible)
        {
            RootPanel.Visibility = Visibility.Visible;
            Shell.Opacity = 0;
            ShellTranslate.Y = 8;
        }

        Shell.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(Shell.Opacity, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });

        ShellTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(ShellTranslate.Y, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
    }

    private void ShowStandby()
    {
        // Main-window mode: the shell stays visible at reduced opacity with
        // all transient panels (Listening / Thinking / Reply) collapsed and a
        // passive status in the footer.
        ListeningPanel.Visibility = Visibility.Collapsed;
        ThinkingPanel.Visibility = Visibility.Collapsed;
        ReplyText.Visibility = Visibility.Collapsed;
        FooterText.Text = "SHIP AI // STANDBY // HOLD PTT TO TALK";

        RootPanel.Visibility = Visibility.Visible;
        // Running animations are removed first, because an active animation overrides the local
        // Opacity and Y values set just below.
        Shell.BeginAnimation(UIElement.OpacityProperty, null);
        ShellTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        Shell.Opacity = 0.55;
        ShellTranslate.Y = 0;
    }

    private void FadeOut()
    {
        // Already collapsed means nothing to fade, and _fadingOut stays unchanged.
        if (RootPanel.Visibility != Visibility.Visible)
            return;

        _fadingOut = true;

        var anim = new DoubleAnimation(Shell.Opacity, 0, TimeSpan.FromMilliseconds(650))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };

        // The handler collapses the panel only if the fade was not cancelled by ShowShell in the
        // meantime.
        anim.Completed += (_, _) =>
        {
            if (!_fadingOut)
                return;

            RootPanel.Visibility = Visibility.Collapsed;
            Shell.Opacity = 0;
            _fadingOut = false;
        };

        Shell.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    private void AnimateReplyText()
    {
        // The reply text starts at opacity 0.45 and 3 units low, settling over 170 ms. It is a
        // nudge, not a full fade-in.
        ReplyText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.45, 1, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });

        ReplyTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(3, 0, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
    }

    private void RestartHideTimer()
    {
        // Stop followed by Start resets the countdown to the full ReplyHoldTime.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void OnHideTimerTick(object? sender, EventArgs e)
    {
        _hideTimer.Stop();

        // The state is checked again at tick time because it may have changed since the timer
        // started. Outside overlay mode a tick only stops the timer, and the reply stays on
        // screen.
        if (IsOverlayMode &&
            _viewModel is not null &&
            !_viewModel.IsRecording &&
            !_viewModel.IsAiThinking &&
            !_viewModel.IsStreaming)
        {
            FadeOut();
        }
    }

    private void SetIconAnimations(bool listening, bool thinking)
    {
        // Resolved lazily on first use. FindResource throws if either resource key is missing.
        _listeningStoryboard ??= (Storyboard)FindResource("ListeningStoryboard");
        _thinkingStoryboard ??= (Storyboard)FindResource("ThinkingStoryboard");

        if (listening && !_listeningRunning)
        {
            // Passing true makes the storyboard controllable, which the later Stop(this) call
            // needs.
            _listeningStoryboard.Begin(this, true);
            _listeningRunning = true;
        }
        else if (!listening && _listeningRunning)
        {
            _listeningStoryboard.Stop(this);
            _listeningRunning = false;
        }

        if (thinking && !_thinkingRunning)
        {
            _thinkingStoryboard.Begin(this, true);
            _thinkingRunning = true;
        }
        else if (!thinking && _thinkingRunning)
        {
            _thinkingStoryboard.Stop(this);
            _thinkingRunning = false;
        }
    }

    private void StopIconAnimations()
    {
        _listeningStoryboard?.Stop(this);
        _thinkingStoryboard?.Stop(this);

        _listeningRunning = false;
        _thinkingRunning = false;
        // Stopping the timer here as well ensures a detached panel cannot fade out later.
        _hideTimer.Stop();
    }
}
