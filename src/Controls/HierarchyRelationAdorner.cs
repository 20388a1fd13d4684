/*
 * Adorner that outlines its adorned element's whole area with a faint tinted rectangle and can
 * place a small tag label above it. The constructor derives every brush and the pen once from the
 * accent colour, applying fixed alphas, and freezes them. OnRender sizes both the rectangle and
 * the tag from the adorned element's current RenderSize. Hit testing is turned off both through
 * IsHitTestVisible and through an overridden HitTestCore that returns null. As a result, clicks
 * reach the content underneath.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace dorvonix.Controls
{
    /// <summary>
    /// Draws a low-contrast relationship rectangle around a setting's whole cluster
    /// with its tag placed just above the cluster's right or left edge.
    /// </summary>
    public sealed class HierarchyRelationAdorner : Adorner
    {
        private static readonly Typeface TagTypeface = new(
            new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        /// <summary>
        /// Nearly opaque dark backdrop for the tag, so the text stays readable over whatever lies
        /// above the element.
        /// </summary>
        private static readonly Brush TagBg = FreezeBrush(220, 5, 12, 9);

        private readonly Brush _accent;
        private readonly Pen _pen;
        private readonly Brush _fill;
        private readonly string _tag;
        private readonly bool _tagRight;

        public HierarchyRelationAdorner(UIElement adornedElement, Brush accent, string tag, bool dashed,
            bool tagRight = true)
            : base(adornedElement)
        {
            IsHitTestVisible = false;
            _accent = accent;
            _tag = tag;
            _tagRight = tagRight;
            // A non-solid accent falls back to a fixed colour. The fill uses alpha 14 (about 5%)
            // and the outline alpha 176, both from the same RGB.
            Color c = accent is SolidColorBrush sb ? sb.Color : Color.FromRgb(0xFF, 0xB4, 0x4C);
            _fill = FreezeBrush(14, c.R, c.G, c.B);
            var pen = new Pen(FreezeBrush(176, c.R, c.G, c.B), 1.1);
            if (dashed)
            {
                // WPF dash lengths are multiples of the pen thickness, so this is about 4.4 on and
                // 3.3 off at 1.1 thickness.
                pen.DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0);
            }
            pen.Freeze();
            _pen = pen;
        }

        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
        {
            return null;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = AdornedElement.RenderSize.Width;
            double h = AdornedElement.RenderSize.Height;
            if (w <= 2 || h <= 2)
            {
                return;
            }
            // The half-unit inset with the size reduced by 1 keeps the rectangle inside the
            // element's bounds.
            dc.DrawRectangle(_fill, _pen, new Rect(0.5, 0.5, w - 1, h - 1));
            if (string.IsNullOrWhiteSpace(_tag))
            {
                return;
            }
            // Pixels-per-dip lets FormattedText lay out the glyphs at the monitor's actual DPI.
            double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            const double fontSize = 7.2;
            var text = new FormattedText(_tag, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                TagTypeface, fontSize, _accent, ppd);
            double padX = 4, padY = 1.5;
            double boxW = text.Width + padX * 2;
            double boxH = text.Height + padY * 2;
            // A right-aligned tag wider than the element is pinned at x = 0 rather than pushed to
            // a negative position.
            double boxX = _tagRight ? Math.Max(0, w - boxW) : 0;
            double boxY = -boxH - 1.5; // sit just above the adorned element
            dc.DrawRectangle(TagBg, _pen, new Rect(boxX, boxY, boxW, boxH));
            // The text is offset by the padding, so it sits inside the outlined tag box.
            dc.DrawText(text, new Point(boxX + padX, boxY + padY));
        }

        private static Brush FreezeBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
