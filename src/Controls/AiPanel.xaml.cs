/*
 * Drives the AI panel's sub-tab box animations and connects its password fields to the view-model.
 * Switching sub-tabs replays a staggered boot animation on the selected tab's boxes, and
 * PlayHoloOut shuts them down before reporting completion. A shared generation counter lets a
 * newer request, or unloading, silence callbacks queued by an older one. On load the key fields
 * are filled from the view-model, and each field writes its value back when it loses focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace dorvonix.Controls;

/// <summary>
/// Code-behind for the AI Assistant sub-system panel.
///
/// WPF does not bind <see cref="PasswordBox.Password"/> (it is not a
/// dependency property by design), so the API-key fields are wired in
/// explicitly here: populated from the view-model when the panel loads
/// and pushed back into the view-model the moment the field loses focus.
/// </summary>
public partial class AiPanel : UserControl
{
    /// <summary>
    /// Delay added per box position, so box i starts at i × 0.05 s; the provider tab's fourth box
    /// starts at 0.15 s.
    /// </summary>
    const double BoxStaggerDelaySec = 0.05;

    AiViewModel? _subscribedVm;
    /// <summary>
    /// Bumped by every animation request and by Unloaded; a callback compares the value it captured
    /// to skip work once superseded.
    /// </summary>
    int _holoGen;

    public AiPanel()
    {
        InitializeComponent();
    }

    AiViewModel? ViewModel => DataContext as AiViewModel;

    HoloBox[] AllHoloBoxes =>
    [
        AiBoxAsk, AiBoxCopilotRail,
        AiBoxCargo, AiBoxCargoKeys,
        AiBoxLlm, AiBoxTts, AiBoxStt, AiBoxProviderFooter,
        AiBoxKnowledge, AiBoxPrivacy,
    ];

    /// <summary>
    /// Any index outside 0–3, including -1 when nothing is selected, falls back to the first tab's
    /// boxes.
    /// </summary>
    HoloBox[] GetActiveHoloBoxes() => AiSubTabs.SelectedIndex switch
    {
        0 => [AiBoxAsk, AiBoxCopilotRail],
        1 => [AiBoxCargo, AiBoxCargoKeys],
        2 => [AiBoxLlm, AiBoxTts, AiBoxStt, AiBoxProviderFooter],
        3 => [AiBoxKnowledge, AiBoxPrivacy],
        _ => [AiBoxAsk, AiBoxCopilotRail],
    };

    void AiSubTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles, so selectors nested inside the tabs also reach here; only the
        // tab control's own changes after load replay the animation.
        if (!ReferenceEquals(e.OriginalSource, AiSubTabs) || !IsLoaded)
            return;

        PlayHoloIn();
    }

    public void PlayHoloIn()
    {
        var gen = ++_holoGen;
        // Deferred to Loaded priority so the newly selected tab's content is in place first; a
        // stale callback returns if another request came in meanwhile.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (gen != _holoGen) return;
            var visible = GetActiveHoloBoxes();
            for (var i = 0; i < visible.Length; i++)
                visible[i].PlayBoot(i * BoxStaggerDelaySec, 0.48);
        });
    }

    public void PlayHoloOut(Action onCompleted)
    {
        var gen = ++_holoGen;
        HoloBox[] visible = GetActiveHoloBoxes();
        if (visible.Length == 0)
        {
            onCompleted();
            return;
        }

        Action? completion = null;
        for (var i = 0; i < visible.Length; i++)
        {
            var isLast = i == visible.Length - 1;
            var box = visible[i];
            // Only the last box, which starts latest, gets the completion; it resets every box in
            // the panel but calls onCompleted only if no newer request or unload happened.
            box.PlayShutdown(isLast ? (completion ??= () =>
            {
                foreach (var b in AllHoloBoxes) b.ResetVisuals();
                if (gen == _holoGen) onCompleted();
            }) : null,
                i * BoxStaggerDelaySec, 0.34, holdHiddenAfterShutdown: true);
        }
    }

    void AiPanel_Loaded(object sender, RoutedEventArgs e)
    {
        // Drops any earlier subscription first, so a repeated Loaded never subscribes twice.
        if (_subscribedVm is not null)
        {
            _subscribedVm.KeysCleared -= OnKeysCleared;
            _subscribedVm = null;
        }

        if (ViewModel is { } vm)
        {
            _subscribedVm = vm;
            LlmKeyBox.Password = vm.GetSecret("llm");
            TtsKeyBox.Password = vm.GetSecret("tts");
            SttKeyBox.Password = vm.GetSecret("stt");
            UexKeyBox.Password = vm.GetSecret("uex");
            ScTradeKeyBox.Password = vm.GetSecret("sctt");
            vm.Prewarm();
            _subscribedVm.KeysCleared += OnKeysCleared;
        }
    }

    void AiPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        // Invalidates pending boot or shutdown callbacks and detaches from the view-model.
        _holoGen++;
        if (_subscribedVm is not null)
        {
            _subscribedVm.KeysCleared -= OnKeysCleared;
            _subscribedVm = null;
        }
    }

    private void OnKeysCleared()
    {
        LlmKeyBox.Clear();
        TtsKeyBox.Clear();
        SttKeyBox.Clear();
        UexKeyBox.Clear();
        ScTradeKeyBox.Clear();
    }

    void LlmKeyBox_LostFocus(object sender, RoutedEventArgs e) =>
        ViewModel?.SetSecret("llm", LlmKeyBox.Password);

    void TtsKeyBox_LostFocus(object sender, RoutedEventArgs e) =>
        ViewModel?.SetSecret("tts", TtsKeyBox.Password);

    void SttKeyBox_LostFocus(object sender, RoutedEventArgs e) =>
        ViewModel?.SetSecret("stt", SttKeyBox.Password);

    void UexKeyBox_LostFocus(object sender, RoutedEventArgs e) =>
        ViewModel?.SetSecret("uex", UexKeyBox.Password);

    void ScTradeKeyBox_LostFocus(object sender, RoutedEventArgs e) =>
        ViewModel?.SetSecret("sctt", ScTradeKeyBox.Password);

    /// <summary>Ctrl+Enter sends the question.</summary>
    void QuestionInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Any modifier combination that includes Ctrl counts, while plain Enter is left unhandled;
        // the question is sent without awaiting it.
        if (e.Key == Key.Enter
            && (Keyboard.Modifiers & ModifierKeys.Control) != 0
            && ViewModel is not null)
        {
            _ = ViewModel.AskAsync();
            e.Handled = true;
        }
    }

    void RemoveCargoCapture_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the capture's Guid; other tags, or no cargo route, do nothing.
        if (sender is Button { Tag: Guid id })
            ViewModel?.CargoRoute?.RemoveCapture(id);
    }
}
