/*
 * Checks that the licence gate refuses access in three cases, each against its own server URL. A
 * saved key refused by a local LicenceStandIn server yields INVALID. An entered key refused the
 * same way is never written to settings. An unreachable server yields a CANNOT message. Each test
 * writes the settings file the gate reads its saved key from.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using dorvonix.Services;
using LicenceServerStandIn;
using Xunit;

namespace dorvonix.Tests;

/// <summary>
/// The licence gate reads its saved key through SettingsStore, so its tests are part of the one
/// class that uses AppPaths and the stores. Each test points the gate at its own server.
/// </summary>
public sealed partial class StoresTests
{
    /// <summary>
    /// Server is static, so this URL applies to every later call until another test replaces it. A
    /// null key serializes as a null LicenseKey, which the tests treat as "nothing saved".
    /// </summary>
    private static void LicenceSettings(string serverUrl, string? savedKey = null)
    {
        BetaLicenseService.Server = new Uri(serverUrl);
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(new { LicenseKey = savedKey }));
    }

    [Fact]
    public async Task Licence_SavedKeyIsRefusedByTheServer()
    {
        FreshProfile("licence-saved");
        using var server = new LicenceStandIn();
        LicenceSettings(server.BaseUrl, "SAVED-KEY-1");

        var result = await BetaLicenseService.VerifySavedAsync();

        Assert.False(result.Allowed);
        Assert.Contains("INVALID", result.Message);
        // A refused saved key stays on disk, and the local host feature is flagged off for that
        // licence.
        Assert.Equal("SAVED-KEY-1", BetaLicenseService.LoadSavedKey());
        Assert.True(BetaLicenseService.IsLocalHostDisabledForCurrentLicense());
    }

    [Fact]
    public async Task Licence_EnteredKeyIsRefusedAndNotSaved()
    {
        FreshProfile("licence-entered");
        using var server = new LicenceStandIn();
        LicenceSettings(server.BaseUrl);

        var result = await BetaLicenseService.ValidateEnteredKeyAsync("  NEW-KEY-2 ");

        Assert.False(result.Allowed);
        Assert.Contains("INVALID", result.Message);
        // The padded key was refused, so nothing was written to settings.
        Assert.Null(BetaLicenseService.LoadSavedKey());
        Assert.False((await BetaLicenseService.VerifySavedAsync()).Allowed);
    }

    [Fact]
    public async Task Licence_UnreachableServerRefuses()
    {
        FreshProfile("licence-down");
        // Binding to port 0 and stopping at once yields a local port with nothing listening, so
        // the request is refused straight away instead of timing out.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        LicenceSettings($"http://127.0.0.1:{closedPort}/", "SAVED-KEY-3");

        var result = await BetaLicenseService.VerifySavedAsync();

        Assert.False(result.Allowed);
        Assert.Contains("CANNOT", result.Message);
    }
}
