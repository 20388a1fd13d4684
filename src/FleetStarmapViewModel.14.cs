namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
}
