/*
 * Persists per-ship G-force settings, suppressed ship names and learning statistics as one XML
 * document, and reads them back. Load parses the file. If the file is missing or unreadable, Load
 * builds a fresh set, taken from the older JSON settings when the default path is in use, and
 * writes it straight back. Save writes the whole set to a temporary file and then moves it over
 * the real one, keeping the previous file as a .bak copy. The private helpers read every number
 * and flag with a fallback, so a missing or malformed attribute becomes a default value instead of
 * an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using dorvonix.Models;

namespace dorvonix.Services;

public static class GForceProfileStore
{
    /// <summary>
    /// Written into the root element on every save, but Parse never reads it back.
    /// </summary>
    private const string Version = "1";

    public static string FilePath => AppPaths.GForceProfilesFile;

    /// <summary>
    /// Never throws for a missing or bad file: any failure in reading or parsing leaves set null,
    /// and the method falls through to building and saving a fresh set.
    /// </summary>
    public static GForceProfileSet Load(string? path = null)
    {
        var filePath = path ?? FilePath;
        GForceProfileSet? set = null;
        try
        {
            if (File.Exists(filePath)) set = Parse(File.ReadAllText(filePath));
        }
        catch
        {
            // The broken file is copied aside before the fresh set is saved over it, so its
            // contents are not lost.
            TryBackupCorrupt(filePath);
        }
        if (set is not null)
        {
            // Migration runs only for the default path, and only when the XML holds no ships and
            // the global settings compare equal to the defaults with ==. A file that was just
            // created empty can therefore still pick up legacy JSON profiles on a later load.
            if (path is null && set.Ships.Count == 0 && set.Global == GForceSettings.Default)
            {
                var legacy = MigrateFromJson();
                if (legacy.Ships.Count > 0)
                {
                    set.Global = legacy.Global;
                    // Legacy entries overwrite any ship with the same key, and the save is
                    // attempted only if something was actually migrated.
                    foreach (var kv in legacy.Ships) set.Ships[kv.Key] = kv.Value;
                    try { Save(set); } catch { }
                }
            }
            return set;
        }
        // An explicit path never triggers JSON migration; it gets an empty set instead. A failed
        // save is ignored, so the caller still receives the in-memory set.
        var fresh = path is null ? MigrateFromJson() : new GForceProfileSet();
        try { Save(fresh, path); } catch { }
        return fresh;
    }

    /// <summary>
    /// Every call rewrites the whole file, including a fresh UTC "updated" timestamp. The file is
    /// not edited in place.
    /// </summary>
    public static void Save(GForceProfileSet set, string? path = null)
    {
        var filePath = path ?? FilePath;
        var root = new XElement("GForceProfiles",
            new XAttribute("version", Version),
            new XAttribute("updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
        var global = new XElement("Global");
        WriteSettings(global, set.Global);
        root.Add(global);
        var suppressed = new XElement("SuppressedShips");
        // Suppressed names and ships are sorted without regard to case, so the same data always
        // produces the same element order.
        foreach (var ship in set.SuppressedShips.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            suppressed.Add(new XElement("Ship", new XAttribute("class", ship)));
        root.Add(suppressed);
        var ships = new XElement("Ships");
        foreach (var profile in set.Ships.Values.OrderBy(profile => profile.ShipClass, StringComparer.OrdinalIgnoreCase))
        {
            var element = new XElement("Ship",
                new XAttribute("class", profile.ShipClass),
                new XAttribute("display", profile.DisplayName ?? ""),
                new XAttribute("autoLearn", profile.AutoLearn),
                new XAttribute("hasSuggestion", profile.HasSuggestion),
                new XAttribute("lastFlight", profile.LastFlight?.ToString("O", CultureInfo.InvariantCulture) ?? ""));
            var applied = new XElement("Applied");
            WriteSettings(applied, profile.Applied);
            element.Add(applied);
            var suggested = new XElement("Suggested");
            WriteSettings(suggested, profile.Suggested);
            element.Add(suggested);
            var learning = new XElement("Learning",
                new XAttribute("sessions", profile.Learning.Sessions),
                new XAttribute("samples", profile.Learning.Samples),
                new XAttribute("highGSamples", profile.Learning.HighGSamples),
                new XAttribute("maxG", F(profile.Learning.MaxG)),
                new XAttribute("max1s", F(profile.Learning.MaxSustained1s)),
                new XAttribute("max3s", F(profile.Learning.MaxSustained3s)),
                new XAttribute("max5s", F(profile.Learning.MaxSustained5s)),
                new XAttribute("maxDose", F(profile.Learning.MaxDose)),
                new XAttribute("confidence", F(profile.Learning.Confidence)));
            learning.Add(PeakElement("Peaks1s", profile.Learning.SessionPeaks1s));
            learning.Add(PeakElement("Peaks3s", profile.Learning.SessionPeaks3s));
            learning.Add(PeakElement("Peaks5s", profile.Learning.SessionPeaks5s));
            learning.Add(PeakElement("PeaksDose", profile.Learning.SessionPeaksDose));
            var calibrations = new XElement("Calibrations");
            foreach (var calibration in profile.Calibrations)
                calibrations.Add(new XElement("Event",
                    new XAttribute("type", calibration.Type),
                    new XAttribute("g", F(calibration.G)),
                    new XAttribute("seconds", F(calibration.Seconds)),
                    new XAttribute("dose", F(calibration.Dose)),
                    new XAttribute("at", calibration.At.ToString("O", CultureInfo.InvariantCulture))));
            learning.Add(calibrations);
            element.Add(learning);
            ships.Add(element);
        }
        root.Add(ships);
        // Nothing on disk changes until the complete document exists in memory.
        var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var temp = filePath + ".tmp";
        // Saving to a side file first means a failure during the write leaves the existing file
        // untouched.
        document.Save(temp);
        if (File.Exists(filePath))
        {
            // The backup is best effort: if the copy fails, the move still replaces the file.
            try { File.Copy(filePath, filePath + ".bak", true); } catch { }
        }
        // The overwrite flag lets the temporary file replace the existing one in a single move.
        File.Move(temp, filePath, true);
    }

    /// <summary>
    /// XML that is not well formed makes XDocument.Parse throw, and Load catches that. Missing
    /// sections simply leave the defaults of a new set in place.
    /// </summary>
    private static GForceProfileSet Parse(string xml)
    {
        var set = new GForceProfileSet();
        var root = XDocument.Parse(xml).Root;
        if (root is null) return set;
        var global = root.Element("Global");
        // Global must be read before the ships, because a ship with no Applied element inherits
        // set.Global.
        if (global is not null) set.Global = ReadSettings(global);
        var suppressed = root.Element("SuppressedShips");
        if (suppressed is not null)
        foreach (var shipElement in suppressed.Elements("Ship"))
        {
            var name = (string?)shipElement.Attribute("class");
            // Blank or missing class attributes are skipped instead of being stored as empty
            // names.
            if (!string.IsNullOrWhiteSpace(name)) set.SuppressedShips.Add(name);
        }
        var ships = root.Element("Ships");
        if (ships is null) return set;
        foreach (var element in ships.Elements("Ship"))
        {
            var shipClass = (string?)element.Attribute("class");
            // A ship without a class name cannot be keyed, so it is dropped.
            if (string.IsNullOrWhiteSpace(shipClass)) continue;
            var profile = new GForceProfile
            {
                ShipClass = shipClass,
                DisplayName = (string?)element.Attribute("display") ?? shipClass,
                AutoLearn = Bool(element.Attribute("autoLearn"), true),
                HasSuggestion = Bool(element.Attribute("hasSuggestion"), false),
                LastFlight = Date(element.Attribute("lastFlight"))
            };
            var applied = element.Element("Applied");
            profile.Applied = applied is null ? set.Global : ReadSettings(applied);
            var suggested = element.Element("Suggested");
            // A missing Suggested element falls back to whatever Applied resolved to, which may
            // itself be the global settings.
            profile.Suggested = suggested is null ? profile.Applied : ReadSettings(suggested);
            var learning = element.Element("Learning");
            if (learning is not null)
            {
                profile.Learning.Sessions = Int(learning.Attribute("sessions"), 0);
                profile.Learning.Samples = Long(learning.Attribute("samples"), 0);
                profile.Learning.HighGSamples = Int(learning.Attribute("highGSamples"), 0);
                profile.Learning.MaxG = Double(learning.Attribute("maxG"), 0);
                profile.Learning.MaxSustained1s = Double(learning.Attribute("max1s"), 0);
                profile.Learning.MaxSustained3s = Double(learning.Attribute("max3s"), 0);
                profile.Learning.MaxSustained5s = Double(learning.Attribute("max5s"), 0);
                profile.Learning.MaxDose = Double(learning.Attribute("maxDose"), 0);
                profile.Learning.Confidence = Double(learning.Attribute("confidence"), 0);
                ReadPeaks(learning.Element("Peaks1s"), profile.Learning.SessionPeaks1s);
                ReadPeaks(learning.Element("Peaks3s"), profile.Learning.SessionPeaks3s);
                ReadPeaks(learning.Element("Peaks5s"), profile.Learning.SessionPeaks5s);
                ReadPeaks(learning.Element("PeaksDose"), profile.Learning.SessionPeaksDose);
                var calibrations = learning.Element("Calibrations");
                if (calibrations is not null)
                    foreach (var item in calibrations.Elements("Event"))
                        if (Enum.TryParse<GForceCalibrationType>((string?)item.Attribute("type") ?? "", true, out var type))
                            profile.Calibrations.Add(new GForceCalibrationEvent
                            {
                                Type = type,
                                G = Double(item.Attribute("g"), 0),
                                Seconds = Double(item.Attribute("seconds"), 0),
                                Dose = Double(item.Attribute("dose"), 0),
                                At = Date(item.Attribute("at")) ?? DateTime.UtcNow
                            });
            }
            // If two Ship elements share a class, the later one replaces the earlier.
            set.Ships[shipClass] = profile;
        }
        return set;
    }

    /// <summary>
    /// Converts the pair returned by SettingsStore into profiles. Each legacy entry becomes both
    /// the applied and the suggested settings, uses its key as the display name, and has
    /// auto-learning on.
    /// </summary>
    private static GForceProfileSet MigrateFromJson()
    {
        var (global, ships) = SettingsStore.LoadGForceSettings();
        var set = new GForceProfileSet { Global = global };
        foreach (var kv in ships)
            set.Ships[kv.Key] = new GForceProfile
            {
                ShipClass = kv.Key,
                DisplayName = kv.Key,
                Applied = kv.Value,
                Suggested = kv.Value,
                AutoLearn = true
            };
        return set;
    }

    private static XElement PeakElement(string name, IEnumerable<double> values)
    {
        var element = new XElement(name);
        foreach (var value in values)
            element.Add(new XElement("Peak", new XAttribute("value", F(value))));
        return element;
    }

    /// <summary>
    /// Appends to the target list without clearing it first. Missing, unparseable, zero and
    /// negative values all fail the value &gt; 0 test, so they never enter the peak lists.
    /// </summary>
    private static void ReadPeaks(XElement? element, List<double> target)
    {
        if (element is null) return;
        foreach (var item in element.Elements("Peak"))
        {
            var value = Double(item.Attribute("value"), 0);
            if (value > 0) target.Add(value);
        }
    }

    /// <summary>
    /// The attribute names here must match the ones ReadSettings looks up; a renamed attribute
    /// would silently fall back to its default on the next load.
    /// </summary>
    private static void WriteSettings(XElement element, GForceSettings settings)
    {
        element.Add(new XAttribute("cautionG", F(settings.CautionG)),
            new XAttribute("cautionSeconds", F(settings.CautionSeconds)),
            new XAttribute("warningG", F(settings.WarningG)),
            new XAttribute("warningSeconds", F(settings.WarningSeconds)),
            new XAttribute("criticalG", F(settings.CriticalG)),
            new XAttribute("criticalSeconds", F(settings.CriticalSeconds)),
            new XAttribute("useDose", settings.UseDose),
            new XAttribute("baselineG", F(settings.BaselineG)),
            new XAttribute("doseCaution", F(settings.DoseCaution)),
            new XAttribute("doseWarning", F(settings.DoseWarning)),
            new XAttribute("doseCritical", F(settings.DoseCritical)),
            new XAttribute("recovery", F(settings.RecoveryPerSecond)),
            new XAttribute("useGSafe", settings.UseGSafe),
            new XAttribute("gSafeBonus", F(settings.GSafeBonusG)));
    }

    /// <summary>
    /// Each field falls back separately, so a file missing only "recovery" keeps every other stored
    /// value and takes the default recovery rate.
    /// </summary>
    private static GForceSettings ReadSettings(XElement element)
    {
        var defaults = GForceSettings.Default;
        return new GForceSettings
        {
            CautionG = Double(element.Attribute("cautionG"), defaults.CautionG),
            CautionSeconds = Double(element.Attribute("cautionSeconds"), defaults.CautionSeconds),
            WarningG = Double(element.Attribute("warningG"), defaults.WarningG),
            WarningSeconds = Double(element.Attribute("warningSeconds"), defaults.WarningSeconds),
            CriticalG = Double(element.Attribute("criticalG"), defaults.CriticalG),
            CriticalSeconds = Double(element.Attribute("criticalSeconds"), defaults.CriticalSeconds),
            UseDose = Bool(element.Attribute("useDose"), defaults.UseDose),
            BaselineG = Double(element.Attribute("baselineG"), defaults.BaselineG),
            DoseCaution = Double(element.Attribute("doseCaution"), defaults.DoseCaution),
            DoseWarning = Double(element.Attribute("doseWarning"), defaults.DoseWarning),
            DoseCritical = Double(element.Attribute("doseCritical"), defaults.DoseCritical),
            RecoveryPerSecond = Double(element.Attribute("recovery"), defaults.RecoveryPerSecond),
            UseGSafe = Bool(element.Attribute("useGSafe"), defaults.UseGSafe),
            GSafeBonusG = Double(element.Attribute("gSafeBonus"), defaults.GSafeBonusG)
        };
    }

    /// <summary>
    /// The copy overwrites any earlier .corrupt file, and its failures are swallowed so that Load
    /// can continue.
    /// </summary>
    private static void TryBackupCorrupt(string filePath)
    {
        try { if (File.Exists(filePath)) File.Copy(filePath, filePath + ".corrupt", true); } catch { }
    }

    /// <summary>
    /// Round-trip format with the invariant culture, so a value such as 0.1 reads back as exactly
    /// the same double on any locale.
    /// </summary>
    private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static double Double(XAttribute? attribute, double fallback = 0)
        => attribute is not null && double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Goes through the double parser, so fractions are cut toward zero and huge values are
    /// clamped: "3.9" gives 3, and "1e20" gives int.MaxValue.
    /// </summary>
    private static int Int(XAttribute? attribute, int fallback = 0)
        => (int)Math.Clamp(Double(attribute, fallback), int.MinValue, int.MaxValue);

    private static long Long(XAttribute? attribute, long fallback = 0)
        => (long)Math.Clamp(Double(attribute, fallback), long.MinValue, long.MaxValue);

    /// <summary>
    /// bool.TryParse ignores case, so the lowercase "true"/"false" written by XAttribute read back
    /// correctly. Anything else yields the fallback.
    /// </summary>
    private static bool Bool(XAttribute? attribute, bool fallback)
        => attribute is not null && bool.TryParse(attribute.Value, out var value) ? value : fallback;

    /// <summary>
    /// RoundtripKind keeps the UTC marker from the "O" format, so a saved UTC time loads as UTC.
    /// Empty or invalid text yields null.
    /// </summary>
    private static DateTime? Date(XAttribute? attribute)
        => attribute is not null && !string.IsNullOrWhiteSpace(attribute.Value) &&
           DateTime.TryParse(attribute.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value : null;
}
