using System;
using System.Windows.Media;

namespace dorvonix;

/// <summary>
/// View-model for the standalone 2D star-map view of fleet presence.
/// </summary>
public sealed partial class FleetStarmapViewModel : VoipObservable
{
    private sealed partial record PlayerCandidate(
        string PlayerId,
        string Callsign,
        string PrimaryNetName,
        string AllNetsText,
        Brush NetAccent,
        bool IsSelf,
        bool IsLeader,
        bool IsTalking,
        bool IsMultiNet,
        string Location,
        string QtDestination,
        bool IsInQt,
        byte SessionCode,
        DateTimeOffset? LocationUpdatedUtc,
        string ScVehicleId,
        string ShipName,
        string CrewRole,
        string VitalsText,
        Brush VitalsBrush,
        string ShipStatusText,
        Brush ShipStatusBrush,
        string SpaceTagText,
        Brush SpaceTagBrush,
        bool HasAlert,
        Brush AlertBrush,
        bool HasShardMismatch,
        byte FlightFlags,
        byte QtFuelPercent,
        byte H2FuelPercent,
        byte QtProgressPct,
        ushort QtEtaSeconds,
        byte ThreatFlags,
        bool CanWatchCam,
        string WatchNetId,
        Guid WatchRelayId,
        string ScHandle = null,
        // True when this player is aboard another player's ship; their card
        // then reads "ON BOARD" unless a non-pilot seat role is known.
        bool IsBoardedPassenger = false);

    // Crew-role display routing. Categories, in priority order:
    //   0) Pilot    — explicit Pilot / Captain / Driver role, or the
    //                 single-pilot fallback when no role is known.
    //                 Never for a boarded passenger.
    //   1) Co-Pilot — "CO-PILOT" / "COPILOT" / "XO".
    //   2) Turret   — "TURRET" / "GUNNER" / "WEAPONS".
    //   3) Wing     — engineering, medic, navigation or scanning stations.
    //   4) Other    — any other named role.
    //   5) On board — boarded passenger.
    //   6) Crew     — empty fallback.
    private static (string Label, Brush Accent, int Priority) ClassifyCrewRole(PlayerCandidate c, bool isSinglePilotFallback)
    {
        // Null or whitespace-only roles become empty, so they count as no role below.
        var raw = (c.CrewRole ?? "").Trim();
        var role = raw.ToUpperInvariant();

        // Exact match, not Contains, so "CO-PILOT" does not count as pilot here.
        bool isExplicitPilotRole =
            role == "PILOT" ||
            role == "CAPTAIN" ||
            role == "DRIVER";

        // A boarded passenger whose role is "PILOT" skips this and falls through to "ON BOARD";
        // one with "CAPTAIN" or "DRIVER" keeps that label at priority 5.
        if (!c.IsBoardedPassenger && isExplicitPilotRole)
            return ("PILOT", UiBrushes.Cyan, 0);

        if (!c.IsBoardedPassenger && isSinglePilotFallback && string.IsNullOrEmpty(role))
            return ("PILOT", UiBrushes.Cyan, 0);

        // Substring matches, so " gunner " becomes "GUNNER" and returns Green at priority 2.
        bool isCopilot =
            role.Contains("CO-PILOT") ||
            role.Contains("COPILOT") ||
            role == "XO";

        bool isTurret =
            role.Contains("TURRET") ||
            role.Contains("GUNNER") ||
            role.Contains("WEAPONS");

        bool isWing =
            role.Contains("ENG") ||
            role.Contains("MEDIC") ||
            role.Contains("NAV") ||
            role.Contains("SCAN");

        // Checked in priority order: a role matching both co-pilot and turret gets 1. These three
        // apply to boarded passengers too.
        if (isCopilot)
            return (role, UiBrushes.Cyan, 1);

        if (isTurret)
            return (role, UiBrushes.Green, 2);

        if (isWing)
            return (role, UiBrushes.Green, 3);

        if (!string.IsNullOrEmpty(role) && !c.IsBoardedPassenger)
            return (role, UiBrushes.Green, 4);

        // Only a bare "PILOT" is replaced. Any other role text is still shown, in amber.
        if (c.IsBoardedPassenger)
            return (string.IsNullOrEmpty(role) || role == "PILOT" ? "ON BOARD" : role, UiBrushes.Amber, 5);

        return ("CREW", UiBrushes.Muted, 6);
    }
}
