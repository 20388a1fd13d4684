using System;

namespace dorvonix.Calculations;

/// <summary>
/// Kinematics and conversions used by the Flight HUD. Speeds are in m/s, angles in degrees,
/// and distances in metres unless noted.
/// </summary>
public static class FlightMath
{
    /// <summary>Standard gravitational acceleration in m/s².</summary>
    public const double G = 9.80665;

    /// <summary>Horizontal component of the craft's speed vector (m/s). Clamps at zero so the
    /// result is never NaN when a STALL reports an inconsistent speed/verticalSpeed pair.</summary>
    public static double HorizontalSpeed(double speed, double verticalSpeed) =>
        Math.Sqrt(Math.Max(0.0, speed * speed - verticalSpeed * verticalSpeed));

    /// <summary>Angle between the speed vector and the horizon (degrees). Negative while
    /// descending. Below half a metre per second we report zero rather than a meaningless
    /// <c>±90°</c> from <c>atan2(0, ~0)</c>.</summary>
    public static double FlightPathAngleDeg(double speed, double verticalSpeed)
    {
        // Below 0.5 m/s of total speed the angle swings toward ±90° on noise. For example,
        // speed 100 with vertical speed 100 leaves a horizontal speed of 0, which reads as
        // straight up rather than level.
        var horizontal = HorizontalSpeed(speed, verticalSpeed);
        return Math.Abs(speed) < 0.5
            ? 0
            : Math.Atan2(verticalSpeed, horizontal) * 180.0 / Math.PI;
    }

    /// <summary>Shortest signed heading change from <paramref name="previous"/> to
    /// <paramref name="current"/> (degrees, result in -180..+180).</summary>
    public static double HeadingDelta(double previous, double current) =>
        (((current - previous + 540.0) % 360.0) - 180.0);

    /// <summary>Turn rate in degrees/second. Zero when <paramref name="dt"/> is unusable.</summary>
    public static double TurnRateDegPerSec(double previous, double current, double dt) =>
        dt <= 0 ? 0 : HeadingDelta(previous, current) / dt;

    /// <summary>Instantaneous turn radius (m) for a heading change rate. Infinite for straight flight.</summary>
    public static double TurnRadius(double horizontalSpeed, double turnRateDegPerSec)
    {
        var omega = Math.Abs(turnRateDegPerSec) * Math.PI / 180.0;
        // Rates under 0.01 rad/s (about 0.57°/s) count as straight flight. At 100 m/s and 3°/s,
        // omega is 0.0524 rad/s, giving a radius of about 1910 m.
        return omega < 0.01 ? double.PositiveInfinity : horizontalSpeed / omega;
    }

    /// <summary>Symmetric level-turn bank angle in degrees from speed and heading rate.</summary>
    public static double BankAngleDeg(double horizontalSpeed, double turnRateDegPerSec)
    {
        var omega = Math.Abs(turnRateDegPerSec) * Math.PI / 180.0;
        // Uses tan(bank) = v·ω/g. At 100 m/s and 3°/s, 100 × 0.0524 / 9.80665 ≈ 0.534, so the bank
        // is about 28°. The sign of the turn is dropped, so the result is never negative.
        return Math.Atan(horizontalSpeed * omega / G) * 180.0 / Math.PI;
    }

    /// <summary>Total specific energy height (m): static altitude plus kinetic height.</summary>
    public static double EnergyHeight(double altitude, double speed) =>
        altitude + (speed * speed) / (2.0 * G);

    /// <summary>Vertical speed (m/s, negative down) required to fly a constant glidepath angle.</summary>
    public static double RequiredVsForGlidepath(double horizontalSpeed, double angleDeg) =>
        horizontalSpeed * Math.Tan(angleDeg * Math.PI / 180.0);

    /// <summary>Horizontal distance (m) needed to lose <paramref name="altitudeToLose"/> at a glidepath of <paramref name="angleDeg"/>.</summary>
    public static double TopOfDescentDistance(double altitudeToLose, double angleDeg) =>
        altitudeToLose / Math.Tan(angleDeg * Math.PI / 180.0);

    /// <summary>Seconds until the radar altitude reaches zero at the current rate. Infinite while
    /// climbing or holding; a non-positive altitude is the caller's concern, so this just
    /// returns whatever falls out of the division.</summary>
    public static double TimeToGround(double radarAltitude, double verticalSpeed) =>
        verticalSpeed < -0.1 ? radarAltitude / -verticalSpeed : double.PositiveInfinity;

    /// <summary>
    /// Normalizes a 0–1 or 0–100 value to a clamped 0–100 percentage. Returns null for a null,
    /// NaN, or infinite input.
    /// </summary>
    public static double? Percent(double? value)
    {
        if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return null;
        // Anything up to 1.001 is read as a fraction. So 0.42 gives 42 and 42 stays 42, but a
        // reading of exactly 1 gives 100.
        var raw = value.Value <= 1.001 ? value.Value * 100.0 : value.Value;
        // Out-of-range readings are pinned: -5 gives 0 and 130 gives 100.
        return Math.Clamp(raw, 0, 100);
    }

    /// <summary>
    /// Converts a current-versus-maximum reading into a clamped percentage. Use this for
    /// potentially inconsistent DORNETIA pairs such as health, shields, hydrogen, or heat.
    /// </summary>
    public static double? Percent(double? current, double? max)
    {
        if (!current.HasValue || double.IsNaN(current.Value) || double.IsInfinity(current.Value)) return null;
        // The ratio is used only when max is finite and positive. For example, 750 of 1000 gives
        // 75, and 1200 of 1000 is capped at 100.
        if (max.HasValue && max.Value > 0 && !double.IsNaN(max.Value) && !double.IsInfinity(max.Value))
            return Math.Clamp(current.Value / max.Value * 100.0, 0, 100);
        // A missing, zero, negative or non-finite max falls back to the single-value rule, so
        // current is read as a fraction or a percentage.
        return Percent(current.Value);
    }
}
