using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using dorvonix.Models;

namespace dorvonix;

/// <summary>
/// A blip representing a non-squadron player (hostile, paradox, or
/// IFF-unknown contact). Unlike <see cref="StarmapFleetUnitVm"/> these contacts have
/// no position until a sighting report places them. Once placed, they stay
/// exactly where they were last seen until a sighting at a different node
/// moves them. <see cref="TimeSinceText"/>, <see cref="FreshnessBrush"/> and
/// <see cref="MapOpacity"/> age the marker. Fresh contacts are amber and stale
/// ones are grey, while tracked hostiles stay red below the one-hour mark. Stale
/// contacts are never removed from the map.
/// </summary>
public sealed class StarmapExternalContactVm : VoipObservable
{
    private double _x;
    private double _y;
    private DateTimeOffset _lastSeenUtc;
    private bool _isSelected;
    private bool _isHostile;
    private bool _isLocationKnown;
    private string _nodeId = "";
    private string _systemId = "";
    private string _nodeName = "";
    private string _lastEventTag = "CONTACT";
    private string _shipOrDetail = "";
    private string _reportedBy = "YOU";
    private Brush _accentBrush = UiBrushes.Amber;
    private int _sightings = 1;
    private string _markedHostileBy = "";
    private string _nearbyFriendliesText = "";
    private string _timeSinceText = "NOW";
    private Brush _freshnessBrush = UiBrushes.Amber;
    private double _mapOpacity = 1;

    /// <summary>
    /// Prior confirmed positions (oldest first), capped at five entries. The UI
    /// reads this to draw a ghosting trail showing how a contact has moved.
    /// </summary>
    public List<StarmapHostileTrailPoint> Trail { get; } = [];

    /// <summary>
    /// With a null node this becomes a watchlist-only entry: no position, zero sightings and
    /// "UNSEEN" until the first UpdateSighting places it.
    /// </summary>
    public StarmapExternalContactVm(string playerName, StarmapNode? node, string eventTag,
        string shipOrDetail, string reportedBy, Brush accentBrush, DateTimeOffset seenUtc)
    {
        PlayerName = playerName;
        if (node is not null)
        {
            // Passing false keeps the initial count at 1, so the creating report counts as exactly
            // one sighting.
            UpdateSighting(node, eventTag, shipOrDetail, reportedBy, accentBrush, seenUtc, incrementSightings: false);
            return;
        }

        _isLocationKnown = false;
        // The trail is only pushed when IsLocationKnown is already true, so this placeholder id
        // never ends up as a trail point.
        _nodeId = "watchlist-unseen";
        _systemId = "";
        _nodeName = "AWAITING SIGHTING";
        _lastEventTag = eventTag;
        _shipOrDetail = shipOrDetail;
        _reportedBy = reportedBy;
        _accentBrush = accentBrush;
        _lastSeenUtc = seenUtc;
        // Zero so that the first real sighting brings the count to 1 on either UpdateSighting
        // path.
        _sightings = 0;
        _timeSinceText = "UNSEEN";
        // RefreshAge returns early while the location is unknown, so this red brush and "UNSEEN"
        // stay until the first placement.
        _freshnessBrush = UiBrushes.Red;
    }

    /// <summary>
    /// The in-game name this entry tracks. Never changes for a given
    /// <see cref="StarmapExternalContactVm"/>.
    /// </summary>
    public string PlayerName { get; }

    /// <summary>
    /// Compact shard hash of the sender of the report that most recently placed
    /// or moved this contact on the map. Zero when no such hash is known.
    /// </summary>
    public uint SourceShardHash { get; set; }

    public bool IsLocationKnown => _isLocationKnown;

    public string NodeId => _nodeId;

    public string SystemId => _systemId;

    public string NodeName => _nodeName;

    public double X => _x;

    public double Y => _y;

    public string LastEventTag => _lastEventTag;

    public string ShipOrDetail => _shipOrDetail;

    public string ReportedBy => _reportedBy;

    public Brush AccentBrush => _isHostile ? UiBrushes.Red : _accentBrush;

    public DateTimeOffset LastSeenUtc => _lastSeenUtc;

    public int Sightings => _sightings;

    /// <summary>
    /// The whole marker's opacity (1.0 → 0.48) as it goes stale, so a contact
    /// nobody has confirmed in a while fades on the map.
    /// </summary>
    public double MapOpacity => _mapOpacity;

    /// <summary>
    /// True for the contact the user currently has selected, which the map
    /// highlights as well.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Whether this contact is on the squadron's tracked-hostiles list. Drives a
    /// red styling override (<see cref="AccentBrush"/>) without touching the
    /// contact's position.
    /// </summary>
    public bool IsHostile
    {
        get => _isHostile;
        set
        {
            if (!Set(ref _isHostile, value))
            {
                return;
            }

            // Being hostile changes which brush RefreshAge picks in every age band, so the
            // freshness colour must be recomputed here too.
            RefreshAge(DateTimeOffset.UtcNow);
            Raise(nameof(AccentBrush));
            Raise(nameof(TooltipText));
        }
    }

    /// <summary>
    /// Who marked this target as hostile, kept separately from
    /// <see cref="ReportedBy"/>, which is refreshed by every new sighting.
    /// Empty when this contact was never marked by hand.
    /// </summary>
    public string MarkedHostileBy
    {
        get => _markedHostileBy;
        set
        {
            if (Set(ref _markedHostileBy, value))
            {
                Raise(nameof(TooltipText));
            }
        }
    }

    /// <summary>
    /// Text naming the friendly ships currently close to this contact. Empty when
    /// nobody is close enough, in which case the tooltip omits the line.
    /// </summary>
    public string NearbyFriendliesText
    {
        get => _nearbyFriendliesText;
        set
        {
            if (Set(ref _nearbyFriendliesText, value))
            {
                Raise(nameof(HasNearbyFriendlies));
                Raise(nameof(TooltipText));
            }
        }
    }

    public bool HasNearbyFriendlies => !string.IsNullOrEmpty(_nearbyFriendliesText);

    /// <summary>
    /// Short relative-age text ("NOW", "2m", "14m", "3h 10m") for the metadata
    /// line and tooltip — updated by the same <see cref="RefreshAge"/> call that
    /// recomputes <see cref="FreshnessBrush"/>/<see cref="MapOpacity"/>.
    /// </summary>
    public string TimeSinceText => _timeSinceText;

    /// <summary>
    /// The time-since colour, recomputed by <see cref="RefreshAge"/>. It is amber
    /// while fresh and muted once stale, and it stays red for hostiles below one
    /// hour.
    /// </summary>
    public Brush FreshnessBrush => _freshnessBrush;

    public string MetaLine
    {
        get
        {
            if (_isLocationKnown)
            {
                // When a ship or detail is present, the system id and reporter are dropped to keep
                // the line short.
                return string.IsNullOrWhiteSpace(_shipOrDetail)
                    ? $"{_lastEventTag} · {_nodeName} ({_systemId}) · via {_reportedBy}"
                    : $"{_lastEventTag} · {_nodeName} · {_shipOrDetail}";
            }

            return $"WATCHLIST · AWAITING SIGHTING · BY {_reportedBy}";
        }
    }

    /// <summary>
    /// The pin's tooltip. It says what the contact is, where and when it was
    /// seen, who spotted it, who else is near it, and how to interact with it.
    /// </summary>
    public string TooltipText
    {
        get
        {
            if (_isLocationKnown)
            {
                var category = _isHostile ? "TRACKED HOSTILE" : "NON-NET CONTACT";
                return $"{PlayerName} ({category})\n"
                    + $"Last seen: {_nodeName} ({_systemId}) — {_timeSinceText} ago\n"
                    + $"Event: {_lastEventTag}"
                    + (string.IsNullOrWhiteSpace(_shipOrDetail) ? "" : $" ({_shipOrDetail})")
                    + "\n"
                    + (string.IsNullOrWhiteSpace(_nearbyFriendliesText) ? "" : _nearbyFriendliesText + "\n")
                    + (_isHostile && !string.IsNullOrWhiteSpace(_markedHostileBy)
                        ? $"Marked hostile by: {_markedHostileBy}\n"
                        : "")
                    + $"Reported by: {_reportedBy} · Sightings: {_sightings}\n"
                    + "Left-click to focus on map · Right-click for Hostile / Delete menu";
            }

            return $"{PlayerName} (TRACKED HOSTILE — WATCHLIST)\n"
                + $"Status: Awaiting first sighting by any synced squadmate\n"
                + $"Marked hostile by: {(_markedHostileBy.Length > 0 ? _markedHostileBy : _reportedBy)}\n"
                + "Right-click for Hostile / Delete menu";
        }
    }

    public void UpdateSighting(StarmapNode node, string eventTag, string shipOrDetail,
        string reportedBy, Brush accentBrush, DateTimeOffset seenUtc, bool incrementSightings = true)
    {
        // Only a real move records history: the first placement has nothing to push, and a
        // re-sighting at the same node (compared without case) leaves the trail untouched.
        if (_isLocationKnown && !string.IsNullOrEmpty(_nodeId) && !StringComparer.OrdinalIgnoreCase.Equals(_nodeId, node.Id))
        {
            // Push the contact's PREVIOUS confirmed position (its current
            // _x/_y/_nodeId/_nodeName, before the assignments below overwrite
            // them) onto a bounded trail — but only when the new position is
            // actually a different jump, not a refresh of the same one. Deduping
            // against the most recent trail entry keeps a contact that's just
            // re-sighted at the same node (age refresh, no movement) from
            // stacking identical, overlapping ghosts at one point.
            if (Trail.Count == 0
                || !StringComparer.OrdinalIgnoreCase.Equals(Trail[^1].NodeId, _nodeId))
            {
                Trail.Add(new StarmapHostileTrailPoint(_nodeId, _systemId, _nodeName, _x, _y, _lastSeenUtc));
                // Keeps at most five points by dropping the oldest.
                while (Trail.Count > 5)
                {
                    Trail.RemoveAt(0);
                }
            }
        }

        _isLocationKnown = true;
        _nodeId = node.Id;
        _systemId = node.SystemId;
        _nodeName = node.Name;
        _x = node.X;
        _y = node.Y;
        _lastEventTag = eventTag;
        // A blank detail or reporter keeps the previous value rather than clearing it.
        if (!string.IsNullOrWhiteSpace(shipOrDetail))
        {
            _shipOrDetail = shipOrDetail;
        }

        if (!string.IsNullOrWhiteSpace(reportedBy))
        {
            _reportedBy = reportedBy;
        }

        _accentBrush = accentBrush;
        // An older, out-of-order report does not pull the age backwards. Position, tag and accent
        // are still replaced by it.
        if (seenUtc > _lastSeenUtc)
        {
            _lastSeenUtc = seenUtc;
        }

        // The constructor path passes false. That turns a 0 count (watchlist entry) into 1 and
        // leaves an existing count unchanged.
        if (incrementSightings)
        {
            _sightings++;
        }
        else if (_sightings == 0)
        {
            _sightings = 1;
        }

        // Age is refreshed before the raises below, so the tooltip reads the updated time text.
        RefreshAge(DateTimeOffset.UtcNow);

        Raise(nameof(IsLocationKnown));
        Raise(nameof(NodeId));
        Raise(nameof(SystemId));
        Raise(nameof(NodeName));
        Raise(nameof(X));
        Raise(nameof(Y));
        Raise(nameof(LastEventTag));
        Raise(nameof(ShipOrDetail));
        Raise(nameof(ReportedBy));
        Raise(nameof(AccentBrush));
        Raise(nameof(LastSeenUtc));
        Raise(nameof(Sightings));
        Raise(nameof(MetaLine));
        Raise(nameof(TooltipText));
    }

    /// <summary>
    /// Recomputes <see cref="TimeSinceText"/>, <see cref="FreshnessBrush"/>, and
    /// <see cref="MapOpacity"/> from <see cref="LastSeenUtc"/>. It does nothing
    /// for a watchlist-only entry, which never had a real sighting.
    /// </summary>
    public void RefreshAge(DateTimeOffset now)
    {
        if (!_isLocationKnown)
        {
            return;
        }

        var age = now - _lastSeenUtc;
        // A timestamp ahead of the local clock would give a negative age, so it is clamped and
        // shows as "NOW".
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        string timeSince;
        Brush brush;
        double opacity;
        if (age.TotalSeconds < 45)
        {
            timeSince = "NOW";
            brush = _isHostile ? UiBrushes.Red : UiBrushes.Amber;
            opacity = 1.0;
        }
        else if (age.TotalMinutes < 60)
        {
            // Rounded, not truncated: 45s gives 0.75 and shows "1m", 14.6 min shows "15m" (muted,
            // 0.76), and 59.6 min shows "60m" inside this band.
            var minutes = (int)Math.Round(age.TotalMinutes);
            timeSince = string.Create(
                CultureInfo.InvariantCulture,
                $"{minutes}m");
            brush = _isHostile
                ? UiBrushes.Red
                : minutes < 15 ? UiBrushes.Amber : UiBrushes.Muted;
            opacity = minutes < 15 ? 1.0 : minutes < 40 ? 0.76 : 0.54;
        }
        else
        {
            // Hours are truncated and Minutes is only the leftover component. For example, 3h 10m
            // 40s shows "3h 10m" and 61 min shows "1h 01m".
            var hours = (int)age.TotalHours;
            var minutes = age.Minutes;
            timeSince = string.Create(
                CultureInfo.InvariantCulture,
                $"{hours}h {minutes:00}m");
            brush = _isHostile ? UiBrushes.Red : UiBrushes.Muted;
            opacity = 0.48;
        }

        if (_mapOpacity != opacity)
        {
            _mapOpacity = opacity;
            Raise(nameof(MapOpacity));
        }

        // Periodic refreshes raise nothing unless the text actually changed, so an idle map sends
        // no redundant notifications.
        if (!string.Equals(_timeSinceText, timeSince, StringComparison.Ordinal))
        {
            _timeSinceText = timeSince;
            Raise(nameof(TimeSinceText));
            Raise(nameof(TooltipText));
        }

        // Brushes are compared by reference, so returning the same UiBrushes instance counts as
        // unchanged.
        if (!ReferenceEquals(_freshnessBrush, brush))
        {
            _freshnessBrush = brush;
            Raise(nameof(FreshnessBrush));
        }
    }
}
