namespace dorvonix.Services.Voice;

/// <summary>
/// One audio endpoint in a device picker. An empty id stands for the system default device.
/// </summary>
public sealed record AudioDeviceOption(string Id, string Name)
{
    public override string ToString() => Name;
}
