using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace dorvonix.Converters;

/// <summary>
/// Builds the 24×28 shield face for the HUD. Values: CmShdFrontPct, CmShdBackPct, CmQuadLocked,
/// ShdHasDamage, CmShieldState, ZedHoneycomb, CmEffectsActive. The face is always filled; the rim
/// is stroked clockwise from the top centre for the weaker face's percent. With effects off the
/// rim is drawn whole. The other values are shown by other elements.
/// </summary>
public sealed class ShieldPathConverter : IMultiValueConverter
{
    private static readonly Point[] Outline =
    [
        new(12, 2), new(22, 2), new(22, 13), new(17, 21), new(12, 26),
        new(7, 21), new(2, 13), new(2, 2), new(12, 2)
    ];

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        double? front = Percent(At(values, 0));
        double? back = Percent(At(values, 1));
        bool effects = At(values, 6) is not false;

        double? weaker = front is null ? back : back is null ? front : Math.Min(front.Value, back.Value);
        double fraction = effects ? (weaker ?? 0) / 100 : 1;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(Outline[0], isFilled: true, isClosed: false);
            ctx.PolyLineTo(Outline[1..], isStroked: false, isSmoothJoin: false);

            if (fraction > 0)
                DrawRim(ctx, fraction);
        }
        geometry.Freeze();
        return geometry;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// A number from 0 to 100, or null for a missing or non-numeric value.
    /// </summary>
    internal static double? Percent(object? value) => value switch
    {
        double d when double.IsFinite(d) => Math.Clamp(d, 0, 100),
        float f when float.IsFinite(f) => Math.Clamp(f, 0, 100),
        int i => Math.Clamp(i, 0, 100),
        _ => null
    };

    internal static object? At(object[]? values, int index) =>
        values != null && index < values.Length && values[index] != DependencyProperty.UnsetValue
            ? values[index]
            : null;

    private static void DrawRim(StreamGeometryContext ctx, double fraction)
    {
        bool whole = fraction >= 1;
        ctx.BeginFigure(Outline[0], isFilled: false, isClosed: whole);

        double total = 0;
        for (int i = 1; i < Outline.Length; i++)
            total += (Outline[i] - Outline[i - 1]).Length;

        double left = total * Math.Min(fraction, 1);
        for (int i = 1; i < Outline.Length && left > 0; i++)
        {
            Vector edge = Outline[i] - Outline[i - 1];
            double length = edge.Length;
            Point end = left >= length ? Outline[i] : Outline[i - 1] + edge * (left / length);
            ctx.LineTo(end, isStroked: true, isSmoothJoin: true);
            left -= length;
        }
    }
}
