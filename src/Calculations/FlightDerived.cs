/*
 * Turns a stream of telemetry snapshots into derived flight figures such as vertical speed,
 * acceleration, turn times, energy state, fuel, boost, shield and hull rates, stopping distance
 * and landing grades. Each Update call compares the snapshot with values kept from the previous
 * call, divides the change by the frame interval and smooths each rate through its own Ema. That
 * state is shared across calls, so snapshots must arrive in order. A ship class or instance
 * change, missing ship data, or a change of master mode or shield power clears baselines, and the
 * first two also open a one-second gate on shield and hull tracking. Touchdown history is cleared
 * only by Reset.
 */
using System.Linq;
using dorvonix.Models;

namespace dorvonix.Calculations;

public sealed class FlightDerived
{
    private readonly Ema _verticalSpeed = new(0.5);
    private readonly Ema _derivedVs = new(0.5);
    private readonly Ema _speed = new(0.5);
    private readonly Ema _acceleration = new(0.35);
    private readonly Ema _turnRate = new(0.7);
    private readonly Ema _fuelFlow = new(4);
    private readonly Ema _boostDrain = new(3);
    private readonly Ema _shieldDrain = new(1.5);
    private readonly Ema _hullDrain = new(1.5);
    private readonly Ema _shieldRate = new(0.4);
    private readonly Ema _hullRate = new(0.4);
    private readonly Ema _boostRate = new(1.5);
    private readonly Ema _energyEfficiency = new(0.6);
    /// <summary>
    /// Normalized energy trend values, one per frame that had an acceleration sample; Update drops
    /// the oldest once more than EnergyHistoryCapacity are held, so at most 85 are exported.
    /// </summary>
    private readonly Queue<double> _energyHistory = new();
    private const int EnergyHistoryCapacity = 85;
    /// <summary>
    /// Arrival time of the previous snapshot, used to derive the frame interval dt.
    /// </summary>
    private DateTime? _lastAt;
    private double? _lastHeading;
    private double? _lastRawSpeed;
    private double? _lastAltitude;
    /// <summary>
    /// Counts consecutive frames where the read vertical speed is near zero while the
    /// altitude-derived value shows clear motion.
    /// </summary>
    private int _zeroVsWithAltMotionFrames;
    private double? _lastFuel;
    private double? _lastBoost;
    private double? _lastShield;
    private double? _lastShieldPercent;
    private double? _lastHull;
    private double? _lastHullPercent;
    private double? _lastBoostPercent;
    private string? _lastShip;
    /// <summary>
    /// Kept nullable so a touchdown is counted only on an explicit false-to-true change, never on
    /// the first frame after a reset.
    /// </summary>
    private bool? _wasLanded;
    private double? _lastTouchdownVs;
    /// <summary>
    /// Stays null until Reset sets the dash, so LandingGrade is null before the first Reset or
    /// touchdown.
    /// </summary>
    private string? _lastLandingGrade;
    private int _touchdowns;
    private double _maxDeceleration;
    private double _maxAcceleration;
    private double _maxSpeed;
    /// <summary>
    /// Null until the first finite shield reading; 100 while readings look like fractions, 1 once
    /// any reading above 1.001 is seen.
    /// </summary>
    private double? _shieldScale;
    private string? _lastShipInstance;
    private double? _lastHullMax;
    private string? _lastMasterMode;
    private bool? _lastShieldGenerators;
    private bool? _lastShieldEmitters;
    private bool? _lastPowerPlants;
    /// <summary>
    /// Until ReceivedAt reaches these times, the matching rate tracking is suppressed; MinValue
    /// means the gate is open.
    /// </summary>
    private DateTime _shieldGateUntil = DateTime.MinValue;
    private DateTime _hullGateUntil = DateTime.MinValue;
    private DateTime _landingGateUntil = DateTime.MinValue;
    private static readonly TimeSpan DamageGateAfterTransition = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Returns every field to its starting state, including touchdown count, last touchdown speed
    /// and landing grade, which Update never clears.
    /// </summary>
    public void Reset()
    {
        _verticalSpeed.Reset();
        _derivedVs.Reset();
        _speed.Reset();
        _acceleration.Reset();
        _turnRate.Reset();
        _fuelFlow.Reset();
        _boostDrain.Reset();
        _shieldDrain.Reset();
        _hullDrain.Reset();
        _shieldRate.Reset();
        _hullRate.Reset();
        _boostRate.Reset();
        _energyEfficiency.Reset();
        _energyHistory.Clear();
        _lastAt = null;
        _lastHeading = null;
        _lastRawSpeed = null;
        _lastAltitude = null;
        _zeroVsWithAltMotionFrames = 0;
        _lastFuel = null;
        _lastBoost = null;
        _lastShield = null;
        _lastShieldPercent = null;
        _lastHull = null;
        _lastHullPercent = null;
        _lastBoostPercent = null;
        _lastShip = null;
        _wasLanded = null;
        _touchdowns = 0;
        _lastTouchdownVs = null;
        _lastLandingGrade = "—";
        _maxDeceleration = 0;
        _maxAcceleration = 0;
        _maxSpeed = 0;
        _shieldScale = null;
        _lastShipInstance = null;
        _lastHullMax = null;
        _lastMasterMode = null;
        _lastShieldGenerators = null;
        _lastShieldEmitters = null;
        _lastPowerPlants = null;
        _shieldGateUntil = DateTime.MinValue;
        _hullGateUntil = DateTime.MinValue;
        _landingGateUntil = DateTime.MinValue;
    }

    /// <summary>
    /// Expects snapshots in arrival order, since every rate is a difference against the previous
    /// call's stored values.
    /// </summary>
    public DerivedState Update(TelemetrySnapshot s)
    {
        // A new ship class clears all motion and rate state but keeps touchdown history. On the
        // first call this also fires whenever ShipClass is non-null, so the shield and hull gates
        // start closed for one second.
        if (_lastShip != s.ShipClass)
        {
            _lastShip = s.ShipClass;
            _verticalSpeed.Reset();
            _derivedVs.Reset();
            _speed.Reset();
            _acceleration.Reset();
            _turnRate.Reset();
            _fuelFlow.Reset();
            _boostDrain.Reset();
            _shieldDrain.Reset();
            _hullDrain.Reset();
            _shieldRate.Reset();
            _hullRate.Reset();
            _boostRate.Reset();
            _lastHeading = null;
            _lastRawSpeed = null;
            _lastAltitude = null;
            _lastFuel = null;
            _lastBoost = null;
            _lastShield = null;
            _lastShieldPercent = null;
            _lastHull = null;
            _lastHullPercent = null;
            _zeroVsWithAltMotionFrames = 0;
            _wasLanded = null;
            _lastShieldPercent = null;
            _shieldRate.Reset();
            _hullRate.Reset();
            _boostRate.Reset();
            _energyEfficiency.Reset();
            _energyHistory.Clear();
            _lastHullPercent = null;
            _lastBoostPercent = null;
            _maxDeceleration = 0;
            _maxAcceleration = 0;
            _maxSpeed = 0;
            _shieldScale = null;
            _shieldGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
            _hullGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
            _landingGateUntil = DateTime.MinValue;
            // Recording the current maximum here keeps the hull-max check further down from firing
            // again on this frame.
            _lastHullMax = s.HullHealthMax;
        }
        else if (!string.IsNullOrWhiteSpace(s.ShipInstanceName)
                 && !string.IsNullOrWhiteSpace(_lastShipInstance)
                 && !string.Equals(_lastShipInstance, s.ShipInstanceName, StringComparison.Ordinal))
        {
            _lastShieldPercent = null;
            _shieldRate.Reset();
            _hullRate.Reset();
            _fuelFlow.Reset();
            _boostRate.Reset();
            _shieldDrain.Reset();
            _hullDrain.Reset();
            _lastHullPercent = null;
            _wasLanded = null;
            // Peak values are not carried over between different hulls of the same class.
            _maxSpeed = 0;
            _maxAcceleration = 0;
            _maxDeceleration = 0;
            _shieldGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
            _hullGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
        }

        // Blank names do not overwrite the stored instance, so a dropped read followed by the same
        // name does not count as a switch.
        if (!string.IsNullOrWhiteSpace(s.ShipInstanceName))
        {
            _lastShipInstance = s.ShipInstanceName;
        }

        // The first frame, a non-positive interval or a gap over 0.6 s all fall back to a nominal
        // 1/17 s (about 0.059 s).
        var dt = _lastAt != null ? (s.ReceivedAt - _lastAt.Value).TotalSeconds : 1d / 17;
        _lastAt = s.ReceivedAt;
        if (dt <= 0 || dt > 0.6)
        {
            dt = 1d / 17;
        }

        // Without ship data, motion and rate state is cleared, but fuel, shield and hull are still
        // stored as baselines. The result carries only touchdown history.
        if (!s.HasShipData)
        {
            _verticalSpeed.Reset();
            _derivedVs.Reset();
            _speed.Reset();
            _acceleration.Reset();
            _turnRate.Reset();
            _lastHeading = null;
            _lastRawSpeed = null;
            _lastAltitude = null;
            _wasLanded = null;
            _zeroVsWithAltMotionFrames = 0;
            _lastFuel = s.HydrogenFuel;
            _lastShield = s.ShieldLevel;
            _lastHull = s.HullHealth;
            _lastShieldPercent = null;
            _lastHullPercent = null;
            _lastBoostPercent = null;
            _shieldScale = null;
            _lastHullMax = null;
            _shieldRate.Reset();
            _hullRate.Reset();
            _boostRate.Reset();
            _fuelFlow.Reset();
            _shieldDrain.Reset();
            _hullDrain.Reset();
            _energyEfficiency.Reset();
            _energyHistory.Clear();
            _maxDeceleration = 0;
            _maxAcceleration = 0;
            _maxSpeed = 0;
            return new DerivedState
            {
                LastTouchdownVs = _lastTouchdownVs,
                LandingGrade = _lastLandingGrade,
                Touchdowns = _touchdowns
            };
        }

        // Non-finite values and magnitudes of 1e20 or more are rejected, and radar altitude must
        // also be non-negative. MSL is preferred, with radar as the fallback.
        var mslAltitude = s.Altitude is { } msl && double.IsFinite(msl) && Math.Abs(msl) < 1e20 ? msl : (double?)null;
        var terrainRadar = s.RadarAltitude is { } ra && double.IsFinite(ra) && ra >= 0 && ra < 1e20 ? ra : (double?)null;
        var altitude = mslAltitude ?? terrainRadar;
        double? derivedThisFrame = null;
        if (altitude is { } r)
        {
            if (_lastAltitude is { } prevAltitude)
            {
                // Example: altitude going from 100 m to 103 m over 1/17 s gives 51 m/s, which is
                // below the 5000 limit and so reaches the smoothing.
                var dv = (r - prevAltitude) / dt;
                // Huge steps after a streaming restart / misread must not seed
                // _derivedVs with a bogus smoothed climb on the next frame.
                if (Math.Abs(dv) < 5000)
                {
                    derivedThisFrame = _derivedVs.Update(dv, dt);
                }
            }
        }
        else
        {
            // With no usable altitude, the derived estimate is dropped so it cannot feed the
            // zero-reading fallback below.
            _derivedVs.Reset();
        }

        _lastAltitude = altitude;

        // A read value above 0.05 in magnitude wins. A near-zero read is replaced by the derived
        // value only from the third consecutive frame where the derived value exceeds 1.5 m/s.
        // With no read value, the derived value is used directly.
        if (s.VerticalSpeed is { } rawVs)
        {
            if (Math.Abs(rawVs) > 0.05)
            {
                _zeroVsWithAltMotionFrames = 0;
                derivedThisFrame = rawVs;
            }
            else if (_derivedVs.Value is { } vd && Math.Abs(vd) > 1.5)
            {
                _zeroVsWithAltMotionFrames++;
                // OCR reads 0 several frames in a row while MSL altitude is clearly moving, so the MSL-derived
                // VS is trusted. A one-frame dip (tooltip, blur) keeps the OCR 0 without touching the derived EMA.
                derivedThisFrame = _zeroVsWithAltMotionFrames >= 3 ? vd : rawVs;
            }
            else
            {
                _zeroVsWithAltMotionFrames = 0;
                derivedThisFrame = rawVs;
            }
        }
        else
        {
            _zeroVsWithAltMotionFrames = 0;
            derivedThisFrame = _derivedVs.Value;
        }

        // A frame with no vertical speed at all feeds 0 into the smoothing.
        var smoothedVs = _verticalSpeed.Update(derivedThisFrame ?? 0, dt);

        // A missing speed is smoothed as 0, but the acceleration baseline is treated separately
        // below.
        var rawSpeed = s.Speed ?? 0;
        var smoothedSpeed = _speed.Update(rawSpeed, dt);
        var hSpeed = FlightMath.HorizontalSpeed(smoothedSpeed, smoothedVs);

        double? accelRaw = null;
        if (s.Speed is not null)
        {
            if (_lastRawSpeed is not null)
            {
                // Acceleration comes from raw speed, not smoothed speed. Jumps of 500 m/s² or more
                // are discarded while the baseline still advances.
                var deltaAccel = (rawSpeed - _lastRawSpeed.Value) / dt;
                if (Math.Abs(deltaAccel) < 500)
                {
                    accelRaw = _acceleration.Update(deltaAccel, dt);
                }
            }

            _lastRawSpeed = rawSpeed;
        }
        else
        {
            _lastRawSpeed = null;
            _acceleration.Reset();
        }

        // Peaks record only positive speeds and accelerations beyond ±0.5. Deceleration is capped
        // at 150 and acceleration at 200 before comparison.
        if (s.Speed is > 0)
        {
            _maxSpeed = Math.Max(_maxSpeed, rawSpeed);
        }

        if (accelRaw is < -0.5)
        {
            _maxDeceleration = Math.Max(_maxDeceleration, Math.Min(150, -accelRaw.Value));
        }

        if (accelRaw is > 0.5)
        {
            _maxAcceleration = Math.Max(_maxAcceleration, Math.Min(200, accelRaw.Value));
        }

        double? turnRate = null;
        // Frames without a heading keep the earlier heading as the baseline.
        if (s.Heading is not null && _lastHeading is not null)
        {
            turnRate = _turnRate.Update(FlightMath.TurnRateDegPerSec(_lastHeading.Value, s.Heading.Value, dt), dt);
        }

        if (s.Heading is not null)
        {
            _lastHeading = s.Heading;
        }

        // Gravity is given in multiples of FlightMath.G; a missing value or one outside 0.05 to 50
        // falls back to 1. Any usable altitude or measurable air density counts as planetary
        // flight.
        var g = s.Gravity is > 0.05 and < 50 ? s.Gravity!.Value : 1;
        var planetGravity = altitude != null || s.AtmosphericDensity is > 0.0001;
        var gMs2 = g * FlightMath.G;

        double? energyHeight = mslAltitude is not null ? FlightMath.EnergyHeight(mslAltitude.Value, smoothedSpeed) : null;
        // Specific excess power in m/s: vertical speed plus speed times acceleration over gravity.
        // Example: with vertical speed 0, speed 100 and acceleration equal to half of gMs2, it is
        // 50.
        double? sep = accelRaw != null
            ? smoothedVs + smoothedSpeed * accelRaw.Value / gMs2
            : null;
        var gammaDeg = FlightMath.FlightPathAngleDeg(smoothedSpeed, smoothedVs);
        var reqVs = FlightMath.RequiredVsForGlidepath(hSpeed, 3.0);
        double? spaceEs = accelRaw != null ? smoothedSpeed * accelRaw.Value : null;

        double? energyTrend = null;
        if (accelRaw is { } acc)
        {
            double raw;
            // On a planet the trend is SEP/60, otherwise acceleration/35, clamped to [-1, 1].
            // Example: SEP 30 gives 0.5; a space acceleration of -70 gives -1.
            if (planetGravity && sep is { } specific)
            {
                raw = Math.Clamp(specific / 60, -1, 1);
            }
            else
            {
                raw = Math.Clamp(acc / 35, -1, 1);
            }

            energyTrend = raw;

            _energyHistory.Enqueue(energyTrend.Value);
            while (_energyHistory.Count > EnergyHistoryCapacity)
            {
                _energyHistory.Dequeue();
            }
        }

        // Instantaneous energy management score (0–100): full score while energy is
        // not being lost, reduced in proportion to the rate of loss otherwise.
        double? energyEfficiency = null;
        // The score needs more than 10 m/s and an acceleration sample. On a planet, SEP is turned
        // back into an acceleration-like rate by multiplying by gMs2 and dividing by speed, with a
        // floor of 25. A negative rate lowers the score linearly against the larger of 12 and
        // current g times G. Example: a rate of -6 with divisor 12 gives 50.
        if (smoothedSpeed > 10 && accelRaw is { } accelForScore)
        {
            double scoreRate = planetGravity && sep is { } sepScoreRate
                ? sepScoreRate * gMs2 / Math.Max(25, smoothedSpeed)
                : accelForScore;
            var raw = scoreRate >= 0
                ? 100.0
                : 100.0 * Math.Clamp(1 + scoreRate / Math.Max(12, (s.GCurrent ?? 1) * FlightMath.G), 0, 1);
            energyEfficiency = _energyEfficiency.Update(raw, dt);
        }
        else
        {
            _energyEfficiency.Reset();
        }

        double? timeTo90 = null, turnReversal = null, turn360 = null;
        // Turn times are computed only at 0.2 deg/s or more. Example: 3 deg/s gives 30 s to 90°,
        // 60 s for a reversal and 120 s for a full circle.
        if (turnRate is { } tr && Math.Abs(tr) >= 0.2)
        {
            var omega = Math.Abs(tr);
            timeTo90 = 90.0 / omega;
            turnReversal = 180.0 / omega;
            turn360 = 360.0 / omega;
        }

        // Computed only while descending faster than 0.5 m/s with some horizontal speed, and
        // capped at 99.9. Example: 60 m/s horizontal at -5 m/s gives 12.
        double? glide = smoothedVs < -0.5 && hSpeed > 1
            ? Math.Min(99.9, hSpeed / Math.Abs(smoothedVs))
            : null;

        // Uses 0.5·ρ·v² with ρ taken as the density reading times 1.225, divided by 1000 for kPa.
        // Example: a reading of 1 at 100 m/s gives 6.125 kPa.
        double? q = s.AtmosphericDensity is > 0.0001 && rawSpeed > 0
            ? 0.5 * (s.AtmosphericDensity.Value * 1.225) * rawSpeed * rawSpeed / 1000
            : null;

        double? fuelEnd = null;
        if (_lastFuel is { } lf && s.HydrogenFuel is { } hf)
        {
            // Only fuel decreases count, clamped to 0–5 per second, so refuelling registers as
            // zero flow rather than negative.
            var flow = Math.Clamp((lf - hf) / dt, 0, 5);
            _fuelFlow.Update(flow, dt);
        }

        _lastFuel = s.HydrogenFuel;

        // Endurance is fuel left divided by smoothed flow. It needs a flow above 1e-5 so a
        // near-zero rate cannot give an absurd time.
        if (s.HydrogenFuel is { } fuel and > 0 && _fuelFlow.Value is { } flow2 and > 1e-5)
        {
            fuelEnd = fuel / flow2;
        }

        // Drain is sampled only while boost is engaged. The reserve baseline updates on every
        // frame, so the first engaged frame compares against the frame just before it.
        if (s.BoostEngaged == true && _lastBoost is { } lb && s.BoostReserve is { } boost)
        {
            var drain = Math.Clamp((lb - boost) / dt, 0, 5);
            _boostDrain.Update(drain, dt);
        }

        _lastBoost = s.BoostReserve;

        var boostPct = FlightMath.Percent(s.BoostReserve);

        double? boostRate = null;
        // The percent rate needs two consecutive readable frames; any gap resets its smoothing.
        if (boostPct is { } bPct && _lastBoostPercent is not null)
        {
            boostRate = _boostRate.Update((bPct - _lastBoostPercent.Value) / dt, dt);
        }
        else
        {
            _boostRate.Reset();
        }

        _lastBoostPercent = boostPct;

        // Time to full boost, only while boost is clearly refilling (more than 0.2 %/s).
        double? boostRech = null;
        // Example: 80 % recharging at 2 %/s gives 10 s.
        if (boostPct is < 99.5 and var bp && boostRate is > 0.2 and var brate)
        {
            boostRech = (100 - bp) / brate;
        }

        double? boostTime = null;
        // Boost time is the raw reserve over smoothed drain, so it uses the reserve's own units
        // rather than percent.
        if (s.BoostReserve is > 0 && _boostDrain.Value is > 1e-5 and var booDrain)
        {
            boostTime = s.BoostReserve.Value / booDrain;
        }
        // Master NAV: shield levels are not tracked while NAV is engaged. When the master
        // mode or the shield/power states change, discard baselines so the transition
        // frame does not produce a bogus drain or recharge rate.
        var nav = s.MasterMode?.Contains("NAV", StringComparison.OrdinalIgnoreCase) == true;
        // The stored states start null, so this also fires on the first frame that reports any of
        // them.
        if (!string.Equals(_lastMasterMode, s.MasterMode, StringComparison.Ordinal) ||
            _lastShieldGenerators != s.ShieldGenerators ||
            _lastShieldEmitters != s.ShieldEmitters ||
            _lastPowerPlants != s.PowerPlants)
        {
            _lastMasterMode = s.MasterMode;
            _lastShieldGenerators = s.ShieldGenerators;
            _lastShieldEmitters = s.ShieldEmitters;
            _lastPowerPlants = s.PowerPlants;
            _shieldGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
            _shieldRate.Reset();
            _shieldDrain.Reset();
            _lastShield = null;
            _lastShieldPercent = null;
        }

        // Outside NAV and the gate, shield drain uses raw level drops clamped to 0–5 per second.
        // The baseline is nulled while either blocks it, so the first open frame starts fresh.
        if (!nav && s.ReceivedAt >= _shieldGateUntil)
        {
            if (_lastShield is { } ls && s.ShieldLevel is { } sl)
            {
                _shieldDrain.Update(Math.Clamp((ls - sl) / dt, 0, 5), dt);
            }
        }

        _lastShield = nav || s.ReceivedAt < _shieldGateUntil ? null : s.ShieldLevel;

        // A detected switch from fractional to percent readings gates shield tracking for one
        // second, so the jump is not read as a recharge.
        var shieldPct = ShieldPercentStable(s.ShieldLevel, out var shieldScaleChanged);
        if (shieldScaleChanged)
        {
            _shieldGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
            _shieldRate.Reset();
            _lastShieldPercent = null;
        }

        // Generator, emitter and power plant states that are unknown (null) count as on. Shields
        // at 0 % are not tracked.
        var trackShield = !nav
                          && s.ShieldGenerators != false
                          && s.ShieldEmitters != false
                          && s.PowerPlants != false
                          && shieldPct is > 0 && s.ReceivedAt >= _shieldGateUntil;
        double? shieldRate = null;
        if (trackShield && shieldPct is { } spct && _lastShieldPercent is { } prevSpct)
        {
            shieldRate = _shieldRate.Update((spct - prevSpct) / dt, dt);
        }
        else
        {
            _shieldRate.Reset();
        }

        _lastShieldPercent = trackShield ? shieldPct : null;

        // Time to full shields, only while shields are clearly recharging (more than 0.2 %/s).
        double? shieldRech = null;
        if (shieldPct is < 99.5 and var sp && shieldRate is > 0.2 and var srate)
        {
            shieldRech = (100 - sp) / srate;
        }

        // Falling faster than 0.1 %/s gives a positive damage rate, other tracked frames give 0,
        // and untracked frames give null.
        double? shieldDmg = shieldRate is < -0.1 ? -shieldRate.Value : shieldRate is not null ? 0 : null;

        if (_lastHull is { } lh && s.HullHealth is { } hull && s.ReceivedAt >= _hullGateUntil)
        {
            // The clamp is half the hull maximum when that exceeds 10, otherwise 5. Example:
            // maximum 1000 allows up to 500 per second.
            var hullDrainClamp = s.HullHealthMax is > 10 ? s.HullHealthMax.Value * 0.5 : 5;
            _hullDrain.Update(Math.Clamp((lh - hull) / dt, 0, hullDrainClamp), dt);
        }

        _lastHull = s.HullHealth;

        // A changed hull maximum, including its first appearance after missing ship data nulled
        // it, gates hull tracking so the rescaled percentage is not counted as damage.
        if (_lastHullMax != s.HullHealthMax)
        {
            _lastHullMax = s.HullHealthMax;
            _hullGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
            _hullRate.Reset();
            _lastHullPercent = null;
        }

        // Evaluated before _wasLanded is updated at the end, so it fires on the same touchdown
        // frame that is graded below.
        if (_wasLanded == false && s.IsLanded == true)
        {
            _landingGateUntil = s.ReceivedAt.Add(DamageGateAfterTransition);
        }

        // With a positive maximum the percentage is a clamped ratio; otherwise the raw value goes
        // through FlightMath.Percent.
        var hullPct = s.HullHealth is not null
            ? s.HullHealthMax is > 0
                ? Math.Clamp(s.HullHealth.Value / s.HullHealthMax.Value * 100, 0, 100)
                : FlightMath.Percent(s.HullHealth)
            : null;
        // Hull rates are tracked only while airborne and outside both the hull gate and the
        // post-touchdown gate.
        var trackHull = !(s.HullHealthMax is not > 0 && s.HullHealth is null)
                                && hullPct is not null
                                && s.IsLanded != true
                                && s.ReceivedAt >= _hullGateUntil
                                && s.ReceivedAt >= _landingGateUntil;
        double? hullRate = null;
        if (trackHull && hullPct is { } hpct && _lastHullPercent is { } prevHpct)
        {
            hullRate = _hullRate.Update((hpct - prevHpct) / dt, dt);
        }
        else
        {
            _hullRate.Reset();
        }

        _lastHullPercent = trackHull ? hullPct : null;

        double? hullDmg = hullRate is < -0.1 ? -hullRate.Value : hullRate is not null ? 0 : null;

        double? stop = null, stopT = null;
        if (s.Speed is not null)
        {
            if (rawSpeed <= 0.5)
            {
                stop = 0;
                stopT = 0;
            }
            else
            {
                // accelRaw is instantaneous / noisy. Prefer the peak deceleration.
                var decel = _maxDeceleration > 0.5
                    ? _maxDeceleration
                    : accelRaw is < -0.1 ? -accelRaw.Value
                    : _maxAcceleration > 2 ? Math.Clamp(_maxAcceleration * 0.45, 5, 60)
                    : FlightMath.G * 2;
                stop = rawSpeed * rawSpeed / (2 * decel);
                stopT = rawSpeed / decel;
            }
        }

        double? shieldTime = null;
        // Time to shield loss is raw level over smoothed drain. The result withholds it while
        // shields are recharging faster than 0.5 %/s.
        if (s.ShieldLevel is > 0 && _shieldDrain.Value is > 0.0001 and var shDrain)
        {
            shieldTime = s.ShieldLevel.Value / shDrain;
        }

        double? hullTime = null;
        if (s.HullHealth is > 0 && _hullDrain.Value is > 0.0001 and var huDrain)
        {
            hullTime = s.HullHealth.Value / huDrain;
        }

        // The grade uses the smoothed vertical speed magnitude on the touchdown frame. Example:
        // 2.4 m/s grades SMOOTH.
        if (_wasLanded == false && s.IsLanded == true)
        {
            _lastTouchdownVs = Math.Abs(smoothedVs);
            _lastLandingGrade = GradeLanding(_lastTouchdownVs.Value);
            _touchdowns++;
        }

        _wasLanded = s.IsLanded;

        // Positive radar height is preferred, then positive MSL altitude; no estimate is made on
        // the ground.
        double? landingHeight = terrainRadar is > 0 ? terrainRadar : null;
        landingHeight ??= mslAltitude is > 0 ? mslAltitude : null;
        double? ttg = s.IsLanded != true && landingHeight is > 0
            ? FlightMath.TimeToGround(landingHeight.Value, smoothedVs)
            : null;

        // An infinite time to ground becomes null. Bank angle is reported only when not decoupled
        // and at 20 m/s or more horizontal speed.
        return new DerivedState
        {
            HorizontalSpeed = hSpeed,
            VerticalSpeed = derivedThisFrame,
            Acceleration = accelRaw,
            FlightPathAngleDeg = gammaDeg,
            ClimbGradientPercent = Math.Tan(gammaDeg * Math.PI / 180) * 100,
            TurnRateDegPerSec = turnRate,
            TurnRadiusM = turnRate is { } rt ? FlightMath.TurnRadius(hSpeed, rt) : null,
            BankAngleDeg = turnRate is not null && !(s.Decoupled == true) && hSpeed >= 20
                ? FlightMath.BankAngleDeg(hSpeed, turnRate.Value)
                : null,
            EnergyHeightM = energyHeight,
            SpecificExcessPower = sep,
            SpaceEnergyTrend = spaceEs,
            IsPlanetaryFlight = planetGravity,
            EnergyTrendNormalized = energyTrend,
            EnergyEfficiencyPct = energyEfficiency,
            EnergyTrendHistory = _energyHistory.Count > 0 ? _energyHistory.ToArray() : [],
            RequiredVs3Deg = reqVs,
            TopOfDescentDistanceM = mslAltitude is > 0
                ? FlightMath.TopOfDescentDistance(mslAltitude.Value, 3)
                : null,
            TimeToGroundSec = ttg is not null && double.IsPositiveInfinity(ttg.Value) ? null : ttg,
            StoppingDistanceM = stop,
            StoppingTimeSec = stopT,
            TimeTo90Sec = timeTo90,
            TurnReversalSec = turnReversal,
            Turn360Sec = turn360,
            PeakAcceleration = _maxAcceleration > 0 ? _maxAcceleration : null,
            PeakDeceleration = _maxDeceleration > 0 ? _maxDeceleration : null,
            PeakSpeed = _maxSpeed > 0 ? _maxSpeed : null,
            GlideRatio = glide,
            DynamicPressureKpa = q,
            FuelFlowPerSec = _fuelFlow.Value,
            FuelEnduranceSec = fuelEnd,
            FuelRangeM = fuelEnd is not null ? hSpeed * fuelEnd.Value : null,
            BoostTimeSec = boostTime,
            BoostRechargeEtaSec = boostRech,
            ShieldTimeToDownSec = shieldRate is > 0.5 ? null : shieldTime,
            HullTimeToDownSec = hullTime,
            ShieldPercentRate = shieldRate,
            HullPercentRate = hullRate,
            ShieldRechargeEtaSec = shieldRech,
            ShieldDamageRatePercentPerSec = shieldDmg,
            HullDamageRatePercentPerSec = hullDmg,
            LastTouchdownVs = _lastTouchdownVs,
            LandingGrade = _lastLandingGrade,
            Touchdowns = _touchdowns
        };
    }

    /// <summary>
    /// Readings up to 1.001 are treated as fractions and scaled by 100 until a larger reading is
    /// seen. After that, the scale stays 1 until the scale is cleared. Example: 0.42 gives 42; a
    /// later 85 gives 85 with scaleChanged true; a later 0.5 then gives 0.5. NaN, infinity and null
    /// give null without changing the scale.
    /// </summary>
    private double? ShieldPercentStable(double? raw, out bool scaleChanged)
    {
        scaleChanged = false;
        if (raw is not { } r || double.IsNaN(r) || double.IsInfinity(r))
        {
            return null;
        }

        if (r > 1.001)
        {
            if (_shieldScale != 1.0)
            {
                _shieldScale = 1.0;
                scaleChanged = true;
            }
        }
        else if (_shieldScale == null)
        {
            _shieldScale = 100.0;
        }

        return Math.Clamp(r * (_shieldScale ?? 1), 0, 100);
    }

    /// <summary>
    /// Thresholds are inclusive: 1 m/s or less is GREASER, up to 3 SMOOTH, up to 6 FIRM, and
    /// anything above HARD.
    /// </summary>
    private static string GradeLanding(double vs) =>
        vs <= 1 ? "GREASER" :
        vs <= 3 ? "SMOOTH" :
        vs <= 6 ? "FIRM" :
        "HARD";
}
