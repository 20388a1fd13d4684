/*
 * Resolves where the app reads and writes its data files, under a dorvonix folder inside the
 * user's local application data folder. DataDirectory is shared static state that points either at
 * that root or at a profiles/<name> subfolder, and UseDefault or UseProfile switch it. The
 * per-profile file paths are rebuilt from DataDirectory on every read, so switching takes effect
 * for all of them at once. The two cache files always stay in the default root. UseProfile checks
 * the name, creates the folder and seeds it with copies of any default files the profile lacks.
 */
using System;
using System.IO;

namespace dorvonix.Services;

/// <summary>
/// Centralised data paths. Everything user data–related lives under
/// %LocalAppData%\dorvonix.
/// </summary>
public static class AppPaths
{
    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string DefaultDataDirectory { get; } =
        Path.Combine(LocalAppData, "dorvonix");

    /// <summary>
    /// Starts at the default root; only UseDefault and UseProfile change it.
    /// </summary>
    public static string DataDirectory { get; private set; } = DefaultDataDirectory;
    public static string? ProfileName { get; private set; }
    public static bool HasProfile => !string.IsNullOrWhiteSpace(ProfileName);

    /// <summary>
    /// Computed on each access rather than stored, so these paths follow whatever DataDirectory is
    /// current.
    /// </summary>
    public static string SettingsFile =>
        Path.Combine(DataDirectory, "settings.json");

    public static string PlatoonCommsFile =>
        Path.Combine(DataDirectory, "platoon-comms.json");

    public static string OverlayLayoutFile =>
        Path.Combine(DataDirectory, "overlay-layout.json");

    public static string GForceProfilesFile =>
        Path.Combine(DataDirectory, "gforce-profiles.xml");

    // QT drive catalogue is shared profile-wide; always in the default root.
    public static string QtDrivesCacheFile =>
        Path.Combine(DefaultDataDirectory, "qt-drives-cache.json");

    /// <summary>
    /// Like the QT drive cache, this is pinned to the default root whatever profile is active.
    /// </summary>
    public static string LocationDirectoryCacheFile =>
        Path.Combine(DefaultDataDirectory, "starmap-locations-cache.json");

    public static void UseDefault()
    {
        DataDirectory = DefaultDataDirectory;
        ProfileName = null;
    }

    /// <summary>
    /// Switches to a named profile directory. Empty/whitespace = default dir.
    /// Seeds a newly created profile from the default settings. Returns
    /// false and an error message on an invalid name or IO failure.
    /// </summary>
    public static bool UseProfile(string? raw, out string error)
    {
        // Null, empty or whitespace-only input means "no profile" and counts as success.
        if (string.IsNullOrWhiteSpace(raw))
        {
            UseDefault();
            error = "";
            return true;
        }

        string name = raw.Trim();
        // The limit applies after trimming, so "  abc  " counts as 3 characters.
        if (name.Length > 32)
        {
            error = "Profile name is too long (max 32 characters).";
            return false;
        }

        foreach (char c in name)
        {
            // char.IsLetterOrDigit accepts Unicode letters and digits, not just ASCII; spaces,
            // dots and path separators are rejected, so the name always forms one folder name
            // under profiles.
            if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_'))
            {
                error = "Profile name may only contain letters, digits, - and _.";
                return false;
            }
        }

        try
        {
            ProfileName = name;
            // Example: input "  Pilot_1 " becomes <LocalAppData>\dorvonix\profiles\Pilot_1.
            DataDirectory = Path.Combine(DefaultDataDirectory, "profiles", name);
            Directory.CreateDirectory(DataDirectory);
            SeedFromDefault();
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = $"Could not create profile folder: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Copies the four per-profile files from the default root only where the profile has none yet,
    /// so existing profile files are never overwritten; a failed copy is logged and the remaining
    /// files are still tried.
    /// </summary>
    private static void SeedFromDefault()
    {
        // Case-insensitive, so switching to a directory that equals the default root copies
        // nothing onto itself.
        if (string.Equals(DataDirectory, DefaultDataDirectory, StringComparison.OrdinalIgnoreCase))
            return;
        if (!Directory.Exists(DefaultDataDirectory)) return;

        foreach (string file in new[]
        {
            "settings.json", "platoon-comms.json",
            "overlay-layout.json", "gforce-profiles.xml"
        })
        {
            string src = Path.Combine(DefaultDataDirectory, file);
            string dst = Path.Combine(DataDirectory, file);
            if (File.Exists(src) && !File.Exists(dst))
            {
                try { File.Copy(src, dst); }
                catch (Exception ex) { App.Log("PROFILE SEED", ex); }
            }
        }
    }
}
