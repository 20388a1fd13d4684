/*
 * Turns groups of resolved player candidates into starmap fleet-unit view models, and rewrites
 * passenger vehicle ids of the form "@handle" so they point at the vehicle of the player with that
 * handle. CreateUnitFromGroup picks one member for identity and display, and may pick another for
 * flight, quantum travel and fuel status. It ORs or Any-combines alerts, combat, threat and
 * presence flags across every member, then derives the text and brush fields from those values.
 * NormalizeCandidateVehicleIds makes two passes: it first indexes players who report a real
 * vehicle id by handle and callsign, then merges each "@" passenger with that owner's vehicle
 * data.
 */
using System.Globalization;
using System.Windows.Media;
using dorvonix.Models;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    /// <summary>
    /// The group must hold at least one member, because group[0] is the last display fallback and
    /// throws on an empty list. The display member supplies identity, ship and location resolution,
    /// while the status member supplies flight flags, fuel and QT fields, so the two can be
    /// different people.
    /// </summary>
    private static StarmapFleetUnitVm CreateUnitFromGroup(
        List<ResolvedCandidate> group,
        StarmapNode node,
        DateTimeOffset now)
    {
        // Display priority: self > leader > pilot > first
        var displayMember = group.FirstOrDefault(g => g.Candidate.IsSelf)
            ?? group.FirstOrDefault(g => g.Candidate.IsLeader)
            ?? group.FirstOrDefault(g => string.Equals(g.Candidate.CrewRole, "PILOT", StringComparison.OrdinalIgnoreCase))
            ?? group[0];

        // Status priority: pilot with signal or in QT > in-QT member > member with signal or fuel data > displayMember
        var statusSource = group.FirstOrDefault(g => string.Equals(g.Candidate.CrewRole, "PILOT", StringComparison.OrdinalIgnoreCase)
                                                      && ((g.Candidate.FlightFlags & 1) != 0 || g.Candidate.IsInQt))
            ?? group.FirstOrDefault(g => g.Candidate.IsInQt)
            ?? group.FirstOrDefault(g => (g.Candidate.FlightFlags & 1) != 0 || g.Candidate.QtFuelPercent <= 100)
            ?? displayMember;

        var display = displayMember.Candidate;
        var status = statusSource.Candidate;
        // Location resolution follows the display member, not the status member, so departure
        // state and node naming stay tied to the shown identity.
        var resolution = displayMember.Resolution;

        // Takes the newest location timestamp across the whole group. FirstOrDefault yields null
        // when no member has one.
        var latestLocationUpdatedUtc = group
            .Select(g => g.Candidate.LocationUpdatedUtc)
            .Where(t => t.HasValue)
            .OrderByDescending(t => t!.Value)
            .FirstOrDefault();
        var age = latestLocationUpdatedUtc.HasValue ? now - latestLocationUpdatedUtc.Value : TimeSpan.Zero;
        // A timestamp later than now would give a negative age, so it is clamped to zero and shown
        // as "NOW".
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        // A unit is stale only with a known timestamp at least 15 minutes old and a status member
        // not in quantum travel.
        var isStale = latestLocationUpdatedUtc.HasValue
                      && age >= TimeSpan.FromMinutes(15)
                      && !status.IsInQt;

        // The inner chain runs only when a timestamp exists; otherwise the text is "LAST". For
        // example, 90 s gives TotalMinutes 1.5, which becomes "1m", and 3 h 20 m becomes "3h".
        var ageText = latestLocationUpdatedUtc.HasValue
            ? age.TotalSeconds < 60 ? "NOW"
            : age.TotalMinutes < 60 ? string.Create(CultureInfo.InvariantCulture, $"{(int)age.TotalMinutes}m")
            : string.Create(CultureInfo.InvariantCulture, $"{(int)age.TotalHours}h")
            : "LAST";

        // QT takes precedence over the departed prefix, so a departed unit in quantum travel shows
        // just "QT".
        var lastReportedTag = status.IsInQt ? "QT"
            : resolution.IsDeparted ? $"DEP {ageText}"
            : ageText;

        var formattedLocation = resolution.ApproximateName != null
            ? $"{resolution.ApproximateName} (anchored at {node.Name})"
            : null;
        // A positive ETA wins over progress. For example, 125 s gives "ETA 2m 05s". With no ETA,
        // progress appears only between 1 and 99 percent.
        var qtSuffix = status.QtEtaSeconds > 0
            ? (status.QtEtaSeconds < 60
                ? $" · ETA {status.QtEtaSeconds}s"
                : $" · ETA {status.QtEtaSeconds / 60}m {status.QtEtaSeconds % 60:00}s")
            : (status.QtProgressPct is >= 1 and <= 99
                ? $" · {status.QtProgressPct}%"
                : "");
        // The wording depends on the status member's QT state and falls back to the raw node name
        // when there is no approximate name.
        var lastReportedDetail = !status.IsInQt
            ? resolution.IsDeparted
                ? $"Departed {formattedLocation ?? node.Name} ({ageText} ago — last reported)"
                : $"Last reported at {formattedLocation ?? node.Name} ({ageText} ago)"
            : string.IsNullOrWhiteSpace(status.QtDestination)
                ? $"In Quantum Travel{qtSuffix}"
                : $"In QT → {status.QtDestination}{qtSuffix}";

        var crewMembers = group.Select(g =>
        {
            var memberThreatFlags = g.Candidate.ThreatFlags;
            // When both crime-stat bits are set, the CS3+ badge wins over CS.
            var isCs3 = (memberThreatFlags & VoipPlayerVm.CrimeStatHostileFlagBit) != 0;
            var isCs = (memberThreatFlags & VoipPlayerVm.CrimeStatMinorFlagBit) != 0;
            return new StarmapCrewMemberVm(
                Callsign: g.Candidate.Callsign,
                RoleText: string.IsNullOrWhiteSpace(g.Candidate.CrewRole) ? "CREW" : g.Candidate.CrewRole,
                VitalsText: g.Candidate.VitalsText,
                VitalsBrush: g.Candidate.VitalsBrush,
                IsLeader: g.Candidate.IsLeader,
                IsTalking: g.Candidate.IsTalking,
                HasShardMismatch: g.Candidate.HasShardMismatch,
                CanWatchCam: g.Candidate.CanWatchCam,
                WatchNetId: g.Candidate.WatchNetId,
                WatchRelayId: g.Candidate.WatchRelayId,
                CrimeStatBadgeText: isCs3 ? "CS3+" : (isCs ? "CS" : ""),
                CrimeStatBadgeBrush: isCs3 ? UiBrushes.Red : (isCs ? UiBrushes.Amber : UiBrushes.Muted));
        }).ToList();

        // Aggregate fleet-wide stats across the full crew group (not just the display member).
        var hasAlert = group.Any(g => g.Candidate.HasAlert);
        // The brush is Amber whenever no alerting member is Red, including when nobody alerts at
        // all; HasAlertStatus decides whether it shows.
        var alertBrush = group.Any(g => g.Candidate.HasAlert && g.Candidate.AlertBrush == UiBrushes.Red)
            ? UiBrushes.Red : UiBrushes.Amber;
        var anyShardMismatch = group.Any(g => g.Candidate.HasShardMismatch);
        // Pick the first watchable player's net attribution for the Cam button.
        var camSource = group.FirstOrDefault(g => g.Candidate.CanWatchCam);

        // Flight-flag bits as read here are: bit 0 signal, 1 in place, 2 nav, 3 spooled, 4 and 5
        // domain, 6 combat, 7 moving. Bits 1, 2, 3 and 7 count only when the signal bit is set.
        // The domain bits and the combat bit are read without a signal.
        var flags = status.FlightFlags;
        var hasSignal = (flags & 1) != 0;
        var isInPlace = hasSignal && (flags & 2) != 0;
        var isNavActive = hasSignal && (flags & 4) != 0;
        var isQuantumSpooled = hasSignal && (flags & 8) != 0;
        var anyMemberInCombat = group.Any(g => (g.Candidate.FlightFlags & 64) != 0);
        // Example: flags 145 (128+16+1) give signal, moving and domain 1, so the line becomes "IN
        // FLIGHT · SCM · ORBIT".
        var flightDomainCode = (byte)((flags >> 4) & 3);
        var flightDomain = flightDomainCode switch
        {
            1 => "ORBIT",
            2 => "ATMO",
            3 => "EVA",
            _ => "",
        };
        var isMoving = hasSignal && (flags & 128) != 0;
        var flightLineParts = new List<string>();
        if (hasSignal)
        {
            flightLineParts.Add(status.IsInQt
                ? "IN QUANTUM TRAVEL"
                : isInPlace ? "LANDED"
                : isMoving ? "IN FLIGHT"
                : "STATIONARY");
            // Only one mode tag is added, with spooled ahead of nav and nav ahead of SCM. SCM
            // needs movement outside QT.
            if (isQuantumSpooled)
                flightLineParts.Add("QT SPOOLED");
            else if (isNavActive)
                flightLineParts.Add("NAV");
            else if (isMoving && !status.IsInQt)
                flightLineParts.Add("SCM");
        }
        else if (status.IsInQt)
        {
            flightLineParts.Add("IN QUANTUM TRAVEL");
        }
        if (!string.IsNullOrEmpty(flightDomain))
            flightLineParts.Add(flightDomain);
        if (anyMemberInCombat)
            flightLineParts.Add("ENGAGED");
        var flightStateLine = string.Join(" · ", flightLineParts);

        var qtPct = status.QtFuelPercent;
        var h2Pct = status.H2FuelPercent;
        // Values above 100 mean "unknown" and are displayed as UNKNOWN.
        var hasQuantumFuel = qtPct <= 100;
        var hasH2Fuel = h2Pct <= 100;
        var isLowQtFuel = hasQuantumFuel && qtPct <= 20;
        var qtFuelText = hasQuantumFuel ? $"QT {qtPct}%" : "QT UNKNOWN";
        var h2FuelText = hasH2Fuel ? $"H2 {h2Pct}%" : "H2 UNKNOWN";
        var fuelSummary = hasSignal ? $"{qtFuelText}  //  {h2FuelText}" : "";
        // Unknown fuel counts as 100, so a unit with both values unknown stays Green. Example: QT
        // 15 and H2 40 give a worst of 15, which is Amber.
        var worstFuel = Math.Min(hasQuantumFuel ? qtPct : 100, hasH2Fuel ? h2Pct : 100);
        var fuelBrush = worstFuel <= 10 ? UiBrushes.Red
            : worstFuel <= 25 ? UiBrushes.Amber
            : UiBrushes.Green;

        // Threat flags from every member are ORed into one byte, so a single flagged crew member
        // marks the whole unit.
        var combinedThreatFlags = group.Aggregate((byte)0, (acc, g) => (byte)(acc | g.Candidate.ThreatFlags));
        var threatSummary = FormatPrimaryThreatTag(combinedThreatFlags);

        // A multi-member group is keyed by its vehicle id; a single member, or one with no vehicle
        // id, keeps the player id.
        var unitId = group.Count > 1 && !string.IsNullOrWhiteSpace(display.ScVehicleId)
            ? $"veh:{display.ScVehicleId}"
            : display.PlayerId;

        // The crew role is appended only for a single-member unit, because a crewed ship has
        // several roles.
        var shipText = string.IsNullOrWhiteSpace(display.ShipName)
            ? ""
            : string.IsNullOrWhiteSpace(display.CrewRole) || group.Count > 1
                ? display.ShipName
                : $"{display.ShipName} // {display.CrewRole}";

        // Map action precedence runs threat, then combat, then low QT fuel, then QT ready; later
        // cases apply only when earlier ones are empty or false.
        var mapActionText = "";
        Brush mapActionBrush = UiBrushes.Muted;
        if (!string.IsNullOrEmpty(threatSummary))
        {
            mapActionText = threatSummary;
            // Mask 37 covers bits 0, 2 and 5 of the combined threat flags; any of them makes the
            // tag Red instead of Amber.
            mapActionBrush = (combinedThreatFlags & 37) != 0 ? UiBrushes.Red : UiBrushes.Amber;
        }
        else if (anyMemberInCombat)
        {
            mapActionText = "ENGAGED";
            mapActionBrush = UiBrushes.Red;
        }
        else if (isLowQtFuel)
        {
            mapActionText = "LOW QT";
            mapActionBrush = UiBrushes.Amber;
        }
        else if (isQuantumSpooled && !status.IsInQt)
        {
            mapActionText = "QT RDY";
            mapActionBrush = UiBrushes.Cyan;
        }

        // Presence flags (self, leader, talking, multi-net) are true if any member has them. Ship
        // status prefers the status member's text and falls back to the display member's.
        return new StarmapFleetUnitVm
        {
            UnitId = unitId,
            Callsign = display.Callsign,
            SystemId = node.SystemId,
            NodeId = node.Id,
            NodeName = node.Name,
            RawLocation = resolution.RawLocation,
            PrimaryNetName = display.PrimaryNetName,
            AllNetsText = display.AllNetsText,
            NetAccent = display.NetAccent,
            IsSelf = group.Any(g => g.Candidate.IsSelf),
            IsLeader = group.Any(g => g.Candidate.IsLeader),
            IsTalking = group.Any(g => g.Candidate.IsTalking),
            IsMultiNet = group.Any(g => g.Candidate.IsMultiNet),
            IsDeparted = resolution.IsDeparted,
            IsInQt = status.IsInQt,
            QtRouteText = status.QtDestination ?? "",
            IsStale = isStale,
            LastReportedTag = lastReportedTag,
            LastReportedDetail = lastReportedDetail,
            ShipText = shipText,
            VitalsSummary = display.VitalsText,
            VitalsBrush = display.VitalsBrush,
            ShipStatusSummary = !string.IsNullOrWhiteSpace(status.ShipStatusText) ? status.ShipStatusText : display.ShipStatusText,
            ShipStatusBrush = !string.IsNullOrWhiteSpace(status.ShipStatusText) ? status.ShipStatusBrush : display.ShipStatusBrush,
            SpaceTagText = display.SpaceTagText,
            SpaceTagBrush = display.SpaceTagBrush,
            HasAlertStatus = hasAlert,
            AlertBrush = alertBrush,
            HasShardMismatch = anyShardMismatch,
            IsInCombat = anyMemberInCombat,
            IsQuantumSpooled = isQuantumSpooled,
            IsLowQtFuel = isLowQtFuel,
            QtProgressPct = status.QtProgressPct,
            QtEtaSeconds = status.QtEtaSeconds,
            ThreatFlags = combinedThreatFlags,
            ThreatSummary = threatSummary,
            FlightStateLine = flightStateLine,
            FuelSummary = fuelSummary,
            FuelBrush = fuelBrush,
            MapActionTag = mapActionText,
            MapActionBrush = mapActionBrush,
            CanWatchCam = camSource != null,
            WatchNetId = camSource?.Candidate.WatchNetId ?? "",
            WatchRelayId = camSource?.Candidate.WatchRelayId ?? Guid.Empty,
            CrewCount = group.Count,
            Crew = crewMembers,
        };
    }

    /// <summary>
    /// A ScVehicleId starting with '@' names the handle or callsign of the player whose vehicle the
    /// passenger is aboard. An empty input list is returned as the same instance; otherwise a new
    /// list in the same order is built.
    /// </summary>
    private static List<PlayerCandidate> NormalizeCandidateVehicleIds(List<PlayerCandidate> candidates)
    {
        if (candidates.Count == 0) return candidates;

        // Only candidates with a real, non-"@" vehicle id become owners. Keys are trimmed and
        // uppercased, and TryAdd keeps the first owner listed for a key.
        var ownerByHandle = new Dictionary<string, PlayerCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate.ScVehicleId) || candidate.ScVehicleId.StartsWith('@')) continue;
            if (!string.IsNullOrWhiteSpace(candidate.ScHandle))
                ownerByHandle.TryAdd(candidate.ScHandle.Trim().ToUpperInvariant(), candidate);
            if (!string.IsNullOrWhiteSpace(candidate.Callsign))
                ownerByHandle.TryAdd(candidate.Callsign.Trim().ToUpperInvariant(), candidate);
        }

        var normalized = new List<PlayerCandidate>(candidates.Count);
        foreach (var candidate in candidates)
        {
            // Candidates with no vehicle id or a real one pass through unchanged.
            if (string.IsNullOrWhiteSpace(candidate.ScVehicleId) || !candidate.ScVehicleId.StartsWith('@'))
            {
                normalized.Add(candidate);
                continue;
            }

            // Strips the '@', then trims and uppercases so the key matches the owner index.
            var ownerHandle = candidate.ScVehicleId[1..].Trim().ToUpperInvariant();
            if (ownerHandle.Length > 0 && ownerByHandle.TryGetValue(ownerHandle, out var owner))
            {
                // The owner's location is used when the passenger has none, when only the owner is
                // in QT, or when the owner's timestamp is newer or the passenger's is missing.
                var ownerLocationIsFresher = string.IsNullOrWhiteSpace(candidate.Location)
                                             || (owner.IsInQt && !candidate.IsInQt)
                                             || (owner.LocationUpdatedUtc.HasValue
                                                 && (!candidate.LocationUpdatedUtc.HasValue
                                                     || owner.LocationUpdatedUtc.Value > candidate.LocationUpdatedUtc.Value));
                // The passenger takes the owner's vehicle id so both land in one multi-member
                // unit. QT state is ORed, and the passenger's own ship name is kept when present.
                normalized.Add(candidate with
                {
                    ScVehicleId = owner.ScVehicleId!,
                    ShipName = string.IsNullOrWhiteSpace(candidate.ShipName) ? owner.ShipName : candidate.ShipName,
                    Location = ownerLocationIsFresher && !string.IsNullOrWhiteSpace(owner.Location) ? owner.Location : candidate.Location,
                    QtDestination = owner.IsInQt && !string.IsNullOrWhiteSpace(owner.QtDestination)
                        ? owner.QtDestination
                        : candidate.QtDestination,
                    IsInQt = candidate.IsInQt || owner.IsInQt,
                    LocationUpdatedUtc = ownerLocationIsFresher && owner.LocationUpdatedUtc.HasValue ? owner.LocationUpdatedUtc : candidate.LocationUpdatedUtc,
                    IsBoardedPassenger = true,
                });
                continue;
            }

            // With no owner found, the id is rewritten to the normalized "@HANDLE" form, so " bob"
            // and "Bob" give the same "@BOB" and those passengers still share an id.
            normalized.Add(candidate with { ScVehicleId = "@" + ownerHandle, IsBoardedPassenger = true });
        }

        return normalized;
    }
}
