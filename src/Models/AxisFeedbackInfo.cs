namespace dorvonix.Models;

/// <summary>Axis feedback for the cockpit analog panel.</summary>
/// <param name="Resistance">Feedback resistance, or <c>null</c> while unknown.</param>
/// <param name="Damping">Damping coefficient, or <c>null</c> while unknown.</param>
public sealed record class AxisFeedbackInfo(double? Resistance, double? Damping);
