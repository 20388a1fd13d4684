using System;
using System.Collections.Generic;

namespace dorvonix.Models;

/// <summary>
/// Physics and flight derived measurements. Immutable record.
/// </summary>
public sealed record DerivedState {
    /// <summary>Horizontal speed in m/s.</summary>
    public double? HorizontalSpeed { get; init; }

    /// <summary>Vertical speed in m/s.
    /// Positive = climbing, negative = descending.</summary>
    public double? VerticalSpeed { get; init; }

    /// <summary>Scalar acceleration in space mode (m/s²), the difference of two
    /// consecutive speedm samples divided by elapsedms. Null in
    /// planetary mode.</summary>
    public double? Acceleration { get; init; }

    /// <summary>Flight path angle against the horizontal in degrees. Positive = climbing,
    /// negative = descending. atan(VerticalSpeed / HorizontalSpeed).</summary>
    public double? FlightPathAngleDeg { get; init; }

    /// <summary>Climb gradient in percent. Negative when descending.
    /// Calculated as (VerticalSpeed / HorizontalSpeed) × 100.</summary>
    public double? ClimbGradientPercent { get; init; }

    /// <summary>Turn rate in degrees/second, differentiated from
    /// almath_eulerangles.yaw.</summary>
    public double? TurnRateDegPerSec { get; init; }

    /// <summary>Turn radius in meters, R = v/ω.</summary>
    public double? TurnRadiusM { get; init; }

    /// <summary>Bank angle in degrees, signed — negative=left
    /// (CCW for the pilot), positive=right. CCW ω (left) → negative thrust in the
    /// x direction (centripetal component) → bank left = negative angle.
    /// θ = atan(ω × v / 9.81).</summary>
    public double? BankAngleDeg { get; init; }

    /// <summary>Energy height in meters, h + v²/(2g). Reference quantity for SEP.</summary>
    public double? EnergyHeightM { get; init; }

    /// <summary>Specific excess power in watts per newton —
    /// the change in energy height.</summary>
    public double? SpecificExcessPower { get; init; }

    /// <summary>Space energy trend, differentiated per second.
    /// Positive = energy rising, negative = falling.</summary>
    public double? SpaceEnergyTrend { get; init; }

    /// <summary>true if at least one planetary signal is present (alt, vspeedms
    /// or altMeters).</summary>
    public bool IsPlanetaryFlight { get; init; }

    /// <summary>EnergyTrend normalized to 0–100 % over a rolling window
    /// of its own [min,max]. The existing SpaceEnergyTrend is kept
    /// for other display purposes.</summary>
    public double? EnergyTrendNormalized { get; init; }

    /// <summary>EnergyEfficiencyPct = HorizontalSpeed / |VerticalSpeed| × 100.
    /// Alternative flight efficiency metric alongside GlideRatio. null when VS=0 or HS=0.</summary>
    public double? EnergyEfficiencyPct { get; init; }

    /// <summary>Normalized EnergyTrend values 0-100 for the sparkline
    /// in the display. Default = empty read-only list.</summary>
    public IReadOnlyList<double> EnergyTrendHistory { get; init; } = [];

    /// <summary>ILS sink rate for the 3° glide slope, m/s.</summary>
    public double? RequiredVs3Deg { get; init; }

    /// <summary>Top-of-descent distance in meters, alt / tan(glideslope).</summary>
    public double? TopOfDescentDistanceM { get; init; }

    /// <summary>Time remaining until ground contact in seconds, alt / VSpeed (when descending).</summary>
    public double? TimeToGroundSec { get; init; }

    // ─── Space-mode specific metrics ────────────────────────────

    /// <summary>Stopping distance in meters from v²/(2a). Null if there is no acceleration signal.</summary>
    public double? StoppingDistanceM { get; init; }

    /// <summary>Stopping time in seconds from v/a.</summary>
    public double? StoppingTimeSec { get; init; }

    /// <summary>Time to reach 90% of the ship's speed in seconds.</summary>
    public double? TimeTo90Sec { get; init; }

    /// <summary>Time for a direction reversal (180°) from 180/|ω|.</summary>
    public double? TurnReversalSec { get; init; }

    /// <summary>Time for a full circle from 360/|ω|.</summary>
    public double? Turn360Sec { get; init; }

    /// <summary>Peak acceleration over time (m/s²).</summary>
    public double? PeakAcceleration { get; init; }

    /// <summary>Peak deceleration over time (often negative, m/s²).</summary>
    public double? PeakDeceleration { get; init; }

    /// <summary>Highest speed reached over time (m/s).</summary>
    public double? PeakSpeed { get; init; }

    /// <summary>Glide ratio, dimensionless.</summary>
    public double? GlideRatio { get; init; }

    /// <summary>Dynamic pressure in kPa.</summary>
    public double? DynamicPressureKpa { get; init; }

    /// <summary>Fuel consumption per second.</summary>
    public double? FuelFlowPerSec { get; init; }

    /// <summary>Time remaining until the fuel runs out, in seconds.</summary>
    public double? FuelEnduranceSec { get; init; }

    /// <summary>Range with the remaining fuel in meters.</summary>
    public double? FuelRangeM { get; init; }

    /// <summary>Boost duration in seconds at the current consumption.</summary>
    public double? BoostTimeSec { get; init; }

    /// <summary>Boost recharge ETA from Max − Current.</summary>
    public double? BoostRechargeEtaSec { get; init; }

    /// <summary>Shield failure ETA at the current hit rate. Null when not under fire.</summary>
    public double? ShieldTimeToDownSec { get; init; }

    /// <summary>Hull failure ETA at the current average hit rate.</summary>
    public double? HullTimeToDownSec { get; init; }

    /// <summary>Shield damage rate in %/s over a 5 s window.</summary>
    public double? ShieldPercentRate { get; init; }

    /// <summary>Hull damage rate in %/s over a 5 s window.</summary>
    public double? HullPercentRate { get; init; }

    /// <summary>Shield recharge ETA from Max − Current.</summary>
    public double? ShieldRechargeEtaSec { get; init; }

    /// <summary>Shield damage rate delta per second (%/s) over a 5 s window.</summary>
    public double? ShieldDamageRatePercentPerSec { get; init; }

    /// <summary>Hull damage rate delta per second (%/s) over a 5 s window.</summary>
    public double? HullDamageRatePercentPerSec { get; init; }

    /// <summary>Vertical speed at the last landing event (m/s).</summary>
    public double? LastTouchdownVs { get; init; }

    /// <summary>Landing grade as a string, A to F.</summary>
    public string? LandingGrade { get; init; }

    /// <summary>Number of landing events recorded in this session.</summary>
    public int Touchdowns { get; init; }

    /// <summary>
    /// One shared instance, created once when the type initializes and returned on every access. It
    /// holds null for every nullable figure, false for IsPlanetaryFlight, 0 for Touchdowns, null
    /// for LandingGrade and an empty EnergyTrendHistory, so a reader sees "no value" rather than a
    /// measured zero. All properties are init-only, so nothing can change it after construction. A
    /// `with` expression on Empty builds a new record and leaves this one as it is. Record equality
    /// compares members one by one, and EnergyTrendHistory is compared with the default comparer
    /// for IReadOnlyList&lt;double&gt;, which checks list identity, not contents. Two states with
    /// the same history values held in different list instances are therefore not equal.
    /// </summary>
    public static DerivedState Empty { get; } = new();
}
