/*
 * Immutable record grouping a device id, a gain value and two boolean switches.
 */
namespace dorvonix.Models;

public sealed record AiMicSettings(
    string DeviceId,
    double Gain,
    bool AutoGain,
    bool AutoFixSilentStereo);
