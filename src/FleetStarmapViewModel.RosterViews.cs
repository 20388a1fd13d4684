/*
 * Builds the starmap roster for the active system from resolved player candidates, as three
 * collections: a flat user list, ship cards and users on foot. BuildFleetRosterViews sorts the
 * candidates once and splits them with PilotedSpaceVehicle. It then groups shipboard candidates by
 * vehicle, and for each group picks lead, drive-state and status members to compose card text and
 * brushes through the static formatters below. Crew rows come from BuildShipCrewRow ordered by
 * CrewRoleOrder, and user rows come from BuildRosterRowFromCandidate. Each group key is matched
 * against the collapsed-key set and the selected key, so expansion and selection carry across
 * rebuilds.
 */
using System.Globalization;
using System.Windows.Media;
using dorvonix.Controls;
using dorvonix.Models;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    /// <summary>
    /// The now parameter is the reference instant for every age label built here, so all rows and
    /// cards in one refresh are aged against the same clock.
    /// </summary>
    private void BuildFleetRosterViews(
        List<ResolvedCandidate> activeList,
        Func<ResolvedCandidate, string> resolveUnitId,
        DateTimeOffset now)
    {
        // The collections are cleared before the empty check, so an empty candidate list leaves
        // all three views empty instead of keeping the previous rows.
        ActiveSystemUserRows.Clear();
        ActiveSystemShipGroups.Clear();
        ActiveSystemOnFootUsers.Clear();
        if (activeList.Count == 0)
            return;

        // Descending order on booleans puts true first: self, then leaders, then those in quantum
        // travel, then callsign ignoring case. The on-foot list below keeps this same order
        // because it is filled from this list.
        List<ResolvedCandidate> rosterOrdered = activeList
            .OrderByDescending(rc => rc.Candidate.IsSelf)
            .ThenByDescending(rc => rc.Candidate.IsLeader)
            .ThenByDescending(rc => rc.Candidate.IsInQt)
            .ThenBy(rc => rc.Candidate.Callsign, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (ResolvedCandidate rc in rosterOrdered)
            ActiveSystemUserRows.Add(BuildRosterRowFromCandidate(rc, resolveUnitId(rc), now));

        List<ResolvedCandidate> inShip = new();
        List<ResolvedCandidate> onFoot = new();
        foreach (ResolvedCandidate rc in rosterOrdered)
        {
            // A candidate in EVA with no vehicle id counts as on foot even when it has a ship
            // name.
            if (PilotedSpaceVehicle(rc.Candidate))
                inShip.Add(rc);
            else
                onFoot.Add(rc);
        }

        // Candidates without a vehicle id get a per-player "solo:" key, so each forms its own
        // card. Vehicle ids are trimmed and compared ignoring case, so "AB12" and "ab12 " share
        // one card.
        List<IGrouping<string, ResolvedCandidate>> shipGroups = inShip
            .GroupBy(
                rc => string.IsNullOrWhiteSpace(rc.Candidate.ScVehicleId)
                    ? "solo:" + rc.Candidate.PlayerId
                    : "veh:" + rc.Candidate.ScVehicleId.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        List<StarmapShipGroupVm> built = new(shipGroups.Count);
        foreach (IGrouping<string, ResolvedCandidate> grp in shipGroups)
        {
            List<ResolvedCandidate> members = grp.ToList();
            // Only the exact role PILOT wins here, although CrewRoleOrder also ranks CAPTAIN and
            // DRIVER first. Groups are never empty, so members[0] always exists and a group made
            // only of boarded passengers still gets a lead.
            ResolvedCandidate lead = members.FirstOrDefault(m => !m.Candidate.IsBoardedPassenger
                && string.Equals(m.Candidate.CrewRole, "PILOT", StringComparison.OrdinalIgnoreCase))
                ?? members.FirstOrDefault(m => !m.Candidate.IsBoardedPassenger && m.Candidate.IsSelf)
                ?? members.FirstOrDefault(m => !m.Candidate.IsBoardedPassenger && m.Candidate.IsLeader)
                ?? members.FirstOrDefault(m => !m.Candidate.IsBoardedPassenger)
                ?? members[0];

            // Drive data comes from a member in quantum travel, else from one with flight-flag bit
            // 1 set or a known QT fuel value (at most 100), else from the lead. Values above 100
            // are treated as unknown throughout.
            ResolvedCandidate driveFleetSource = members.FirstOrDefault(m => m.Candidate.IsInQt)
                ?? members.FirstOrDefault(m => (m.Candidate.FlightFlags & 1) != 0 ||
                                               m.Candidate.QtFuelPercent <= 100)
                ?? lead;
            PlayerCandidate fleet = driveFleetSource.Candidate;
            // The name comes from the first member with a real ship name, skipping the "ON FOOT"
            // placeholder.
            string shipName = members.Select(m => m.Candidate.ShipName?.Trim())
                                     .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)
                                                          && !string.Equals(s, "ON FOOT", StringComparison.OrdinalIgnoreCase))
                ?? "UNIDENTIFIED VESSEL";
            // Takes the newest update time across the crew. With no timestamps FirstOrDefault
            // yields null, and the label becomes "LAST".
            string localAgeRaw = FormatRelativeAge(members
                .Select(m => m.Candidate.LocationUpdatedUtc)
                .Where(t => t.HasValue)
                .OrderByDescending(t => t!.Value)
                .FirstOrDefault(), now);

            bool inQt = fleet.IsInQt;
            string locationPrefix = inQt
                ? "QT"
                : lead.Resolution.IsDeparted
                    ? "DEP " + localAgeRaw
                    : localAgeRaw;
            Brush cardTickBrush = inQt ? UiBrushes.Cyan : UiBrushes.Amber;

            string shipLocationDetail = inQt && !string.IsNullOrWhiteSpace(fleet.QtDestination)
                ? lead.Resolution.Node.Name + " → " + fleet.QtDestination
                : lead.Resolution.Node.Name;
            // With 45% QT fuel the line reads, for example, "Node → Dest · QT 45%". Unknown fuel
            // adds nothing.
            if (fleet.QtFuelPercent <= 100)
                shipLocationDetail += $" · QT {fleet.QtFuelPercent}%";

            // Flags are OR-ed across the crew, so one member with 1 and another with 16 give 17,
            // whose primary tag is MISSILE because bit 1 is checked first.
            byte mergedThreat = members.Aggregate((byte)0, (acc, m) => (byte)(acc | m.Candidate.ThreatFlags));
            string threatTag = FormatPrimaryThreatTag(mergedThreat);
            bool anyInCombat = members.Any(m => (m.Candidate.FlightFlags & 64) != 0);
            bool lowQt = fleet.QtFuelPercent <= 20;
            string mapCardAction;
            Brush mapCardActionBrush;
            // Priority runs threat tag, then combat (flight bit 64 on any member), then QT fuel of
            // 20% or less, then no action. Threat bits 1, 4 or 32 colour the tag red and the other
            // threat bits colour it amber.
            if (!string.IsNullOrEmpty(threatTag))
            {
                mapCardAction = threatTag;
                mapCardActionBrush = (mergedThreat & (1 | 4 | 32)) != 0
                    ? UiBrushes.Red
                    : UiBrushes.Amber;
            }
            else if (anyInCombat)
            {
                mapCardAction = "ENGAGED";
                mapCardActionBrush = UiBrushes.Red;
            }
            else if (lowQt)
            {
                mapCardAction = "LOW QT";
                mapCardActionBrush = UiBrushes.Amber;
            }
            else
            {
                mapCardAction = "";
                mapCardActionBrush = UiBrushes.Muted;
            }

            bool anyAlertAcrossCrew = members.Any(m => m.Candidate.HasAlert);
            // The red test compares brush references, so it only matches members whose alert brush
            // is the shared UiBrushes.Red instance.
            Brush alertBrushAcrossCrew = members.Any(m => m.Candidate.HasAlert && m.Candidate.AlertBrush == UiBrushes.Red)
                ? UiBrushes.Red
                : UiBrushes.Amber;

            // Each crew row's accent is the accent of the net whose Id equals the member's
            // WatchNetId, with green when no net matches. Rows sort by role rank, then leaders
            // first, then callsign.
            List<StarmapShipCrewRowVm> crew = members
                .Select(rc => (Order: CrewRoleOrder(rc.Candidate.CrewRole), Row: BuildShipCrewRow(rc.Candidate,
                    rc.Candidate.IsLeader, rc.Candidate.IsSelf,
                    resolveUnitId(rc), _comms.Nets.FirstOrDefault(n => n.Id == rc.Candidate.WatchNetId)?.AccentBrush ?? UiBrushes.Green)))
                .OrderBy(x => x.Order)
                .ThenByDescending(x => x.Row.IsLeader)
                .ThenBy(x => x.Row.Callsign, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Row)
                .ToList();

            bool hasSignal = (fleet.FlightFlags & 1) != 0;
            bool landed = (fleet.FlightFlags & 2) != 0;
            bool isQtSpooled = (fleet.FlightFlags & 8) != 0;
            bool isNavActive = (fleet.FlightFlags & 4) != 0;
            bool airborne = (fleet.FlightFlags & 128) != 0;
            // Bits 4 and 5 hold the domain. For example, FlightFlags 33 gives (33 >> 4) & 3 = 2,
            // which is ATMO, and bit 1 is set, so hasSignal is true.
            int domainCode = (fleet.FlightFlags >> 4) & 3;
            string domainLabel = domainCode switch
            {
                1 => "SPACE",
                2 => "ATMO",
                3 => "EVA",
                _ => "",
            };

            List<string> flightParts = new List<string>();
            if (hasSignal)
            {
                // With flags 33 and not in quantum travel, the state is STATIONARY because neither
                // bit 2 nor bit 128 is set, and the line becomes "STATIONARY · ATMO".
                flightParts.Add(
                    inQt
                        ? "IN QUANTUM TRAVEL"
                        : landed ? "LANDED" : airborne ? "IN FLIGHT" : "STATIONARY");
                if (isQtSpooled)
                    flightParts.Add("QT SPOOLED");
                else if (isNavActive)
                    flightParts.Add("NAV");
                else if (airborne && !inQt)
                    flightParts.Add("SCM");
            }
            else if (inQt)
            {
                // Without the signal bit, quantum travel is the only flight state still shown.
                flightParts.Add("IN QUANTUM TRAVEL");
            }

            if (!string.IsNullOrEmpty(domainLabel))
                flightParts.Add(domainLabel);

            if (anyInCombat)
                flightParts.Add("ENGAGED");

            string flightLine = string.Join(" · ", flightParts);

            bool qtTankKnown = fleet.QtFuelPercent <= 100;
            bool h2TankKnown = fleet.H2FuelPercent <= 100;
            // The fuel line stays empty only when there is no signal and neither tank is known.
            // With QT 40 and H2 unknown it reads "QT 40%  //  H2 UNKNOWN".
            string fuelLine = hasSignal || qtTankKnown || h2TankKnown
                ? (qtTankKnown && h2TankKnown
                    ? $"QT {fleet.QtFuelPercent}%  //  H2 {fleet.H2FuelPercent}%"
                    : qtTankKnown ? $"QT {fleet.QtFuelPercent}%  //  H2 UNKNOWN"
                    : h2TankKnown ? $"QT UNKNOWN  //  H2 {fleet.H2FuelPercent}%" : "QT UNKNOWN  //  H2 UNKNOWN")
                : "";

            // An unknown tank counts as 100 so it cannot drive the colour. With QT 8 and H2
            // unknown the minimum is 8, which gives a red bar, while 20 gives amber and 30 gives
            // green.
            int drivePercentMin = Math.Min(
                qtTankKnown ? fleet.QtFuelPercent : 100,
                h2TankKnown ? fleet.H2FuelPercent : 100);
            Brush fuelBar = drivePercentMin <= 10
                ? UiBrushes.Red
                : drivePercentMin <= 25
                    ? UiBrushes.Amber
                    : UiBrushes.Green;

            // The null-safe pattern skips a missing or zero ETA. For example, 125 seconds becomes
            // " · ETA 2m 05s" and 45 becomes " · ETA 45s".
            string qtProgressSuffix = fleet.QtEtaSeconds is > 0
                ? fleet.QtEtaSeconds < 60
                    ? $" · ETA {fleet.QtEtaSeconds}s"
                    : $" · ETA {fleet.QtEtaSeconds / 60}m {fleet.QtEtaSeconds % 60:00}s"
                : "";
            // Progress is shown only from 1 to 99, for example " (45% · ETA 2m 05s)". At 0 or 100
            // only the ETA suffix remains.
            string progressFragment = fleet.QtProgressPct is >= 1 and <= 99
                ? $" ({fleet.QtProgressPct}%{qtProgressSuffix})"
                : qtProgressSuffix;
            string shipLastReportedDetail = inQt && !string.IsNullOrWhiteSpace(fleet.QtDestination)
                ? $"IN QUANTUM: {lead.Resolution.Node.Name} → {fleet.QtDestination}{progressFragment}"
                : lead.Resolution.IsDeparted
                    ? $"DEPARTED {lead.Resolution.Node.Name} · {localAgeRaw} AGO"
                    : $"LAST REPORTED AT {lead.Resolution.Node.Name} · {localAgeRaw} AGO";

            // Text and brush come from the same member, and the placeholder always pairs with the
            // muted brush.
            ResolvedCandidate statusSource = members.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Candidate.ShipStatusText))
                                             ?? lead;
            string shipStatusLine = !string.IsNullOrWhiteSpace(statusSource.Candidate.ShipStatusText)
                ? statusSource.Candidate.ShipStatusText
                : "HULL/SHD TELEMETRY STANDBY";
            Brush shipStatusBrush = !string.IsNullOrWhiteSpace(statusSource.Candidate.ShipStatusText)
                ? statusSource.Candidate.ShipStatusBrush
                : UiBrushes.Muted;

            // Text and brush are taken from one member together so they stay matched. When no
            // member has a tag, the lead's values are used as they are.
            ResolvedCandidate tagSource = members.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Candidate.SpaceTagText))
                                          ?? lead;

            // Primary net names are deduplicated ignoring case. If no member has one, the lead's
            // AllNetsText is used instead.
            string fleetNetworks = string.Join(" · ",
                members.Select(m => m.Candidate.PrimaryNetName)
                       .Where(n => !string.IsNullOrWhiteSpace(n))
                       .Distinct(StringComparer.OrdinalIgnoreCase));
            var (shipCrimeBadge, shipCrimeBadgeBrush) = MergedPlayerCrimeStatBadge(mergedThreat);
            // The camera prefers a non-passenger whose location is not a planet or moon, then any
            // member that can be watched. A null result disables watching.
            ResolvedCandidate shipCamSource = members.FirstOrDefault(m => !m.Candidate.IsBoardedPassenger
                                               && m.Resolution.Node.Kind is not (StarmapBodyKind.Planet or StarmapBodyKind.Moon) && m.Candidate.CanWatchCam)
                                              ?? members.FirstOrDefault(m => m.Candidate.CanWatchCam);
            // The lead is a boarded passenger only when every member is one, because the lead
            // chain tries every non-passenger first.
            string pilotLine = lead.Candidate.IsBoardedPassenger
                ? $"BOARDED · LEAD {lead.Candidate.Callsign}"
                : $"PILOT: {lead.Candidate.Callsign}";
            // CanWatchCam, WatchNetId and WatchRelayId all derive from the same camera source.
            // With none, the ids fall back to an empty string and Guid.Empty.
            StarmapShipGroupVm groupVm = new StarmapShipGroupVm
            {
                ShipKey = grp.Key,
                TargetUnitId = resolveUnitId(lead),
                ShipName = shipName.ToUpperInvariant(),
                PilotLine = pilotLine,
                AllNetsText = string.IsNullOrEmpty(fleetNetworks)
                    ? lead.Candidate.AllNetsText
                    : fleetNetworks,
                LocationLine = shipLocationDetail,
                LastReportedDetail = shipLastReportedDetail,
                NetAccent = lead.Candidate.NetAccent,
                LastReportedTag = locationPrefix,
                LastReportedBrush = cardTickBrush,
                IsInQt = inQt,
                HasAlertStatus = anyAlertAcrossCrew,
                AlertBrush = alertBrushAcrossCrew,
                HasShardMismatch = members.Any(m => m.Candidate.HasShardMismatch),
                ShipStatusSummary = shipStatusLine,
                ShipStatusBrush = shipStatusBrush,
                SpaceTagText = tagSource.Candidate.SpaceTagText,
                SpaceTagBrush = tagSource.Candidate.SpaceTagBrush,
                FlightStateLine = flightLine,
                FuelSummary = fuelLine,
                FuelBrush = fuelBar,
                MapActionTag = mapCardAction,
                MapActionBrush = mapCardActionBrush,
                CrimeStatBadgeText = shipCrimeBadge,
                CrimeStatBadgeBrush = shipCrimeBadgeBrush,
                CanWatchCam = shipCamSource != null,
                WatchNetId = shipCamSource?.Candidate.WatchNetId ?? "",
                WatchRelayId = shipCamSource?.Candidate.WatchRelayId ?? Guid.Empty,
                CrewCount = crew.Count,
                Crew = crew,
            };
            // UI state is looked up by group key, so a card keeps its collapsed or selected state
            // across rebuilds only while its vehicle id or player id stays the same.
            groupVm.IsExpanded = !_collapsedShipKeys.Contains(grp.Key);
            groupVm.IsSelected = !string.IsNullOrEmpty(_selectedShipKey)
                                 && string.Equals(grp.Key, _selectedShipKey, StringComparison.OrdinalIgnoreCase);

            built.Add(groupVm);
        }

        // Cards with more crew come first, then those in quantum travel, then those with alerts,
        // then by ship name ignoring case.
        foreach (StarmapShipGroupVm s in built.OrderByDescending(s => s.CrewCount)
                    .ThenByDescending(s => s.IsInQt)
                    .ThenByDescending(s => s.HasAlertStatus)
                    .ThenBy(s => s.ShipName, StringComparer.OrdinalIgnoreCase))
            ActiveSystemShipGroups.Add(s);

        foreach (ResolvedCandidate rc in onFoot)
            ActiveSystemOnFootUsers.Add(BuildRosterRowFromCandidate(rc, resolveUnitId(rc), now));
    }

    /// <summary>
    /// Builds one user row, used for both the flat list and the on-foot list. The subtitle shows
    /// the net name when there is no ship, the ship alone when there is no role, and otherwise
    /// "Ship // ROLE".
    /// </summary>
    private StarmapRosterUserVm BuildRosterRowFromCandidate(ResolvedCandidate rc, string targetUnitId, DateTimeOffset now)
    {
        PlayerCandidate c = rc.Candidate;
        // Tag and brush follow the ship cards: QT, else DEP plus age when departed, else the age.
        string age = FormatRelativeAge(c.LocationUpdatedUtc, now);
        var (crimeText, crimeBrush) = MergedPlayerCrimeStatBadge(c.ThreatFlags);
        return new StarmapRosterUserVm
        {
            PlayerId = c.PlayerId,
            TargetUnitId = targetUnitId,
            Callsign = c.Callsign,
            NodeName = rc.Resolution.Node.Name,
            SubtitleText = string.IsNullOrWhiteSpace(c.ShipName) ? c.PrimaryNetName
                : string.IsNullOrWhiteSpace(c.CrewRole) ? c.ShipName : $"{c.ShipName} // {c.CrewRole}",
            NetAccent = c.NetAccent,
            LastReportedTag = c.IsInQt ? "QT" : rc.Resolution.IsDeparted ? "DEP " + age : age,
            LastReportedBrush = c.IsInQt ? UiBrushes.Cyan : UiBrushes.Amber,
            VitalsText = c.VitalsText,
            VitalsBrush = c.VitalsBrush,
            IsSelf = c.IsSelf,
            IsLeader = c.IsLeader,
            IsTalking = c.IsTalking,
            HasShardMismatch = c.HasShardMismatch,
            CrimeStatBadgeText = crimeText,
            CrimeStatBadgeBrush = crimeBrush,
            CanWatchCam = c.CanWatchCam,
            WatchNetId = c.WatchNetId,
            WatchRelayId = c.WatchRelayId,
        };
    }

    /// <summary>
    /// The role tag and brush come from ClassifyCrewRole without the single-pilot fallback, and the
    /// third tuple element is discarded. The net accent is passed in by the caller rather than read
    /// from the candidate.
    /// </summary>
    private static StarmapShipCrewRowVm BuildShipCrewRow(PlayerCandidate c, bool isLeader, bool isSelf, string targetUnitId, Brush netAccent)
    {
        var (roleTag, roleBrush, _) = ClassifyCrewRole(c, isSinglePilotFallback: false);
        var (crimeText, crimeBrush) = MergedPlayerCrimeStatBadge(c.ThreatFlags);
        return new StarmapShipCrewRowVm
        {
            PlayerId = c.PlayerId,
            TargetUnitId = targetUnitId,
            Callsign = c.Callsign,
            RoleTag = roleTag,
            RoleBrush = roleBrush,
            NetAccent = netAccent,
            VitalsText = c.VitalsText,
            VitalsBrush = c.VitalsBrush,
            IsLeader = isLeader,
            IsTalking = c.IsTalking,
            HasShardMismatch = c.HasShardMismatch,
            CrimeStatBadgeText = crimeText,
            CrimeStatBadgeBrush = crimeBrush,
            CanWatchCam = c.CanWatchCam,
            WatchNetId = c.WatchNetId,
            WatchRelayId = c.WatchRelayId,
        };
    }

    /// <summary>
    /// Sort order of a crew role by its text alone, in the categories of ClassifyCrewRole: pilot,
    /// co-pilot, turret, wing stations, other roles, then no role.
    /// </summary>
    private static int CrewRoleOrder(string crewRole)
    {
        // Null becomes empty and case is ignored. Exact matches come before substring tests, so
        // "CO-PILOT" ranks 1 and not 0. "WEAPONS ENGINEER" ranks 2 because the turret test runs
        // before "ENG". An unmatched role ranks 4 and an empty one ranks 6.
        string role = (crewRole ?? "").Trim().ToUpperInvariant();
        if (role is "PILOT" or "CAPTAIN" or "DRIVER") return 0;
        if (role.Contains("CO-PILOT") || role.Contains("COPILOT") || role == "XO") return 1;
        if (role.Contains("TURRET") || role.Contains("GUNNER") || role.Contains("WEAPONS")) return 2;
        if (role.Contains("ENG") || role.Contains("MEDIC") || role.Contains("NAV") || role.Contains("SCAN")) return 3;
        return role.Length > 0 ? 4 : 6;
    }

    private static readonly Brush[] SharedCargoPalette =
    {
        FreezeBrush(255, 180, 76), FreezeBrush(90, 216, 230), FreezeBrush(198, 136, 255),
        FreezeBrush(255, 126, 107), FreezeBrush(255, 224, 102),
    };

    /// <summary>
    /// Membership tests ignore case because of the OrdinalIgnoreCase comparer.
    /// </summary>
    private static readonly HashSet<string> ArmisticeMajorHubIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "everus", "seraphim", "baijini", "tressler", "hurston", "crusader", "arccorp", "microtech",
        "poi-lorville", "poi-orison", "poi-area18", "poi-newbabbage",
    };

    /// <summary>
    /// Every entry ends in a space, so a match needs the prefix followed by a separate word.
    /// </summary>
    private static readonly string[] KnownShipPrefixes =
    {
        "AEGS ", "AEGIS ", "ANVL ", "ANVIL ", "ARGO ", "BANU ", "CNOU ", "CRUS ", "CRUSADER ",
        "DRAK ", "DRAKE ", "ESPR ", "ESPERIA ", "GAMA ", "GATAC ", "GRIN ", "GREYCAT ", "KRIG ",
        "KRUGER ", "MISC ", "MRAI ", "MIRAI ", "ORIG ", "ORIGIN ", "RSI ", "TMBL ", "TUMBRIL ",
        "VNCL ", "XIAN ", "AOPOA ", "GLSN ",
    };

    private static readonly SolidColorBrush ReconBrush    = FreezeBrush(198, 136, 255);
    private static readonly SolidColorBrush MedevacBrush  = FreezeBrush(255, 112, 150);

    /// <summary>Relative age label from UTC instant vs same clock used for refresh (<see cref="BuildFleetRosterViews"/>).</summary>
    internal static string FormatRelativeAge(DateTimeOffset? updatedUtc, DateTimeOffset nowUtc)
    {
        // A missing timestamp gives "LAST".
        if (updatedUtc is not { } u) return "LAST";
        TimeSpan span = nowUtc - u;
        // Timestamps in the future clamp to zero and read "NOW".
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Values are truncated by the int casts: 59 seconds gives "NOW", 90 seconds "1m", 59.9
        // minutes "59m" and 3.5 hours "3h".
        if (span.TotalSeconds < 60) return "NOW";
        if (span.TotalMinutes < 60) return string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalMinutes}m");
        return string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours}h");
    }

    internal static (string Text, Brush Brush) MergedPlayerCrimeStatBadge(byte threatFlags)
    {
        // The hostile bit is checked first, so it wins when both crime-stat bits are set.
        if ((threatFlags & VoipPlayerVm.CrimeStatHostileFlagBit) != 0) return ("CS3+", UiBrushes.Red);
        if ((threatFlags & VoipPlayerVm.CrimeStatMinorFlagBit) != 0) return ("CS", UiBrushes.Amber);
        return ("", UiBrushes.Muted);
    }

    private static string FormatPrimaryThreatTag(byte threatFlags)
    {
        // Only the first set flag in this order is reported. For example, flags 12 report "SHD
        // CRIT" and not "OVERHEAT".
        if ((threatFlags & 1) != 0) return "MISSILE";
        if ((threatFlags & 4) != 0) return "SHD CRIT";
        if ((threatFlags & 8) != 0) return "OVERHEAT";
        if ((threatFlags & 16) != 0) return "PROX";
        if ((threatFlags & VoipPlayerVm.CrimeStatHostileFlagBit) != 0) return "CS3+";
        if ((threatFlags & VoipPlayerVm.CrimeStatMinorFlagBit) != 0) return "CS";
        return "";
    }

    private static bool PilotedSpaceVehicle(PlayerCandidate c)
    {
        // Domain code 3 (EVA in the card's domain labels) without a vehicle id means on foot.
        // Otherwise a vehicle id decides, and the last fallback is a ship name other than "ON
        // FOOT".
        if (((c.FlightFlags >> 4) & 3) == 3 &&
            string.IsNullOrWhiteSpace(c.ScVehicleId))
            return false;

        if (!string.IsNullOrWhiteSpace(c.ScVehicleId))
            return true;

        return !string.IsNullOrWhiteSpace(c.ShipName) &&
               !string.Equals(c.ShipName.Trim(), "ON FOOT", StringComparison.OrdinalIgnoreCase);
    }
}
