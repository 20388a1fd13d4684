using System.Net;
using System.Net.Sockets;
using dorvonix.Services;
using LicenceServerStandIn;
using Xunit;

namespace SelreBex.Tests;

public sealed class LicenceTests : IDisposable
{
    private readonly LicenceStandIn _server = new();
    private readonly string _profile = "lic-" + Guid.NewGuid().ToString("N")[..12];

    public LicenceTests()
    {
        Assert.True(AppPaths.UseProfile(_profile, out _));
    }

    public void Dispose()
    {
        _server.Dispose();
        string dir = AppPaths.DataDirectory;
        AppPaths.UseDefault();
        Directory.Delete(dir, true);
    }

    private static void WriteSettings(string serverUrl, string? savedKey = null)
    {
        File.WriteAllText(AppPaths.SettingsFile, System.Text.Json.JsonSerializer.Serialize(
            new { LicenseServerUrl = serverUrl, LicenseKey = savedKey }));
    }

    [Fact]
    public async Task SavedKey_IsRefusedByTheServer()
    {
        WriteSettings(_server.BaseUrl, "SAVED-KEY-1");

        var result = await BetaLicenseService.VerifySavedAsync();

        Assert.False(result.Allowed);
        Assert.Contains("INVALID", result.Message);
        Assert.Equal("SAVED-KEY-1", BetaLicenseService.LoadSavedKey());
        Assert.True(BetaLicenseService.IsLocalHostDisabledForCurrentLicense());
    }

    [Fact]
    public async Task EnteredKey_IsRefusedAndNotSaved()
    {
        WriteSettings(_server.BaseUrl);

        var result = await BetaLicenseService.ValidateEnteredKeyAsync("  NEW-KEY-2 ");

        Assert.False(result.Allowed);
        Assert.Contains("INVALID", result.Message);
        Assert.Null(BetaLicenseService.LoadSavedKey());
        Assert.False((await BetaLicenseService.VerifySavedAsync()).Allowed);
    }

    [Fact]
    public async Task UnreachableServer_Refuses()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        WriteSettings($"http://127.0.0.1:{closedPort}/", "SAVED-KEY-3");

        var result = await BetaLicenseService.VerifySavedAsync();

        Assert.False(result.Allowed);
        Assert.Contains("CANNOT", result.Message);
    }

    [Fact]
    public async Task PlainHttpToARemoteHost_IsRefusedWithoutAsking()
    {
        WriteSettings("http://licensing.example/", "SAVED-KEY-4");

        var result = await BetaLicenseService.VerifySavedAsync();

        Assert.False(result.Allowed);
        Assert.Contains("INVALID", result.Message);
    }
}
