/*
 * Builds the fleet starmap's unit markers and quantum-travel arrows from resolved player
 * candidates, and supplies a fixed set of demo candidates. BuildDemoCandidates maps its sample
 * players onto the first three comms nets and drops those on filtered-out nets. BuildSystemUnits
 * groups candidates by the starmap node they resolved to and, optionally, by shared vehicle. It
 * then places each marker around that node and emits a QT vector for each unit travelling to
 * another node. ResolveQtTargetInSystem turns a destination text into a node in the current
 * system, or the jump gate toward another system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using dorvonix.Models;

namespace dorvonix
{
    public sealed partial class FleetStarmapViewModel : VoipObservable
    {
        /// <summary>
        /// Returns sample players tagged with their net id so they can be filtered by the enabled
        /// net set before the tag is dropped.
        /// </summary>
        private List<PlayerCandidate> BuildDemoCandidates(DateTimeOffset now, HashSet<string> enabledNetIds)
        {
            var nets = _comms.Nets;

            (string Id, string ShortLabel, Brush Accent) NetOrFallback(int index, string fallbackLabel, Brush fallbackAccent)
            {
                // With fewer than three configured nets, the missing slots get the lowercased
                // label as id, e.g. "escort", so demo players still have a net to match against
                // filters.
                if (index < nets.Count)
                {
                    var net = nets[index];
                    return (net.Id, net.Name, net.AccentBrush);
                }
                return (fallbackLabel.ToLowerInvariant(), fallbackLabel, fallbackAccent);
            }

            var cmd = NetOrFallback(0, "COMMAND", UiBrushes.Green);
            var esc = NetOrFallback(1, "ESCORT", UiBrushes.Cyan);
            var rescue = NetOrFallback(2, "RESCUE", UiBrushes.Amber);
            var polarisLocation = "SERAPHIM";
            var polarisQtDestination = "HURSTON";
            var source = new List<(string NetId, PlayerCandidate Player)>
            {
                (cmd.Id, new PlayerCandidate("demo-1", "DORNETIA-ALPHA", cmd.ShortLabel, cmd.ShortLabel, cmd.Accent, true, true, false, false, polarisLocation, polarisQtDestination, true, 1, now.AddSeconds(-18), "veh-polaris-01", "RSI POLARIS", "PILOT", "100%", UiBrushes.Green, "SHD 100% // HULL 98%", UiBrushes.Green, "COMBAT", UiBrushes.Amber, false, UiBrushes.Muted, false, 29, 85, 95, 46, 68, 0, false, "", Guid.Empty, null, false)),
                (cmd.Id, new PlayerCandidate("demo-2", "DORNETIA-GUNNER", cmd.ShortLabel, cmd.ShortLabel, cmd.Accent, false, false, true, false, polarisLocation, polarisQtDestination, true, 1, now.AddSeconds(-18), "veh-polaris-01", "RSI POLARIS", "TURRET", "100%", UiBrushes.Green, "SHD 100% // HULL 98%", UiBrushes.Green, "COMBAT", UiBrushes.Amber, false, UiBrushes.Muted, false, 29, 85, 95, 46, 68, 0, false, "", Guid.Empty, "DORNETIA-GUNNER", false)),
                // Engineer aboard ALPHA's hull, bound to the pilot by handle.
                (cmd.Id, new PlayerCandidate("demo-2b", "DORNETIA-ENG", cmd.ShortLabel, cmd.ShortLabel, cmd.Accent, false, false, false, false, polarisLocation, null, false, 1, now.AddSeconds(-22), "@DORNETIA-ALPHA", "RSI POLARIS", "ENGINEER", "100%", UiBrushes.Green, "", UiBrushes.Muted, "COMBAT", UiBrushes.Amber, false, UiBrushes.Muted, false, 0, 255, 255, 255, 0, 0, false, "", Guid.Empty, "DORNETIA-ENG", false)),
                (esc.Id, new PlayerCandidate("demo-3", "DORNETIA-VIPER", esc.ShortLabel, esc.ShortLabel, esc.Accent, false, true, false, false, "DEPARTED EVERUS HARBOR", null, false, 1, now.AddMinutes(-3), "veh-gladius-02", "AEGS GLADIUS", "PILOT", "ALIVE", UiBrushes.Green, "HULL OK", UiBrushes.Green, "COMBAT", UiBrushes.Amber, false, UiBrushes.Muted, true, 81, 16, 70, 255, 0, 3, false, "", Guid.Empty, "DORNETIA-VIPER", false)),
                (rescue.Id, new PlayerCandidate("demo-4", "DORNETIA-MEDIC", rescue.ShortLabel, rescue.ShortLabel, rescue.Accent, false, false, false, false, "DAYMAR", null, false, 1, now.AddMinutes(-19), "veh-c8r-03", "ANVL C8R PISCES", "MEDIC", "DOWNED", UiBrushes.Amber, "HULL SOFT DEATH", UiBrushes.Amber, "MON", UiBrushes.Cyan, true, UiBrushes.Amber, false, 35, 45, 60, 255, 0, 4, false, "", Guid.Empty, "DORNETIA-MEDIC", false)),
                (rescue.Id, new PlayerCandidate("demo-4b", "DORNETIA-RECON", rescue.ShortLabel, rescue.ShortLabel, rescue.Accent, false, false, false, false, "ORISON", null, false, 1, now.AddMinutes(-2), null, null, null, "100%", UiBrushes.Green, "", UiBrushes.Muted, "ARM", UiBrushes.Green, false, UiBrushes.Muted, false, 48, 255, 255, 255, 0, 0, false, "", Guid.Empty, "DORNETIA-RECON", false)),
                (esc.Id, new PlayerCandidate("demo-5", "DORNETIA-SCOUT", esc.ShortLabel, esc.ShortLabel, esc.Accent, false, false, false, false, "CHECKMATE", "BLOOM", true, 1, now.AddSeconds(-40), "veh-firebird-04", "AEGS SABRE FIREBIRD", "PILOT", "ALIVE", UiBrushes.Green, "HULL OK", UiBrushes.Green, "UNMON", UiBrushes.Red, false, UiBrushes.Muted, false, 25, 60, 80, 38, 44, 0, false, "", Guid.Empty, null, false))
            };
            // This player has no location and no timestamp, so it exercises the no-telemetry path.
            source.Add((rescue.Id, new PlayerCandidate("demo-6", "DORNETIA-LOGI", rescue.ShortLabel, rescue.ShortLabel, rescue.Accent,
                false, false, false, false, null, null, false, 2, null, null, null, null, "NO TELEMETRY", UiBrushes.Muted, "", UiBrushes.Muted, "", UiBrushes.Muted, false, UiBrushes.Muted, false, 0, 255, 255, 255, 0, 0, false, "", Guid.Empty, null, false)));
            // With no net filters defined every demo player is returned; otherwise only those
            // whose net id is in enabledNetIds.
            var hasFilters = NetFilters.Count > 0;
            return source.Where(x => !hasFilters || enabledNetIds.Contains(x.NetId)).Select(x => x.Player).ToList();
        }

        private List<StarmapFleetUnitVm> BuildSystemUnits(
            List<ResolvedCandidate> candidates,
            DateTimeOffset now,
            out List<StarmapQtVectorVm> vectors)
        {
            vectors = new List<StarmapQtVectorVm>();
            var units = new List<StarmapFleetUnitVm>();
            // Anchor node ids are compared case-insensitively, so "Daymar" and "DAYMAR" share one
            // marker cluster.
            foreach (var anchorGroup in candidates.GroupBy(c => c.Resolution.Node.Id, StringComparer.OrdinalIgnoreCase))
            {
                var anchor = anchorGroup.First().Resolution.Node;
                var clusters = new List<StarmapFleetUnitVm>();
                if (_groupCrew)
                {
                    // With crew grouping on, players sharing a vehicle id become one unit; those
                    // without one stay alone, keyed by player id. The "veh:"/"plr:" prefixes keep
                    // a vehicle id from colliding with a player id.
                    foreach (var crew in anchorGroup.GroupBy(c =>
                                 !string.IsNullOrWhiteSpace(c.Candidate.ScVehicleId) ? "veh:" + c.Candidate.ScVehicleId : "plr:" + c.Candidate.PlayerId,
                                 StringComparer.Ordinal))
                        clusters.Add(CreateUnitFromGroup(crew.ToList(), anchor, now));
                }
                else
                {
                    foreach (var candidate in anchorGroup)
                        clusters.Add(CreateUnitFromGroup(new List<ResolvedCandidate> { candidate }, anchor, now));
                }
                // The fan-out radius is at least 20: a node of visual radius 4 gives max(18, 20) =
                // 20, one of radius 10 gives 24.
                var labelRadius = Math.Max(anchor.VisualRadius + 14d, 20d);
                for (int i = 0; i < clusters.Count; i++)
                {
                    var unit = clusters[i];
                    // Anchor coordinates are clamped to the 26–974 by 24–656 drawing area so
                    // markers near the edge stay visible.
                    unit.X = Math.Clamp(anchor.X, 26d, 974d);
                    unit.Y = Math.Clamp(anchor.Y, 24d, 656d);

                    // A lone unit sits straight above its node, pushed up by the node radius plus
                    // 12, and at least 16.
                    if (clusters.Count == 1)
                    {
                        unit.ScreenOffsetX = 0;
                        unit.ScreenOffsetY = -Math.Max(anchor.VisualRadius + 12d, 16d);
                        unit.LabelOnLeft = false;
                    }
                    else
                    {
                        // Units fan out in rings of up to 8. Each ring is 18 further out and
                        // rotated 22.5°, and its slots are spread evenly starting at −60°. With 3
                        // units the angles are −60°, 60° and 180°. With 10 units, unit 8 opens
                        // ring 1, holding 2 slots, at −37.5° and radius 20 + 18 = 38.
                        int ring = i / 8;
                        int slot = i % 8;
                        int inRing = Math.Min(clusters.Count - ring * 8, 8);
                        double r = labelRadius + ring * 18d;
                        double angle = ((-60d + (360d / Math.Max(inRing, 1)) * slot) + ring * 22.5) * Math.PI / 180d;
                        unit.ScreenOffsetX = Math.Cos(angle) * r;
                        unit.ScreenOffsetY = Math.Sin(angle) * r;
                        // Labels flip to the left only for slots clearly left of the node (cos
                        // below −0.15). The 180° slot flips, the −60° slot does not.
                        unit.LabelOnLeft = Math.Cos(angle) < -0.15;
                    }

                    units.Add(unit);

                    // Units not in QT, with an unresolvable destination, or travelling to their
                    // own anchor get no arrow.
                    if (!unit.IsInQt) continue;
                    var qtDest = ResolveQtTargetInSystem(anchor.SystemId, unit.QtRouteText);
                    if (qtDest == null) continue;
                    if (string.Equals(qtDest.Id, anchor.Id, StringComparison.OrdinalIgnoreCase)) continue;

                    var fromX = unit.X;
                    var fromY = unit.Y;
                    unit.QtTargetNodeId = qtDest.Id;
                    // Mid-jump, the marker slides along the line by progress. At 25% from
                    // (100,100) to (500,300) it lands at (200,150), and its fan-out offset is
                    // cleared. The arrow still starts at the anchor, because fromX and fromY were
                    // saved before the move.
                    if (unit.QtProgressPct > 0 && unit.QtProgressPct < 100)
                    {
                        var t = unit.QtProgressPct / 100.0;
                        unit.X = fromX + (qtDest.X - fromX) * t;
                        unit.Y = fromY + (qtDest.Y - fromY) * t;
                        unit.ScreenOffsetX = 0;
                        unit.ScreenOffsetY = 0;
                        unit.LabelOnLeft = qtDest.X < fromX;
                    }
                    // The midpoint is where the arrow's label is placed.
                    var midX = (fromX + qtDest.X) * 0.5;
                    var midY = (fromY + qtDest.Y) * 0.5;
                    // ETA wins over progress: 45 shows " · ETA 45s" and 125 shows " · ETA 2m 05s".
                    // Without an ETA, an in-progress jump shows its percent; otherwise nothing is
                    // appended.
                    var eta = unit.QtEtaSeconds > 0
                        ? (unit.QtEtaSeconds < 60
                            ? $" · ETA {unit.QtEtaSeconds}s"
                            : $" · ETA {unit.QtEtaSeconds / 60}m {unit.QtEtaSeconds % 60:00}s")
                        : (unit.QtProgressPct > 0 && unit.QtProgressPct < 100 ? $" · {unit.QtProgressPct}%" : "");
                    // An approximate place name is shown as "name (near node)" only when the raw
                    // destination resolves to the same node the arrow points at. When the target
                    // is a jump gate, the node name alone is used.
                    var qtDestRes = StarmapCatalog.Resolve(unit.QtRouteText);
                    var qtDestDisplay = qtDestRes?.ApproximateName != null && qtDestRes.Node.Id == qtDest.Id
                        ? qtDestRes.ApproximateName + " (near " + qtDest.Name + ")"
                        : qtDest.Name;
                    vectors.Add(new StarmapQtVectorVm(
                        unit.UnitId, unit.Callsign,
                        fromX, fromY, qtDest.X, qtDest.Y, midX, midY,
                        "QT → " + qtDestDisplay + eta,
                        unit.NetAccent, anchor.Id, qtDest.Id));
                }
            }
            return units;
        }

        // Arrow target in current system: this system's node (incl. POI/LZ/bodies), else this system's JUMP gate toward the destination system.
        private static StarmapNode? ResolveQtTargetInSystem(string currentSystemId, string? qtDestText)
        {
            // Blank text or text the catalog cannot resolve gives no target, so the caller draws
            // no arrow.
            if (string.IsNullOrWhiteSpace(qtDestText)) return null;
            var qtDest = StarmapCatalog.Resolve(qtDestText);
            if (qtDest == null) return null;
            // A destination in the current system is used directly. One in another system is
            // replaced by whatever gate GetJumpPointForTargetSystem returns for that system pair.
            if (string.Equals(qtDest.Node.SystemId, currentSystemId, StringComparison.OrdinalIgnoreCase))
                return qtDest.Node;
            return StarmapCatalog.GetJumpPointForTargetSystem(currentSystemId, qtDest.Node.SystemId);
        }
    }
}
