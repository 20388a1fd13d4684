/*
 * Overlays a selected element with a shaded, dashed-outline rectangle drawn in OnRender and two
 * child visuals kept in a VisualCollection: a resize Thumb at the lower-right corner and a
 * horizontal toolbar placed above the element. Interaction is forwarded outward as events, thumb
 * drag start, delta and completion plus one event per toolbar button; the adorner itself changes
 * nothing about the element. The owner pushes selection state back through UpdateVisualState,
 * which recolours and shows or hides toolbar parts and invalidates layout. ArrangeOverride and
 * OnRender both size themselves from the adorned element's render size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dorvonix.Controls;

/// <summary>
/// A resize handle, selection rectangle (green outline for a panel, cyan for a
/// detached-tool child), corner bracket accents and a toolbar
/// (role label / element-audio / atmo / opacity-minus / opacity-plus /
/// eye (hide to Bin) / bin (remove to Bin)) drawn on top of the selected element.
/// The toolbar is arranged above the border at Y=-18, never over the element.
/// The adorner is non-hit-testable (so it never intercepts the layer's mouse
/// handling) except for the resize grip and toolbar buttons.
/// </summary>
public sealed class DragSelectionAdorner : Adorner
{
    /// <summary>
    /// Side of the square grip, which is placed flush with the element's lower-right corner.
    /// </summary>
    private const double GripSize = 14;
    /// <summary>
    /// Upper bound on bracket arm length; smaller elements get shorter arms in OnRender.
    /// </summary>
    private const double BracketLen = 9;
    /// <summary>Height of the top toolbar strip.</summary>
    private const double BarHeight = 16;

    /// <summary>
    /// Holds the thumb first and the toolbar second; VisualChildrenCount and GetVisualChild expose
    /// exactly these, so a child visual must be added here to be rendered and hit-tested.
    /// </summary>
    private readonly VisualCollection _visuals;
    private readonly Thumb _resizeThumb;
    private readonly StackPanel _toolbar;
    private readonly Border _labelBorder;
    private readonly TextBlock _labelBlock;
    private readonly Button _audioBtn;
    private readonly Path _audioIcon;
    private readonly Button _atmoBtn;
    private readonly Path _atmoIcon;
    private readonly Button _minusBtn;
    private readonly Button _plusBtn;
    private readonly Button _eyeBtn;
    private readonly Button _binBtn;

    /// <summary>
    /// Last values given to UpdateVisualState, compared there to skip repeated updates; the
    /// defaults correspond to the constructed state: audio button hidden, atmo button dimmed,
    /// toolbar shown.
    /// </summary>
    private HudSelectionRole _role;
    private bool _hasAudio;
    private bool _atmoOnly;
    private string _labelText = "";
    private bool _audioEnabled = true;
    private bool _showToolbar = true;

    /// <summary>
    /// Drag events are raised straight from the Thumb's DragStarted, DragDelta and DragCompleted;
    /// ResizeDelta carries the Thumb's horizontal and vertical change unchanged.
    /// </summary>
    public event Action? ResizeStarted;
    public event Action<double, double>? ResizeDelta;
    public event Action? ResizeCompleted;
    public event Action? AudioToggled;
    public event Action? AtmoToggled;
    public event Action? OpacityMinusClicked;
    public event Action? OpacityPlusClicked;
    public event Action? EyeClicked;
    public event Action? BinClicked;

    public DragSelectionAdorner(UIElement adornedElement, string labelText = "",
        HudSelectionRole role = HudSelectionRole.Standalone)
        : base(adornedElement)
    {
        // Clipping is turned off because the toolbar is arranged at a negative Y above the element
        // and would otherwise be cut away.
        ClipToBounds = false;
        IsClipEnabled = false;
        _labelText = labelText;
        _role = role;
        _visuals = new VisualCollection(this);

        _resizeThumb = CreateResizeThumb();
        _resizeThumb.DragStarted += (_, _) => ResizeStarted?.Invoke();
        _resizeThumb.DragDelta += (_, e) => ResizeDelta?.Invoke(e.HorizontalChange, e.VerticalChange);
        _resizeThumb.DragCompleted += (_, _) => ResizeCompleted?.Invoke();
        _visuals.Add(_resizeThumb);

        // ----- top toolbar (only above the border, never over the element) -----
        _toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = BarHeight,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        _labelBlock = new TextBlock
        {
            Text = labelText,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 8,
            FontWeight = FontWeights.Bold,
            Foreground = UiBrushes.Green,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _labelBorder = new Border
        {
            Background = BadgeBg,
            BorderBrush = UiBrushes.Green,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(0, 0, 2, 0),
            Height = BarHeight,
            IsHitTestVisible = false,
            Child = _labelBlock,
        };
        // The label sits first in the toolbar and is not hit-testable, so only the buttons react
        // to the mouse.
        _toolbar.Children.Add(_labelBorder);

        var (audioBtn, audioIcon) = CreateIconButton(
            "M 2,6 L 5,6 L 9,2.5 L 9,13.5 L 5,10 L 2,10 Z M 11.5,5.5 C 13,7 13,9 11.5,10.5",
            "Toggle audio warning for this element",
            normalBrush: UiBrushes.Green,
            hoverBrush: UiBrushes.Green);
        _audioBtn = audioBtn;
        _audioIcon = audioIcon;
        // The audio button starts collapsed and is shown only once UpdateVisualState receives
        // hasAudio true.
        _audioBtn.Visibility = Visibility.Collapsed;
        // Marking Click handled stops the routed event from bubbling beyond the button; every
        // toolbar button follows this pattern.
        _audioBtn.Click += (_, e) => { e.Handled = true; AudioToggled?.Invoke(); };
        // CreateIconButton already resets the stroke to green on mouse leave; this handler, added
        // later, runs after it and restores amber while audio is disabled, so leaving the button
        // keeps the disabled colour.
        _audioBtn.MouseLeave += (_, _) => _audioIcon.Stroke = _audioEnabled ? UiBrushes.Green : UiBrushes.Amber;
        _toolbar.Children.Add(_audioBtn);

        var (atmoBtn, atmoIcon) = CreateIconButton(
            "M 2.5,12 A 5.5,5.5 0 0 1 13.5,12 M 1.5,12 L 14.5,12 M 4.2,7.2 A 4.2,4.2 0 0 1 11.8,7.2",
            "SPACE + ATMO (always shown) — click to hide in space (Atmo-only)",
            normalBrush: UiBrushes.Muted,
            hoverBrush: UiBrushes.Cyan);
        _atmoBtn = atmoBtn;
        _atmoIcon = atmoIcon;
        // The initial 0.65 opacity matches the dimmed look UpdateVisualState gives when atmoOnly
        // is false.
        _atmoBtn.Opacity = 0.65;
        _atmoBtn.Click += (_, e) => { e.Handled = true; AtmoToggled?.Invoke(); };
        // Same ordering as the audio button: after the generic reset to muted, cyan is restored
        // while atmo-only is on.
        _atmoBtn.MouseLeave += (_, _) => _atmoIcon.Stroke = _atmoOnly ? UiBrushes.Cyan : UiBrushes.Muted;
        _toolbar.Children.Add(_atmoBtn);

        // Icons of the remaining buttons are discarded because their strokes change only through
        // the hover handlers set up in CreateIconButton.
        var (minusBtn, _) = CreateIconButton(
            "M 3,8 L 13,8",
            "Decrease element opacity (-10%)",
            normalBrush: UiBrushes.Muted,
            hoverBrush: UiBrushes.Green);
        _minusBtn = minusBtn;
        _minusBtn.Click += (_, e) => { e.Handled = true; OpacityMinusClicked?.Invoke(); };
        _toolbar.Children.Add(_minusBtn);

        var (plusBtn, _) = CreateIconButton(
            "M 3,8 L 13,8 M 8,3 L 8,13",
            "Increase element opacity (+10%)",
            normalBrush: UiBrushes.Muted,
            hoverBrush: UiBrushes.Green);
        _plusBtn = plusBtn;
        _plusBtn.Click += (_, e) => { e.Handled = true; OpacityPlusClicked?.Invoke(); };
        _toolbar.Children.Add(_plusBtn);

        // Hide (layer eye) — bin-targeted
        var (eyeBtn, _) = CreateIconButton(
            "M 1.5,8 C 4,3.5 12,3.5 14.5,8 C 12,12.5 4,12.5 1.5,8 Z M 8,6.2 A 1.8,1.8 0 1 0 8,9.8 A 1.8,1.8 0 1 0 8,6.2",
            "Hide element to Bin",
            normalBrush: UiBrushes.Muted,
            hoverBrush: UiBrushes.Amber);
        _eyeBtn = eyeBtn;
        _eyeBtn.Click += (_, e) => { e.Handled = true; EyeClicked?.Invoke(); };
        _toolbar.Children.Add(_eyeBtn);

        var (binBtn, _) = CreateIconButton(
            "M 3,4 L 13,4 M 6,2 L 10,2 M 4.5,4 L 5.2,14 L 10.8,14 L 11.5,4 M 7,6.5 L 7,12 M 9,6.5 L 9,12",
            "Remove element/panel to top-left Bin",
            normalBrush: UiBrushes.Muted,
            hoverBrush: UiBrushes.Red);
        _binBtn = binBtn;
        _binBtn.Click += (_, e) => { e.Handled = true; BinClicked?.Invoke(); };
        _toolbar.Children.Add(_binBtn);

        _visuals.Add(_toolbar);
    }

    public void UpdateVisualState(string labelText, HudSelectionRole role,
        bool hasAudio = false, bool audioEnabled = true, bool atmoOnly = false,
        bool showToolbar = true)
    {
        // The early return needs an ordinal label match and all five other values equal; any
        // difference rewrites every cached field and visual property below.
        if (string.Equals(_labelText, labelText, StringComparison.Ordinal)
         && _role == role
         && _hasAudio == hasAudio
         && _audioEnabled == audioEnabled
         && _atmoOnly == atmoOnly
         && _showToolbar == showToolbar)
            return;

        _labelText = labelText;
        _role = role;
        _hasAudio = hasAudio;
        _audioEnabled = audioEnabled;
        _atmoOnly = atmoOnly;
        _showToolbar = showToolbar;

        // Toolbar visibility follows showToolbar only.
        _toolbar.Visibility = _showToolbar ? Visibility.Visible : Visibility.Collapsed;

        // DetachedChild is the only role drawn cyan; every other role uses green.
        Brush accent = _role == HudSelectionRole.DetachedChild ? UiBrushes.Cyan : UiBrushes.Green;
        _labelBlock.Text = _labelText;
        _labelBlock.Foreground = accent;
        _labelBorder.BorderBrush = accent;

        _audioBtn.Visibility = _hasAudio ? Visibility.Visible : Visibility.Collapsed;
        // While the audio button is hidden its icon stroke and opacity are left as they were; they
        // are set again on the next call that passes hasAudio true.
        if (_hasAudio)
        {
            _audioIcon.Stroke = _audioEnabled ? UiBrushes.Green : UiBrushes.Amber;
            _audioBtn.Opacity = _audioEnabled ? 1.0 : 0.65;
        }

        _atmoIcon.Stroke = _atmoOnly ? UiBrushes.Cyan : UiBrushes.Muted;
        _atmoBtn.Opacity = _atmoOnly ? 1.0 : 0.65;
        _atmoBtn.ToolTip = _atmoOnly ? "ATMO ONLY (ON) // Hidden in space — click to show in space + atmo" : "SPACE + ATMO (ALWAYS SHOWN) — click to hide in space (Atmo-only)";

        // A new label changes the toolbar width, hence re-measure and re-arrange; a role change
        // alters the colours drawn in OnRender, hence InvalidateVisual.
        InvalidateMeasure();
        InvalidateArrange();
        InvalidateVisual();
    }

    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index) => _visuals[index];

    /// <summary>
    /// The adorner shape rectangle (and its bracket accents) is never hit-tested directly, so painting
    /// it never swallows the layer's own mouse handling. The resize Thumb and every toolbar button
    /// remain fully hit-testable.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) => null;

    /// <summary>
    /// Returning null removes the layout clip, so children arranged outside the adorned bounds stay
    /// visible.
    /// </summary>
    protected override Geometry? GetLayoutClip(Size layoutSlotSize) => null;

    /// <summary>
    /// Infinite width lets the toolbar report its natural width for the current label, while its
    /// height is held to the strip.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // Measure the toolbar strip and the grip; clipping is disabled so both can extend
        // beyond the host element without being cut off.
        _toolbar.Measure(new Size(double.PositiveInfinity, BarHeight));
        _resizeThumb.Measure(new Size(GripSize, GripSize));
        return base.MeasureOverride(constraint);
    }

    /// <summary>
    /// Children are placed from the adorned element's RenderSize, not finalSize. For a 200 by 100
    /// element the grip rectangle is (186, 86, 14, 14); Math.Max pins it to 0 for sides under 14.
    /// The 16-pixel toolbar strip at Y = -18 ends at Y = -2, leaving a 2-pixel gap above the
    /// element.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var adorned = AdornedElement;
        double w = adorned.RenderSize.Width;
        double h = adorned.RenderSize.Height;

        // With a side of 1 pixel or less the children are not arranged in this pass.
        if (w > 1 && h > 1)
        {
            _resizeThumb.Arrange(new Rect(Math.Max(0, w - GripSize), Math.Max(0, h - GripSize), GripSize, GripSize));

            // Toolbar at its full measured width, at the left edge and above the border (Y=-18),
            // never over the element.
            _toolbar.Measure(new Size(double.PositiveInfinity, BarHeight));
            // The toolbar is measured again right before DesiredSize is read, so a changed label
            // is reflected in the arranged width.
            var toolbarSize = _toolbar.DesiredSize;
            _toolbar.Arrange(new Rect(0, -18, toolbarSize.Width, BarHeight));
        }

        return finalSize;
    }

    /// <summary>
    /// Everything drawn here lies beneath the child visuals, so the grip and toolbar paint over the
    /// outline.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        Size size = AdornedElement.RenderSize;
        double w = size.Width, h = size.Height;
        if (w <= 1 || h <= 1) return;

        bool detached = _role == HudSelectionRole.DetachedChild;
        Brush fill = detached ? CyanFill : GreenFill;
        Pen outline = detached ? CyanOutline : GreenOutline;
        Pen bracketPen = detached ? CyanBracket : GreenBracket;

        // The half-pixel inset with width and height reduced by 1 keeps the 1-pixel dashed outline
        // on pixel centres and inside the element bounds; Math.Max keeps the rectangle at least 1
        // pixel in size.
        var rect = new Rect(0.5, 0.5, Math.Max(1, w - 1), Math.Max(1, h - 1));
        dc.DrawRectangle(fill, outline, rect);

        // Bracket arms are capped at 35% of the smaller side, e.g. a 20 by 40 element gets 7-pixel
        // arms; below 3 pixels, a side under about 8.6, no brackets are drawn.
        double blen = Math.Min(BracketLen, Math.Min(w * 0.35, h * 0.35));
        if (blen >= 3)
        {
            // Only the top-left, top-right and bottom-left corners get brackets; the bottom-right
            // corner, where the grip is arranged, has none.
            dc.DrawLine(bracketPen, new Point(0, blen), new Point(0, 0));
            dc.DrawLine(bracketPen, new Point(0, 0), new Point(blen, 0));
            dc.DrawLine(bracketPen, new Point(w - blen, 0), new Point(w, 0));
            dc.DrawLine(bracketPen, new Point(w, 0), new Point(w, blen));
            dc.DrawLine(bracketPen, new Point(0, h - blen), new Point(0, h));
            dc.DrawLine(bracketPen, new Point(0, h), new Point(blen, h));
        }
    }

    /// <summary>
    /// Icon path coordinates assume a 16 by 16 canvas, which the Viewbox scales down to 10 by 10
    /// (factor 0.625), so the 1.45 stroke renders at about 0.9 pixels. Buttons are not focusable,
    /// so clicking them does not move keyboard focus.
    /// </summary>
    private static (Button button, Path icon) CreateIconButton(string pathData, string tooltip,
        Brush normalBrush, Brush hoverBrush)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(pathData),
            Stroke = normalBrush,
            StrokeThickness = 1.45,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        var iconCanvas = new Canvas { Width = BarHeight, Height = BarHeight };
        iconCanvas.Children.Add(icon);
        var scaled = new Viewbox { Width = 10, Height = 10, Child = iconCanvas };
        var button = new Button
        {
            Width = BarHeight,
            Height = BarHeight,
            Margin = new Thickness(0, 0, 2, 0),
            Cursor = Cursors.Hand,
            Focusable = false,
            ToolTip = tooltip,
            Content = scaled,
            Template = BuildActionButtonTemplate(hoverBrush),
        };
        // These generic hover handlers are attached before the caller adds its own, so they run
        // first on each event.
        button.MouseEnter += (_, _) => icon.Stroke = hoverBrush;
        button.MouseLeave += (_, _) => icon.Stroke = normalBrush;
        return (button, icon);
    }

    /// <summary>
    /// A fresh template is built per button because the hover brush is fixed into its trigger.
    /// </summary>
    private static ControlTemplate BuildActionButtonTemplate(Brush hoverBrush)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        // The trigger setters address the border by this name, so renaming it here alone stops the
        // hover styling from applying.
        border.Name = "Bd";
        border.SetValue(Border.BackgroundProperty, BadgeBg);
        border.SetValue(Border.BorderBrushProperty, FreezeBrush(0x88, 0x3F, 0x7A, 0x5A));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        // While the mouse is over the button the border takes hoverBrush and the background
        // switches to a second fixed brush; both revert when IsMouseOver turns false.
        var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BorderBrushProperty, hoverBrush, "Bd"));
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, FreezeBrush(0xEE, 0x16, 0x26, 0x1E), "Bd"));
        template.Triggers.Add(trigger);
        return template;
    }

    private static Thumb CreateResizeThumb()
    {
        var thumb = new Thumb
        {
            Width = GripSize,
            Height = GripSize,
            Cursor = Cursors.SizeNWSE,
            ToolTip = "Drag lower-right corner to scale element",
            Focusable = false,
        };
        thumb.Template = BuildThumbTemplate();
        return thumb;
    }

    /// <summary>
    /// The grip's border draws only its top and left edges; inside, three diagonal strokes of
    /// decreasing length toward the lower-right corner each run from the bottom edge to the right
    /// edge of a 12-pixel canvas.
    /// </summary>
    private static ControlTemplate BuildThumbTemplate()
    {
        var template = new ControlTemplate(typeof(Thumb));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0xCC, 0x06, 0x13, 0x0D)));
        border.SetValue(Border.BorderBrushProperty, UiBrushes.Green);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 0, 0));
        var gripCanvas = new FrameworkElementFactory(typeof(Canvas));
        gripCanvas.SetValue(FrameworkElement.WidthProperty, 12.0);
        gripCanvas.SetValue(FrameworkElement.HeightProperty, 12.0);
        gripCanvas.AppendChild(MakeGripLine(3, 10, 10, 3, 1.3));
        gripCanvas.AppendChild(MakeGripLine(6.5, 10, 10, 6.5, 1.3));
        gripCanvas.AppendChild(MakeGripLine(9.2, 10, 10, 9.2, 1.3));
        border.AppendChild(gripCanvas);
        template.VisualTree = border;
        return template;
    }

    private static FrameworkElementFactory MakeGripLine(double x1, double y1, double x2, double y2, double thickness)
    {
        var line = new FrameworkElementFactory(typeof(Line));
        line.SetValue(Line.X1Property, x1);
        line.SetValue(Line.Y1Property, y1);
        line.SetValue(Line.X2Property, x2);
        line.SetValue(Line.Y2Property, y2);
        line.SetValue(Line.StrokeProperty, UiBrushes.Green);
        line.SetValue(Line.StrokeThicknessProperty, thickness);
        line.SetValue(Line.StrokeStartLineCapProperty, PenLineCap.Round);
        line.SetValue(Line.StrokeEndLineCapProperty, PenLineCap.Round);
        return line;
    }

    private static Brush FreezeBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// DashStyle values are multiples of pen thickness, so a 1-pixel outline gets 3.5-pixel dashes
    /// and 2.5-pixel gaps.
    /// </summary>
    private static Pen FreezePen(Brush brush, double thickness, bool dashed)
    {
        var pen = new Pen(brush, thickness);
        if (dashed)
            pen.DashStyle = new DashStyle(new double[] { 3.5, 2.5 }, 0);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Frozen resources shared by every adorner instance; OnRender picks the green or cyan set per
    /// role.
    /// </summary>
    private static readonly Brush GreenFill = FreezeBrush(0x16, 0x6A, 0xF7, 0xA0);
    private static readonly Brush CyanFill = FreezeBrush(0x18, 0x5A, 0xD8, 0xE6);
    private static readonly Brush BadgeBg = FreezeBrush(0xEE, 0x05, 0x0E, 0x0A);
    private static readonly Pen GreenOutline = FreezePen(UiBrushes.Green, 1.0, dashed: true);
    private static readonly Pen GreenBracket = FreezePen(UiBrushes.Green, 2.0, dashed: false);
    private static readonly Pen CyanOutline = FreezePen(UiBrushes.Cyan, 1.0, dashed: true);
    private static readonly Pen CyanBracket = FreezePen(UiBrushes.Cyan, 2.0, dashed: false);
}
