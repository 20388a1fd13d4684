/*
 * Builds the starmap's detail views: a summary of the selected hub node, a drawer of
 * quantum-travel locations around its planet or moon, pin view models, and the list of live player
 * candidates. RebuildSelectedHub reads the selected node and system ids, the active units and the
 * stored pins, and writes SelectedHub and PlanetaryDrawer. It turns each visible pin into a view
 * model through ToPinVm, which calls ResolveTargetSummary to label the pin's target nets.
 * CollectLiveCandidates walks the comms player list on its own and filters it by the enabled net
 * ids it is given.
 */
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    /// <summary>
    /// Rebuilds both the hub card and the planetary drawer from the current selection. Each early
    /// return clears whichever of the two is not built, so stale data from an earlier selection
    /// never stays on screen.
    /// </summary>
    private void RebuildSelectedHub()
    {
        if (string.IsNullOrEmpty(_selectedHubNodeId))
        {
            SelectedHub = null;
            PlanetaryDrawer = null;
            return;
        }

        var node = StarmapCatalog.GetNodeById(_selectedHubNodeId);
        // A node that belongs to a different system than the selected one counts as no selection,
        // so a hub id left over from a system switch clears both panels.
        if (node is null || !string.Equals(node.SystemId, _selectedSystemId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedHub = null;
            PlanetaryDrawer = null;
            return;
        }

        var units = ActiveSystemUnits
            .Where(u => string.Equals(u.NodeId, node.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Crew is summed over every unit at the node, including units with no ship text, so
        // CrewCount can be non-zero while ShipsCount is zero.
        var totalCrew = units.Sum(u => u.CrewCount);
        // Groups units by ship name, ignoring case, and orders the groups by size; two Cutlass
        // units and one Hornet give "2× Cutlass" then "1× Hornet".
        var shipBreakdown = units
            .Where(u => !string.IsNullOrWhiteSpace(u.ShipText))
            .Select(u =>
            {
                // Keeps only the text before the first "//" and trims it, so "Cutlass // Alpha"
                // counts as "Cutlass". Split always returns at least one element, so index 0 is
                // safe.
                return u.ShipText.Split("//", StringSplitOptions.TrimEntries)[0];
            })
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => $"{g.Count()}× {g.Key}")
            .ToList();
        // Only pins that pass IsPinVisible and sit on this exact node are listed on the hub card.
        // Pins on sibling locations appear in the drawer instead.
        var hubPins = _pins
            .Where(p => IsPinVisible(p) && string.Equals(p.NodeId, node.Id, StringComparison.OrdinalIgnoreCase))
            .Select(p => ToPinVm(p, node))
            .ToList();
        SelectedHub = new StarmapHubDetailVm
        {
            NodeId = node.Id,
            SystemId = node.SystemId,
            NodeName = node.Name,
            Subtitle = node.Subtitle ?? "",
            KindText = node.Kind == StarmapBodyKind.SurfacePoi ? "SURFACE QT" : node.Kind.ToString().ToUpperInvariant(),
            ShipsCount = shipBreakdown.Count > 0 ? units.Count(u => !string.IsNullOrWhiteSpace(u.ShipText)) : 0,
            CrewCount = totalCrew,
            SummaryText = $"{units.Count} UNIT(S) // {totalCrew} CREW AT HUB",
            ShipBreakdown = shipBreakdown,
            HubPins = hubPins
        };


        // Planets and moons anchor the drawer themselves, and a surface POI uses its parent body.
        // Any other kind, such as a station, gets no drawer. A parent id the catalog can't resolve
        // also ends in null.
        var parentBody = node.Kind is StarmapBodyKind.Planet or StarmapBodyKind.Moon
            ? node
            : (node.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(node.ParentId)
                ? StarmapCatalog.GetNodeById(node.ParentId)
                : null);

        if (parentBody is null)
        {
            PlanetaryDrawer = null;
            return;
        }

        // Lists the parent's direct child stations and surface POIs. Stations sort first, then
        // children whose subtitle contains "LANDING ZONE", then the rest in catalog order.
        var qts = StarmapCatalog.GetSystem(parentBody.SystemId).Nodes
            .Where(n =>
                string.Equals(n.ParentId, parentBody.Id, StringComparison.OrdinalIgnoreCase) &&
                (n.Kind == StarmapBodyKind.Station || n.Kind == StarmapBodyKind.SurfacePoi))
            .OrderBy(n => n.Kind == StarmapBodyKind.Station ? 0 : 1)
            .ThenBy(n => n.Subtitle?.Contains("LANDING ZONE", StringComparison.OrdinalIgnoreCase) == true ? 0 : 1)
            .ToList();

        // A body with no station or surface children shows no drawer rather than an empty one.
        if (qts.Count == 0)
        {
            PlanetaryDrawer = null;
            return;
        }

        var items = new List<StarmapSurfacePoiItemVm>(qts.Count);
        foreach (var child in qts)
        {
            var childPins = _pins
                .Where(p => IsPinVisible(p) && string.Equals(p.NodeId, child.Id, StringComparison.OrdinalIgnoreCase))
                .Select(p => ToPinVm(p, child))
                .ToList();
            var childUnits = ActiveSystemUnits.Count(u => string.Equals(u.NodeId, child.Id, StringComparison.OrdinalIgnoreCase));
            // The first matching subtitle keyword decides the tag, so "LANDING ZONE PRISON"
            // becomes "LZ" and not "PRISON". Stations are tagged "ORBITAL" whatever their subtitle
            // says.
            var tag = child.Kind == StarmapBodyKind.Station
                ? "ORBITAL"
                : child.Subtitle?.Contains("LANDING ZONE", StringComparison.OrdinalIgnoreCase) == true
                    ? "LZ"
                    : child.Subtitle?.Contains("PRISON", StringComparison.OrdinalIgnoreCase) == true
                        ? "PRISON"
                        : child.Subtitle?.Contains("PVP", StringComparison.OrdinalIgnoreCase) == true
                            || child.Subtitle?.Contains("HOTSPOT", StringComparison.OrdinalIgnoreCase) == true
                            || child.Subtitle?.Contains("CONTESTED", StringComparison.OrdinalIgnoreCase) == true
                                ? "HOTSPOT"
                                : child.Subtitle?.Contains("SCRAP", StringComparison.OrdinalIgnoreCase) == true
                                    || child.Subtitle?.Contains("SALVAGE", StringComparison.OrdinalIgnoreCase) == true
                                        ? "SCRAP"
                                        : child.Subtitle?.Contains("DIST", StringComparison.OrdinalIgnoreCase) == true
                                            ? "DIST"
                                            : "SURFACE";
            // ConvertFromString parses the catalog's ColorHex and throws if it isn't a valid
            // color. The brush is then frozen, which makes it read-only and usable from any
            // thread.
            var accent = (SolidColorBrush)new BrushConverter().ConvertFromString(child.ColorHex)!;
            accent.Freeze();
            // The pin badge reads "▲ RALLY" for a single rally pin and "▲ 3 PINS" for three. With
            // no pins it reads "▲ 0 PINS" and falls back to green. The selected flag marks the
            // child that is the hub node itself.
            items.Add(new StarmapSurfacePoiItemVm(
                child.Id,
                child.Name,
                child.Subtitle ?? (child.Kind == StarmapBodyKind.Station ? "ORBITAL STATION" : "SURFACE QT"),
                tag,
                accent,
                string.Equals(child.Id, node.Id, StringComparison.OrdinalIgnoreCase),
                child.Kind == StarmapBodyKind.Station,
                childPins.Count,
                childPins.Count == 1 ? $"▲ {childPins[0].KindText}" : $"▲ {childPins.Count} PINS",
                childPins.Count > 0 ? childPins[0].AccentBrush : UiBrushes.Green,
                childUnits));
        }

        // IsParentSelected is true only when the hub itself is the planet or moon. When a surface
        // POI is selected, that child's item is marked instead.
        PlanetaryDrawer = new StarmapPlanetaryDrawerVm
        {
            ParentNodeId = parentBody.Id,
            ParentName = parentBody.Name,
            ParentSubtitle = parentBody.Subtitle ?? "",
            SystemId = parentBody.SystemId,
            KindText = parentBody.Kind.ToString().ToUpperInvariant() + " // " + parentBody.SystemId,
            ColorHex = parentBody.ColorHex,
            IsParentSelected = string.Equals(parentBody.Id, node.Id, StringComparison.OrdinalIgnoreCase),
            SummaryText = $"{items.Count} QT LOCATIONS",
            Items = items
        };
    }

    /// <summary>
    /// Builds a frozen RGB brush, which can't be changed later and can be shared across threads.
    /// </summary>
    private static SolidColorBrush FreezeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Turns a comma-separated list of net ids into display names joined by " · ". An empty or
    /// whitespace-only list, or one made only of commas, means "ALL NETS".
    /// </summary>
    private string ResolveTargetSummary(string targetNetIds)
    {
        if (string.IsNullOrWhiteSpace(targetNetIds))
        {
            return "ALL NETS";
        }

        var ids = targetNetIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (ids.Length == 0)
        {
            return "ALL NETS";
        }

        var labels = new List<string>(ids.Length);
        foreach (var id in ids)
        {
            // Ids are matched to nets ignoring case. An id with no matching net becomes the label
            // "NET", so several unknown ids collapse into a single "NET" after Distinct.
            var net = _comms.Nets.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
            labels.Add(net != null
                ? net.Name.ToUpperInvariant()
                : "NET");
        }

        return string.Join(" · ", labels.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps a relay pin to its view model, choosing the label and color from the numeric pin kind.
    /// Any kind outside 1 to 12 shows as a green "PIN".
    /// </summary>
    private StarmapPinVm ToPinVm(RelayStarmapPin pin, StarmapNode node)
    {
        var (kindText, accent) = pin.Kind switch
        {
            1 => ("RALLY", UiBrushes.Green),
            2 => ("OBJECTIVE", UiBrushes.Cyan),
            3 => ("HOSTILE", UiBrushes.Red),
            4 => ("EVAC", UiBrushes.Amber),
            5 => ("DEFEND", UiBrushes.Cyan),
            6 => ("ATTACK", UiBrushes.Red),
            7 => ("RECON", (Brush)ReconBrush),
            8 => ("MEDEVAC", (Brush)MedevacBrush),
            9 => ("REFUEL", UiBrushes.Amber),
            10 => ("PATROL", UiBrushes.Green),
            11 => ("AMBUSH", UiBrushes.Red),
            12 => ("CARGO", UiBrushes.Amber),
            _ => ("PIN", UiBrushes.Green)
        };

        // Pins on a surface POI are drawn at the parent body's X and Y, and at the POI's own
        // coordinates only if the parent can't be found. The view model still records the pin's
        // own node id and name.
        var plottingNode = node.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(node.ParentId)
            ? (StarmapCatalog.GetNodeById(node.ParentId) ?? node)
            : node;
        // A null target list becomes an empty string, which ResolveTargetSummary reports as "ALL
        // NETS".
        var targetNetIds = pin.TargetNetIds ?? "";
        return new StarmapPinVm(
            pin.PinId,
            pin.Kind,
            node.SystemId,
            node.Id,
            node.Name,
            plottingNode.X,
            plottingNode.Y,
            pin.Label,
            pin.Author,
            kindText,
            accent,
            targetNetIds,
            ResolveTargetSummary(targetNetIds));
    }

    /// <summary>
    /// Builds one candidate per distinct player id, skipping offline players. Net filters apply
    /// only when NetFilters has entries, and the caller supplies the enabled ids.
    /// </summary>
    private List<PlayerCandidate> CollectLiveCandidates(HashSet<string> enabledNetIds)
    {
        var candidates = new List<PlayerCandidate>();
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        var selfShard = _comms.SelfPlayer.ShardHash;
        foreach (var player in _comms.Players)
        {
            // When the player list holds an id more than once, the first entry wins and later ones
            // are skipped.
            if (!emitted.Add(player.Id))
            {
                continue;
            }

            // The local player stays listed while offline if it still has a location or is in
            // quantum travel.
            var keepSelf = player.IsSelf && (player.IsOnline || !string.IsNullOrWhiteSpace(player.Location) || player.IsInQt);
            if (!player.IsOnline && !keepSelf)
            {
                continue;
            }

            var netVms = _comms.Nets.Where(n => n.Contains(player)).ToList();
            var hasNetFilters = NetFilters.Count > 0;
            // A player in no net always passes the filter. A player in some nets is dropped only
            // when filters exist and none of those nets is enabled.
            if (netVms.Count > 0 && hasNetFilters && !netVms.Any(n => enabledNetIds.Contains(n.Id)))
            {
                continue;
            }

            var filtered = netVms.Where(n => !hasNetFilters || enabledNetIds.Contains(n.Id)).ToList();
            // The primary net is the first enabled net this player leads, or else the first
            // enabled net. It is null when no net is enabled.
            var primaryNet = filtered.FirstOrDefault(n => n.Boss is not null && ReferenceEquals(n.Boss, player)) ?? filtered.FirstOrDefault();
            var bossOnPrimary = filtered.Any(n => ReferenceEquals(n.Boss, player));
            var netsLabel = filtered.Count == 0 ? "UNASSIGNED" : string.Join(" · ", filtered.Select(n => n.Name.ToUpperInvariant()));
            // Watching uses the first net that allows self video-watching. Admins and officers
            // fall back to any net of the player, even one disabled by the filter.
            var watchNet = netVms.FirstOrDefault(n => n.CanSelfWatchVideo)
                ?? ((_link.IsAdmin || _link.IsOfficer) ? netVms.FirstOrDefault() : null);
            // The local player is keyed by the client id, and others by the relay id. A missing
            // relay id gives Guid.Empty, which the next check treats as not watchable.
            var stablePlayerId = player.IsSelf
                ? _comms.ClientId
                : (player.RelayId ?? Guid.Empty);
            var canWatch = _link.IsConnected &&
                           stablePlayerId != Guid.Empty &&
                           player.IsOnline &&
                           (_link.IsAdmin || _link.IsOfficer || watchNet is not null);
            // With telemetry on, the code is 1. Otherwise it is bits 3 and 4 of ContextFlags, a
            // value from 0 to 3.
            var sessionCode = player.TelemetryOn ? (byte)1 : (byte)((player.ContextFlags >> 3) & 3);
            // A state of 2 or 3 or health below 30 percent marks the entry bad. Only state 3 or
            // low health turns it red, so a state of 2 alone shows amber.
            var starmapStateBad = player.FallbackLifeState is 2 or 3 ||
                                  player.FallbackShipState is 2 or 3 ||
                                  (player.TelemetryOn && player.HealthPercent is < 30);
            var starmapStateColor = (player.FallbackLifeState == 3 || player.FallbackShipState == 3 || (player.TelemetryOn && player.HealthPercent is < 30))
                ? UiBrushes.Red
                : UiBrushes.Amber;
            // A shard hash of zero on either side counts as unknown, and the player is not marked
            // foreign.
            var isForeignShard = !player.IsSelf && selfShard != 0 && player.ShardHash != 0 && player.ShardHash != selfShard;
            // The shield part is left out when ShieldPercent is null, giving "HULL …" alone.
            // Players without ship status get an empty line.
            var starmapStatsLine = player.HasShipStatus
                ? (player.ShieldPercent is null ? $"HULL {player.HullText}" : $"SHD {player.ShieldText} // HULL {player.HullText}")
                : "";

            candidates.Add(new PlayerCandidate(
                player.Id,
                player.DisplayName.ToUpperInvariant(),
                primaryNet?.Name.ToUpperInvariant() ?? "UNASSIGNED",
                netsLabel,
                primaryNet?.AccentBrush ?? UiBrushes.Green,
                player.IsSelf,
                bossOnPrimary,
                player.IsTalking,
                filtered.Count > 1,
                player.Location,
                player.QtDestination,
                player.IsInQt,
                sessionCode,
                player.LocationUpdatedUtc,
                player.ScVehicleId,
                player.ShipName,
                player.CrewRole,
                player.HealthLineText,
                player.HealthLineBrush,
                starmapStatsLine,
                player.HullBrush,
                player.SpaceTagText,
                player.SpaceTagBrush,
                starmapStateBad,
                starmapStateColor,
                isForeignShard,
                player.FlightFlags,
                player.QtFuelPercent,
                player.H2FuelPercent,
                player.QtProgressPct,
                player.QtEtaSeconds,
                player.ThreatFlags,
                canWatch,
                watchNet?.Id ?? "",
                stablePlayerId,
                player.EffectiveScHandle,
                false));
        }

        return candidates;
    }
}
