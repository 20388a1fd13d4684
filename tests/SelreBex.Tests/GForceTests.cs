/*
 * Tests the G-force monitor and the per-ship settings service by feeding telemetry snapshots on a
 * private clock. Next moves _now forward and stamps each snapshot with it. Hold sends a run of 0.1
 * s frames and returns the last assessment. A monitor keeps its timers across Hold calls within
 * one test, so later assertions count the seconds built up by earlier calls. The settings tests
 * write their profile XML to a per-instance temp folder. Most of them check persistence by
 * building a new service on the same path.
 */
using dorvonix.Calculations;
using dorvonix.Models;
using dorvonix.Services;
using Xunit;

namespace dorvonix.Tests;

public sealed class GForceTests : IDisposable
{
    /// <summary>
    /// A fixed UTC start makes every ReceivedAt, and so every gap the monitor measures, the same on
    /// each run.
    /// </summary>
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty folder and no profile
    /// leaks between tests; Dispose removes the folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selrebex-gforce-").FullName;
    private string ProfilePath => Path.Combine(_dir, "gforce-profiles.xml");
    /// <summary>
    /// The monitor measures elapsed time from the gaps between ReceivedAt values, so advancing this
    /// clock is what makes G "sustained".
    /// </summary>
    private DateTime _now = T0;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private TelemetrySnapshot Next(double g, double dt = 0.1, bool? gSafe = null, bool? gSafeDisabledByBoost = null)
    {
        // The clock moves before the snapshot is built, so the first snapshot is already dt after
        // T0.
        _now = _now.AddSeconds(dt);
        return new TelemetrySnapshot
        {
            ReceivedAt = _now, ShipClass = "AEGS_Gladius", GCurrent = g, GSafe = gSafe, GSafeDisabledByBoost = gSafeDisabledByBoost,
        };
    }

    /// <summary>
    /// Frame count is Math.Round(seconds / 0.1), always at the default 0.1 s step: 2.5 s gives 25
    /// frames and 0.7 s gives 7. With zero frames it returns GForceAssessment.Empty.
    /// </summary>
    private GForceAssessment Hold(GForceMonitor monitor, GForceSettings settings, double g, double seconds, bool? gSafe = null, bool? boost = null)
    {
        GForceAssessment last = GForceAssessment.Empty;
        for (int i = 0; i < Math.Round(seconds / 0.1); i++)
            last = monitor.Update(Next(g, gSafe: gSafe, gSafeDisabledByBoost: boost), settings);
        return last;
    }

    [Fact]
    public void Monitor_EscalatesWithSustainedGAndDropsWhenGFalls()
    {
        // Dose and the G-safe bonus are turned off, so only time spent above each fixed threshold
        // can raise the level.
        var settings = GForceSettings.Default with { UseDose = false, UseGSafe = false };
        var monitor = new GForceMonitor();

        Assert.Equal(GForceLevel.None, Hold(monitor, settings, 9, 2.5).Level);       // caution needs 3 s
        // The caution counter carries over from the previous call, so 2.5 s plus 0.7 s passes the
        // 3 s mark.
        Assert.Equal(GForceLevel.Caution, Hold(monitor, settings, 9, 0.7).Level);
        // Raising G to 11 keeps caution while a warning timer starts; 0.5 s is short of its 1 s.
        Assert.Equal(GForceLevel.Caution, Hold(monitor, settings, 11, 0.5).Level);   // warning needs 1 s
        Assert.Equal(GForceLevel.Warning, Hold(monitor, settings, 11, 0.7).Level);
        Assert.Equal(GForceLevel.Critical, Hold(monitor, settings, 12.5, 1.0).Level);
        // A single frame below every threshold drops the level and zeroes the caution counter at
        // once, with no hysteresis.
        var after = monitor.Update(Next(5), settings);
        Assert.Equal(GForceLevel.None, after.Level);
        Assert.Equal(0, after.CautionSeconds);
    }

    [Fact]
    public void Monitor_CapsAFrameGapAtHalfASecond()
    {
        var settings = GForceSettings.Default with { UseDose = false };
        var monitor = new GForceMonitor();
        monitor.Update(Next(9), settings);

        // A 10 s stall between frames adds only 0.5 s. That shows the first frame contributes
        // nothing and that the cap keeps one late frame from jumping the level.
        var afterStall = monitor.Update(Next(9, dt: 10), settings);

        Assert.Equal(0.5, afterStall.CautionSeconds, 6);
        Assert.Equal(GForceLevel.None, afterStall.Level);
    }

    [Fact]
    public void Monitor_GSafeBonusRaisesThresholdsUnlessBoostDisablesIt()
    {
        var settings = GForceSettings.Default with { UseDose = false };   // caution 8 G + 1.5 G bonus

        var withGSafe = Hold(new GForceMonitor(), settings, 9, 4, gSafe: true);
        // The boost flag cancels the bonus, so caution falls back to 8 G and 4 s at 9 G is enough.
        var boostOverride = Hold(new GForceMonitor(), settings, 9, 4, gSafe: true, boost: true);

        // 8 + 1.5 = 9.5, so 9 G never reaches the effective caution threshold.
        Assert.Equal(9.5, withGSafe.EffectiveCautionG);
        Assert.Equal(GForceLevel.None, withGSafe.Level);
        Assert.Equal(GForceLevel.Caution, boostOverride.Level);
    }

    [Fact]
    public void Monitor_DoseRaisesLevelBelowThresholdAndHoldsItWhileRecovering()
    {
        var settings = GForceSettings.Default;   // baseline 4 G, dose caution 20, recovery 1.5/s
        var monitor = new GForceMonitor();

        var loaded = Hold(monitor, settings, 7, 7.2);   // (7 − 4) G × 7.1 s ≈ 21 G·s, below caution G
        // By the figures above, half a second at 1 G recovers about 0.75 G·s. That leaves the dose
        // near 20.25, still over the caution dose.
        var easing = Hold(monitor, settings, 1, 0.5);

        Assert.Equal(GForceLevel.Caution, loaded.Level);
        // G never passed caution G, so no caution time was counted and the level comes from the
        // dose alone.
        Assert.Equal(0, loaded.CautionSeconds);
        Assert.Equal(GForceLevel.Caution, easing.Level);
        Assert.True(easing.Dose < loaded.Dose);
    }

    [Fact]
    public void SettingsService_LearnsASessionAndKeepsItAcrossReload()
    {
        var service = new GForceSettingsService(ProfilePath);
        var monitor = new GForceMonitor();
        // Observed samples are credited to the current ship.
        service.SetCurrentShip("AEGS_Gladius");
        for (int i = 0; i < 40; i++)
        {
            var s = Next(9);
            // Each snapshot goes through the monitor with the service's settings for that ship,
            // and the resulting assessment is then given to the service.
            service.Observe(s, monitor.Update(s, service.Get(s.ShipClass)));
        }
        // EndSession commits the session; the reload below only sees it because it was written to
        // the profile file.
        service.EndSession();

        var reloaded = new GForceSettingsService(ProfilePath);
        // A lower-case ship name finds the profile, so lookups ignore case.
        var info = reloaded.GetLearningInfo("aegs_gladius");

        Assert.True(info.HasProfile);
        Assert.Equal(1, info.Sessions);
        Assert.Equal(40, info.Samples);
        Assert.Equal(9, info.MaxG);
        // One session is too little to apply on its own: it is only suggested (3 s peak 9 − 0.3).
        Assert.True(info.HasSuggestion);
        Assert.Equal(8.7, info.Suggested.CautionG, 6);
        // An unadopted suggestion leaves Get on the defaults.
        Assert.Equal(GForceSettings.Default.CautionG, reloaded.Get("AEGS_Gladius").CautionG);
        reloaded.AdoptSuggested("AEGS_Gladius");
        // A third, fresh service reads 8.7, so adopting the suggestion is persisted.
        Assert.Equal(8.7, new GForceSettingsService(ProfilePath).Get("AEGS_Gladius").CautionG, 6);
    }

    [Fact]
    public void SettingsService_SessionUnderTenSamplesIsNotCounted()
    {
        var service = new GForceSettingsService(ProfilePath);
        service.SetCurrentShip("AEGS_Gladius");
        // Nine samples falls one short of the ten a session needs before it is counted.
        for (int i = 0; i < 9; i++)
            service.Observe(Next(9), GForceAssessment.Empty);
        service.EndSession();

        Assert.Equal(0, new GForceSettingsService(ProfilePath).GetLearningInfo("AEGS_Gladius").Sessions);
    }

    [Fact]
    public void SettingsService_BlackoutCapsThresholdsBelowTheLoggedG()
    {
        var service = new GForceSettingsService(ProfilePath);
        var monitor = new GForceMonitor();
        service.SetCurrentShip("ANVL_Arrow");
        var assessment = Hold(monitor, service.Get("ANVL_Arrow"), 11, 2);

        // A blackout at 11 G puts critical at 11 − 0.8 = 10.2 and pulls warning and caution below
        // it to keep their order.
        service.RecordCalibration(Next(11), assessment, blackout: true);

        var applied = new GForceSettingsService(ProfilePath).Get("ANVL_Arrow");
        Assert.Equal(11 - 0.8, applied.CriticalG, 6);
        Assert.True(applied.WarningG < applied.CriticalG && applied.CautionG < applied.WarningG);
        Assert.Equal(1, new GForceSettingsService(ProfilePath).GetLearningInfo("ANVL_Arrow").Calibrations);
    }

    [Fact]
    public void SettingsService_DeletedShipStaysDeletedUntilSetExplicitly()
    {
        var service = new GForceSettingsService(ProfilePath);
        service.SetCurrentShip("ANVL_Arrow");
        // Deleting with a lower-case name removes the mixed-case profile.
        service.Delete("anvl_arrow");

        var reloaded = new GForceSettingsService(ProfilePath);
        // Selecting the ship again after a reload does not bring back a deleted profile.
        reloaded.SetCurrentShip("ANVL_Arrow");
        Assert.False(reloaded.HasProfile("ANVL_Arrow"));

        // Only an explicit Set writes a profile for a deleted ship again.
        reloaded.Set(GForceSettings.Default with { CautionG = 7 }, "ANVL_Arrow");
        Assert.Equal(7, new GForceSettingsService(ProfilePath).Get("ANVL_Arrow").CautionG);
    }
}
