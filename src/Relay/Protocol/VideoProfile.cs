namespace dorvonix.Relay.Protocol;

/// <summary>
/// Preset video layouts.
/// </summary>
public enum VideoProfile : byte
{
    Grid = 0,
    Solo = 1
}

/// <summary>
/// Values rise with quality, so Low through Ultra compare in numeric order.
/// </summary>
public enum VideoQualityPreset : byte
{
    Low = 0,
    Medium = 1,
    High = 2,
    VeryHigh = 3,
    Ultra = 4
}
