/*
 * Immutable WPF view-model records for a star map: a shared cargo route with derived progress
 * text, plus contact pings, battle log entries and threat alerts, each carrying an accent brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorvonix 
{
    public sealed record StarmapSharedCargoRouteVm(
        Guid OwnerId,
        string OwnerName,
        string SystemId,
        int CurrentStopIndex,
        bool IsSelf,
        System.Windows.Media.Brush AccentBrush,
        IReadOnlyList<StarmapCargoStopVm> Stops)
    {
        /// <summary>
        /// Recounted on every read, so the count and ProgressText always match the current Stops
        /// list.
        /// </summary>
        public int CompletedCount => Stops.Count(s => s.IsCompleted);
        public string OwnerBadge => IsSelf ? $"{OwnerName} (YOU)" : OwnerName;
        /// <summary>
        /// Example: SystemId "A" with 2 of 5 stops completed gives "A · 2/5 DONE".
        /// </summary>
        public string ProgressText => $"{SystemId} · {CompletedCount}/{Stops.Count} DONE";
    }

    /// <summary>
    /// Opacity is stored alongside CreatedUtc rather than derived from it.
    /// </summary>
    public sealed record StarmapContactPingVm(
        string SystemId,
        string NodeId,
        double X,
        double Y,
        string Label,
        System.Windows.Media.Brush AccentBrush,
        DateTimeOffset CreatedUtc,
        double Opacity);

    public sealed record StarmapBattleLogVm(
        string TimeText,
        string KindTag,
        string NodeId,
        string SystemId,
        string NodeName,
        string Summary,
        string Reporter,
        System.Windows.Media.Brush AccentBrush);

    public sealed record StarmapThreatAlertVm(
        string UnitId,
        string SystemId,
        string Callsign,
        string ThreatTag,
        double X,
        double Y,
        System.Windows.Media.Brush AccentBrush);
}
