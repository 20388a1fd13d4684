using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace dorvonix.Services;

/// <summary>
/// Turns on the game's local telemetry server: three lines in the channel's user.cfg (server on,
/// telemetry on, port) and the Windows user environment variable GRPC_CLIENT_SERVER_ENABLED.
/// </summary>
public static class GameSetupService
{
    private const string EnabledKey = "g_grpcClientServerEnabled";
    private const string TelemetryKey = "g_grpcTelemetryEnabled";
    private const string PortKey = "g_grpcClientServerPort";
    private const string EnvironmentName = "GRPC_CLIENT_SERVER_ENABLED";

    public static CfgInspection Inspect(InstallInfo install)
    {
        bool envEnabled = string.Equals(
            Environment.GetEnvironmentVariable(EnvironmentName, EnvironmentVariableTarget.User),
            "true", StringComparison.OrdinalIgnoreCase);
        string path = install.UserCfgPath;
        if (!File.Exists(path))
            return new CfgInspection(false, false, false, null, envEnabled);

        Dictionary<string, string> values;
        try
        {
            values = ReadValues(File.ReadAllLines(path));
        }
        catch (Exception ex)
        {
            // An unreadable file counts as present but not set up.
            App.Log("SETUP READ CFG", ex);
            return new CfgInspection(true, false, false, null, envEnabled);
        }

        int? port = values.TryGetValue(PortKey, out string? text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            && parsed is > 0 and <= 65535
                ? parsed
                : null;
        return new CfgInspection(true, IsOn(values, EnabledKey), IsOn(values, TelemetryKey), port, envEnabled);
    }

    /// <summary>
    /// Sets the three telemetry lines in user.cfg, replacing earlier values of those keys and
    /// keeping every other line; creates the file when missing. Throws
    /// UnauthorizedAccessException when the game folder is write-protected.
    /// </summary>
    public static void PatchConfig(string cfgPath, int port, out string line)
    {
        bool existed = File.Exists(cfgPath);
        var lines = existed ? File.ReadAllLines(cfgPath).ToList() : new List<string>();
        var wanted = new (string Key, string Value)[]
        {
            (EnabledKey, "1"),
            (TelemetryKey, "1"),
            (PortKey, port.ToString(CultureInfo.InvariantCulture)),
        };

        foreach (var (key, value) in wanted)
        {
            string text = key + " = " + value;
            int index = lines.FindIndex(l => string.Equals(KeyOf(l), key, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                lines.Add(text);
                continue;
            }
            lines[index] = text;
            // Later repeats of the key would override the new value, so they are dropped.
            for (int i = lines.Count - 1; i > index; i--)
            {
                if (string.Equals(KeyOf(lines[i]), key, StringComparison.OrdinalIgnoreCase))
                    lines.RemoveAt(i);
            }
        }

        File.WriteAllText(cfgPath, string.Join("\r\n", lines) + "\r\n");
        line = (existed ? "user.cfg updated: " : "user.cfg created: ") + cfgPath + $" (telemetry on, port {port})";
    }

    /// <summary>
    /// Runs this program again with administrator rights (UAC) in its --write-user-cfg helper
    /// mode and waits for the result file it writes ("OK …" or "ERROR …").
    /// </summary>
    public static bool TryPatchElevated(string cfgPath, int port, out string message)
    {
        string? exe = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(exe))
        {
            message = "Elevation is only available on Windows.";
            return false;
        }

        string resultFile = Path.Combine(Path.GetTempPath(), "dorvonix-user-cfg-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            var start = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" };
            start.ArgumentList.Add("--write-user-cfg");
            start.ArgumentList.Add(cfgPath);
            start.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add(resultFile);
            using var process = Process.Start(start);
            if (process is null || !process.WaitForExit(TimeSpan.FromSeconds(60)))
            {
                message = "The elevated helper did not finish.";
                return false;
            }

            string result = File.Exists(resultFile) ? File.ReadAllText(resultFile).Trim() : "";
            if (result.StartsWith("OK ", StringComparison.Ordinal))
            {
                message = result[3..];
                return true;
            }
            message = result.StartsWith("ERROR ", StringComparison.Ordinal)
                ? "USER.CFG ERROR: " + result[6..]
                : "The elevated helper wrote no result.";
            return false;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user declined the UAC prompt.
            message = "Administrator access was declined; user.cfg was not changed.";
            return false;
        }
        catch (Exception ex)
        {
            App.Log("SETUP ELEVATE", ex);
            message = "USER.CFG ERROR: " + ex.Message;
            return false;
        }
        finally
        {
            try { File.Delete(resultFile); } catch { }
        }
    }

    /// <summary>
    /// Sets GRPC_CLIENT_SERVER_ENABLED=true for the current Windows user (HKCU\Environment);
    /// programs started afterwards, such as a restarted RSI Launcher, see it.
    /// </summary>
    public static bool EnableEnvironment()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            Environment.SetEnvironmentVariable(EnvironmentName, "true", EnvironmentVariableTarget.User);
            return true;
        }
        catch (Exception ex)
        {
            App.Log("SETUP ENVIRONMENT", ex);
            return false;
        }
    }

    /// <summary>
    /// user.cfg lines read "key = value"; blank lines and comments (; -- //) have no key.
    /// </summary>
    private static string? KeyOf(string line)
    {
        string text = line.Trim();
        if (text.Length == 0 || text.StartsWith(';') || text.StartsWith("--") || text.StartsWith("//"))
            return null;
        int end = text.IndexOfAny(['=', ' ', '\t']);
        return end < 0 ? text : text[..end];
    }

    private static Dictionary<string, string> ReadValues(IEnumerable<string> lines)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines)
        {
            string? key = KeyOf(line);
            if (key is null)
                continue;
            // The last occurrence wins, as the game reads the file top to bottom.
            values[key] = line.Trim()[key.Length..].Trim().TrimStart('=').Trim();
        }
        return values;
    }

    private static bool IsOn(Dictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out string? value)
            && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
    }
}
