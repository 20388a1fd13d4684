using System;
using System.Collections.Generic;

namespace dorvonix.Models;

/// <summary>
/// Physik-/Flugabgeleitete Messwerte. Immutable-Record.
/// </summary>
public sealed record DerivedState {
    /// <summary>Horizontalgeschwindigkeit in m/s.</summary>
    public double? HorizontalSpeed { get; init; }

    /// <summary>Vertikalgeschwindigkeit in m/s.
    /// Positiv = aufsteigend, negativ = sinkend.</summary>
    public double? VerticalSpeed { get; init; }

    /// <summary>Skalar-Beschleunigung im Space-Modus (m/s²), Differenz zweier
    /// aufeinanderfolgender speedm-Samples geteilt durch elapsedms. Null im
    /// Planetenmodus.</summary>
    public double? Acceleration { get; init; }

    /// <summary>Bahnwinkel gegen Horizontal in Grad. Positiv = steigend,
    /// negativ = sinkend. atan(VerticalSpeed / HorizontalSpeed).</summary>
    public double? FlightPathAngleDeg { get; init; }

    /// <summary>Steiggradient in Prozent. Negativ im Sinkflug.
    /// Berechnet als (VerticalSpeed / HorizontalSpeed) × 100.</summary>
    public double? ClimbGradientPercent { get; init; }

    /// <summary>Wendegeschwindigkeit in Grad/Sekunde, differenziert aus
    /// almath_eulerangles.yaw.</summary>
    public double? TurnRateDegPerSec { get; init; }

    /// <summary>Wenderadius in Metern, R = v/ω.</summary>
    public double? TurnRadiusM { get; init; }

    /// <summary>Schräglage (Bank-Winkel) in Grad, vorzeichenbehaftet — negativ=left
    /// (CCW für den Piloten), positiv=right. CCW-ω (left) → negativer Schub in
    /// x-Richtung (Zentripetal-Anteil) → Bank left = negative angle.
    /// θ = atan(ω × v / 9.81).</summary>
    public double? BankAngleDeg { get; init; }

    /// <summary>Energiehöhe in Metern, h + v²/(2g). Bezugs-Größe für SEP.</summary>
    public double? EnergyHeightM { get; init; }

    /// <summary>Spezifische überschüssige Leistung in Watt pro Newton —
    /// Änderung der Energiehöhe.</summary>
    public double? SpecificExcessPower { get; init; }

    /// <summary>Raumenergie-Trend, differenziert pro Sekunde.
    /// Positiv = Energie wächst, negativ = sinkt.</summary>
    public double? SpaceEnergyTrend { get; init; }

    /// <summary>true wenn mindestens ein Planeten-Signal vorhanden ist (alt, vspeedms
    /// oder altMeters).</summary>
    public bool IsPlanetaryFlight { get; init; }

    /// <summary>EnergyTrend normalisiert auf 0–100 % über Rolling-Window
    /// des eigenen [min,max]. Bestehendes SpaceEnergyTrend bleibt
    /// erhalten für andere Display-Zwecke.</summary>
    public double? EnergyTrendNormalized { get; init; }

    /// <summary>EnergyEfficiencyPct = HorizontalSpeed / |VerticalSpeed| × 100.
    /// Alternative Flugeffizienz-Metrik neben GlideRatio. null bei VS=0 oder HS=0.</summary>
    public double? EnergyEfficiencyPct { get; init; }

    /// <summary>Normalisierte EnergyTrend-Werte 0-100 für Sparkline
    /// im Display. Default = leere Read-only-Liste.</summary>
    public IReadOnlyList<double> EnergyTrendHistory { get; init; } = [];

    /// <summary>ILS Sink-Rate gegen den 3° Glide-Slope, m/s.</summary>
    public double? RequiredVs3Deg { get; init; }

    /// <summary>Abstiegsanfangs-Distanz in Metern, alt / tan(glideslope).</summary>
    public double? TopOfDescentDistanceM { get; init; }

    /// <summary>Restzeit bis Bodenkontakt in Sekunden, alt / VSpeed (wenn Sinken).</summary>
    public double? TimeToGroundSec { get; init; }

    // ─── Space-Mode-Spezifische Metriken ────────────────────────

    /// <summary>Bremsweg in Metern aus v²/(2a). Null wenn kein Beschleunigungssignal.</summary>
    public double? StoppingDistanceM { get; init; }

    /// <summary>Bremszeit in Sekunden aus v/a.</summary>
    public double? StoppingTimeSec { get; init; }

    /// <summary>Zeit bis 90% der Schiffs-Geschwindigkeit in Sekunden.</summary>
    public double? TimeTo90Sec { get; init; }

    /// <summary>Zeit für eine Richtungsumkehr (180°) aus 180/|ω|.</summary>
    public double? TurnReversalSec { get; init; }

    /// <summary>Zeit für einen Vollkreis aus 360/|ω|.</summary>
    public double? Turn360Sec { get; init; }

    /// <summary>Peak Beschleunigung im Verlauf (m/s²).</summary>
    public double? PeakAcceleration { get; init; }

    /// <summary>Peak Verzögerung im Verlauf (häufig negativ, m/s²).</summary>
    public double? PeakDeceleration { get; init; }

    /// <summary>Höchste erreichte Geschwindigkeit im Verlauf (m/s).</summary>
    public double? PeakSpeed { get; init; }

    /// <summary>Gleitzahl, dimensionslos.</summary>
    public double? GlideRatio { get; init; }

    /// <summary>Staudruck in kPa.</summary>
    public double? DynamicPressureKpa { get; init; }

    /// <summary>Treibstoff-Verbrauch pro Sekunde.</summary>
    public double? FuelFlowPerSec { get; init; }

    /// <summary>Verbleibende Zeit bis Treibstoff leer in Sekunden.</summary>
    public double? FuelEnduranceSec { get; init; }

    /// <summary>Reichweite mit dem verbleibenden Treibstoff in Metern.</summary>
    public double? FuelRangeM { get; init; }

    /// <summary>Boost-Dauer in Sekunden bei aktuellem Verbrauch.</summary>
    public double? BoostTimeSec { get; init; }

    /// <summary>Boost-Recharge-ETA aus Max − Current.</summary>
    public double? BoostRechargeEtaSec { get; init; }

    /// <summary>Schild-Ausfall-ETA bei aktueller Trefferrate. Null wenn nicht unter Beschuss.</summary>
    public double? ShieldTimeToDownSec { get; init; }

    /// <summary>Hull-Ausfall-ETA bei aktueller durchschnittlicher Trefferrate.</summary>
    public double? HullTimeToDownSec { get; init; }

    /// <summary>Schild-Schadenrate in %/s über 5-s-Fenster.</summary>
    public double? ShieldPercentRate { get; init; }

    /// <summary>Hull-Schadenrate in %/s über 5-s-Fenster.</summary>
    public double? HullPercentRate { get; init; }

    /// <summary>Schild-Recharge-ETA aus Max − Current.</summary>
    public double? ShieldRechargeEtaSec { get; init; }

    /// <summary>Schild-Schadenrate delta pro Sekunde (%/s) über 5-s-Fenster.</summary>
    public double? ShieldDamageRatePercentPerSec { get; init; }

    /// <summary>Hull-Schadenrate delta pro Sekunde (%/s) über 5-s-Fenster.</summary>
    public double? HullDamageRatePercentPerSec { get; init; }

    /// <summary>Vertikalgeschwindigkeit beim letzten Landing-Ereignis (m/s).</summary>
    public double? LastTouchdownVs { get; init; }

    /// <summary>Landenote als String A bis F.</summary>
    public string? LandingGrade { get; init; }

    /// <summary>Anzahl registrierter Landing-Ereignisse in dieser Session.</summary>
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
