using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace dorvonix.Services;

/// <summary>
/// Beta licence gate. Every start checks the saved key with the licensing server
/// (https://licensing.example/); a key is saved only
/// after the server has accepted it, and a server that cannot be reached refuses.
/// </summary>
public static class BetaLicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The licensing server. No setting changes it; only the tests point it at the licence stand-in.
    /// </summary>
    internal static Uri Server { get; set; } = new("https://licensing.example/");

    /// <summary>
    /// The server's answer for the key accepted in this run; null until one is accepted.
    /// </summary>
    private static volatile LicenseAnswer? _current;

    public static async Task<LicenseCheckResult> VerifySavedAsync()
    {
        string? key = LoadSavedKey();
        if (key is null)
            return new LicenseCheckResult(false, "ENTER YOUR LICENSE KEY TO LAUNCH.");
        return await CheckAsync(key).ConfigureAwait(false);
    }

    public static string? LoadSavedKey() => SettingsStore.LoadLicenseKey();

    public static async Task<LicenseCheckResult> ValidateEnteredKeyAsync(string key)
    {
        key = key.Trim();
        var result = await CheckAsync(key).ConfigureAwait(false);
        if (result.Allowed)
            SettingsStore.SaveLicenseKey(key);
        return result;
    }

    /// <summary>
    /// Licences can exclude hosting a local relay; without an accepted licence it stays hidden.
    /// </summary>
    public static bool IsLocalHostDisabledForCurrentLicense() => _current?.LocalHostDisabled ?? true;

    private static async Task<LicenseCheckResult> CheckAsync(string key)
    {
        _current = null;
        string host = Server.Host.ToUpperInvariant();
        LicenseAnswer? answer;
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(Server, "v1/license/verify"), new { key })
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new LicenseCheckResult(false, $"LICENSE CHECK FAILED // {host} ANSWERED HTTP {(int)response.StatusCode}.");
            answer = await response.Content.ReadFromJsonAsync<LicenseAnswer>().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            App.Log("LICENSE SERVER", ex);
            return new LicenseCheckResult(false, $"CANNOT REACH {host} // CHECK YOUR CONNECTION AND RETRY.");
        }
        catch (JsonException ex)
        {
            App.Log("LICENSE SERVER", ex);
            return new LicenseCheckResult(false, $"LICENSE CHECK FAILED // {host} SENT AN UNREADABLE ANSWER.");
        }

        if (answer is { Valid: true })
        {
            _current = answer;
            return new LicenseCheckResult(true, "LICENSE VERIFIED.");
        }
        return string.Equals(answer?.Status, "expired", StringComparison.OrdinalIgnoreCase)
            ? new LicenseCheckResult(false, "LICENSE EXPIRED // ENTER A NEW KEY.")
            : new LicenseCheckResult(false, "LICENSE KEY INVALID // CHECK THE KEY AND RETRY.");
    }

    /// <summary>
    /// The server's JSON answer to POST v1/license/verify {"key": "…"}:
    /// {"valid": bool, "status": "active" | "expired" | "invalid", "localHostDisabled": bool}.
    /// </summary>
    private sealed class LicenseAnswer
    {
        public bool Valid { get; set; }
        public string? Status { get; set; }
        public bool LocalHostDisabled { get; set; }
    }
}
