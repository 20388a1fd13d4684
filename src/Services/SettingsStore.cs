/*
 * Keeps the application's user preferences in one indented JSON document at AppPaths.SettingsFile,
 * with a Load and Save method for each setting or group of settings. Every call reads the whole
 * file into a private SettingsData. Every save reads it again, changes one field or group, and
 * writes the whole document back, so nothing but a lock object is held in memory between calls.
 * Loaders replace or drop non-finite numbers, out-of-range values and blank keys, and fall back to
 * a per-setting default when a value is missing. Savers apply the same rules before writing, and
 * several write null or leave out neutral values so the file holds only non-default entries.
 * LoadAudioSettings also upgrades the stored disabled-audio list through numbered steps and writes
 * the result back.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using dorvonix.Models;

namespace dorvonix.Services;

public static class SettingsStore
{
    /// <summary>
    /// Returned by LoadUpdateFeedUrl whenever the stored URL is missing, empty or whitespace.
    /// </summary>
    public const string DefaultUpdateFeedUrl = "https://updates.example/tactical-link/";

    /// <summary>
    /// Shared by Load and Save so that reads and writes within this process never touch the file at
    /// the same moment.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Only writing uses these options, to indent the output; reading uses the serializer's
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Evaluated on every access, so the path comes from AppPaths each time rather than being
    /// cached here.
    /// </summary>
    private static string FilePath => AppPaths.SettingsFile;

    public static string? LoadGamePath()
    {
        var path = Load().GamePath;
        // File.Exists is false for a directory or a deleted file, so a stored path that no longer
        // points at a file reads as null, the same as never having been set.
        return path is { Length: > 0 } && File.Exists(path) ? path : null;
    }

    public static void SaveGamePath(string path)
    {
        var settings = Load();
        settings.GamePath = path;
        Save(settings);
    }

    public static string LoadUpdateFeedUrl()
    {
        var url = Load().UpdateFeedUrl?.Trim();
        // Trimming happens before the blank check, so "   " falls back to the default just as null
        // does.
        return string.IsNullOrWhiteSpace(url) ? DefaultUpdateFeedUrl : url;
    }

    public static void SaveUpdateFeedUrl(string url)
    {
        var settings = Load();
        // A null argument is stored as an empty string, which LoadUpdateFeedUrl turns back into
        // the default URL.
        settings.UpdateFeedUrl = (url ?? "").Trim();
        Save(settings);
    }

    public static string? LoadLicenseKey()
    {
        var key = Load().LicenseKey?.Trim();
        // Blank or whitespace keys read as null, so callers see no key rather than an empty one.
        return string.IsNullOrWhiteSpace(key) ? null : key;
    }

    public static void SaveLicenseKey(string key)
    {
        var settings = Load();
        settings.LicenseKey = (key ?? "").Trim();
        Save(settings);
    }

    public static double LoadFlightHudBackgroundOpacity()
    {
        var value = Load().FlightHudBackgroundOpacity ?? 0.0;
        // NaN or infinity reads as 0, and finite values are clamped, e.g. 1.4 becomes 1.0 and -0.2
        // becomes 0.0.
        return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
    }

    public static void SaveFlightHudBackgroundOpacity(double value)
    {
        var settings = Load();
        // The value is clamped before writing, so the file never holds an opacity outside 0 to 1.
        settings.FlightHudBackgroundOpacity = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
        Save(settings);
    }

    public static double LoadFlightHudLineOpacity()
    {
        return ClampLineOpacity(Load().FlightHudLineOpacity ?? 0.0);
    }

    public static void SaveFlightHudLineOpacity(double value)
    {
        var settings = Load();
        settings.FlightHudLineOpacity = ClampLineOpacity(value);
        Save(settings);
    }

    /// <summary>
    /// Shared by both line-opacity loaders and savers. It applies the same rule the background
    /// opacity methods write out inline.
    /// </summary>
    private static double ClampLineOpacity(double value)
    {
        return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
    }

    public static double LoadCommsHudBackgroundOpacity()
    {
        var settings = Load();
        // The comms HUD inherits the flight HUD value until it has one of its own, e.g. comms
        // unset and flight 0.6 gives 0.6. After SaveCommsHudBackgroundOpacity runs, the two
        // settings are independent.
        var value = settings.CommsHudBackgroundOpacity ?? settings.FlightHudBackgroundOpacity ?? 0.0;
        return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
    }

    public static void SaveCommsHudBackgroundOpacity(double value)
    {
        var settings = Load();
        settings.CommsHudBackgroundOpacity = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
        Save(settings);
    }

    public static double LoadCommsHudLineOpacity()
    {
        var settings = Load();
        // Same fallback chain as the comms background: the comms value, then the flight value,
        // then 0.
        return ClampLineOpacity(settings.CommsHudLineOpacity ?? settings.FlightHudLineOpacity ?? 0.0);
    }

    public static void SaveCommsHudLineOpacity(double value)
    {
        var settings = Load();
        settings.CommsHudLineOpacity = ClampLineOpacity(value);
        Save(settings);
    }

    public static bool LoadCommsHudAutoHideInMenus()
    {
        return Load().CommsHudAutoHideInMenus ?? false;
    }

    public static void SaveCommsHudAutoHideInMenus(bool value)
    {
        var settings = Load();
        settings.CommsHudAutoHideInMenus = value;
        Save(settings);
    }

    public static double LoadCommsHudCombatHoldSeconds()
    {
        var value = Load().CommsHudCombatHoldSeconds ?? 5.0;
        // Unlike the opacities, a non-finite value falls back to the 5-second default rather than
        // the bottom of the range. Finite values clamp to 1..120, so 0.2 becomes 1.0 and 300
        // becomes 120.
        return double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 5.0;
    }

    public static void SaveCommsHudCombatHoldSeconds(double value)
    {
        var settings = Load();
        settings.CommsHudCombatHoldSeconds = double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 5.0;
        Save(settings);
    }

    public static double LoadCommsHudCombatFadeSeconds()
    {
        var value = Load().CommsHudCombatFadeSeconds ?? 20.0;
        // Default and fallback are 20 seconds, with the same 1..120 range as the combat hold time.
        return double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 20.0;
    }

    public static void SaveCommsHudCombatFadeSeconds(double value)
    {
        var settings = Load();
        settings.CommsHudCombatFadeSeconds = double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 20.0;
        Save(settings);
    }

    public static int LoadCommsHudCombatMaxItems()
    {
        // Integer clamp with a default of 6, so a stored 0 reads as 1 and 50 reads as 12.
        return Math.Clamp(Load().CommsHudCombatMaxItems ?? 6, 1, 12);
    }

    public static void SaveCommsHudCombatMaxItems(int value)
    {
        var settings = Load();
        settings.CommsHudCombatMaxItems = Math.Clamp(value, 1, 12);
        Save(settings);
    }

    public static double LoadCommsHudQtHoldSeconds()
    {
        var value = Load().CommsHudQtHoldSeconds ?? 12.0;
        // Default and non-finite fallback are 12 seconds, range 1..120.
        return double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 12.0;
    }

    public static void SaveCommsHudQtHoldSeconds(double value)
    {
        var settings = Load();
        settings.CommsHudQtHoldSeconds = double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 12.0;
        Save(settings);
    }

    public static double LoadCommsHudQtFadeSeconds()
    {
        var value = Load().CommsHudQtFadeSeconds ?? 8.0;
        // Default and non-finite fallback are 8 seconds, range 1..120.
        return double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 8.0;
    }

    public static void SaveCommsHudQtFadeSeconds(double value)
    {
        var settings = Load();
        settings.CommsHudQtFadeSeconds = double.IsFinite(value) ? Math.Clamp(value, 1.0, 120.0) : 8.0;
        Save(settings);
    }

    public static int LoadCommsHudQtMaxItems()
    {
        // Same 1..12 range and default of 6 as the combat limit.
        return Math.Clamp(Load().CommsHudQtMaxItems ?? 6, 1, 12);
    }

    public static void SaveCommsHudQtMaxItems(int value)
    {
        var settings = Load();
        settings.CommsHudQtMaxItems = Math.Clamp(value, 1, 12);
        Save(settings);
    }

    public static bool LoadCommsHudShowTeammateCombatToasts()
    {
        // Unset means shown; only an explicit false turns these toasts off.
        return Load().CommsHudShowTeammateCombatToasts ?? true;
    }

    public static void SaveCommsHudShowTeammateCombatToasts(bool value)
    {
        var settings = Load();
        settings.CommsHudShowTeammateCombatToasts = value;
        Save(settings);
    }

    public static bool LoadCommsHudShowTeammateQtToasts()
    {
        // Unset means shown, as with the combat toasts.
        return Load().CommsHudShowTeammateQtToasts ?? true;
    }

    public static void SaveCommsHudShowTeammateQtToasts(bool value)
    {
        var settings = Load();
        settings.CommsHudShowTeammateQtToasts = value;
        Save(settings);
    }

    public static HashSet<string> LoadFlightHudHiddenElements()
    {
        var keys = Load().FlightHudHiddenElements;
        if (keys is null)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Blank entries are skipped and the rest are trimmed. The set ignores case, so "Speed" and
        // " speed" collapse into one entry.
        return new HashSet<string>(keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()), StringComparer.OrdinalIgnoreCase);
    }

    public static void SaveFlightHudHiddenElements(IEnumerable<string> hiddenKeys)
    {
        var settings = Load();
        // Entries are de-duplicated ignoring case and sorted, so the same set of keys is always
        // written in the same order whatever the caller passed.
        settings.FlightHudHiddenElements = hiddenKeys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Save(settings);
    }

    public static Dictionary<string, (double X, double Y)> LoadFlightHudElementOffsets()
    {
        var result = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
        var map = Load().FlightHudElementOffsets;
        if (map is null)
        {
            return result;
        }
        foreach (var (key, offset) in map)
        {
            if (string.IsNullOrWhiteSpace(key) || offset is null) continue;
            if (!double.IsFinite(offset.X) || !double.IsFinite(offset.Y)) continue;
            // An offset below 0.1 on both axes counts as no offset and is left out; a missing key
            // therefore means (0,0). For example (0.05, -0.08) is dropped, while (0.05, 3) is
            // kept.
            if (Math.Abs(offset.X) < 0.1 && Math.Abs(offset.Y) < 0.1) continue;
            // Keys are trimmed here, so two stored keys that differ only by spaces or case end up
            // as one entry, and the later one overwrites the earlier.
            result[key.Trim()] = (offset.X, offset.Y);
        }
        return result;
    }

    public static void SaveFlightHudElementOffsets(IReadOnlyDictionary<string, (double X, double Y)> offsets)
    {
        var settings = Load();
        var map = new Dictionary<string, HudElementOffset>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, coord) in offsets)
        {
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(coord.X) || !double.IsFinite(coord.Y)) continue;
            // The same near-zero rule as the loader, applied before writing so that resetting an
            // element removes its entry.
            if (Math.Abs(coord.X) < 0.1 && Math.Abs(coord.Y) < 0.1) continue;
            map[key.Trim()] = new HudElementOffset
            {
                X = Math.Round(coord.X, 2),
                Y = Math.Round(coord.Y, 2),
            };
        }
        // An empty map is stored as null rather than {}, and LoadFlightHudElementOffsets reads
        // null back as an empty dictionary.
        settings.FlightHudElementOffsets = map.Count > 0 ? map : null;
        Save(settings);
    }

    /// <summary>
    /// Anchors reuse HudElementOffset for storage but follow different rules: each axis is clamped
    /// to -0.25..1.25 and (0,0) is kept rather than dropped.
    /// </summary>
    public static Dictionary<string, (double X, double Y)> LoadFlightHudElementAnchors()
    {
        var result = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
        var map = Load().FlightHudElementAnchors;
        if (map is null)
        {
            return result;
        }

        foreach (var (key, anchor) in map)
        {
            if (string.IsNullOrWhiteSpace(key) || anchor is null) continue;
            if (!double.IsFinite(anchor.X) || !double.IsFinite(anchor.Y)) continue;
            // Clamping on load as well as save covers values edited into the file by hand, e.g. X
            // = 2 reads as 1.25.
            result[key.Trim()] = (
                Math.Clamp(anchor.X, -0.25, 1.25),
                Math.Clamp(anchor.Y, -0.25, 1.25));
        }

        return result;
    }

    public static void SaveFlightHudElementAnchors(IReadOnlyDictionary<string, (double X, double Y)> anchors)
    {
        var settings = Load();
        var map = new Dictionary<string, HudElementOffset>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, coord) in anchors)
        {
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(coord.X) || !double.IsFinite(coord.Y)) continue;
            map[key.Trim()] = new HudElementOffset
            {
                X = Math.Round(Math.Clamp(coord.X, -0.25, 1.25), 4),
                Y = Math.Round(Math.Clamp(coord.Y, -0.25, 1.25), 4),
            };
        }
        settings.FlightHudElementAnchors = map.Count > 0 ? map : null;
        Save(settings);
    }

    public static Dictionary<string, double> LoadFlightHudElementScales()
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var map = Load().FlightHudElementScales;
        if (map is null)
        {
            return result;
        }

        foreach (var (key, scale) in map)
        {
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(scale)) continue;
            // Scales are limited to 0.5..2.5, e.g. a stored 3.0 reads as 2.5.
            var clamped = Math.Clamp(scale, 0.5, 2.5);
            // A scale within 0.01 of 1.0 counts as unscaled and is left out, e.g. 1.005 and 0.995
            // both disappear, so callers treat a missing key as 1.0.
            if (Math.Abs(clamped - 1.0) < 0.01) continue;
            result[key.Trim()] = clamped;
        }

        return result;
    }

    public static void SaveFlightHudElementScales(IReadOnlyDictionary<string, double> scales)
    {
        var settings = Load();
        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, scale) in scales)
        {
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(scale)) continue;
            var clamped = Math.Clamp(scale, 0.5, 2.5);
            if (Math.Abs(clamped - 1.0) < 0.01) continue;
            // Filtering uses the unrounded value and only the kept value is rounded to three
            // decimals.
            map[key.Trim()] = Math.Round(clamped, 3);
        }
        settings.FlightHudElementScales = map.Count > 0 ? map : null;
        Save(settings);
    }

    public static Dictionary<string, double> LoadFlightHudElementOpacities()
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var map = Load().FlightHudElementOpacities;
        if (map is null)
        {
            return result;
        }

        foreach (var (key, opacity) in map)
        {
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(opacity)) continue;
            // The lower bound is 0.15, so even a stored 0 keeps an element partly visible (0 reads
            // as 0.15).
            var clamped = Math.Clamp(opacity, 0.15, 1.0);
            // As with scales, values within 0.01 of full opacity are treated as the default and
            // omitted.
            if (Math.Abs(clamped - 1.0) < 0.01) continue;
            result[key.Trim()] = clamped;
        }

        return result;
    }

    public static void SaveFlightHudElementOpacities(IReadOnlyDictionary<string, double> opacities)
    {
        var settings = Load();
        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, opacity) in opacities)
        {
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(opacity)) continue;
            var clamped = Math.Clamp(opacity, 0.15, 1.0);
            if (Math.Abs(clamped - 1.0) < 0.01) continue;
            map[key.Trim()] = Math.Round(clamped, 2);
        }
        settings.FlightHudElementOpacities = map.Count > 0 ? map : null;
        Save(settings);
    }

    public static Dictionary<string, bool> LoadFlightHudElementAtmoOnly()
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var map = Load().FlightHudElementAtmoOnly;
        if (map is null)
        {
            return result;
        }

        foreach (var (key, atmoOnly) in map)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // Both true and false entries are kept; only blank keys are skipped. No numeric checks
            // are needed for a bool.
            result[key.Trim()] = atmoOnly;
        }

        return result;
    }

    public static void SaveFlightHudElementAtmoOnly(IReadOnlyDictionary<string, bool> atmoOnlyMap)
    {
        var settings = Load();
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, atmoOnly) in atmoOnlyMap)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            map[key.Trim()] = atmoOnly;
        }

        // An empty map is written as null, the same convention as the other per-element maps.
        settings.FlightHudElementAtmoOnly = map.Count > 0 ? map : null;
        Save(settings);
    }

    public static bool LoadFlightHudHideAtmoInSpace()
    {
        // Defaults to true when the file has never stored this flag.
        return Load().FlightHudHideAtmoInSpace ?? true;
    }

    public static void SaveFlightHudHideAtmoInSpace(bool value)
    {
        var settings = Load();
        settings.FlightHudHideAtmoInSpace = value;
        Save(settings);
    }

    public static bool LoadFlightHudEssentialsPreset()
    {
        return Load().FlightHudEssentialsPreset ?? false;
    }

    public static void SaveFlightHudEssentialsPreset(bool value)
    {
        var settings = Load();
        settings.FlightHudEssentialsPreset = value;
        Save(settings);
    }

    public static bool LoadFlightHudAutoHideInMenus()
    {
        return Load().FlightHudAutoHideInMenus ?? false;
    }

    public static void SaveFlightHudAutoHideInMenus(bool value)
    {
        var settings = Load();
        settings.FlightHudAutoHideInMenus = value;
        Save(settings);
    }

    public static bool LoadSetupGuideShown()
    {
        return Load().SetupGuideShown ?? false;
    }

    public static void SaveSetupGuideShown(bool value)
    {
        var settings = Load();
        settings.SetupGuideShown = value;
        Save(settings);
    }

    public static (double X, double Y) LoadFlightHudOverlayOffset()
    {
        var settings = Load();
        var x = settings.FlightHudOverlayOffsetX ?? 0.0;
        var y = settings.FlightHudOverlayOffsetY ?? 0.0;
        // Non-finite stored values read as 0 on each axis independently.
        return (double.IsFinite(x) ? x : 0.0, double.IsFinite(y) ? y : 0.0);
    }

    public static void SaveFlightHudOverlayOffset(double x, double y)
    {
        var settings = Load();
        // An axis whose offset is below 0.1 in size, or not finite, is stored as null, which loads
        // as 0. For example (0.05, 12.3456) is stored as X null, Y 12.35.
        settings.FlightHudOverlayOffsetX = double.IsFinite(x) && Math.Abs(x) >= 0.1 ? Math.Round(x, 2) : null;
        settings.FlightHudOverlayOffsetY = double.IsFinite(y) && Math.Abs(y) >= 0.1 ? Math.Round(y, 2) : null;
        Save(settings);
    }

    public static (string Hold, string Up, string Down, string Left, string Right) LoadHudMoveKeys()
    {
        var settings = Load();
        // Each binding falls back to its own default name. Load and save share the same fallbacks,
        // so a blank entry can never persist.
        return (
            NormalizeKeyText(settings.HudMoveHoldKey, "ALTGR"),
            NormalizeKeyText(settings.HudMoveUpKey, "UP"),
            NormalizeKeyText(settings.HudMoveDownKey, "DOWN"),
            NormalizeKeyText(settings.HudMoveLeftKey, "LEFT"),
            NormalizeKeyText(settings.HudMoveRightKey, "RIGHT"));
    }

    public static void SaveHudMoveKeys(string hold, string up, string down, string left, string right)
    {
        var settings = Load();
        settings.HudMoveHoldKey = NormalizeKeyText(hold, "ALTGR");
        settings.HudMoveUpKey = NormalizeKeyText(up, "UP");
        settings.HudMoveDownKey = NormalizeKeyText(down, "DOWN");
        settings.HudMoveLeftKey = NormalizeKeyText(left, "LEFT");
        settings.HudMoveRightKey = NormalizeKeyText(right, "RIGHT");
        Save(settings);
    }

    private static string NormalizeKeyText(string? value, string fallback)
    {
        // Blank input yields the fallback; anything else is trimmed and upper-cased with invariant
        // culture, so " pgup " becomes "PGUP".
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
    }

    public static (HashSet<string> Disabled, bool Muted) LoadAudioSettings()
    {
        var settings = Load();

        // Set by any step that runs, so the file is rewritten only when a step actually changed
        // something and calls in the steady state stay read-only.
        var changed = false;
        // v1=base muted rules, v2=muted high-pressure additions, v3=all rules off by default.
        if ((settings.AudioVersion ?? 0) < 1)
        {
            settings.DisabledAudio ??= [];
            foreach (var id in OverlayValueCatalog.All.SelectMany(value => value.AudioRuleIds))
            {
                // The case-insensitive Contains stops an id already present in another case from
                // being added twice.
                if (!settings.DisabledAudio.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    settings.DisabledAudio.Add(id);
                }
            }
            settings.AudioVersion = 1;
            changed = true;
        }

        if ((settings.AudioVersion ?? 0) < 2)
        {
            settings.DisabledAudio ??= [];
            // This step adds just these two ids on top of whatever step 1 disabled.
            foreach (var id in new[] { "hydrogen-fuel-low", "incoming-damage" })
            {
                if (!settings.DisabledAudio.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    settings.DisabledAudio.Add(id);
                }
            }
            settings.AudioVersion = 2;
            changed = true;
        }

        if ((settings.AudioVersion ?? 0) < 3)
        {
            settings.DisabledAudio ??= [];
            // This step disables every id AudioAlertService reports. On a new file the list
            // therefore ends up holding every rule id plus the ids named in the other steps.
            foreach (var id in AudioAlertService.AllRuleIds)
            {
                if (!settings.DisabledAudio.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    settings.DisabledAudio.Add(id);
                }
            }
            settings.AudioVersion = 3;
            changed = true;
        }

        // Step 4 adds two more ids. Like the others it only adds ids, so earlier entries and ids
        // the user disabled are kept.
        if ((settings.AudioVersion ?? 0) < 4)
        {
            settings.DisabledAudio ??= [];
            foreach (var id in new[] { "annunciator-missiles", "countermeasures-low" })
            {
                if (!settings.DisabledAudio.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    settings.DisabledAudio.Add(id);
                }
            }

            settings.AudioVersion = 4;
            changed = true;
        }

        // The set is built from the migrated list before saving, so callers see the upgraded state
        // even if the write does not reach disk.
        var disabled = new HashSet<string>(settings.DisabledAudio ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        if (changed)
        {
            // If Load flagged a read failure, Save does nothing, and the same steps run again on
            // the next call.
            Save(settings);
        }

        return (disabled, settings.Muted ?? false);
    }

    public static void SaveAudioSettings(IEnumerable<string> disabled, bool muted)
    {
        var settings = Load();
        // AudioVersion is left as stored. If this runs on a file where LoadAudioSettings has not
        // yet raised it to 4, the next LoadAudioSettings reruns the steps and disables the rules
        // again, so LoadAudioSettings must run first for these choices to last.
        settings.DisabledAudio = disabled.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        settings.Muted = muted;
        Save(settings);
    }

    public static (GForceSettings Default, Dictionary<string, GForceSettings> ByShip) LoadGForceSettings()
    {
        var settings = Load();
        var byShip = new Dictionary<string, GForceSettings>(StringComparer.OrdinalIgnoreCase);
        if (settings.GForceByShip is not null)
        {
            foreach (var (model, value) in settings.GForceByShip)
            {
                // Entries with a blank model name or a null value are skipped. Keys are not
                // trimmed here, unlike the HUD element maps.
                if (!string.IsNullOrWhiteSpace(model) && value is not null)
                {
                    byShip[model] = value;
                }
            }
        }

        // A missing default block falls back to GForceSettings.Default.
        return (settings.GForce ?? GForceSettings.Default, byShip);
    }

    public static void SaveGForceSettings(GForceSettings defaultSettings, IReadOnlyDictionary<string, GForceSettings> byShip)
    {
        var settings = Load();
        settings.GForce = defaultSettings;
        // The copy ignores case, so the caller's keys must already be distinct ignoring case.
        // Otherwise ToDictionary throws before anything is written.
        settings.GForceByShip = byShip.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        Save(settings);
    }

    public static (bool IsAuto, double ManualScale) LoadUiScaleSettings()
    {
        var settings = Load();
        // Any mode other than "Manual", ignoring case, including a missing value, reads as
        // automatic scaling.
        var isAuto = !string.Equals(settings.UiScaleMode, "Manual", StringComparison.OrdinalIgnoreCase);
        var manual = settings.ManualUiScale ?? 1.0;
        if (!double.IsFinite(manual))
        {
            manual = 1.0;
        }

        // 5% snap
        manual = Math.Round(Math.Clamp(manual, 0.85, 1.65) * 20.0) / 20.0;
        return (isAuto, manual);
    }

    public static void SaveUiScaleSettings(bool isAuto, double manualScale)
    {
        var settings = Load();
        // Only these two exact strings are ever written, and the loader compares against "Manual".
        settings.UiScaleMode = isAuto ? "Auto" : "Manual";
        // 5% snap
        settings.ManualUiScale = double.IsFinite(manualScale)
            ? Math.Round(Math.Clamp(manualScale, 0.85, 1.65) * 20.0) / 20.0
            : 1.0;
        Save(settings);
    }

    public static bool LoadStarmapFleetShipView()
    {
        // Defaults to false when the file has never stored this flag.
        return Load().StarmapFleetShipView ?? false;
    }

    public static void SaveStarmapFleetShipView(bool isShipView)
    {
        var settings = Load();
        settings.StarmapFleetShipView = isShipView;
        Save(settings);
    }

    /// <summary>
    /// Any failure to read or parse the file returns all-default settings, so a corrupt file acts
    /// like a missing one. A file that can't be read at the moment (say, another process holds it)
    /// also reads as defaults, but those are never written back over it. Every public setter
    /// reloads the file first, so values written by other setters are kept.
    /// </summary>
    private static SettingsData Load()
    {
        // The lock covers only this read. Callers copy the returned object and change it outside
        // the lock.
        lock (Sync)
        {
            try
            {
                // A missing file gives a fresh SettingsData, which Save may then write as the
                // first version of the file.
                if (!File.Exists(FilePath))
                {
                    return new SettingsData();
                }

                // A JSON document that is just "null" deserializes to null and is replaced with
                // defaults.
                return JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath)) ?? new SettingsData();
            }
            catch (IOException)
            {
                return new SettingsData { LoadFailed = true };
            }
            catch
            {
                return new SettingsData();
            }
        }
    }

    private static void Save(SettingsData settings)
    {
        // LoadFailed is set only by Load's IOException branch. Returning here drops the caller's
        // change as well as the defaults.
        if (settings.LoadFailed)
        {
            return;
        }

        lock (Sync)
        {
            try
            {
                // Creates the settings folder on first save. Nothing happens if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Every property is nullable so that a property missing from the JSON, for instance in a file
    /// written before it existed, reads as null and each loader applies its own default.
    /// </summary>
    private sealed class SettingsData
    {
        public string? GamePath { get; set; }
        public List<string>? DisabledAudio { get; set; }
        public bool? Muted { get; set; }
        public int? AudioVersion { get; set; }
        public string? UpdateFeedUrl { get; set; }
        public string? LicenseKey { get; set; }
        public double? FlightHudBackgroundOpacity { get; set; }
        public double? FlightHudLineOpacity { get; set; }
        public List<string>? FlightHudHiddenElements { get; set; }
        public Dictionary<string, HudElementOffset>? FlightHudElementOffsets { get; set; }
        public Dictionary<string, HudElementOffset>? FlightHudElementAnchors { get; set; }
        public Dictionary<string, double>? FlightHudElementScales { get; set; }
        public Dictionary<string, double>? FlightHudElementOpacities { get; set; }
        public Dictionary<string, bool>? FlightHudElementAtmoOnly { get; set; }
        public double? FlightHudOverlayOffsetX { get; set; }
        public double? FlightHudOverlayOffsetY { get; set; }
        public string? HudMoveHoldKey { get; set; }
        public string? HudMoveUpKey { get; set; }
        public string? HudMoveDownKey { get; set; }
        public string? HudMoveLeftKey { get; set; }
        public string? HudMoveRightKey { get; set; }
        public bool? FlightHudHideAtmoInSpace { get; set; }
        public bool? FlightHudEssentialsPreset { get; set; }
        public bool? FlightHudAutoHideInMenus { get; set; }
        public double? CommsHudBackgroundOpacity { get; set; }
        public double? CommsHudLineOpacity { get; set; }
        public bool? CommsHudAutoHideInMenus { get; set; }
        public double? CommsHudCombatHoldSeconds { get; set; }
        public double? CommsHudCombatFadeSeconds { get; set; }
        public int? CommsHudCombatMaxItems { get; set; }
        public double? CommsHudQtHoldSeconds { get; set; }
        public double? CommsHudQtFadeSeconds { get; set; }
        public int? CommsHudQtMaxItems { get; set; }
        public bool? CommsHudShowTeammateCombatToasts { get; set; }
        public bool? CommsHudShowTeammateQtToasts { get; set; }
        public string? UiScaleMode { get; set; }
        public double? ManualUiScale { get; set; }
        public bool? StarmapFleetShipView { get; set; }
        public bool? SetupGuideShown { get; set; }
        /// <summary>
        /// Not public, so the serializer's default options leave it out of the JSON. It only
        /// carries Load's failure to Save within one call.
        /// </summary>
        internal bool LoadFailed { get; set; }
        public GForceSettings? GForce { get; set; }
        public Dictionary<string, GForceSettings>? GForceByShip { get; set; }
    }

    /// <summary>
    /// A plain pair of numbers used to store both the offset map and the anchor map.
    /// </summary>
    public sealed class HudElementOffset
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
