/*
 * Reads clipboard text, matches a "Coordinates: x: y: z:" pattern and parses the three numbers
 * with the invariant culture. It then resolves a zone name, taken from a Zone or Container field
 * or else the caller's fallback, through StarmapCatalog to a starmap node. A successful read
 * records the trimmed text and its time, so identical text is rejected for five minutes. Any
 * failed step or exception returns false with a null reading.
 */
using System.Text.RegularExpressions;
using System.Windows;
using dorvonix.Models;

namespace dorvonix.Services;

/// <summary>
/// A location parsed from Show Location clipboard text and resolved to a starmap node.
/// </summary>
public sealed record ShowLocationReading(
    string ZoneName,
    string ResolvedNodeId,
    double X,
    double Y,
    double Z,
    string ShortCoordLabel);

/// <summary>
/// Reads the clipboard on request and parses the coordinate text written by Show Location.
/// </summary>
public sealed partial class ShowLocationBeaconService
{
    /// <summary>
    /// MinValue means the first matching text is never blocked by the time window.
    /// </summary>
    private DateTimeOffset _lastAcceptedUtc = DateTimeOffset.MinValue;
    private string? _lastSignature;

    /// <summary>
    /// Attempts to read the current clipboard text; the same text is ignored again for five minutes.
    /// </summary>
    public bool TryPollClipboard(string? fallbackLocation, out ShowLocationReading? reading)
    {
        reading = null;
        try
        {
            if (!Clipboard.ContainsText()) return false;
            var text = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(text) || text.Length > 400) return false;
            var match = ShowLocationRegex().Match(text);
            if (!match.Success) return false;
            var now = DateTimeOffset.UtcNow;
            var signature = text.Trim();
            // Only identical trimmed text within five minutes is skipped; different text is
            // accepted at once.
            if (string.Equals(signature, _lastSignature, StringComparison.Ordinal) && now - _lastAcceptedUtc < TimeSpan.FromMinutes(5)) return false;
            if (!double.TryParse(match.Groups["x"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ||
                !double.TryParse(match.Groups["y"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y) ||
                !double.TryParse(match.Groups["z"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z)) return false;
            var zoneMatch = ZoneRegex().Match(text);
            var zoneName = zoneMatch.Success ? zoneMatch.Groups["zone"].Value.Trim() : fallbackLocation ?? "";
            // If the parsed zone does not resolve, the fallback is tried; an unresolved reading
            // returns false before the dedup state is updated.
            var resolution = StarmapCatalog.Resolve(zoneName) ?? StarmapCatalog.Resolve(fallbackLocation);
            if (resolution is null) return false;
            _lastSignature = signature;
            _lastAcceptedUtc = now;
            // Coordinates are shown in thousands with one decimal and z is left out, e.g. x=12345,
            // y=-6789 gives "XYZ 12.3,-6.8".
            var shortCoord = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"XYZ {x / 1000d:0.0},{y / 1000d:0.0}");
            // Caps the label at 24 characters.
            if (shortCoord.Length > 24) shortCoord = shortCoord[..24];
            reading = new ShowLocationReading(resolution.Node.Name, resolution.Node.Id, x, y, z, shortCoord);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Each number is an optional minus sign, digits and an optional decimal part.
    /// </summary>
    [GeneratedRegex(@"Coordinates:\s*x:(?<x>-?\d+(?:\.\d+)?)\s+y:(?<y>-?\d+(?:\.\d+)?)\s+z:(?<z>-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ShowLocationRegex();

    /// <summary>
    /// The zone value ends at a line break, comma or semicolon.
    /// </summary>
    [GeneratedRegex(@"(?:Zone|Container)\s*[:=]\s*(?<zone>[^\r\n,;]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ZoneRegex();
}
