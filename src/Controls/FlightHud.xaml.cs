using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using dorvonix.Services;

namespace dorvonix.Controls;

public partial class FlightHud : UserControl
{
    /// <summary>
    /// Fallback canvas size for the light-weight preset layout, used for each dimension in which
    /// the canvas host measures 200 px or less.
    /// </summary>
    private const double ReferenceWidth  = 1440.0;
    private const double ReferenceHeight = 650.0;

    /// <summary>
    /// One element of the dragged selection, with its TranslateTransform and the X and Y it held
    /// when the drag began. Each mouse move writes StartX plus the total pointer delta instead of
    /// adding increments, so snapping on one move never accumulates into the next.
    /// </summary>
    private sealed record DragItem(
        FrameworkElement Element,
        System.Windows.Media.TranslateTransform Transform,
        double StartX,
        double StartY);

    /// <summary>
    /// A draggable descendant that sits visually outside a dragged parent and must stay put on
    /// screen. Its translate moves opposite to the pointer, divided by the parent's scale, because
    /// it lives inside the parent's transform. Example: parent scale 2, pointer 10 px right; the
    /// parent's translate grows by 10 while the child's shrinks by 5, which the parent's scale
    /// turns into -10 on screen.
    /// </summary>
    private sealed record CounterDragItem(
        FrameworkElement Element,
        System.Windows.Media.TranslateTransform Transform,
        double StartX,
        double StartY,
        double ParentScaleX,
        double ParentScaleY);

    /// <summary>
    /// Selected draggable elements in selection order; AddSelection keeps it from holding an
    /// element together with any of its ancestors, and BeginDrag builds the drag group from it,
    /// with the first entry driving snapping.
    /// </summary>
    private readonly List<FrameworkElement> _selected = new();
    /// <summary>
    /// One selection adorner per selected element; an element without an adorner layer gets no
    /// entry here even while it is selected.
    /// </summary>
    private readonly Dictionary<FrameworkElement, DragSelectionAdorner> _selectionAdorners = new();
    /// <summary>
    /// Amber parent outlines and green attached-child outlines around the current selection;
    /// cleared and rebuilt on every RefreshSelectionHierarchyVisuals call.
    /// </summary>
    private readonly Dictionary<FrameworkElement, HierarchyRelationAdorner> _relationAdorners = new();
    /// <summary>
    /// Non-empty only while a drag is running; many handlers test its Count to tell whether one is
    /// in progress.
    /// </summary>
    private readonly List<DragItem> _dragGroup = new();
    private readonly List<CounterDragItem> _counterDragChildren = new();
    /// <summary>
    /// Original Background and BorderThickness of each Border currently drawn as a transparent
    /// shell, so they can be put back when its key becomes visible again.
    /// </summary>
    private readonly Dictionary<Border, (Brush Background, Thickness BorderThickness)> _savedShellChrome = new();
    private Point _dragStartPoint;
    /// <summary>
    /// Bounds of the first dragged element in this control's coordinates at drag start; when it
    /// stays Rect.Empty, with zero size, snapping is off for that drag.
    /// </summary>
    private Rect _primaryDragStartRect = Rect.Empty;
    /// <summary>
    /// Snap lines in this control's coordinates: three per other visible draggable (two edges and
    /// the centre) plus the control's centre, gathered once in BeginDrag.
    /// </summary>
    private readonly List<double> _snapTargetsX = new();
    private readonly List<double> _snapTargetsY = new();
    private bool _snapEnabled = true;
    private bool _showGrid;
    /// <summary>
    /// Grid spacing in pixels, used for the alignment grid drawing and for grid snapping when no
    /// element edge is close enough; HudGridSize_Click cycles it through GridSteps.
    /// </summary>
    private int _gridStep = 16;
    private static readonly int[] GridSteps = { 8, 16, 24, 32 };
    private bool _isMarqueeSelecting;
    private Point _marqueeStart;
    /// <summary>
    /// Selection held when a Ctrl-marquee started; each marquee update re-adds it before adding
    /// whatever the rectangle currently hits.
    /// </summary>
    private List<FrameworkElement> _marqueeBaseSelection = new();
    /// <summary>
    /// Delayed close for the bin popup: it closes only if the pointer is in neither the bin zone
    /// nor the popup when the timer fires, which lets the pointer cross the gap between them.
    /// </summary>
    private DispatcherTimer? _binCloseTimer;
    private bool _pointerInBinZone;
    private bool _pointerInBinPopup;
    /// <summary>
    /// Element being resized through its selection adorner; null when no resize is active, which
    /// makes UpdateResize do nothing.
    /// </summary>
    private FrameworkElement? _resizingElement;
    private Point _resizeStartMouse;
    private double _resizeStartScale = 1.0;
    /// <summary>
    /// Unscaled size the resize maths works from, set in BeginResize from RenderSize with a floor
    /// of 48 x 28 so small elements don't turn small pointer moves into large scale jumps.
    /// </summary>
    private double _resizeBaseW = 100.0;
    private double _resizeBaseH = 40.0;
    /// <summary>
    /// Detached descendants of the resized element with their scale transforms and starting scale,
    /// counter-scaled so they keep their size on screen.
    /// </summary>
    private readonly List<(FrameworkElement Element, ScaleTransform Scale, double StartScale)> _counterResizeChildren = new();
    /// <summary>
    /// Static, so any instance or static reset can make every loaded FlightHud re-apply the saved
    /// stores; each instance subscribes in OnLoaded and unsubscribes in OnUnloaded, so the static
    /// event holds no reference to unloaded controls.
    /// </summary>
    private static event Action? OffsetsChanged;
    /// <summary>
    /// The exact objects this instance's handlers are attached to, kept so UnsubscribeVisibility
    /// detaches from them after DataContext has changed, and used as a fallback wherever
    /// DataContext is not a MainViewModel.
    /// </summary>
    private FlightHudVisibilityState? _subscribedVisibility;
    private MainViewModel? _subscribedViewModel;
    /// <summary>
    /// Set once the first drag keys are found in the visual tree; after that
    /// EnsureEyeElementDragKeys returns immediately for this instance.
    /// </summary>
    private bool _eyeDragKeysInitialized;
    /// <summary>
    /// Visibility keys the light-weight preset hides, handed to HudVisibility.ApplySnapshot as the
    /// full hidden list with no opacities.
    /// </summary>
    private static readonly string[] LightWeightHiddenKeys =
    {
        "airframe_cm", "airframe_shield_quad",
        "alt_atmo_aero", "assist_esp", "assist_gsafe", "assist_ifcs", "assist_prox",
        "assist_quantum", "assist_vtol", "boost_recharge",
        "center_altitude", "center_alttape", "center_alt_hdr",
        "center_assist", "center_boost", "center_compass", "center_energy",
        "center_hydrogen", "center_qt_monitor", "center_quantum", "center_ralt",
        "center_shipvel_lbl", "center_speed", "center_speedtape", "center_speed_hdr",
        "center_stoptime", "center_touchdown", "center_ttg", "center_vsi",
        "config_doors", "config_nvg", "config_pip", "config_stagger",
        "config_transform", "config_wpn",
        "divider_bottom", "divider_top", "footer", "frame",
        "header_link", "header_ship", "header_sys",
        "left_airframe_hdr", "left_config", "left_cpld", "left_esp",
        "left_flightstate", "left_gimbal", "left_gsafe", "left_lights",
        "left_mode", "left_panel", "left_preset", "left_prox", "left_state",
        "right_config", "right_gear", "right_mastermode", "right_panel",
        "right_quantum", "right_vtol",
        "speed_cruise", "speed_limiter"
    };

    // These dividers are decorative shell chrome. Do not allow them into drag,
    // selection, or bin logic, otherwise a parent panel selection can also
    // select the full-HUD frame/divider shell and drop it into the HUD bin.
    private static readonly HashSet<string> NonDraggableVisibilityKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "frame",
        "divider_top",
        "divider_bottom",
        "left_border",
        "right_border",
        "assist_border",
        "footer"
    };

    /// <summary>Row shown in the HUD BIN popup list.</summary>
    private sealed record BinHiddenItem(string Key, string DisplayName);

    /// <summary>
    /// JSON shape of a saved HUD setup. It is written with default property names and read back
    /// with default options, so property names in a file must match this casing.
    /// </summary>
    private sealed class FlightHudLayoutDocument
    {
        /// <summary>
        /// Initialised to 1 so a file without a Version property reads as 1; saving writes 2, and
        /// loading does not look at it.
        /// </summary>
        public int Version { get; set; } = 1;
        /// <summary>
        /// Written on save; the loader never reads it.
        /// </summary>
        public DateTimeOffset SavedUtc { get; set; }
        public bool EssentialsPreset { get; set; }
        public double BackgroundOpacity { get; set; }
        public double LineOpacity { get; set; }
        /// <summary>
        /// Defaults to true, so loading a file without this property sets FlightHudHideAtmoInSpace
        /// to true.
        /// </summary>
        public bool HideAtmoInSpace { get; set; } = true;
        public double OverlayOffsetX { get; set; }
        public double OverlayOffsetY { get; set; }
        public List<string>? HiddenElements { get; set; }
        /// <summary>
        /// Null when the section is absent; the loader skips null sections, and since each store is
        /// then saved empty, an absent offsets, anchors or scales section clears that store.
        /// </summary>
        public Dictionary<string, SavedHudOffset>? ElementOffsets { get; set; }
        public Dictionary<string, SavedHudOffset>? ElementAnchors { get; set; }
        public Dictionary<string, double>? ElementScales { get; set; }
        public Dictionary<string, double>? ElementOpacities { get; set; }
        public Dictionary<string, bool>? AudioEnabledByKey { get; set; }
    }

    /// <summary>
    /// JSON form of the (X, Y) tuples SettingsStore uses: tuple members are fields, which
    /// System.Text.Json skips by default, so they are copied into these named properties on save
    /// and back into tuples on load.
    /// </summary>
    private sealed class SavedHudOffset
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Only wires events; transforms and visibility wait for OnLoaded because the visual tree the
    /// walkers use is not built yet. The Preview (tunnelling) mouse events let the editor see
    /// presses before child controls handle them.
    /// </summary>
    public FlightHud()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
        IsVisibleChanged += OnIsVisibleChanged;
        DataContextChanged += OnDataContextChanged;
        PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        PreviewMouseMove += OnPreviewMouseMove;
        PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        LostMouseCapture += OnLostMouseCapture;
    }

    /// <summary>
    /// Attached key that makes an element draggable and selectable and names its saved offset,
    /// anchor and scale; the empty default means not draggable. Where no VisibilityKey is set, it
    /// also serves as the element's visibility key.
    /// </summary>
    public static readonly DependencyProperty DragKeyProperty =
        DependencyProperty.RegisterAttached(
            "DragKey",
            typeof(string),
            typeof(FlightHud),
            new PropertyMetadata(string.Empty));

    public static string GetDragKey(DependencyObject element) =>
        (string)element.GetValue(DragKeyProperty);

    public static void SetDragKey(DependencyObject element, string value) =>
        element.SetValue(DragKeyProperty, value);

    /// <summary>
    /// Explicit visibility key for Display HUD toggles. When set, visibility uses this
    /// key while dragging still uses <see cref="DragKeyProperty"/>.
    /// </summary>
    public static readonly DependencyProperty VisibilityKeyProperty =
        DependencyProperty.RegisterAttached(
            "VisibilityKey",
            typeof(string),
            typeof(FlightHud),
            new PropertyMetadata(string.Empty));

    public static string GetVisibilityKey(DependencyObject element) =>
        (string)element.GetValue(VisibilityKeyProperty);

    public static void SetVisibilityKey(DependencyObject element, string value) =>
        element.SetValue(VisibilityKeyProperty, value);

    /// <summary>Clears all saved Flight HUD element offsets.</summary>
    public static void ResetAllOffsets()
    {
        // Empty stores make ApplyOffsetsRecursive zero the translate and reset the scale of every
        // keyed element instead of leaving the last positions in place.
        SettingsStore.SaveFlightHudElementOffsets(new Dictionary<string, (double X, double Y)>());
        SettingsStore.SaveFlightHudElementAnchors(new Dictionary<string, (double X, double Y)>());
        SettingsStore.SaveFlightHudElementScales(new Dictionary<string, double>());
        // Raised after saving so listeners read the cleared stores.
        OffsetsChanged?.Invoke();
    }

    /// <summary>
    /// Resets only offsets that belong to the selected Display HUD variant.
    /// This prevents Comms/Essentials edits from affecting Full etc.
    /// </summary>
    public static void ResetOffsetsForPreset(bool essentials, bool comms = false)
    {
        // Loads all three stores, drops only the keys inside the preset's scope and saves the rest
        // back, so other presets keep their layout.
        var offsets = SettingsStore.LoadFlightHudElementOffsets();
        var anchors = SettingsStore.LoadFlightHudElementAnchors();
        var scales = SettingsStore.LoadFlightHudElementScales();

        var oKeys = offsets.Keys.Where(key => MatchesScope(key, essentials, comms)).ToList();
        var aKeys = anchors.Keys.Where(key => MatchesScope(key, essentials, comms)).ToList();
        var sKeys = scales.Keys.Where(key => MatchesScope(key, essentials, comms)).ToList();
        // Nothing is saved and no event raised when no key is in scope.
        if (oKeys.Count == 0 && aKeys.Count == 0 && sKeys.Count == 0) return;

        foreach (var key in oKeys) offsets.Remove(key);
        foreach (var key in aKeys) anchors.Remove(key);
        foreach (var key in sKeys) scales.Remove(key);

        SettingsStore.SaveFlightHudElementOffsets(offsets);
        SettingsStore.SaveFlightHudElementAnchors(anchors);
        SettingsStore.SaveFlightHudElementScales(scales);
        OffsetsChanged?.Invoke();
    }

    /// <summary>
    /// Key prefixes decide which preset owns a key: ess_ for Essentials, comms_ for Comms, anything
    /// else for Full.
    /// </summary>
    private static bool IsEssentialsKey(string key) => key.StartsWith("ess_", StringComparison.OrdinalIgnoreCase);
    private static bool IsCommsKey(string key) => key.StartsWith("comms_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Comms scope holds exactly the comms_ keys; otherwise comms_ keys are excluded and the ess_
    /// prefix must agree with the essentials flag. Examples: "ess_gload" matches only
    /// essentials=true, "left_shield" matches only essentials=false, and "comms_x" never matches
    /// while comms is false.
    /// </summary>
    private static bool MatchesScope(string key, bool essentials, bool comms)
    {
        if (comms) return IsCommsKey(key);
        return !IsCommsKey(key) && IsEssentialsKey(key) == essentials;
    }

    public static readonly DependencyProperty BackgroundOpacityProperty =
        DependencyProperty.Register(
            nameof(BackgroundOpacity),
            typeof(double),
            typeof(FlightHud),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender, null, CoerceBackgroundOpacity));

    public double BackgroundOpacity
    {
        get => (double)GetValue(BackgroundOpacityProperty);
        set => SetValue(BackgroundOpacityProperty, value);
    }

    public static readonly DependencyProperty LineOpacityProperty =
        DependencyProperty.Register(
            nameof(LineOpacity),
            typeof(double),
            typeof(FlightHud),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender, null, CoerceLineOpacity));

    public double LineOpacity
    {
        get => (double)GetValue(LineOpacityProperty);
        set => SetValue(LineOpacityProperty, value);
    }

    public static readonly DependencyProperty IsOverlayModeProperty =
        DependencyProperty.Register(
            nameof(IsOverlayMode),
            typeof(bool),
            typeof(FlightHud),
            new FrameworkPropertyMetadata(false, OnIsOverlayModeChanged));

    public bool IsOverlayMode
    {
        get => (bool)GetValue(IsOverlayModeProperty);
        set => SetValue(IsOverlayModeProperty, value);
    }

    public static readonly DependencyProperty IsInteractiveProperty =
        DependencyProperty.Register(
            nameof(IsInteractive),
            typeof(bool),
            typeof(FlightHud),
            new FrameworkPropertyMetadata(false, OnIsInteractiveChanged));

    public bool IsInteractive
    {
        get => (bool)GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    public static readonly DependencyProperty EssentialsModeProperty =
        DependencyProperty.Register(
            nameof(EssentialsMode),
            typeof(bool),
            typeof(FlightHud),
            new FrameworkPropertyMetadata(false, OnEssentialsModeChanged));

    public bool EssentialsMode
    {
        get => (bool)GetValue(EssentialsModeProperty);
        set => SetValue(EssentialsModeProperty, value);
    }

    public static readonly DependencyProperty CommsModeProperty =
        DependencyProperty.Register(
            nameof(CommsMode),
            typeof(bool),
            typeof(FlightHud),
            new FrameworkPropertyMetadata(false, OnCommsModeChanged));

    public bool CommsMode
    {
        get => (bool)GetValue(CommsModeProperty);
        set => SetValue(CommsModeProperty, value);
    }

    /// <summary>
    /// Switching between overlay and normal view commits any drag and drops the selection, then
    /// re-applies layout and visibility, because the atmosphere rules in ApplyVisibilityRecursive
    /// and the bin indicator depend on IsOverlayMode.
    /// </summary>
    private static void OnIsOverlayModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlightHud hud)
        {
            hud.EndDrag(save: true);
            hud.ClearSelection();
            hud.ApplySavedOffsets();
            hud.ApplyVisibilityState();
        }
    }

    /// <summary>
    /// Only leaving interactive mode needs work: a drag in flight is saved and the selection
    /// removed, since CanEditLayout turns false in overlay mode.
    /// </summary>
    private static void OnIsInteractiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlightHud hud && e.NewValue is false)
        {
            hud.EndDrag(save: true);
            hud.ClearSelection();
        }
    }

    /// <summary>
    /// The bin lists hidden keys per preset scope, so the popup is closed and the count refreshed
    /// for the new scope.
    /// </summary>
    private static void OnEssentialsModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlightHud hud)
        {
            hud.EndDrag(save: true);
            hud.ClearSelection();
            if (hud.HudBinPopup is not null) hud.HudBinPopup.IsOpen = false;
            hud.UpdateBinIndicator();
        }
    }

    /// <summary>
    /// Comms keys have their own offsets and visibility, so besides the bin refresh the layout and
    /// visibility are re-applied.
    /// </summary>
    private static void OnCommsModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlightHud hud)
        {
            hud.EndDrag(save: true);
            hud.ClearSelection();
            if (hud.HudBinPopup is not null) hud.HudBinPopup.IsOpen = false;
            hud.ApplySavedOffsets();
            hud.ApplyVisibilityState();
            hud.UpdateBinIndicator();
        }
    }

    /// <summary>
    /// Normal view: always editable. Overlay: editable only while IsInteractive is true.
    /// </summary>
    private bool CanEditLayout => !IsOverlayMode || IsInteractive;


    /// <summary>
    /// Resets whichever preset is currently shown.
    /// </summary>
    private void ResetHud_Click(object sender, RoutedEventArgs e) => ResetCurrentPreset();

    // Save/load manual HUD layouts as separate JSON files. These do not touch
    // dorvonix_settings.json, so the SAVE button there still does not save
    // your manual dragged/resized positions.
    private static string GetHudLayoutsDirectory()
    {
        // CreateDirectory does nothing when the folder exists, so both dialogs always open in an
        // existing folder.
        var dir = System.IO.Path.Combine(AppPaths.DefaultDataDirectory, "hud-layouts");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private void SaveHudLayout_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Commits a drag still in progress so its position is already in SettingsStore when the
        // snapshot below reads it.
        EndDrag(save: true);
        var initialDir = GetHudLayoutsDirectory();
        // Comms mode wins over the Essentials preset when suggesting a file name.
        var suggested = CommsMode
            ? "comms-hud.json"
            : vm.FlightHudEssentialsPreset
                ? "essentials-hud.json"
                : "full-hud.json";

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Flight HUD Setup",
            InitialDirectory = initialDir,
            FileName = suggested,
            DefaultExt = ".json",
            Filter = "DORNETIA Flight HUD Setup (*.json)|*.json|All Files (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true
        };

        // ShowDialog returns null or false on cancel; both leave without saving.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        try
        {
            // The snapshot comes from the stored values, not from the live transforms.
            var elementOffsets = SettingsStore.LoadFlightHudElementOffsets();
            var anchors = SettingsStore.LoadFlightHudElementAnchors();
            var scales = SettingsStore.LoadFlightHudElementScales();
            var (overlayOffsetX, overlayOffsetY) = SettingsStore.LoadFlightHudOverlayOffset();
            var (hiddenElements, elementOpacities) = vm.HudVisibility.ExportSnapshot();
            var audioEnabledByKey = vm.HudAudio.ExportSnapshot();

            // Tuple offsets and anchors become SavedHudOffset objects; the case-insensitive
            // comparer given to ToDictionary only affects the in-memory dictionary, and
            // ToDictionary throws if two stored keys differ only in case, which the catch below
            // reports.
            var document = new FlightHudLayoutDocument
            {
                Version = 2,
                SavedUtc = DateTimeOffset.UtcNow,
                EssentialsPreset = vm.FlightHudEssentialsPreset,
                BackgroundOpacity = vm.FlightHudBackgroundOpacity,
                LineOpacity = vm.FlightHudLineOpacity,
                HideAtmoInSpace = vm.FlightHudHideAtmoInSpace,
                OverlayOffsetX = overlayOffsetX,
                OverlayOffsetY = overlayOffsetY,
                HiddenElements = hiddenElements,
                ElementOffsets = elementOffsets.ToDictionary(
                    kv => kv.Key,
                    kv => new SavedHudOffset { X = kv.Value.X, Y = kv.Value.Y },
                    StringComparer.OrdinalIgnoreCase),
                ElementAnchors = anchors.ToDictionary(
                    kv => kv.Key,
                    kv => new SavedHudOffset { X = kv.Value.X, Y = kv.Value.Y },
                    StringComparer.OrdinalIgnoreCase),
                ElementScales = scales,
                ElementOpacities = elementOpacities,
                AudioEnabledByKey = audioEnabledByKey
            };

            var json = JsonSerializer.Serialize(document, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Encoding.UTF8 writes a byte-order mark and the loader reads with the same encoding,
            // which skips it; an existing file is overwritten after the dialog's own prompt.
            File.WriteAllText(dialog.FileName, json, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Any failure, from building the dictionaries to writing the file, is shown as a
            // warning; SettingsStore is unchanged because saving only reads it.
            MessageBox.Show(
                Window.GetWindow(this),
                "Could not save Flight HUD setup:\n" + ex.Message,
                "Save Flight HUD Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces every stored offset, anchor and scale with the file's values, then pushes
    /// visibility, audio, opacity and preset settings into the view model.
    /// </summary>
    private void LoadHudLayout_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Commits a drag first so a drag still running cannot later write its positions over the
        // loaded layout.
        EndDrag(save: true);
        var initialDir = GetHudLayoutsDirectory();
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load Flight HUD Setup",
            InitialDirectory = initialDir,
            DefaultExt = ".json",
            Filter = "DORNETIA Flight HUD Setup (*.json)|*.json|All Files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        try
        {
            var json = File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8);
            // Deserialize returns null only for a JSON null literal; empty or malformed text
            // throws JsonException instead, and both end in the catch below.
            var document = JsonSerializer.Deserialize<FlightHudLayoutDocument>(json);
            if (document is null)
                throw new InvalidOperationException("The selected file is empty or not a valid Flight HUD setup.");

            // Selection adorners are removed before the new visibility reshapes the tree.
            ClearSelection();

            // Each store is rebuilt from the file: keys are trimmed, blank keys, null entries and
            // NaN or infinite coordinates are dropped, and keys that collide after trimming or
            // case folding keep the last value.
            var elementOffsets = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
            if (document.ElementOffsets is not null)
            {
                foreach (var (rawKey, rawOffset) in document.ElementOffsets)
                {
                    var key = rawKey?.Trim();
                    if (string.IsNullOrWhiteSpace(key) || rawOffset is null) continue;
                    if (!double.IsFinite(rawOffset.X) || !double.IsFinite(rawOffset.Y)) continue;
                    elementOffsets[key] = (rawOffset.X, rawOffset.Y);
                }
            }

            var elementScales = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (document.ElementScales is not null)
            {
                foreach (var (rawKey, rawScale) in document.ElementScales)
                {
                    var key = rawKey?.Trim();
                    if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(rawScale)) continue;
                    // Same 0.5 to 2.5 range that ApplyOffsetsRecursive and UpdateResize use; for
                    // example 3.0 is stored as 2.5 and 0.2 as 0.5.
                    elementScales[key] = Math.Clamp(rawScale, 0.5, 2.5);
                }
            }

            var anchors = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
            if (document.ElementAnchors is not null)
            {
                foreach (var (rawKey, rawAnchor) in document.ElementAnchors)
                {
                    var key = rawKey?.Trim();
                    if (string.IsNullOrWhiteSpace(key) || rawAnchor is null) continue;
                    if (!double.IsFinite(rawAnchor.X) || !double.IsFinite(rawAnchor.Y)) continue;
                    anchors[key] = (rawAnchor.X, rawAnchor.Y);
                }
            }

            // Whole stores are replaced, so keys absent from the file lose their saved placement.
            // Whatever was saved before a later exception stays saved, since the catch only
            // reports.
            SettingsStore.SaveFlightHudElementOffsets(elementOffsets);
            SettingsStore.SaveFlightHudElementAnchors(anchors);
            SettingsStore.SaveFlightHudElementScales(elementScales);
            SettingsStore.SaveFlightHudOverlayOffset(document.OverlayOffsetX, document.OverlayOffsetY);

            vm.HudVisibility.ApplySnapshot(document.HiddenElements, document.ElementOpacities);
            vm.HudAudio.ApplySnapshot(document.AudioEnabledByKey);
            // Opacities are clamped to 0 to 1 before they reach the view model.
            vm.FlightHudBackgroundOpacity = Math.Clamp(document.BackgroundOpacity, 0.0, 1.0);
            vm.FlightHudLineOpacity = Math.Clamp(document.LineOpacity, 0.0, 1.0);
            vm.FlightHudHideAtmoInSpace = document.HideAtmoInSpace;

            // Apply the preset last, after the canvas offsets/scales have been stored.
            vm.FlightHudEssentialsPreset = document.EssentialsPreset;

            // Every loaded instance re-applies the new stores; this instance then also re-applies
            // visibility and queues the deferred second pass.
            OffsetsChanged?.Invoke();
            RefreshLayoutAndVisibility();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Window.GetWindow(this),
                "Could not load Flight HUD setup:\n" + ex.Message,
                "Load Flight HUD Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clears the selection even without a view model, then resets offsets, anchors, scales and
    /// visibility for the preset in view, checking Comms first, then Essentials, then Full; the
    /// Comms branch resets no audio.
    /// </summary>
    public void ResetCurrentPreset()
    {
        ClearSelection();
        if (DataContext is not MainViewModel vm)
            return;

        if (CommsMode)
        {
            ResetOffsetsForPreset(essentials: false, comms: true);
            vm.HudVisibility.ResetPreset(essentials: false, comms: true);
        }
        else if (EssentialsMode)
        {
            ResetOffsetsForPreset(essentials: true, comms: false);
            vm.HudVisibility.ResetPreset(essentials: true, comms: false);
            vm.HudAudio.ResetPreset(essentials: true);
        }
        else
        {
            ResetOffsetsForPreset(essentials: false, comms: false);
            vm.HudVisibility.ResetPreset(essentials: false, comms: false);
            vm.HudAudio.ResetPreset(essentials: false);
        }
    }

    /// <summary>
    /// Flips all HUD audio keys through the view model's audio state.
    /// </summary>
    private void ToggleAllHudAudio_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.HudAudio.ToggleAll();
    }

    /// <summary>
    /// Handled stops the click from bubbling to ancestor handlers; the row's opacity moves by 0.10,
    /// with range handling left to AdjustOpacity.
    /// </summary>
    private void HudOpacityMinus_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        AdjustElementOpacityFromButton(sender as DependencyObject, -0.10);
    }

    private void HudOpacityPlus_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        AdjustElementOpacityFromButton(sender as DependencyObject, 0.10);
    }

    /// <summary>
    /// Eye rows bin by the key inside their toggle's IsChecked binding path; a row whose binding
    /// has no bracketed key does nothing.
    /// </summary>
    private void HudBinElement_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var key = ExtractVisibilityKeyFromEyeControl(sender as DependencyObject);
        if (string.IsNullOrWhiteSpace(key))
            return;

        // HUD BIN / EYE removes the HUD element the same way the canvas X adorner
        // does: the element plus any child gauges/rings it visually carries move
        // to the bin popup.
        var parent = FindElementByDragKey(this, key) ?? FindDraggableByVisibilityKey(this, key);
        if (parent is not null)
        {
            BinElementAndAttachedChildren(parent, key);
            return;
        }

        // Fallback for rows without a matching draggable parent.
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        if (state is null) return;
        ClearSelection();
        // Hides only this key; this path collects no attached children.
        state[key] = false;
        ApplyVisibilityState();
    }

    /// <summary>
    /// Hides an element and every draggable or eye-keyed descendant still sitting inside it, in one
    /// HideKeys call. The element's own key is the explicit key, else its VisibilityKey, else its
    /// DragKey. Example: panel "left_panel" holding "left_shield" inside its bounds and "left_gear"
    /// dragged outside them hides left_panel and left_shield, while left_gear stays visible.
    /// </summary>
    private void BinElementAndAttachedChildren(FrameworkElement element, string? explicitKey = null)
    {
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        if (state is null) return;

        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ownKey = !string.IsNullOrWhiteSpace(explicitKey)
            ? explicitKey
            : (!string.IsNullOrEmpty(GetVisibilityKey(element)) ? GetVisibilityKey(element) : GetDragKey(element));
        if (!string.IsNullOrEmpty(ownKey))
            keys.Add(ownKey);

        CollectAttachedChildKeys(element, element, keys);

        // Selection goes first so no adorner is left on an element that is about to be hidden.
        ClearSelection();
        if (keys.Count > 0)
            state.HideKeys(keys);
        ApplyVisibilityState();
    }

    /// <summary>
    /// Depth-first walk below rootPanel gathering DragKeys and VisibilityKeys. Detachment is always
    /// tested against rootPanel itself, not the nearest draggable ancestor, so a grandchild is
    /// judged by whether its centre lies inside the panel being binned.
    /// </summary>
    private void CollectAttachedChildKeys(DependencyObject node, FrameworkElement rootPanel, HashSet<string> keys)
    {
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is FrameworkElement el && !ReferenceEquals(el, rootPanel))
            {
                var dragKey = GetDragKey(el);
                if (!string.IsNullOrEmpty(dragKey))
                {
                    // Draggable children that sit visually outside the panel are
                    // skipped together with their whole subtree.
                    if (IsDetachedFromParent(el, rootPanel))
                        continue;
                    keys.Add(dragKey);
                }

                var visibilityKey = GetVisibilityKey(el);
                if (!string.IsNullOrEmpty(visibilityKey))
                    keys.Add(visibilityKey);
            }

            CollectAttachedChildKeys(child, rootPanel, keys);
        }
    }

    /// <summary>
    /// Finds the nearest ToggleButton at or above source, through visual or logical parents, and
    /// returns the trimmed text between the first '[' and the first ']' of its IsChecked binding
    /// path. Example: "HudVisibility[left_shield]" gives "left_shield"; "Foo[]" or a path without
    /// brackets gives null.
    /// </summary>
    private static string? ExtractVisibilityKeyFromEyeControl(DependencyObject? source)
    {
        if (source is null) return null;
        var toggle = FindAncestor<ToggleButton>(source);
        if (toggle is null) return null;
        var binding = BindingOperations.GetBinding(toggle, ToggleButton.IsCheckedProperty);
        var path = binding?.Path?.Path;
        if (string.IsNullOrWhiteSpace(path)) return null;

        int left = path.IndexOf('[');
        int right = path.IndexOf(']');
        if (left < 0 || right <= left + 1) return null;
        return path[(left + 1)..right].Trim();
    }

    /// <summary>
    /// The key is read from the nearest ToggleButton above the clicked button, so the opacity
    /// buttons only act when they sit inside an eye toggle.
    /// </summary>
    private void AdjustElementOpacityFromButton(DependencyObject? source, double delta)
    {
        var key = ExtractVisibilityKeyFromEyeControl(source);
        if (string.IsNullOrWhiteSpace(key)) return;

        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        if (state is null) return;
        state.AdjustOpacity(key, delta);
    }

    /// <summary>
    /// Applies a stripped-down Full layout: most panels hidden, background and line opacity zero,
    /// saved placement wiped, then the remaining header, annunciator and side gauges are positioned
    /// in code and stored as anchors. The order matters, because bounds can only be measured after
    /// visibility is applied, transforms are zeroed and a fresh layout pass has run.
    /// </summary>
    private void LightWeightPreset_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not MainViewModel vm) return;

        // Drops a drag in progress without saving; the stores are wiped below anyway.
        EndDrag(save: false);
        ClearSelection();

        vm.FlightHudEssentialsPreset = false;
        vm.FlightHudBackgroundOpacity = 0.0;
        vm.FlightHudLineOpacity = 0.0;
        vm.FlightHudHideAtmoInSpace = true;

        // The preset's hidden list replaces the current one, with no opacities passed.
        vm.HudVisibility.ApplySnapshot(LightWeightHiddenKeys, null);
        vm.HudAudio.ResetPreset(essentials: false);

        // One empty dictionary is passed for both offsets and anchors, and the overlay offset goes
        // back to 0,0.
        var emptyOffsets = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
        var emptyScales = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        SettingsStore.SaveFlightHudElementOffsets(emptyOffsets);
        SettingsStore.SaveFlightHudElementAnchors(emptyOffsets);
        SettingsStore.SaveFlightHudElementScales(emptyScales);
        SettingsStore.SaveFlightHudOverlayOffset(0.0, 0.0);
        // Rows that only have eye toggles get drag keys now, so FindElementByDragKey can find them
        // below.
        EnsureEyeElementDragKeys();

        // With empty stores every keyed element's translate and scale return to identity;
        // UpdateLayout then runs measure and arrange synchronously so ActualWidth, ActualHeight
        // and the bounds measured below reflect the new visibility.
        ApplySavedOffsets();
        ApplyVisibilityState();
        UpdateLayout();

        var canvasHost = GetHudCanvasHost();
        // At 200 px or less the host counts as not laid out and the reference size is used for
        // placement.
        double hudW = canvasHost.ActualWidth > 200 ? canvasHost.ActualWidth : ReferenceWidth;
        double hudH = canvasHost.ActualHeight > 200 ? canvasHost.ActualHeight : ReferenceHeight;

        var anchors = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);

        // Only DragKey matches count here; elements known only by VisibilityKey are not placed.
        FrameworkElement? FindLightWeightRoot(string key)
        {
            return FindElementByDragKey(this, key);
        }

        // Bounds in canvas-host coordinates, or null for elements 1 px or smaller (for example
        // collapsed ones) or when TransformToAncestor throws because the element is not under the
        // host.
        Rect? TryGetLightWeightBounds(FrameworkElement elem)
        {
            if (elem.ActualWidth <= 1 || elem.ActualHeight <= 1) return null;
            try
            {
                return elem.TransformToAncestor(canvasHost).TransformBounds(new Rect(0, 0, elem.ActualWidth, elem.ActualHeight));
            }
            catch
            {
                return null;
            }
        }

        // Moves an element so its top-left lands on the target and records the matching anchor:
        // the target divided by the free space left beside the element, so ApplyOffsetsRecursive
        // maps it back to the same spot. Example: canvas 1440 wide, element 240 wide, target left
        // 600, anchor X 600 / 1200 = 0.5, restored later as 0.5 * 1200 = 600. placedHeight stays 0
        // when nothing is placed, so the stacks below don't advance.
        void PlaceLightWeightByAnchor(string key, double targetLeft, double targetTop, out double placedHeight)
        {
            placedHeight = 0;
            var elem = FindLightWeightRoot(key);
            if (elem is null) return;

            var bounds = TryGetLightWeightBounds(elem);
            if (bounds is null) return;

            var b = bounds.Value;
            double dx = targetLeft - b.Left;
            double dy = targetTop - b.Top;

            var tg = EnsureTranslateTransform(elem);
            tg.X = dx;
            tg.Y = dy;

            double anchorX = targetLeft / Math.Max(1, hudW - b.Width);
            double anchorY = targetTop / Math.Max(1, hudH - b.Height);
            anchors[key] = (anchorX, anchorY);
            placedHeight = b.Height;
        }

        // Header tiles are laid left to right in this order, 8 px apart and 8 px from the top, and
        // centred as a row; missing or unmeasurable keys are left out with no gap.
        var headerOrder = new[] { "header_pwr", "header_shd", "header_land", "header_cool", "header_prox" };
        var headerItems = new List<(string Key, FrameworkElement Elem, Rect Bounds)>();
        foreach (var key in headerOrder)
        {
            var elem = FindLightWeightRoot(key);
            if (elem is null) continue;
            var bounds = TryGetLightWeightBounds(elem);
            if (bounds is null) continue;
            headerItems.Add((key, elem, bounds.Value));
        }

        // Example: widths 100, 120 and 80 give 300 + 2 * 8 = 316, so on a 1440 canvas the row
        // starts at (1440 - 316) / 2 = 562; a row wider than the canvas starts at 12.
        double headerTotalWidth = headerItems.Sum(h => h.Bounds.Width) + Math.Max(0, headerItems.Count - 1) * 8;
        double headerStartX = Math.Max(12, (hudW - headerTotalWidth) * 0.5);
        // Height of the tallest placed header, the offset for everything placed beneath the header
        // row.
        double headerBottom = 0;

        foreach (var h in headerItems)
        {
            PlaceLightWeightByAnchor(h.Key, headerStartX, 8, out double placedHeight);
            // Advances by the width measured before placing, so a tile that fails to place still
            // keeps its slot.
            headerStartX += h.Bounds.Width + 8;
            headerBottom = Math.Max(headerBottom, placedHeight);
        }

        // Centred horizontally, 8 px below the header row.
        var centerAnn = FindLightWeightRoot("center_annunciators");
        if (centerAnn is not null)
        {
            var bounds = TryGetLightWeightBounds(centerAnn);
            if (bounds is not null)
            {
                double cx = Math.Max(12, (hudW - bounds.Value.Width) * 0.5);
                PlaceLightWeightByAnchor("center_annunciators", cx, 8 + headerBottom + 8, out _);
            }
        }

        // Left column at x = 14, starting 44 px below the header height plus its 8 px top margin;
        // each placed element pushes the next down by its height plus 12, and missing ones take no
        // space.
        double topStackTop = 8 + headerBottom + 44;
        foreach (var key in new[] { "left_shield", "left_hull", "left_endurance", "center_stopdist" })
        {
            PlaceLightWeightByAnchor(key, 14, topStackTop, out double stackHeight);
            if (stackHeight > 0) topStackTop += stackHeight + 12;
        }

        double rightStackTop = 8 + headerBottom + 44;
        foreach (var key in new[] { "right_gload", "right_energy", "right_vector" })
        {
            var elem = FindLightWeightRoot(key);
            if (elem is null) continue;
            var bounds = TryGetLightWeightBounds(elem);
            if (bounds is null) continue;

            // Right-aligned 14 px from the edge but never left of 55% of the width. Example: on
            // 1440, a 300 px element goes to max(792, 1126) = 1126, a 1000 px one to 792.
            double rightX = Math.Max(hudW * 0.55, hudW - 14 - bounds.Value.Width);
            PlaceLightWeightByAnchor(key, rightX, rightStackTop, out double stackHeight);
            if (stackHeight > 0) rightStackTop += stackHeight + 12;
        }

        // Only anchors are stored and offsets stay empty, so the positions above come back from
        // the anchors whenever ApplySavedOffsets runs.
        SettingsStore.SaveFlightHudElementAnchors(anchors);
        OffsetsChanged?.Invoke();
        ApplyVisibilityState();
    }

    /// <summary>
    /// Depth-first search in child order below root, root itself untested; the first
    /// case-insensitive DragKey match wins.
    /// </summary>
    private static FrameworkElement? FindElementByDragKey(DependencyObject root, string dragKey)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && string.Equals(GetDragKey(fe), dragKey, StringComparison.OrdinalIgnoreCase))
                return fe;
            var found = FindElementByDragKey(child, dragKey);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Hides every key of the current preset scope at once: keys from eye-toggle bindings and from
    /// VisibilityKey properties, but not bare DragKeys.
    /// </summary>
    private void ClearAllHudToBin_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        if (state is null) return;

        ClearSelection();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectAllRemovableKeys(this, EssentialsMode, CommsMode, keys);
        if (keys.Count > 0)
            state.HideKeys(keys);
        ApplyVisibilityState();
    }

    /// <summary>
    /// Walks the whole tree, including already hidden parts, and filters each key through
    /// MatchesScope so other presets are untouched.
    /// </summary>
    private static void CollectAllRemovableKeys(DependencyObject root, bool essentials, bool comms, HashSet<string> keys)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);

            if (child is ToggleButton toggle)
            {
                var visKey = ExtractVisibilityKeyFromEyeControl(toggle);
                if (!string.IsNullOrEmpty(visKey) && MatchesScope(visKey, essentials, comms))
                    keys.Add(visKey);
            }

            if (child is FrameworkElement fe)
            {
                var vk = GetVisibilityKey(fe);
                if (!string.IsNullOrEmpty(vk) && MatchesScope(vk, essentials, comms))
                    keys.Add(vk);
            }

            CollectAllRemovableKeys(child, essentials, comms, keys);
        }
    }

    private static object CoerceBackgroundOpacity(DependencyObject d, object baseValue) => 0.0;
    private static object CoerceLineOpacity(DependencyObject d, object baseValue) => 0.0;

    private static double CoerceOpacity(object baseValue, double min)
    {
        double value = (double)baseValue;
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 1.0;

        return Math.Clamp(value, min, 1.0);
    }

    /// <summary>
    /// Remove-then-add keeps exactly one subscription even when Loaded fires again, which WPF does
    /// after an element is re-attached to a tree.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        OffsetsChanged -= OnOffsetsChanged;
        OffsetsChanged += OnOffsetsChanged;
        RefreshLayoutAndVisibility();
    }

    /// <summary>
    /// Teardown leaves the static event and the view model, stops the bin timer, closes its popup,
    /// commits any drag and then drops the selection adorners.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        OffsetsChanged -= OnOffsetsChanged;
        UnsubscribeVisibility();
        _binCloseTimer?.Stop();
        if (HudBinPopup is not null) HudBinPopup.IsOpen = false;
        EndDrag(save: true);
        ClearSelection();
    }

    /// <summary>
    /// Layout can change while hidden, so offsets and visibility are re-applied when the control
    /// becomes visible again.
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
            RefreshLayoutAndVisibility();
    }

    /// <summary>
    /// Drag keys are assigned before offsets so newly keyed rows get their saved placement, and
    /// subscribing comes before applying so no state change is missed in between.
    /// </summary>
    public void RefreshLayoutAndVisibility()
    {
        EnsureEyeElementDragKeys();
        SubscribeVisibility();
        ApplySavedOffsets();
        ApplyVisibilityState();

        // The HUD canvas/root may not have its final ActualWidth/Height when the
        // event arrives, especially on quick page/canvas changes. Re-apply on a
        // later dispatcher pass so saved anchor positions use the real layout size.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            // The deferred pass also retries drag-key assignment in case the tree was not realised
            // the first time.
            EnsureEyeElementDragKeys();
            ApplySavedOffsets();
            ApplyVisibilityState();
        }));
    }

    /// <summary>
    /// Ensures row/element eye toggles have a matching drag key so the element
    /// itself is draggable. Where no drag key exists yet, the tightest row panel
    /// (up to three levels up) that holds only that visibility key receives it.
    /// </summary>
    private void EnsureEyeElementDragKeys()
    {
        // One successful pass per instance; later calls return here.
        if (_eyeDragKeysInitialized)
            return;

        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collected once up front and extended as keys are assigned, so two toggles bound to one
        // key produce only one drag row.
        CollectExistingDragKeys(this, existingKeys);

        // The visual tree may not be realized yet. Keep retrying on later
        // layout passes until at least one drag key has been found.
        if (existingKeys.Count == 0)
            return;

        // Set before the loop, so assignment runs in a single pass; toggles that enter the tree
        // afterwards get no drag key from this instance.
        _eyeDragKeysInitialized = true;

        var toggles = new List<(ToggleButton Toggle, string Key)>();
        CollectEyeToggles(this, toggles);

        foreach (var (toggle, key) in toggles)
        {
            // Decorative shell keys never get drag keys, and keys already owned by a draggable
            // element are left alone.
            if (NonDraggableVisibilityKeys.Contains(key) || existingKeys.Contains(key))
                continue;

            // Essentials uses two eye-toggle names for each visible row:
            //   ess_gload for display/binning, and ess_row_gload for dragging.
            // If a row is already drag-keyed, don't also create a plain ess_* parent
            // key on the nested value/title panel.
            if (key.StartsWith("ess_", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "ess_gload" is checked against "ess_row_gload".
                var rowKey = "ess_row_" + key.Substring(4);
                if (existingKeys.Contains(rowKey))
                    continue;
            }

            // Null when no ancestor within reach holds only this key, or when an ancestor on the
            // way is already draggable.
            var row = FindTightestSingleKeyRow(toggle, key);
            if (row is null || !string.IsNullOrEmpty(GetDragKey(row)))
                continue;

            SetDragKey(row, key);
            // A Panel with a null Background is not hit-testable in its empty areas, so presses
            // between its children would miss it; Transparent makes the whole row grabbable
            // without changing its look.
            if (row is Panel panel && panel.Background is null)
                panel.Background = System.Windows.Media.Brushes.Transparent;
            // Marks the key as owned so a second toggle for it is skipped.
            existingKeys.Add(key);
        }
    }

    /// <summary>
    /// Every non-empty DragKey below root, root itself excluded.
    /// </summary>
    private static void CollectExistingDragKeys(DependencyObject root, HashSet<string> keys)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe)
            {
                var dragKey = GetDragKey(fe);
                if (!string.IsNullOrEmpty(dragKey))
                    keys.Add(dragKey);
            }

            CollectExistingDragKeys(child, keys);
        }
    }

    /// <summary>
    /// Eye toggles in tree order with their bracketed binding keys; toggles without one are
    /// skipped, and toggles nested inside toggles are still visited.
    /// </summary>
    private static void CollectEyeToggles(DependencyObject root, List<(ToggleButton Toggle, string Key)> list)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ToggleButton toggle)
            {
                var key = ExtractVisibilityKeyFromEyeControl(toggle);
                if (!string.IsNullOrEmpty(key))
                    list.Add((toggle, key));
            }

            CollectEyeToggles(child, list);
        }
    }

    /// <summary>
    /// Climbs at most three parents from the toggle, stopping at this control, and returns the
    /// first ancestor whose subtree, itself included, carries exactly one distinct VisibilityKey
    /// equal to targetKey. It stops with null at an ancestor that is already draggable or holds
    /// more than one key, and non-FrameworkElement parents still count toward the three. Example: a
    /// toggle in a StackPanel whose label has VisibilityKey "left_gear" returns that StackPanel; a
    /// row with no VisibilityKey at all lets the climb continue.
    /// </summary>
    private FrameworkElement? FindTightestSingleKeyRow(ToggleButton toggle, string targetKey)
    {
        DependencyObject? current = VisualTreeHelper.GetParent(toggle);
        for (int depth = 0; depth < 3 && current is not null && !ReferenceEquals(current, this); current = VisualTreeHelper.GetParent(current), depth++)
        {
            if (current is not FrameworkElement row)
                continue;

            if (!string.IsNullOrEmpty(GetDragKey(row)))
                return null;

            var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectDistinctVisibilityKeys(row, distinct);
            if (distinct.Count == 1 && distinct.Contains(targetKey))
                return row;

            if (distinct.Count > 1)
                return null;
        }
        return null;
    }

    /// <summary>
    /// Unlike the other walkers this one includes root itself.
    /// </summary>
    private static void CollectDistinctVisibilityKeys(DependencyObject root, HashSet<string> keys)
    {
        if (root is FrameworkElement fe)
        {
            var vk = GetVisibilityKey(fe);
            if (!string.IsNullOrEmpty(vk)) keys.Add(vk);
        }

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
            CollectDistinctVisibilityKeys(VisualTreeHelper.GetChild(root, i), keys);
    }

    /// <summary>
    /// Before Loaded only the old subscriptions are dropped; OnLoaded's refresh subscribes to
    /// whatever DataContext holds then.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            UnsubscribeVisibility();
            return;
        }

        SubscribeVisibility();
        ApplyVisibilityState();
    }

    /// <summary>
    /// Always unsubscribes first, so repeated calls never attach twice; nothing is attached when
    /// DataContext is not a MainViewModel.
    /// </summary>
    private void SubscribeVisibility()
    {
        UnsubscribeVisibility();
        if (DataContext is MainViewModel vm)
        {
            _subscribedViewModel = vm;
            _subscribedViewModel.PropertyChanged += OnMainViewModelPropertyChanged;

            _subscribedVisibility = vm.HudVisibility;
            _subscribedVisibility.PropertyChanged += OnHudVisibilityPropertyChanged;
        }
    }

    private void UnsubscribeVisibility()
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
            _subscribedViewModel = null;
        }

        if (_subscribedVisibility is not null)
        {
            _subscribedVisibility.PropertyChanged -= OnHudVisibilityPropertyChanged;
            _subscribedVisibility = null;
        }
    }

    /// <summary>
    /// Last HasAltitudeValue used for visibility, null until the first apply; lets repeated
    /// notifications with an unchanged value skip the tree walk.
    /// </summary>
    private bool? _lastInAtmosphere;

    /// <summary>
    /// Only overlay mode hides atmo-only keys, so altitude changes are ignored otherwise. An empty
    /// or null property name means all properties changed, per the INotifyPropertyChanged
    /// convention; a missing view model counts as in atmosphere, and notifications from other
    /// threads are marshalled to the UI thread.
    /// </summary>
    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsOverlayMode) return;
        if (e.PropertyName is nameof(MainViewModel.HasAltitudeValue) or "" or null)
        {
            var vm = DataContext as MainViewModel ?? _subscribedViewModel;
            var inAtm = vm?.HasAltitudeValue ?? true;
            if (_lastInAtmosphere == inAtm)
                return;
            _lastInAtmosphere = inAtm;

            if (Dispatcher.CheckAccess())
                ApplyVisibilityState();
            else
                Dispatcher.BeginInvoke(ApplyVisibilityState);
        }
    }

    /// <summary>
    /// Any visibility change re-runs the whole tree walk on the UI thread.
    /// </summary>
    private void OnHudVisibilityPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess())
            ApplyVisibilityState();
        else
            Dispatcher.BeginInvoke(ApplyVisibilityState);
    }

    /// <summary>
    /// The current DataContext is preferred, with the subscribed objects as fallback; a null state
    /// leaves every key visible, and no view model counts as in atmosphere. Recording
    /// _lastInAtmosphere here stops the view-model handler from repeating the same pass.
    /// </summary>
    private void ApplyVisibilityState()
    {
        var vm = DataContext as MainViewModel ?? _subscribedViewModel;
        var state = vm?.HudVisibility ?? _subscribedVisibility;
        bool inAtmosphere = vm?.HasAltitudeValue ?? true;
        _lastInAtmosphere = inAtmosphere;
        ApplyVisibilityRecursive(this, state, IsOverlayMode, inAtmosphere, null);
        UpdateBinIndicator();
    }

    /// <summary>
    /// Decides whether a child has been moved out of its parent: its centre, in this control's
    /// coordinates with render transforms included, must lie outside the parent's bounds grown by 6
    /// px per side. The same element, unmeasured elements or a failed transform count as attached.
    /// Example: a parent at (100,100) sized 200 x 50 covers 94 to 306 by 94 to 156 after inflation;
    /// a child centred at (310,120) is detached, one at (305,120) is not.
    /// </summary>
    private bool IsDetachedFromParent(FrameworkElement child, FrameworkElement parent)
    {
        if (ReferenceEquals(child, parent)) return false;
        if (parent.ActualWidth <= 2 || parent.ActualHeight <= 2 ||
            child.ActualWidth <= 0 || child.ActualHeight <= 0)
            return false;

        try
        {
            var parentBounds = parent.TransformToAncestor(this).TransformBounds(new Rect(0, 0, parent.ActualWidth, parent.ActualHeight));
            parentBounds.Inflate(6, 6);

            var childBounds = child.TransformToAncestor(this).TransformBounds(new Rect(0, 0, child.ActualWidth, child.ActualHeight));
            var childCenter = new Point(childBounds.Left + childBounds.Width * 0.5, childBounds.Top + childBounds.Height * 0.5);
            return !parentBounds.Contains(childCenter);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True as soon as any draggable descendant, at any depth and whether detached or not, has its
    /// VisibilityKey (or DragKey) turned on; with no state every draggable counts as on. The search
    /// also passes through hidden draggables to reach their children.
    /// </summary>
    private bool HasVisibleDescendant(FrameworkElement parent, FlightHudVisibilityState? state)
    {
        bool found = false;

        void Scan(DependencyObject node)
        {
            if (found) return;

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is FrameworkElement fe)
                {
                    var key = GetDragKey(fe);
                    if (!string.IsNullOrEmpty(key))
                    {
                        var visKey = GetVisibilityKey(fe);
                        if (string.IsNullOrEmpty(visKey)) visKey = key;
                        if (state?[visKey] ?? true)
                        {
                            found = true;
                            return;
                        }
                    }
                }

                Scan(child);
            }
        }

        Scan(parent);
        return found;
    }

    /// <summary>
    /// The first hide saves the Border's chrome and later hides keep that saved copy; un-hiding
    /// restores and forgets it, and does nothing for a Border that was never shelled.
    /// </summary>
    private void SetBorderAsHiddenShell(Border border, bool hiddenShell)
    {
        if (hiddenShell)
        {
            if (!_savedShellChrome.ContainsKey(border))
                _savedShellChrome[border] = (border.Background, border.BorderThickness);

            border.Background = Brushes.Transparent;
            border.BorderThickness = new Thickness(0);
        }
        else
        {
            if (_savedShellChrome.Remove(border, out var saved))
            {
                border.Background = saved.Background;
                border.BorderThickness = saved.BorderThickness;
            }
        }
    }

    /// <summary>
    /// Sets Visibility and Opacity for every keyed element below parent, top-down. hiddenParent is
    /// the nearest draggable drawn as an empty shell because its own key is off while a draggable
    /// descendant is on; under it, unkeyed leaf visuals are hidden while panels and borders stay,
    /// so the visible descendant keeps its layout.
    /// </summary>
    private void ApplyVisibilityRecursive(
        DependencyObject parent,
        FlightHudVisibilityState? state,
        bool isOverlay,
        bool inAtmosphere,
        FrameworkElement? hiddenParent)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            var nextHidden = hiddenParent;

            if (child is FrameworkElement fe)
            {
                var visibilityKey = GetVisibilityKey(fe);
                if (string.IsNullOrEmpty(visibilityKey))
                    visibilityKey = GetDragKey(fe);

                // With a state, a draggable child whose own key is on leaves the shell and is
                // drawn normally; without a state only a detached child leaves it.
                if (hiddenParent is not null && !string.IsNullOrEmpty(GetDragKey(fe)))
                {
                    bool childTogglesVisible =
                        (string.IsNullOrEmpty(visibilityKey) ? true : state?[visibilityKey] ?? true);

                    if (childTogglesVisible && (IsDetachedFromParent(fe, hiddenParent) ||
                        (state is not null && !string.IsNullOrEmpty(visibilityKey) && state[visibilityKey])))
                    {
                        nextHidden = null;
                    }
                }

                if (!string.IsNullOrEmpty(visibilityKey))
                {
                    bool visible = state?[visibilityKey] ?? true;

                    // In overlay mode outside atmosphere (no altitude value), atmo-only keys are
                    // hidden even when toggled on.
                    if (visible && isOverlay && !inAtmosphere)
                    {
                        bool atmoOnly = state?.IsAtmoOnly(visibilityKey) == true;
                        if (atmoOnly) visible = false;
                    }

                    // True only outside any shell and with the key on, so an eye-keyed element
                    // under a shell is hidden even when its own key is on.
                    bool promotedFromHidden = nextHidden is null && visible;
                    double opacity = state?.GetOpacity(visibilityKey) ?? 1.0;

                    // A hidden draggable parent keeps being drawn as a transparent
                    // shell while one of its draggable descendants is still visible.
                    if (!promotedFromHidden && !string.IsNullOrEmpty(GetDragKey(fe)) && HasVisibleDescendant(fe, state))
                    {
                        // Drawn visible at full opacity with its Border chrome removed, then
                        // passed down as the shell for its subtree.
                        fe.Visibility = Visibility.Visible;
                        fe.ClearValue(OpacityProperty);
                        if (fe is Border shell)
                            SetBorderAsHiddenShell(shell, hiddenShell: true);
                        nextHidden = fe;
                    }
                    else
                    {
                        if (fe is Border border)
                            SetBorderAsHiddenShell(border, hiddenShell: false);

                        // ess_ keys collapse and give up their layout space; other keys are hidden
                        // and keep it, so neighbouring elements don't shift.
                        fe.Visibility = promotedFromHidden
                            ? Visibility.Visible
                            : visibilityKey.StartsWith("ess_", StringComparison.OrdinalIgnoreCase)
                                ? Visibility.Collapsed
                                : Visibility.Hidden;

                        // A local Opacity is set only when it differs from 1 by at least 0.01;
                        // otherwise it is cleared so styles and bindings decide. Example: 0.995
                        // clears, 0.9 sets.
                        if (promotedFromHidden && Math.Abs(opacity - 1.0) >= 0.01)
                            fe.Opacity = opacity;
                        else
                            fe.ClearValue(OpacityProperty);
                    }
                }
                else
                {
                    // Under a binned parent, keep internal structure drawn (panels,
                    // borders, grids) and hide the leaf visuals.
                    if (fe is ToggleButton toggle && IsHudAudioToggle(toggle))
                    {
                        // Unkeyed HUD audio toggles are collapsed on every pass, shell or not;
                        // FindAudioKeyInSubtree still reads their bindings from the tree for the
                        // selection adorner's audio button.
                        fe.Visibility = Visibility.Collapsed;
                    }
                    else if (nextHidden is not null && fe is not Panel && fe is not Border
                        && fe is not Grid)
                    {
                        // Under a shell only leaves are hidden; Panels and Borders stay so the
                        // layout around a visible descendant does not change.
                        fe.Visibility = Visibility.Hidden;
                    }
                    else if (nextHidden is null && fe.Visibility == Visibility.Hidden
                        && string.IsNullOrEmpty(GetVisibilityKey(fe))
                        && string.IsNullOrEmpty(GetDragKey(fe))
                        && fe is not ToggleButton)
                    {
                        // Restore unkeyed elements that were hidden under a binned parent. Clearing
                        // the local value leaves a style's own Hidden and its triggers in charge.
                        fe.ClearValue(VisibilityProperty);
                    }
                }
            }

            // The shell, or null, is passed down so these rules apply at every depth.
            ApplyVisibilityRecursive(child, state, isOverlay, inAtmosphere, nextHidden);
        }
    }

    /// <summary>
    /// True for toggles whose IsChecked binding path starts with "HudAudio[", ignoring case.
    /// </summary>
    private static bool IsHudAudioToggle(ToggleButton toggle)
    {
        var binding = BindingOperations.GetBinding(toggle, ToggleButton.IsCheckedProperty);
        var path = binding?.Path?.Path;
        return !string.IsNullOrEmpty(path)
            && path.StartsWith("HudAudio[", StringComparison.OrdinalIgnoreCase);
    }

    private static string? FindSiblingVisibilityKey(ToggleButton audioToggle)
    {
        var parent = VisualTreeHelper.GetParent(audioToggle);
        if (parent is null) return null;

        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (ReferenceEquals(child, audioToggle)) continue;

            if (child is ToggleButton toggle)
            {
                var key = ExtractVisibilityKeyFromEyeControl(toggle);
                if (!string.IsNullOrEmpty(key)) return key;
            }

            if (child is FrameworkElement fe)
            {
                var visKey = GetVisibilityKey(fe);
                if (!string.IsNullOrEmpty(visKey)) return visKey;
            }
        }

        return null;
    }

    /// <summary>
    /// The static event may fire off the UI thread, so the apply is marshalled when needed.
    /// </summary>
    private void OnOffsetsChanged()
    {
        if (Dispatcher.CheckAccess()) ApplySavedOffsets();
        else Dispatcher.BeginInvoke(ApplySavedOffsets);
    }

    /// <summary>
    /// Anchors depend on the canvas size, so placement is recomputed on resize, but not mid-drag,
    /// where it would overwrite the translates the drag is writing.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_dragGroup.Count == 0)
            ApplySavedOffsets();
        UpdateAlignmentGridVisuals();
    }

    // Alignment grid + snap toggles.
    private void HudGridToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Grid drawing only; grid snapping follows _snapEnabled, not this flag.
        _showGrid = HudGridCheck?.IsChecked == true;
        UpdateAlignmentGridVisuals();
    }

    private void HudSnapToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Turning snapping off removes guides at once; with snapping on they are drawn on the next
        // move.
        _snapEnabled = HudSnapCheck?.IsChecked == true;
        if (!_snapEnabled)
            ClearSnapGuides();
    }

    private void HudGridSize_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Cycles 8, 16, 24, 32, then back to 8; a step not in GridSteps gives index -1 and
        // restarts at 8.
        int idx = Array.IndexOf(GridSteps, _gridStep);
        _gridStep = GridSteps[(idx + 1) % GridSteps.Length];
        if (HudGridSizeBtn is not null)
            HudGridSizeBtn.Content = $"{_gridStep}PX";
        UpdateAlignmentGridVisuals();
    }

    /// <summary>
    /// Draws the grid as a tiled DrawingBrush whose tile is a step-sized square with only its top
    /// and left edges stroked, so tiling yields a full grid; hidden in overlay mode or when the
    /// grid toggle is off. Freezing the geometry, pen, drawing and brush makes them read-only and
    /// cheaper to render.
    /// </summary>
    private void UpdateAlignmentGridVisuals()
    {
        if (HudAlignmentGridLayer is null || HudGridPatternRect is null)
            return;

        if (IsOverlayMode || !_showGrid)
        {
            HudAlignmentGridLayer.Visibility = Visibility.Collapsed;
            return;
        }

        HudAlignmentGridLayer.Visibility = Visibility.Visible;
        double step = _gridStep;

        var geometry = new GeometryGroup();
        geometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(step, 0)));
        geometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, step)));
        geometry.Freeze();

        var pen = new Pen(
            new SolidColorBrush(Color.FromArgb(0x28, 0x6A, 0xF7, 0xA0)),
            0.8);
        pen.Freeze();

        var drawing = new GeometryDrawing(null, pen, geometry);
        drawing.Freeze();

        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, step, step),
            ViewportUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();

        HudGridPatternRect.Fill = brush;

        // Falls back to the control's size until the grid layer has been measured.
        double w = HudAlignmentGridLayer.ActualWidth > 0 ? HudAlignmentGridLayer.ActualWidth : ActualWidth;
        double h = HudAlignmentGridLayer.ActualHeight > 0 ? HudAlignmentGridLayer.ActualHeight : ActualHeight;
        if (w > 2 && h > 2)
        {
            // Rounding then adding 0.5 puts the thin centre guides on a pixel centre so they
            // render crisply; for a 1440 px layer the vertical guide sits at 720.5.
            HudCenterGuideV.X1 = HudCenterGuideV.X2 = Math.Round(w * 0.5) + 0.5;
            HudCenterGuideV.Y1 = 0;
            HudCenterGuideV.Y2 = h;

            HudCenterGuideH.X1 = 0;
            HudCenterGuideH.X2 = w;
            HudCenterGuideH.Y1 = HudCenterGuideH.Y2 = Math.Round(h * 0.5) + 0.5;
        }
    }

    private void ClearSnapGuides()
    {
        HudSnapGuidesCanvas?.Children.Clear();
    }

    /// <summary>
    /// Guide positions arrive in this control's coordinates and are shifted into the guide canvas's
    /// own space by its origin; old guides are removed on every call, so passing no values just
    /// clears them.
    /// </summary>
    private void DrawSnapGuides(double? guideX, double? guideY)
    {
        if (HudSnapGuidesCanvas is null) return;
        HudSnapGuidesCanvas.Children.Clear();
        if (IsOverlayMode || (!guideX.HasValue && !guideY.HasValue)) return;

        double guideW = HudSnapGuidesCanvas.ActualWidth > 0 ? HudSnapGuidesCanvas.ActualWidth : ActualWidth;
        double guideH = HudSnapGuidesCanvas.ActualHeight > 0 ? HudSnapGuidesCanvas.ActualHeight : ActualHeight;
        var guideOriginInRoot = HudSnapGuidesCanvas.TranslatePoint(new Point(0, 0), this);

        if (guideX.HasValue)
        {
            double localX = guideX.Value - guideOriginInRoot.X;
            HudSnapGuidesCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = localX, Y1 = 0, X2 = localX, Y2 = guideH,
                Stroke = UiBrushes.Cyan,
                StrokeThickness = 0.85,
                Opacity = 0.30,
                IsHitTestVisible = false
            });
        }
        if (guideY.HasValue)
        {
            double localY = guideY.Value - guideOriginInRoot.Y;
            HudSnapGuidesCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = localY, X2 = guideW, Y2 = localY,
                Stroke = UiBrushes.Cyan,
                StrokeThickness = 0.85,
                Opacity = 0.30,
                IsHitTestVisible = false
            });
        }
    }

    private (double CoordScaleX, double CoordScaleY) GetOffsetScale()
    {
        // Reference offsets are saved in root 1440x650 space. Keep offsets in root
        // coordinates so the visual arrangement stays identical regardless of window size.
        return (1.0, 1.0);
    }

    private FrameworkElement GetHudCanvasHost()
    {
        // Offsets and anchors are measured against the 1440x650 HUD canvas once it
        // has been laid out; until then the control itself is used.
        if (NormalHud is null || !(NormalHud.ActualWidth > 20) || !(NormalHud.ActualHeight > 20))
            return this;
        return NormalHud;
    }

    /// <summary>
    /// Reads all three stores on every call, so it always reflects the latest saves from any
    /// instance.
    /// </summary>
    private void ApplySavedOffsets()
    {
        var canvasHost = GetHudCanvasHost();
        var offsets = SettingsStore.LoadFlightHudElementOffsets();
        var anchors = SettingsStore.LoadFlightHudElementAnchors();
        var scales = SettingsStore.LoadFlightHudElementScales();
        ApplyOffsetsRecursive(this, canvasHost, offsets, anchors, scales);
    }

    /// <summary>
    /// Depth-first, parents before children. For each draggable with a saved entry the transform
    /// group is ensured, the scale set (clamped to 0.5 to 2.5, 1 when absent), and the translate
    /// taken from the anchor when host and element are measured, else from the offset. Because a
    /// parent is placed first, a child's measured bounds already include the parent's new
    /// translate. Draggables without entries get their existing transforms reset in place.
    /// </summary>
    private static void ApplyOffsetsRecursive(
        DependencyObject parent,
        FrameworkElement canvasHost,
        IReadOnlyDictionary<string, (double X, double Y)> offsets,
        IReadOnlyDictionary<string, (double X, double Y)> anchors,
        IReadOnlyDictionary<string, double> scales)
    {
        double hudW = canvasHost.ActualWidth;
        double hudH = canvasHost.ActualHeight;

        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe)
            {
                var key = GetDragKey(fe);
                if (!string.IsNullOrEmpty(key))
                {
                    bool hasAnchor = anchors.TryGetValue(key, out var anchor);
                    bool hasOffset = offsets.TryGetValue(key, out var offset);
                    bool hasScale  = scales.TryGetValue(key, out var savedScale);

                    if (hasAnchor || hasOffset || hasScale)
                    {
                        var (scaleTransform, translate) = EnsureTransforms(fe);
                        double savedS = hasScale
                            ? Math.Clamp(savedScale, 0.5, 2.5)
                            : 1.0;
                        scaleTransform.ScaleX = savedS;
                        scaleTransform.ScaleY = savedS;

                        if (hasAnchor && hudW > 20 && hudH > 20 &&
                            fe.ActualWidth > 0 && fe.ActualHeight > 0)
                        {
                            // Apply scale first, then compute translate from bounds.

                            // Reset translate to zero so we measure the natural position.
                            translate.X = 0;
                            translate.Y = 0;

                            try
                            {
                                // The measured bounds include the new scale, because the scale
                                // sits before the translate with its origin at top-left, so the
                                // free space uses the scaled size.
                                var b = fe.TransformToAncestor(canvasHost)
                                          .TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));

                                // Example: anchor X 0.25, canvas 1440 wide, element 240 wide after
                                // scaling, target left 0.25 * 1200 = 300; the translate becomes
                                // 300 minus the natural left.
                                double targetLeft = anchor.X * Math.Max(1, hudW - b.Width);
                                double targetTop  = anchor.Y * Math.Max(1, hudH - b.Height);
                                translate.X = targetLeft - b.Left;
                                translate.Y = targetTop - b.Top;
                            }
                            catch
                            {
                                // When the element is not under the host, TransformToAncestor
                                // throws and the plain offset is used.
                                translate.X = hasOffset ? offset.X : 0;
                                translate.Y = hasOffset ? offset.Y : 0;
                            }
                        }
                        else
                        {
                            translate.X = hasOffset ? offset.X : 0;
                            translate.Y = hasOffset ? offset.Y : 0;
                        }
                    }
                    else
                    {
                        // Frozen transforms cannot be changed and are left as they are; other
                        // transform types are untouched.
                        if (fe.RenderTransform is TransformGroup grp && !grp.IsFrozen)
                        {
                            foreach (var t in grp.Children)
                            {
                                if (t is System.Windows.Media.TranslateTransform tr && !tr.IsFrozen)
                                {
                                    tr.X = 0;
                                    tr.Y = 0;
                                }
                                else if (t is ScaleTransform sc && !sc.IsFrozen)
                                {
                                    sc.ScaleX = 1;
                                    sc.ScaleY = 1;
                                }
                            }
                        }
                        else if (fe.RenderTransform is System.Windows.Media.TranslateTransform simple && !simple.IsFrozen)
                        {
                            simple.X = 0;
                            simple.Y = 0;
                        }
                    }
                }
            }

            ApplyOffsetsRecursive(child, canvasHost, offsets, anchors, scales);
        }
    }

    /// <summary>
    /// Guarantees RenderTransform is a group of a ScaleTransform followed by a TranslateTransform,
    /// with its origin at top-left so scaling grows right and down and the translate stays in
    /// unscaled parent pixels. A matching group is reused; otherwise a plain TranslateTransform's X
    /// and Y carry over and any other transform is replaced.
    /// </summary>
    private static (ScaleTransform Scale, System.Windows.Media.TranslateTransform Translate) EnsureTransforms(
        FrameworkElement element)
    {
        element.RenderTransformOrigin = new Point(0, 0);

        if (element.RenderTransform is TransformGroup g
            && !g.IsFrozen
            && g.Children.Count >= 2
            && g.Children[0] is ScaleTransform s
            && g.Children[1] is System.Windows.Media.TranslateTransform t)
        {
            return (s, t);
        }

        double sx = 0, sy = 0;
        if (element.RenderTransform is System.Windows.Media.TranslateTransform old)
        {
            sx = old.X;
            sy = old.Y;
        }

        var scale = new ScaleTransform(1.0, 1.0);
        var translate = new System.Windows.Media.TranslateTransform(sx, sy);
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(translate);
        element.RenderTransform = group;
        return (scale, translate);
    }

    private static System.Windows.Media.TranslateTransform EnsureTranslateTransform(FrameworkElement element)
    {
        return EnsureTransforms(element).Translate;
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on buttons and thumbs go to those controls and start nothing here.
        if (!CanEditLayout || e.ChangedButton != MouseButton.Left)
            return;

        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null ||
            FindAncestor<System.Windows.Controls.Primitives.Thumb>(e.OriginalSource as DependencyObject) is not null)
            return;

        // Nearest visible draggable at or above the pressed visual; Ctrl adds to or removes from
        // the selection.
        var target = FindDragTarget(e.OriginalSource as DependencyObject);
        bool append = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // Empty space clears the selection unless Ctrl is held and, outside overlay mode, starts a
        // rubber-band selection with mouse capture.
        if (target is null)
        {
            if (!append)
                ClearSelection();
            if (!IsOverlayMode)
            {
                _isMarqueeSelecting = true;
                _marqueeStart = e.GetPosition(this);
                // Ctrl-marquee keeps the current selection as a base; a copy is taken because
                // _selected is rebuilt during the marquee.
                _marqueeBaseSelection = append ? _selected.ToList() : new List<FrameworkElement>();
                CaptureMouse();
                e.Handled = true;
            }
            return;
        }

        bool wasSelected = _selected.Contains(target);
        // A press inside an already selected element keeps a multi-selection so the whole group
        // drags.
        bool belongsToSelection = wasSelected || _selected.Any(selected => IsAncestorOf(selected, target));

        if (append)
        {
            if (wasSelected)
            {
                RemoveSelection(target);
                e.Handled = true;
                return;
            }
            // else: fall through to normal selection / drag start below.
            AddSelection(target);
            // AddSelection refuses an element whose ancestor is selected; the press then only
            // drags when the target already belongs to the selection.
            if (!_selected.Contains(target) && !belongsToSelection)
                return;
        }
        else
        {
            if (!belongsToSelection)
                SelectOnly(target);
        }

        BeginDrag(e.GetPosition(this));
        // No drag starts when nothing is selected.
        if (_dragGroup.Count == 0)
            return;

        // Capture keeps move and release events coming while the pointer is outside the control.
        CaptureMouse();
        e.Handled = true;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_isMarqueeSelecting && CanEditLayout)
        {
            UpdateMarqueeSelection(e.GetPosition(this));
            e.Handled = true;
            return;
        }

        if (_dragGroup.Count == 0 || !CanEditLayout)
            return;

        var pos = e.GetPosition(this);
        // Deltas are measured from the press point, not from the last move.
        var rawDx = pos.X - _dragStartPoint.X;
        var rawDy = pos.Y - _dragStartPoint.Y;
        double? guideX = null, guideY = null;

        // Snapping needs it enabled, the normal view, Alt not held and a measured primary element.
        // The primary's left edge, centre and right edge are compared with every X target; the
        // nearest within 7 px is found, it is snapped to only within 6 px, and otherwise the left
        // edge snaps to the grid. Y works the same with top, middle and bottom.
        if (_snapEnabled && !IsOverlayMode && (Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt &&
            _primaryDragStartRect.Width > 0 && _primaryDragStartRect.Height > 0)
        {
            var movedLeft = _primaryDragStartRect.Left + rawDx;
            var movedTop = _primaryDragStartRect.Top + rawDy;
            var movedW = _primaryDragStartRect.Width;
            var movedH = _primaryDragStartRect.Height;
            const double elementSearchTolerance = 7.0;
            const double elementSnapTolerance = 6.0;

            double bestXDelta = 0;
            double bestXDist = elementSearchTolerance;
            foreach (var tx in _snapTargetsX)
            {
                foreach (var lx in new[] { movedLeft, movedLeft + movedW * 0.5, movedLeft + movedW })
                {
                    double dist = Math.Abs(tx - lx);
                    if (dist < bestXDist) { bestXDist = dist; bestXDelta = tx - lx; guideX = tx; }
                }
            }
            // Example: left edge at 203 with a target at 200, distance 3, so rawDx drops by 3 and
            // a guide is drawn at 200. With the nearest target 6.5 px away the guide is dropped
            // and, at step 16, 203 rounds to 13 * 16 = 208, adding 5.
            if (bestXDist <= elementSnapTolerance)
                rawDx += bestXDelta;
            else
            {
                guideX = null;
                double gridLeft = Math.Round(movedLeft / _gridStep) * _gridStep;
                rawDx += gridLeft - movedLeft;
            }

            double bestYDelta = 0;
            double bestYDist = elementSearchTolerance;
            foreach (var ty in _snapTargetsY)
            {
                foreach (var ly in new[] { movedTop, movedTop + movedH * 0.5, movedTop + movedH })
                {
                    double dist = Math.Abs(ty - ly);
                    if (dist < bestYDist) { bestYDist = dist; bestYDelta = ty - ly; guideY = ty; }
                }
            }
            if (bestYDist <= elementSnapTolerance)
                rawDy += bestYDelta;
            else
            {
                guideY = null;
                double gridTop = Math.Round(movedTop / _gridStep) * _gridStep;
                rawDy += gridTop - movedTop;
            }
        }

        DrawSnapGuides(guideX, guideY);

        // Every dragged element gets the same delta, so the group keeps its spacing; only the
        // first element decided the snap.
        foreach (var item in _dragGroup)
        {
            item.Transform.X = item.StartX + rawDx;
            item.Transform.Y = item.StartY + rawDy;
        }
        foreach (var item in _counterDragChildren)
        {
            // Counter-moved children cancel the parent's move on screen, as described at
            // CounterDragItem.
            item.Transform.X = item.StartX - rawDx / item.ParentScaleX;
            item.Transform.Y = item.StartY - rawDy / item.ParentScaleY;
        }
        // Adorner labels and relation outlines are rebuilt to follow the moved elements.
        RefreshSelectionHierarchyVisuals();
        e.Handled = true;
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A marquee ends with its selection as last updated; that press never started a drag.
        if (_isMarqueeSelecting)
        {
            EndMarqueeSelection();
            e.Handled = true;
            return;
        }

        if (_dragGroup.Count == 0)
            return;

        EndDrag(save: true);
        e.Handled = true;
    }

    /// <summary>
    /// Capture can be lost without a button release, for example when another window takes focus;
    /// the drag is still committed.
    /// </summary>
    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_isMarqueeSelecting)
            EndMarqueeSelection();
        if (_dragGroup.Count > 0)
            EndDrag(save: true);
    }

    /// <summary>
    /// A Rect built from two corners is normalised, so dragging up or left works. The band appears
    /// from 3 px, but hits are only taken once it is 4 px in at least one direction; a 10 x 1 box
    /// already selects.
    /// </summary>
    private void UpdateMarqueeSelection(Point currentPos)
    {
        var rect = new Rect(_marqueeStart, currentPos);

        if (HudMarqueeCanvas is not null && HudMarqueeRect is not null)
        {
            // Position the rubber-band in the same root coordinate space as its Canvas holder.
            var hostInRoot = HudMarqueeCanvas.TranslatePoint(new Point(0, 0), this);
            Canvas.SetLeft(HudMarqueeRect, rect.Left - hostInRoot.X);
            Canvas.SetTop(HudMarqueeRect, rect.Top - hostInRoot.Y);
            HudMarqueeRect.Width = rect.Width;
            HudMarqueeRect.Height = rect.Height;
            HudMarqueeRect.Visibility = rect.Width >= 3 || rect.Height >= 3
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (rect.Width < 4 && rect.Height < 4)
            return;

        var hits = new List<FrameworkElement>();
        CollectMarqueeHits(this, rect, hits);

        // The selection is rebuilt from the base plus current hits on every move, so shrinking the
        // box deselects.
        ClearSelection();
        foreach (var s in _marqueeBaseSelection)
            AddSelection(s);
        foreach (var hit in hits)
            AddSelection(hit);
    }

    /// <summary>
    /// Hidden, tiny or unkeyed elements are looked through, as is a draggable whose key is off; a
    /// draggable with no visible content is skipped with its subtree. A leaf draggable needs any
    /// overlap, while one with visible draggable children is taken only when fully enclosed,
    /// otherwise the search goes inside it.
    /// </summary>
    private void CollectMarqueeHits(DependencyObject node, Rect marqueeRect, List<FrameworkElement> hits)
    {
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;

        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is not FrameworkElement fe
                || fe.Visibility != Visibility.Visible
                || fe.ActualWidth <= 2 || fe.ActualHeight <= 2)
            {
                if (child is not null) CollectMarqueeHits(child, marqueeRect, hits);
                continue;
            }

            if (string.IsNullOrEmpty(GetDragKey(fe)))
            {
                CollectMarqueeHits(child, marqueeRect, hits);
                continue;
            }

            var visKey = !string.IsNullOrEmpty(GetVisibilityKey(fe))
                ? GetVisibilityKey(fe)
                : GetDragKey(fe);
            if (state is not null && !state[visKey])
            {
                CollectMarqueeHits(child, marqueeRect, hits);
                continue;
            }

            if (!HasAnyVisibleContent(fe, state))
                continue;

            Rect bounds;
            try { bounds = fe.TransformToAncestor(this).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight)); }
            catch { continue; }

            var directChildren = FindDirectDraggableChildren(fe);
            if (directChildren.Count == 0)
            {
                // Leaf element — partial overlap OK.
                if (!marqueeRect.IntersectsWith(bounds))
                    continue;
                hits.Add(fe);
                continue;
            }
            else
            {
                // Grouping element — require full enclosure, otherwise look inside it.
                if (marqueeRect.Contains(bounds))
                {
                    hits.Add(fe);
                    continue;
                }
            }

            CollectMarqueeHits(child, marqueeRect, hits);
        }
    }

    /// <summary>
    /// The flag is cleared before capture is released, so the LostMouseCapture that release raises
    /// finds no marquee to end.
    /// </summary>
    private void EndMarqueeSelection()
    {
        _isMarqueeSelecting = false;
        _marqueeBaseSelection.Clear();

        if (HudMarqueeRect is not null)
            HudMarqueeRect.Visibility = Visibility.Collapsed;

        if (IsMouseCaptured)
            ReleaseMouseCapture();
    }

    /// <summary>
    /// Shows "BIN (n)" with the number of hidden keys in the current preset scope, hides the bin
    /// entirely in overlay mode or when nothing is hidden, and refreshes the list of an open popup.
    /// </summary>
    private void UpdateBinIndicator()
    {
        if (HudBinHost is null || HudBinZone is null) return;

        if (IsOverlayMode)
        {
            HudBinHost.Visibility = Visibility.Collapsed;
            HudBinPopup.IsOpen = false;
            return;
        }

        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        var hidden = state?.GetHiddenKeys(EssentialsMode, CommsMode) ?? Array.Empty<string>();
        int count = hidden.Count;

        if (count > 0)
        {
            HudBinHost.Visibility = Visibility.Visible;
            HudBinLabelText.Text = $"BIN ({count})";
        }
        else
        {
            HudBinHost.Visibility = Visibility.Collapsed;
            HudBinPopup.IsOpen = false;
        }

        if (HudBinPopup.IsOpen)
            RefreshBinPopupItems();
    }

    /// <summary>
    /// Refreshing before toggling means an opened popup shows the current hidden keys; nothing
    /// happens during a drag.
    /// </summary>
    private void HudBinZone_Click(object sender, MouseButtonEventArgs e)
    {
        if (IsOverlayMode) return;
        if (_dragGroup.Count > 0) return;

        RefreshBinPopupItems();
        HudBinPopup.IsOpen = !HudBinPopup.IsOpen;
        e.Handled = true;
    }

    private void RefreshBinPopupItems()
    {
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        var hidden = state?.GetHiddenKeys(EssentialsMode, CommsMode) ?? Array.Empty<string>();
        // Each hidden key becomes a row holding the key and its readable name.
        var items = hidden.Select(k => new BinHiddenItem(k, FormatBinItemName(k))).ToList();
        HudBinItemsControl.ItemsSource = items;
        HudBinEmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HudBinRestoreAllBtn.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Strips comms_ or ess_, or turns header_, left_, right_ and center_ into a leading word, then
    /// replaces underscores with spaces and upper-cases. Examples: "left_shield" gives "LEFT
    /// SHIELD", "ess_row_gload" gives "ROW GLOAD".
    /// </summary>
    private static string FormatBinItemName(string key)
    {
        var name = key;
        if (name.StartsWith("comms_", StringComparison.OrdinalIgnoreCase)) name = name.Substring(6);
        else if (name.StartsWith("ess_", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
        else if (name.StartsWith("header_", StringComparison.OrdinalIgnoreCase)) name = "HEADER " + name.Substring(7);
        else if (name.StartsWith("left_", StringComparison.OrdinalIgnoreCase)) name = "LEFT " + name.Substring(5);
        else if (name.StartsWith("right_", StringComparison.OrdinalIgnoreCase)) name = "RIGHT " + name.Substring(6);
        else if (name.StartsWith("center_", StringComparison.OrdinalIgnoreCase)) name = "CENTER " + name.Substring(7);
        return name.Replace('_', ' ').Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Created once, on the first leave; each tick stops it, so it fires at most once per start.
    /// </summary>
    private void EnsureBinCloseTimer()
    {
        if (_binCloseTimer is not null) return;
        _binCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _binCloseTimer.Tick += (_, _) =>
        {
            _binCloseTimer.Stop();
            if (!_pointerInBinZone && !_pointerInBinPopup)
                HudBinPopup.IsOpen = false;
        };
    }

    /// <summary>
    /// Hovering opens the popup at once and cancels a pending close.
    /// </summary>
    private void HudBinZone_MouseEnter(object sender, MouseEventArgs e)
    {
        if (IsOverlayMode || _dragGroup.Count > 0) return;
        _pointerInBinZone = true;
        _binCloseTimer?.Stop();
        RefreshBinPopupItems();
        HudBinPopup.IsOpen = true;
    }

    /// <summary>
    /// Stop then Start restarts the 180 ms interval from now.
    /// </summary>
    private void HudBinZone_MouseLeave(object sender, MouseEventArgs e)
    {
        _pointerInBinZone = false;
        EnsureBinCloseTimer();
        _binCloseTimer!.Stop();
        _binCloseTimer.Start();
    }

    private void HudBinPopup_MouseEnter(object sender, MouseEventArgs e)
    {
        _pointerInBinPopup = true;
        _binCloseTimer?.Stop();
    }

    private void HudBinPopup_MouseLeave(object sender, MouseEventArgs e)
    {
        _pointerInBinPopup = false;
        EnsureBinCloseTimer();
        _binCloseTimer!.Stop();
        _binCloseTimer.Start();
    }

    /// <summary>
    /// Restores every hidden key in the current scope, then closes the popup and refreshes the
    /// count.
    /// </summary>
    private void HudBinRestoreAll_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        state?.RestoreHiddenForPreset(EssentialsMode, CommsMode);
        HudBinPopup.IsOpen = false;
        UpdateBinIndicator();
    }

    /// <summary>
    /// The row's Tag carries the hidden key. After the key is shown, UpdateLayout gives the element
    /// a size before it is selected, so its adorner and label are built on measured bounds.
    /// </summary>
    private void BinItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string key } || string.IsNullOrWhiteSpace(key))
            return;

        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        if (state is null) return;

        state[key] = true;
        ApplyVisibilityState();
        UpdateLayout();
        UpdateBinIndicator();

        var restored = FindElementByDragKey(this, key) ?? FindDraggableByVisibilityKey(this, key);
        if (restored is not null && CanEditLayout)
            SelectOnly(restored);

        e.Handled = true;
    }

    /// <summary>
    /// Finds the first element, depth-first, whose VisibilityKey or DragKey matches, then climbs
    /// visual parents from that element itself to the nearest draggable. If that element has no
    /// draggable ancestor the search ends with null rather than trying later matches.
    /// </summary>
    private static FrameworkElement? FindDraggableByVisibilityKey(DependencyObject root, string visibilityKey)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe)
            {
                if (string.Equals(GetVisibilityKey(fe), visibilityKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(GetDragKey(fe), visibilityKey, StringComparison.OrdinalIgnoreCase))
                {
                    DependencyObject? node = fe;
                    while (node is not null)
                    {
                        if (node is FrameworkElement drag && !string.IsNullOrEmpty(GetDragKey(drag)))
                            return drag;
                        node = VisualTreeHelper.GetParent(node);
                    }
                    return null;
                }
            }

            var found = FindDraggableByVisibilityKey(child, visibilityKey);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Resets per-drag state, records each selected element's starting translate and its detached
    /// children, and outside overlay mode measures the primary element and gathers snap targets.
    /// </summary>
    private void BeginDrag(Point start)
    {
        _dragGroup.Clear();
        _counterDragChildren.Clear();
        _snapTargetsX.Clear();
        _snapTargetsY.Clear();
        _primaryDragStartRect = Rect.Empty;
        _dragStartPoint = start;

        var selectedSet = new HashSet<FrameworkElement>(_selected);
        var counterSeen = new HashSet<FrameworkElement>();
        foreach (var element in _selected)
        {
            var (scale, translate) = EnsureTransforms(element);
            _dragGroup.Add(new DragItem(element, translate, translate.X, translate.Y));

            // A scale near zero is treated as 1 so the counter-move division stays finite.
            double scaleX = Math.Abs(scale.ScaleX) > 0.01 ? scale.ScaleX : 1.0;
            double scaleY = Math.Abs(scale.ScaleY) > 0.01 ? scale.ScaleY : 1.0;
            CollectDetachedChildren(element, element, selectedSet, counterSeen, scaleX, scaleY);
        }

        if (_dragGroup.Count > 0 && !IsOverlayMode)
        {
            var first = _dragGroup[0].Element;
            if (first.ActualWidth > 0 && first.ActualHeight > 0)
            {
                try
                {
                    _primaryDragStartRect = first.TransformToAncestor(this)
                        .TransformBounds(new Rect(0, 0, first.ActualWidth, first.ActualHeight));
                }
                catch { }
            }
            // Targets leave out the dragged set and its relatives.
            CollectSnapTargets(selectedSet);
        }
    }

    /// <summary>
    /// Collects snap lines from every visible draggable over 4 px in both directions that is not
    /// being dragged and is neither an ancestor nor a descendant of a dragged element, so a panel
    /// never snaps to its own children. The control's centre lines are added first when it is over
    /// 10 px.
    /// </summary>
    private void CollectSnapTargets(HashSet<FrameworkElement> draggedSet)
    {
        void Walk(DependencyObject node)
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is FrameworkElement fe
                    && fe.Visibility == Visibility.Visible
                    && fe.ActualWidth > 4 && fe.ActualHeight > 4
                    && !string.IsNullOrEmpty(GetDragKey(fe))
                    && !draggedSet.Contains(fe)
                    && !draggedSet.Any(d => IsAncestorOf(d, fe) || IsAncestorOf(fe, d)))
                {
                    try
                    {
                        var b = fe.TransformToAncestor(this).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                        _snapTargetsX.Add(b.Left);
                        _snapTargetsX.Add(b.Left + b.Width * 0.5);
                        _snapTargetsX.Add(b.Right);
                        _snapTargetsY.Add(b.Top);
                        _snapTargetsY.Add(b.Top + b.Height * 0.5);
                        _snapTargetsY.Add(b.Bottom);
                    }
                    catch { }
                }
                Walk(child);
            }
        }

        if (ActualWidth > 10)
            _snapTargetsX.Add(Math.Round(ActualWidth * 0.5));
        if (ActualHeight > 10)
            _snapTargetsY.Add(Math.Round(ActualHeight * 0.5));

        Walk(this);
    }

    /// <summary>
    /// Collects draggable descendants whose centre lies outside draggedParent. A detached one is
    /// taken without searching inside it; attached or non-draggable ones are searched through.
    /// Selected descendants are skipped because they move with their own drag item, and counterSeen
    /// stops one element from being counter-moved twice when several dragged parents contain it.
    /// </summary>
    private void CollectDetachedChildren(DependencyObject node, FrameworkElement draggedParent,
        HashSet<FrameworkElement> draggedSet, HashSet<FrameworkElement> counterSeen,
        double parentScaleX, double parentScaleY)
    {
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is FrameworkElement fe
                && !ReferenceEquals(fe, draggedParent)
                && !string.IsNullOrEmpty(GetDragKey(fe))
                && !draggedSet.Contains(fe)
                && !counterSeen.Contains(fe)
                && IsDetachedFromParent(fe, draggedParent))
            {
                counterSeen.Add(fe);
                var (_, translate) = EnsureTransforms(fe);
                _counterDragChildren.Add(new CounterDragItem(
                    fe, translate, translate.X, translate.Y,
                    parentScaleX, parentScaleY));
            }
            else
            {
                CollectDetachedChildren(child, draggedParent, draggedSet, counterSeen,
                    parentScaleX, parentScaleY);
            }
        }
    }

    /// <summary>
    /// Guides are cleared, and the lists are copied and emptied before anything else, so re-entrant
    /// calls see no drag: releasing capture raises LostMouseCapture, which calls EndDrag again and
    /// returns at once. With save true each moved and counter-moved element writes its offset and
    /// anchor.
    /// </summary>
    private void EndDrag(bool save)
    {
        ClearSnapGuides();
        if (_dragGroup.Count == 0)
        {
            _counterDragChildren.Clear();
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            return;
        }

        var movedItems = _dragGroup.ToList();
        var counterItems = _counterDragChildren.ToList();
        _dragGroup.Clear();
        _counterDragChildren.Clear();

        if (IsMouseCaptured)
            ReleaseMouseCapture();

        if (save)
        {
            var canvasHost = GetHudCanvasHost();
            double hostW = canvasHost.ActualWidth;
            double hostH = canvasHost.ActualHeight;

            var offsets = SettingsStore.LoadFlightHudElementOffsets();
            var anchors = SettingsStore.LoadFlightHudElementAnchors();

            void SaveItem(FrameworkElement elem, System.Windows.Media.TranslateTransform tr)
            {
                var key = GetDragKey(elem);
                if (string.IsNullOrEmpty(key)) return;

                // Back within 0.1 px of the natural position, the offset and anchor are removed so
                // the element follows the default layout.
                if (Math.Abs(tr.X) < 0.1 && Math.Abs(tr.Y) < 0.1)
                {
                    offsets.Remove(key);
                    anchors.Remove(key);
                    return;
                }

                offsets[key] = (tr.X, tr.Y);

                // The anchor is the element's left divided by the free width, measured in the
                // canvas host: left 600, width 240, host 1440 gives 600 / 1200 = 0.5. Anchors win
                // over offsets when re-applied, so the element keeps its relative place at other
                // sizes.
                if (hostW > 20 && hostH > 20 && elem.ActualWidth > 0 && elem.ActualHeight > 0)
                {
                    try
                    {
                        var b = elem.TransformToAncestor(canvasHost)
                                     .TransformBounds(new Rect(0, 0, elem.ActualWidth, elem.ActualHeight));
                        double anchorX = b.Left / Math.Max(1, hostW - b.Width);
                        double anchorY = b.Top / Math.Max(1, hostH - b.Height);
                        anchors[key] = (anchorX, anchorY);
                    }
                    catch { }
                }
            }

            foreach (var item in movedItems)
                SaveItem(item.Element, item.Transform);
            foreach (var item in counterItems)
                SaveItem(item.Element, item.Transform);

            SettingsStore.SaveFlightHudElementOffsets(offsets);
            SettingsStore.SaveFlightHudElementAnchors(anchors);
            // Every instance, this one included, re-applies the stores; here that recomputes the
            // same translates from the new anchors.
            OffsetsChanged?.Invoke();
            ApplyVisibilityState();
            RefreshSelectionHierarchyVisuals();
        }
    }
    private void SelectOnly(FrameworkElement element)
    {
        ClearSelection();
        AddSelection(element);
    }

    /// <summary>
    /// Only draggables are selectable; an element whose ancestor is selected is refused, and
    /// selecting an ancestor removes its selected descendants, so a drag never moves one element
    /// twice.
    /// </summary>
    private void AddSelection(FrameworkElement element)
    {
        if (string.IsNullOrEmpty(GetDragKey(element)))
            return;
        if (_selected.Contains(element))
            return;

        if (_selected.Any(selected => IsAncestorOf(selected, element)))
            return;

        foreach (var selected in _selected.Where(selected => IsAncestorOf(element, selected)).ToList())
            RemoveSelection(selected);

        _selected.Add(element);
        AddSelectionAdorner(element);
        RefreshSelectionHierarchyVisuals();
    }

    private void RemoveSelection(FrameworkElement element)
    {
        if (!_selected.Remove(element))
            return;

        RemoveSelectionAdorner(element);
        RefreshSelectionHierarchyVisuals();
    }

    /// <summary>
    /// Removes each adorner from its layer along with the relation outlines, then empties both
    /// collections.
    /// </summary>
    public void ClearSelection()
    {
        foreach (var element in _selected)
            RemoveSelectionAdorner(element);
        ClearRelationAdorners();
        _selected.Clear();
        _selectionAdorners.Clear();
    }

    private void ClearRelationAdorners()
    {
        foreach (var (element, adorner) in _relationAdorners)
        {
            var layer = AdornerLayer.GetAdornerLayer(element);
            layer?.Remove(adorner);
        }
        _relationAdorners.Clear();
    }

    /// <summary>
    /// Skips elements already selected or already outlined, so an element related to two selections
    /// gets one outline, the first one requested.
    /// </summary>
    private void AddRelationAdorner(FrameworkElement element, Brush accent, string tag, bool dashed, bool tagRight = true)
    {
        if (_selectionAdorners.ContainsKey(element) || _relationAdorners.ContainsKey(element))
            return;

        var layer = AdornerLayer.GetAdornerLayer(element);
        if (layer is null)
            return;

        var adorner = new HierarchyRelationAdorner(element, accent, tag, dashed, tagRight);
        layer.Add(adorner);
        _relationAdorners[element] = adorner;
    }

    /// <summary>
    /// Nearest draggable ancestor below this control, through visual or logical parents; null when
    /// there is none.
    /// </summary>
    private FrameworkElement? FindParentDragContainer(FrameworkElement element)
    {
        for (var parent = GetParent(element); parent is not null && !ReferenceEquals(parent, this); parent = GetParent(parent))
        {
            if (parent is FrameworkElement fe && !string.IsNullOrEmpty(GetDragKey(fe)))
                return fe;
        }

        return null;
    }

    /// <summary>
    /// Nearest draggable descendants on each branch, without looking inside them, kept only when
    /// Visible and with visible content.
    /// </summary>
    private List<FrameworkElement> FindDirectDraggableChildren(FrameworkElement parent)
    {
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        var result = new List<FrameworkElement>();

        void Walk(DependencyObject node)
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is FrameworkElement fe && !ReferenceEquals(fe, parent) && !string.IsNullOrEmpty(GetDragKey(fe)))
                {
                    if (fe.Visibility == Visibility.Visible && HasAnyVisibleContent(fe, state))
                        result.Add(fe);
                }
                else
                {
                    Walk(child);
                }
            }
        }

        Walk(parent);
        return result;
    }

    /// <summary>
    /// A subtree with no VisibilityKey anywhere, root included, counts as visible content;
    /// otherwise at least one key must be on, and with no state every key counts as on.
    /// </summary>
    private static bool HasAnyVisibleContent(FrameworkElement root, FlightHudVisibilityState? state)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectDistinctVisibilityKeys(root, keys);
        if (keys.Count == 0) return true;

        return keys.Any(k => state?[k] ?? true);
    }

    /// <summary>
    /// Rebuilds outlines and adorner labels. With several elements selected the labels share "n
    /// SELECTED" and group flags, and the topmost by top-left Y in this control is marked primary.
    /// Audio shows as available if any selected element has an audio key and as on if any is on;
    /// the atmosphere flag is set only when every selected key is atmo-only.
    /// </summary>
    private void RefreshSelectionHierarchyVisuals()
    {
        ClearRelationAdorners();

        if (_selected.Count == 0 || !CanEditLayout)
            return;

        bool multi = _selected.Count > 1;
        FrameworkElement? primary = null;
        bool relAudioAvailable = false;
        bool relAudioOn = false;
        bool relAtmoEligible = true;
        var visState = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
        var vm = DataContext as MainViewModel;
        if (multi)
        {
            double selTop = double.PositiveInfinity;
            foreach (var sel in _selected)
            {
                try
                {
                    var pt = sel.TransformToAncestor(this).Transform(new Point(0, 0));
                    if (pt.Y < selTop) { selTop = pt.Y; primary = sel; }
                }
                catch { primary ??= sel; }

                var aKey = FindAudioKeyForElement(sel);
                if (!string.IsNullOrEmpty(aKey))
                {
                    relAudioAvailable = true;
                    if (vm is not null && vm.HudAudio[aKey])
                        relAudioOn = true;
                }

                var atKey = !string.IsNullOrEmpty(GetVisibilityKey(sel))
                    ? GetVisibilityKey(sel)
                    : GetDragKey(sel);
                if (string.IsNullOrEmpty(atKey) || visState?.IsAtmoOnly(atKey) != true)
                    relAtmoEligible = false;
            }
            primary ??= _selected[0];
        }

        foreach (var element in _selected)
        {
            string role = FormatBinItemName(GetDragKey(element));
            var (scale, _) = EnsureTransforms(element);
            // Example: scale 1.25 adds " · 125%"; 100% adds nothing.
            int pct = (int)Math.Round(scale.ScaleX * 100.0);
            string scaleSuffix = pct != 100 ? $" · {pct}%" : "";

            var parentContainer = FindParentDragContainer(element);
            var directChildren = FindDirectDraggableChildren(element);
            HudSelectionRole selRole;
            string inParentName;
            // An element inside its draggable parent is labelled "IN parent" and the parent gets a
            // dashed amber outline; otherwise its attached draggable children get green outlines
            // and it is labelled as a container or standalone.
            if (parentContainer is not null && !IsDetachedFromParent(element, parentContainer))
            {
                string parentName = FormatBinItemName(GetDragKey(parentContainer));
                selRole = HudSelectionRole.AttachedChild;
                inParentName = $"{role} · IN {parentName}{scaleSuffix}";
                AddRelationAdorner(parentContainer, UiBrushes.Amber, $"PARENT: {parentName}", true, tagRight: true);
            }
            else
            {
                var attached = new List<FrameworkElement>();
                foreach (var child in directChildren)
                {
                    if (!IsDetachedFromParent(child, element))
                        attached.Add(child);
                }

                foreach (var child in attached)
                    AddRelationAdorner(child, UiBrushes.Green, "", dashed: false, tagRight: false);

                if (attached.Count > 0)
                {
                    selRole = HudSelectionRole.ParentContainer;
                    inParentName = $"{role} · {attached.Count} ATTACHED{scaleSuffix}";
                }
                else
                {
                    selRole = HudSelectionRole.Standalone;
                    inParentName = role + scaleSuffix;
                }
            }

            if (_selectionAdorners.TryGetValue(element, out var adorner))
            {
                if (multi)
                {
                    adorner.UpdateVisualState(
                        $"{_selected.Count} SELECTED", selRole,
                        relAudioAvailable, relAudioOn, relAtmoEligible,
                        ReferenceEquals(element, primary));
                }
                else
                {
                    string? selAudKey = FindAudioKeyForElement(element);
                    bool selAudAvail = !string.IsNullOrEmpty(selAudKey);
                    bool selAudOn = selAudAvail && vm is not null && vm.HudAudio[selAudKey!];

                    var atKey = !string.IsNullOrEmpty(GetVisibilityKey(element))
                        ? GetVisibilityKey(element)
                        : GetDragKey(element);
                    bool selAtmoOnly = !string.IsNullOrEmpty(atKey) && visState?.IsAtmoOnly(atKey) == true;

                    adorner.UpdateVisualState(
                        inParentName, selRole,
                        selAudAvail, selAudOn, selAtmoOnly,
                        true);
                }
            }
        }
    }

    /// <summary>
    /// First HudAudio toggle in the element's own subtree, not counting nested draggables;
    /// otherwise a fixed table maps known keys, compared lower-case, to audio keys, so
    /// "ESS_ROW_GLOAD" gives "gload"; any other key has no audio.
    /// </summary>
    private static string? FindAudioKeyForElement(FrameworkElement element)
    {
        var audioKey = FindAudioKeyInSubtree(element);
        if (!string.IsNullOrEmpty(audioKey)) return audioKey;

        var elKey = GetDragKey(element);
        if (string.IsNullOrEmpty(elKey)) elKey = GetVisibilityKey(element);
        if (string.IsNullOrEmpty(elKey)) return null;

        return elKey.ToLowerInvariant() switch
        {
            "center_altitude" or "center_ralt" or "center_alttape" => "altitude",
            "center_ttg" or "center_vsi" => "ttg",
            "right_gear" => "gear",
            "assist_ifcs" or "left_cpld" => "coupling",
            "right_gload" or "ess_gload" or "ess_row_gload" => "gload",
            "center_boost" or "ess_boost_reserve" or "ess_row_boost_reserve" => "boost",
            "center_hydrogen" or "left_fuelrange" or "left_fueltime" or "ess_fuel_time" or "ess_row_fuel_time" => "hydrogen",
            "left_shield" or "ess_shield_ttd" or "airframe_shield_eta" or "ess_row_shield_ttd" => "shield",
            "left_hull" or "ess_hull_ttd" or "airframe_hull_eta" or "ess_row_hull_ttd" => "hull",
            "airframe_cm" => "cm",
            "center_annunciators" => "annunciators",
            _ => null
        };
    }

    /// <summary>
    /// Toggles belong to the nearest draggable, so the search does not enter nested draggables; the
    /// key is the text between the brackets of a "HudAudio[...]" binding path.
    /// </summary>
    private static string? FindAudioKeyInSubtree(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);

            if (child is ToggleButton toggle)
            {
                var binding = BindingOperations.GetBinding(toggle, ToggleButton.IsCheckedProperty);
                var path = binding?.Path?.Path;
                if (!string.IsNullOrEmpty(path)
                    && path.StartsWith("HudAudio[", StringComparison.OrdinalIgnoreCase))
                {
                    int left = path.IndexOf('[');
                    int right = path.IndexOf(']');
                    if (left >= 0 && right > left + 1)
                        return path[(left + 1)..right].Trim();
                }
            }

            if (child is not FrameworkElement fe || string.IsNullOrEmpty(GetDragKey(fe)))
            {
                var sub = FindAudioKeyInSubtree(child);
                if (!string.IsNullOrEmpty(sub)) return sub;
            }
        }

        return null;
    }

    /// <summary>
    /// Wires the adorner's buttons; each action covers the whole selection when this element is one
    /// of several selected, else this element alone. Without an adorner layer nothing is added and
    /// the element stays selected without an adorner.
    /// </summary>
    private void AddSelectionAdorner(FrameworkElement element)
    {
        var layer = AdornerLayer.GetAdornerLayer(element);
        if (layer is null || _selectionAdorners.ContainsKey(element))
            return;

        var adorner = new DragSelectionAdorner(element, "", HudSelectionRole.Standalone);
        adorner.ResizeStarted += () => BeginResize(element);
        adorner.ResizeDelta += (_, _) => UpdateResize();
        adorner.ResizeCompleted += () => EndResize();
        adorner.AudioToggled += () =>
        {
            if (DataContext is not MainViewModel vm) return;

            var selectedElements = _selected.Count > 1 && _selected.Contains(element)
                ? _selected.ToList()
                : new List<FrameworkElement> { element };

            var audioKeys = selectedElements
                .Select(FindAudioKeyForElement)
                .Where(k => !string.IsNullOrEmpty(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (audioKeys.Count == 0) return;

            // If any selected audio key is on, all go off; only when all are off do they all go
            // on. Example: gload on and boost off both end off.
            bool newState = !audioKeys.Any(k => vm.HudAudio[k!]);
            foreach (var k in audioKeys)
                vm.HudAudio[k!] = newState;

            RefreshSelectionHierarchyVisuals();
        };

        adorner.AtmoToggled += () =>
        {
            var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
            if (state is null) return;

            var selectedElements = _selected.Count > 1 && _selected.Contains(element)
                ? _selected.ToList()
                : new List<FrameworkElement> { element };

            var keys = selectedElements
                .Select(el =>
                {
                    var vk = GetVisibilityKey(el);
                    return !string.IsNullOrEmpty(vk) ? vk : GetDragKey(el);
                })
                .Where(k => !string.IsNullOrEmpty(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (keys.Count == 0) return;

            // Atmo-only is cleared for every key when all have it, otherwise set for all.
            bool allAtmoOnly = keys.All(state.IsAtmoOnly);
            foreach (var key in keys)
                state.SetAtmoOnly(key, !allAtmoOnly);

            RefreshSelectionHierarchyVisuals();
        };

        adorner.OpacityMinusClicked += () =>
        {
            var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
            if (state is null) return;
            foreach (var selEl in _selected.Count > 1 && _selected.Contains(element)
                ? _selected.ToList()
                : new List<FrameworkElement> { element })
            {
                var k = !string.IsNullOrEmpty(GetVisibilityKey(selEl)) ? GetVisibilityKey(selEl) : GetDragKey(selEl);
                // Each selected key's opacity moves by 0.10; the state handles the range.
                if (!string.IsNullOrEmpty(k)) state.AdjustOpacity(k, -0.10);
            }
        };

        adorner.OpacityPlusClicked += () =>
        {
            var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;
            if (state is null) return;
            foreach (var selEl in _selected.Count > 1 && _selected.Contains(element)
                ? _selected.ToList()
                : new List<FrameworkElement> { element })
            {
                var k = !string.IsNullOrEmpty(GetVisibilityKey(selEl)) ? GetVisibilityKey(selEl) : GetDragKey(selEl);
                if (!string.IsNullOrEmpty(k)) state.AdjustOpacity(k, +0.10);
            }
        };

        // Eye and bin buttons both bin each element with its attached children.
        adorner.EyeClicked += () =>
        {
            foreach (var selEl in _selected.Count > 1 && _selected.Contains(element)
                ? _selected.ToList()
                : new List<FrameworkElement> { element })
                BinElementAndAttachedChildren(selEl);
        };

        adorner.BinClicked += () =>
        {
            foreach (var selEl in _selected.Count > 1 && _selected.Contains(element)
                ? _selected.ToList()
                : new List<FrameworkElement> { element })
                BinElementAndAttachedChildren(selEl);
        };

        layer.Add(adorner);
        _selectionAdorners[element] = adorner;
    }

    /// <summary>
    /// Commits any drag first, then records the pointer, the starting scale and a base size from
    /// RenderSize, which excludes render transforms and so is the unscaled size.
    /// </summary>
    private void BeginResize(FrameworkElement element)
    {
        EndDrag(save: true);
        if (!CanEditLayout) return;

        var (scale, _) = EnsureTransforms(element);
        _resizingElement = element;
        _resizeStartMouse = Mouse.GetPosition(this);
        _resizeStartScale = scale.ScaleX;
        _resizeBaseW = Math.Max(48, element.RenderSize.Width);
        _resizeBaseH = Math.Max(28, element.RenderSize.Height);

        _counterResizeChildren.Clear();
        var seen = new HashSet<FrameworkElement>();
        CollectDetachedResizeChildren(element, element, seen);
    }

    /// <summary>
    /// Same walk as CollectDetachedChildren, for scale instead of position.
    /// </summary>
    private void CollectDetachedResizeChildren(DependencyObject node, FrameworkElement parent,
        HashSet<FrameworkElement> seen)
    {
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is FrameworkElement fe
                && !ReferenceEquals(fe, parent)
                && !string.IsNullOrEmpty(GetDragKey(fe))
                && !seen.Contains(fe)
                && IsDetachedFromParent(fe, parent))
            {
                seen.Add(fe);
                var (childScale, _) = EnsureTransforms(fe);
                _counterResizeChildren.Add((fe, childScale, childScale.ScaleX));
            }
            else
            {
                CollectDetachedResizeChildren(child, parent, seen);
            }
        }
    }

    /// <summary>
    /// Pointer travel is added to the scaled starting size and divided by the base size per axis;
    /// the two ratios are averaged and clamped to 0.5 to 2.5. Example: base 200 x 40 at scale 1,
    /// pointer 50 right and 10 down gives 250 / 200 = 1.25 and 50 / 40 = 1.25, so 1.25; 50 right
    /// only gives (1.25 + 1) / 2 = 1.125.
    /// </summary>
    private void UpdateResize()
    {
        if (!CanEditLayout || _resizingElement is null) return;

        var pos = Mouse.GetPosition(this);
        double dx = pos.X - _resizeStartMouse.X;
        double dy = pos.Y - _resizeStartMouse.Y;

        double startW = _resizeBaseW * _resizeStartScale;
        double startH = _resizeBaseH * _resizeStartScale;
        double nextScaleX = (startW + dx) / _resizeBaseW;
        double nextScaleY = (startH + dy) / _resizeBaseH;
        double newScale = Math.Clamp((nextScaleX + nextScaleY) * 0.5, 0.5, 2.5);

        var (scale, _) = EnsureTransforms(_resizingElement);
        scale.ScaleX = newScale;
        scale.ScaleY = newScale;

        // Detached children divide their starting scale by the parent's change so their size on
        // screen stays about the same; parent 1 to 1.25 takes a child from 1 to 0.8. Their range,
        // 0.25 to 4.0, is wider than the 0.5 to 2.5 clamp ApplyOffsetsRecursive puts on saved
        // scales.
        double ratio = _resizeStartScale > 0.01 ? newScale / _resizeStartScale : 1.0;
        if (ratio > 0.01)
        {
            foreach (var (childEl, childScale, childStart) in _counterResizeChildren)
            {
                double counterScale = Math.Clamp(childStart / ratio, 0.25, 4.0);
                childScale.ScaleX = counterScale;
                childScale.ScaleY = counterScale;
            }
        }

        RefreshSelectionHierarchyVisuals();
    }

    /// <summary>
    /// Copies and clears the resize state before saving; each saved scale raises OffsetsChanged, so
    /// all instances re-apply once per element.
    /// </summary>
    private void EndResize()
    {
        var resized = _resizingElement;
        var counted = _counterResizeChildren.ToList();
        _resizingElement = null;
        _counterResizeChildren.Clear();

        if (resized is not null)
        {
            SaveElementScale(resized);
            foreach (var (childEl, _, _) in counted)
                SaveElementScale(childEl);
        }
    }

    /// <summary>
    /// A scale within 0.01 of 1 removes the entry instead of storing it.
    /// </summary>
    private void SaveElementScale(FrameworkElement element)
    {
        var key = GetDragKey(element);
        if (string.IsNullOrEmpty(key)) return;

        var (scale, _) = EnsureTransforms(element);

        var scales = SettingsStore.LoadFlightHudElementScales();
        if (Math.Abs(scale.ScaleX - 1.0) < 0.01)
            scales.Remove(key);
        else
            scales[key] = scale.ScaleX;
        SettingsStore.SaveFlightHudElementScales(scales);

        OffsetsChanged?.Invoke();
    }

    /// <summary>
    /// No-op for elements without an adorner.
    /// </summary>
    private void RemoveSelectionAdorner(FrameworkElement element)
    {
        if (!_selectionAdorners.Remove(element, out var adorner))
            return;

        var layer = AdornerLayer.GetAdornerLayer(element);
        layer?.Remove(adorner);
    }

    /// <summary>
    /// Strict: an element is not its own ancestor; parents come from GetParent, visual or logical.
    /// </summary>
    private static bool IsAncestorOf(FrameworkElement ancestor, FrameworkElement descendant)
    {
        for (var parent = GetParent(descendant); parent is not null; parent = GetParent(parent))
        {
            if (ReferenceEquals(parent, ancestor))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Nested rings/decorations can receive clicks that originate in a nested visual.
    /// Walk up to the nearest FrameworkElement that actually carries a Drag Key and
    /// is currently visible, instead of stopping at the nested visual itself.
    /// </summary>
    private FrameworkElement? FindDragTarget(DependencyObject? source)
    {
        // Stops at this control. Draggables whose key is off are passed over, so a press inside a
        // hidden shell reaches the nearest visible draggable above it, or nothing; with no state
        // every draggable counts as visible.
        var state = (DataContext as MainViewModel)?.HudVisibility ?? _subscribedVisibility;

        for (var current = source; current is not null && !ReferenceEquals(current, this); current = GetParent(current))
        {
            if (current is not FrameworkElement fe || string.IsNullOrEmpty(GetDragKey(fe)))
                continue;

            var visKey = !string.IsNullOrEmpty(GetVisibilityKey(fe))
                ? GetVisibilityKey(fe)
                : GetDragKey(fe);
            if (state is null || state[visKey])
                return fe;
        }

        return null;
    }

    /// <summary>
    /// Tests source itself first; a null source or no match gives null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T match)
                return match;
        }

        return null;
    }

    /// <summary>
    /// Content elements such as a Run have no visual parent, so the logical parent is used for
    /// anything that is neither a Visual nor a Visual3D.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject obj) =>
        obj is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(obj)
            : LogicalTreeHelper.GetParent(obj);
}
