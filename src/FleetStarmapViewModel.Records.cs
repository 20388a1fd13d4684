/*
 * Nested private record types that FleetStarmapViewModel uses to carry a player's fleet data from
 * a raw candidate to its placement on the starmap. PlayerCandidate gains a positional Deconstruct
 * that hands back all 37 of its values. ResolvedCandidate pairs a candidate with the
 * StarmapResolution found for it, and LocatedUnitIndex condenses such a pair into a small
 * searchable entry keyed by a caller-supplied unit id. ContactPingRecord holds one placed marker
 * with its system, node, coordinates, label, accent and creation time.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using dorvonix.Models;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    private sealed partial record PlayerCandidate
    {
        /// <summary>
        /// Returns every value by position, so tuple-style deconstruction at call sites binds by
        /// order, not by name. Many neighbouring outputs share a type (bools, bytes, brushes), so
        /// reordering or inserting a parameter would still compile while silently shifting values
        /// into the wrong variables.
        /// </summary>
        public void Deconstruct(
            out string PlayerId,
            out string Callsign,
            out string? PrimaryNetName,
            out string AllNetsText,
            out Brush NetAccent,
            out bool IsSelf,
            out bool IsLeader,
            out bool IsTalking,
            out bool IsMultiNet,
            out string Location,
            out string QtDestination,
            out bool IsInQt,
            out byte SessionCode,
            out DateTimeOffset? LocationUpdatedUtc,
            out string? ScVehicleId,
            out string? ShipName,
            out string? CrewRole,
            out string VitalsText,
            out Brush VitalsBrush,
            out string ShipStatusText,
            out Brush ShipStatusBrush,
            out string SpaceTagText,
            out Brush SpaceTagBrush,
            out bool HasAlert,
            out Brush? AlertBrush,
            out bool HasShardMismatch,
            out byte FlightFlags,
            out byte QtFuelPercent,
            out byte H2FuelPercent,
            out byte QtProgressPct,
            out ushort QtEtaSeconds,
            out byte ThreatFlags,
            out bool CanWatchCam,
            out string? WatchNetId,
            out Guid WatchRelayId,
            out string? ScHandle,
            out bool IsBoardedPassenger)
        {
            // The this. prefix is needed because each out parameter shadows the property of the
            // same name. Without it, the line would read an unassigned out parameter and fail to
            // compile.
            PlayerId = this.PlayerId;
            Callsign = this.Callsign;
            PrimaryNetName = this.PrimaryNetName;
            AllNetsText = this.AllNetsText;
            NetAccent = this.NetAccent;
            IsSelf = this.IsSelf;
            IsLeader = this.IsLeader;
            IsTalking = this.IsTalking;
            IsMultiNet = this.IsMultiNet;
            Location = this.Location;
            QtDestination = this.QtDestination;
            IsInQt = this.IsInQt;
            SessionCode = this.SessionCode;
            LocationUpdatedUtc = this.LocationUpdatedUtc;
            ScVehicleId = this.ScVehicleId;
            ShipName = this.ShipName;
            CrewRole = this.CrewRole;
            VitalsText = this.VitalsText;
            VitalsBrush = this.VitalsBrush;
            ShipStatusText = this.ShipStatusText;
            ShipStatusBrush = this.ShipStatusBrush;
            SpaceTagText = this.SpaceTagText;
            SpaceTagBrush = this.SpaceTagBrush;
            HasAlert = this.HasAlert;
            AlertBrush = this.AlertBrush;
            HasShardMismatch = this.HasShardMismatch;
            FlightFlags = this.FlightFlags;
            QtFuelPercent = this.QtFuelPercent;
            H2FuelPercent = this.H2FuelPercent;
            QtProgressPct = this.QtProgressPct;
            QtEtaSeconds = this.QtEtaSeconds;
            ThreatFlags = this.ThreatFlags;
            CanWatchCam = this.CanWatchCam;
            WatchNetId = this.WatchNetId;
            WatchRelayId = this.WatchRelayId;
            ScHandle = this.ScHandle;
            IsBoardedPassenger = this.IsBoardedPassenger;
        }
    }

    /// <summary>
    /// Pairs a candidate with the resolution found for it. As a record, two instances are equal
    /// only when both the candidate and the resolution compare equal.
    /// </summary>
    private sealed record ResolvedCandidate(PlayerCandidate Candidate, StarmapResolution Resolution);

    /// <summary>
    /// One map marker. SystemId and NodeId name the place it is tied to, X and Y give its drawn
    /// position, and CreatedUtc records when it was made.
    /// </summary>
    private sealed record ContactPingRecord(
        string SystemId,
        string NodeId,
        double X,
        double Y,
        string Label,
        Brush AccentBrush,
        DateTimeOffset CreatedUtc);

    /// <summary>
    /// SystemId is read from the resolved node, so it always matches Node. For example, FlightFlags
    /// 65 gives 65 &amp; 64 = 64, so IsInCombat is true. QtFuelPercent 20 counts as low fuel, while
    /// 21 does not.
    /// </summary>
    private sealed record LocatedUnitIndex(
        string UnitId,
        string Callsign,
        string ShipName,
        string SystemId,
        StarmapNode Node,
        bool HasAlert,
        bool IsInCombat,
        bool IsLowQtFuel)
    {
        /// <summary>
        /// Combat is flight bit 64 and low fuel is 20% or less, as in RebuildFleet. A player
        /// without a ship gets an empty ship name, so search can match on it.
        /// </summary>
        public LocatedUnitIndex(PlayerCandidate c, StarmapResolution r, string unitId)
            : this(unitId, c.Callsign, c.ShipName ?? "", r.Node.SystemId, r.Node, c.HasAlert,
                (c.FlightFlags & 64) != 0, c.QtFuelPercent <= 20)
        {
        }
    }
}
