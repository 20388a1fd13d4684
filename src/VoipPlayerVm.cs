/*
 * Holds one voice peer's roster state and turns it into strings and brushes for WPF binding. A
 * VoipPlayerData record seeds identity, the last relay id, the last handle and the volume, and
 * ToData writes that persistent subset back. Most mutators normalize their input, return early
 * when nothing changed, then store fields and raise change notifications for the computed
 * properties that read those fields. Computed properties such as HealthText, ShieldText and the
 * server-match badge combine several fields, so a setter that skips a dependent raise leaves bound
 * views stale. Packed bytes (_contextFlags, _flightFlags, _threatFlags) are decoded by bit masks
 * inside the getters.
 */
using System.Globalization;
using System.Windows.Media;
using dorvonix.Models;
namespace dorvonix;
public sealed class VoipPlayerVm : VoipObservable
{
    /// <summary>
    /// Bits tested against _threatFlags. The two CrimeStat bits drive the badge properties, and the
    /// admin bit makes IsAdmin true even when SetIsAdmin was never called.
    /// </summary>
    public const byte CrimeStatHostileFlagBit = 0x20;
    public const byte CrimeStatMinorFlagBit = 0x40;
    public const byte AdminThreatFlagBit = 0x80;
    /// <summary>
    /// A single brush is shared by every instance. CreateFrozenBrush freezes it, which makes it
    /// read-only and usable from any thread.
    /// </summary>
    private static readonly System.Windows.Media.Brush OfficerBlueBrush = CreateFrozenBrush(77, 166, 255);

    private static System.Windows.Media.Brush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
    private string _name;
    private string _displayName;
    private double? _heartRate;
    private double? _healthPercent;
    private bool _telemetryOn;
    private byte _fallbackLifeState; // 0 NONE, 1 ALIVE, 2 DOWNED, 3 KIA
    private int? _shieldPercent;
    private int? _hullPercent;
    private byte _fallbackShipState; // 0 none, 1 OK, 2 soft death, 3 destroyed
    private bool _isTalking;
    private bool _isOnline;
    private string _shipName;            // upper-cased ship name
    private string _crewRole;            // crew role, cleaned by CleanCrewRole
    private string _scHandle;            // Star Citizen copyParty handle (when meta present)
    private string _lastScHandle;        // Persisted last handle when copyParty is silent
    private string _scGeid;              // GEID — stable SC identity
    private string _scVehicleId;         // copyParty _VehicleId_
    private string _location;            // upper-cased location
    private string _qtDestination;       // uppercase destination when _IsQT_
    private byte _contextFlags;          // SessionMode | SpaceSub | IsQT
    private uint _shardHash;             // hash of SC LOCATION_ID for same-server badge
    private uint _referenceSelfShardHash; // peer's own shard captured at HUD sample (0 = unknown)
    private byte _flightFlags;           // FLIGHT_FLAG_* bits
    private byte _qtFuelPercent = byte.MaxValue; // 255 = unknown/N/A (not QT)
    private byte _h2FuelPercent = byte.MaxValue; // 255 = unknown/N/A
    private byte _qtProgressPct = byte.MaxValue; // 255 = unknown/N/A
    private ushort _qtEtaSeconds;
    private byte _threatFlags;           // CrimeStat + admin_active
    private DateTimeOffset? _locationUpdatedUtc;
    private int _netCount;
    private double _volume;             // per-peer playback gain 0..2 (local only)
    private bool _isVolumeOpen;         // volume flyout open; local only
    private bool _preferScHandle;       // roster uses SC in-game name over local label
    private bool _isAdmin;              // sticky admin designation (admin_active threat bit)
    private bool _isOfficer;            // officer designation — blue crew name

    /// <summary>
    /// RelayId starts null, so a freshly loaded peer reads as offline until SetRelayId supplies a
    /// live id.
    /// </summary>
    public VoipPlayerVm(VoipPlayerData data)
    {
        Id = data.Id;
        _name = data.Name;
        _displayName = data.Name;
        IsSelf = data.IsSelf;
        DiscordId = data.DiscordId;
        RelayId = null;
        // The stored last id is preferred and the stored current id is the fallback. Unparsable
        // text or Guid.Empty yields null, so the next candidate is tried.
        LastRelayId = TryParseRelayId(data.LastRelayId) ?? TryParseRelayId(data.RelayId);
        _lastScHandle = string.IsNullOrWhiteSpace(data.LastScHandle)
            ? null
            : data.LastScHandle.Trim();
        // Non-finite stored volume resets to unity before clamping, e.g. a stored 3.5 loads as 2.0
        // and NaN loads as 1.0.
        var vol = data.Volume;
        if (double.IsNaN(vol) || double.IsInfinity(vol)) vol = 1.0;
        _volume = Math.Clamp(vol, 0.0, 2.0);
    }

    public event EventHandler VolumeChanged;

    /// <summary>
    /// Rejects Guid.Empty as well as unparsable text, so neither is ever stored as a relay id.
    /// </summary>
    private static Guid? TryParseRelayId(string text)
    {
        return Guid.TryParse(text, out var guid) && guid != Guid.Empty ? guid : null;
    }

    public string Id { get; }
    public bool IsSelf { get; }
    public bool IsRemote => !IsSelf;
    public string DiscordId { get; }
    public Guid? RelayId { get; private set; }

    /// <summary>
    /// Last Relay mesh id; kept while the peer is offline (IsOnline false).
    /// </summary>
    public Guid? LastRelayId { get; private set; }

    /// <summary>
    /// Same normalization as the constructor. Changes under 0.0005 are dropped, e.g. setting 1.0003
    /// while at 1.0 raises nothing. Every volume-derived property is re-raised before VolumeChanged
    /// fires.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            var v = double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value;
            v = Math.Clamp(v, 0.0, 2.0);
            if (Math.Abs(v - _volume) < 0.0005) return;
            _volume = v;
            Raise(nameof(Volume));
            Raise(nameof(VolumeText));
            Raise(nameof(VolumeBrush));
            Raise(nameof(IsVolumeCustom));
            Raise(nameof(IsMuted));
            Raise(nameof(IsBoosted));
            VolumeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Values at or below 0.001 read as MUTE. Otherwise F0 rounds, e.g. 0.756 gives "76%".
    /// </summary>
    public string VolumeText =>
        Volume <= 0.001 ? "MUTE" : (Volume * 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The mute check must come first because 0 also satisfies the below-0.995 test. The ±0.005
    /// band around 1.0 counts as unity, e.g. 1.003 stays muted grey.
    /// </summary>
    public Brush VolumeBrush =>
        Volume <= 0.001 ? UiBrushes.Red :
        Volume > 1.005 ? UiBrushes.Amber :
        Volume < 0.995 ? UiBrushes.Cyan :
        UiBrushes.Muted;

    /// <summary>
    /// Uses the same ±0.005 tolerance as VolumeBrush, so 1.004 is not custom.
    /// </summary>
    public bool IsVolumeCustom => Math.Abs(Volume - 1.0) > 0.005;
    public bool IsMuted => Volume <= 0.001;
    public bool IsBoosted => Volume > 1.005;

    public bool IsVolumeOpen
    {
        get => _isVolumeOpen;
        set => Set(ref _isVolumeOpen, value);
    }

    public void ResetVolume() => Volume = 1.0;

    /// <summary>
    /// Only SetRelayId and SetSelfOnline change this. HasServerMatchBadge reads IsOnline, so a
    /// change re-raises the server-match group.
    /// </summary>
    public bool IsOnline
    {
        get => _isOnline;
        private set
        {
            if (!Set(ref _isOnline, value)) return;
            RaiseServerMatchProperties();
        }
    }

    /// <summary>
    /// A non-null id marks the peer online and also becomes LastRelayId. Null marks it offline but
    /// keeps the previous LastRelayId, e.g. SetRelayId(A) then SetRelayId(null) leaves RelayId
    /// null, LastRelayId A and IsOnline false. Nothing is raised when all three values already
    /// match.
    /// </summary>
    public void SetRelayId(Guid? relayId)
    {
        var nextLast = relayId ?? LastRelayId;
        var wasOnline = relayId.HasValue;

        if (RelayId == relayId && LastRelayId == nextLast && IsOnline == wasOnline)
            return;
        RelayId = relayId;
        LastRelayId = nextLast;
        IsOnline = wasOnline;
        Raise(nameof(RelayId));
        Raise(nameof(LastRelayId));
        Raise("HasRelayLink");
    }

    /// <summary>
    /// Lets the self entry go online without a relay id; remote peers ignore this and follow
    /// SetRelayId only.
    /// </summary>
    public void SetSelfOnline(bool online)
    {
        if (!IsSelf) return;
        IsOnline = online;
    }

    public bool IsTalking
    {
        get => _isTalking;
        private set => Set(ref _isTalking, value);
    }

    public void SetTalking(bool talking) => IsTalking = talking;

    // ---- Vehicle ----

    public string ShipName => _shipName;
    public string CrewRole => _crewRole;
    public string ScHandle => _scHandle;
    public string LastScHandle => _lastScHandle;

    /// <summary>
    /// The live handle wins. Otherwise the remembered handle is used, and it persists while the
    /// live one is blank.
    /// </summary>
    public string EffectiveScHandle =>
        !string.IsNullOrWhiteSpace(_scHandle) ? _scHandle : _lastScHandle;
    public string ScGeid => _scGeid;
    public string ScVehicleId => _scVehicleId;

    /// <summary>
    /// Blank arguments become null, so whitespace and absence compare equal. A non-blank handle
    /// also overwrites _lastScHandle, but a blank one leaves it untouched, which lets
    /// EffectiveScHandle fall back. Returns true only when something was stored.
    /// </summary>
    public bool SetScIdentity(string handle, string geid, string vehicleId = null)
    {
        var h = string.IsNullOrWhiteSpace(handle) ? null : handle.Trim();
        var g = string.IsNullOrWhiteSpace(geid) ? null : geid.Trim();
        var v = string.IsNullOrWhiteSpace(vehicleId) ? null : vehicleId.Trim();
        if (string.Equals(_scHandle, h, StringComparison.Ordinal) &&
            string.Equals(_scGeid, g, StringComparison.Ordinal) &&
            string.Equals(_scVehicleId, v, StringComparison.Ordinal))
            return false;
        _scHandle = h;
        if (!string.IsNullOrWhiteSpace(h)) _lastScHandle = h;
        _scGeid = g;
        _scVehicleId = v;
        Raise(nameof(ScHandle));
        Raise(nameof(LastScHandle));
        Raise(nameof(EffectiveScHandle));
        Raise(nameof(ScGeid));
        Raise(nameof(ScVehicleId));
        Raise(nameof(RosterDisplayName));
        return true;
    }

    /// <summary>
    /// Only the remembered handle changes. Blank input or the same value returns false, and
    /// EffectiveScHandle shows the seed only while the live handle is blank.
    /// </summary>
    public bool SeedLastScHandle(string handle)
    {
        var h = string.IsNullOrWhiteSpace(handle) ? null : handle.Trim();
        if (string.IsNullOrWhiteSpace(h) || string.Equals(_lastScHandle, h, StringComparison.Ordinal))
            return false;
        _lastScHandle = h;
        Raise(nameof(LastScHandle));
        Raise(nameof(EffectiveScHandle));
        Raise(nameof(RosterDisplayName));
        return true;
    }
    public bool HasShipName => !string.IsNullOrWhiteSpace(_shipName);
    public bool HasCrewRole => !string.IsNullOrWhiteSpace(_crewRole);

    public bool HasVehicleInfo => HasShipName || HasCrewRole;

    /// <summary>
    /// E.g. ship "SHIP A" with role "PILOT" gives "SHIP A // PILOT". With one part missing the
    /// other is returned alone, and with neither the result is "".
    /// </summary>
    public string VehicleLine
    {
        get
        {
            if (!HasVehicleInfo) return "";
            if (string.IsNullOrWhiteSpace(_shipName)) return _crewRole;
            if (string.IsNullOrWhiteSpace(_crewRole)) return _shipName;
            return _shipName + " // " + _crewRole;
        }
    }

    public void SetVehicle(string shipName, string crewRole)
    {
        // Ship names are stored upper-cased. The role can still end up null when CleanCrewRole
        // reduces it to nothing.
        var ship = string.IsNullOrWhiteSpace(shipName) ? null : shipName.Trim().ToUpperInvariant();
        var role = string.IsNullOrWhiteSpace(crewRole) ? null : CleanCrewRole(crewRole);
        if (string.Equals(_shipName, ship, StringComparison.Ordinal) &&
            string.Equals(_crewRole, role, StringComparison.Ordinal)) return;
        _shipName = ship;
        _crewRole = role;
        Raise(nameof(ShipName));
        Raise(nameof(CrewRole));
        Raise(nameof(HasShipName));
        Raise(nameof(HasCrewRole));
        Raise(nameof(HasVehicleInfo));
        Raise(nameof(VehicleLine));
    }

    /// <summary>
    /// E.g. "crew_role_pilot" becomes "CREW ROLE PILOT", then the 10-character prefix is cut,
    /// leaving "PILOT". "crew_role_" becomes "CREW ROLE " with an empty remainder, so it returns
    /// null.
    /// </summary>
    private static string CleanCrewRole(string raw)
    {
        var s = raw.Trim().Replace('_', ' ').ToUpperInvariant();
        if (s.StartsWith("CREW ROLE ", StringComparison.Ordinal)) s = s[10..].Trim();
        return s.Length == 0 ? null : s;
    }

    // ---- Identity ----

    public string Name
    {
        get => _name;
        // When Set returns true, DisplayName is reset to the new name, overwriting any label set
        // earlier through SetDisplayName.
        set
        {
            if (!Set(ref _name, value)) return;
            SetDisplayName(value);
        }
    }

    public string DisplayName => _displayName;

    /// <summary>
    /// Roster name-band: SC handle (live or last known) when the user opted in;
    /// otherwise the local VOIP label.
    /// </summary>
    public string RosterDisplayName =>
        (_preferScHandle && !string.IsNullOrWhiteSpace(EffectiveScHandle))
            ? EffectiveScHandle
            : _displayName;

    /// <summary>
    /// The sticky flag and the telemetry admin bit are ORed, so SetIsAdmin(false) still leaves this
    /// true while bit 0x80 is set. That is why SetFlightTelemetry also raises IsAdmin and
    /// RosterNameBrush.
    /// </summary>
    public bool IsAdmin => _isAdmin || (_threatFlags & AdminThreatFlagBit) != 0;
    public bool IsOfficer => _isOfficer;
    /// <summary>
    /// Admin yellow takes priority over officer blue.
    /// </summary>
    public Brush RosterNameBrush => IsAdmin ? UiBrushes.Yellow : IsOfficer ? OfficerBlueBrush : UiBrushes.Text;

    internal void SetIsAdmin(bool isAdmin)
    {
        if (_isAdmin == isAdmin) return;
        _isAdmin = isAdmin;
        Raise(nameof(IsAdmin));
        Raise(nameof(RosterNameBrush));
    }

    internal void SetIsOfficer(bool isOfficer)
    {
        if (_isOfficer == isOfficer) return;
        _isOfficer = isOfficer;
        Raise(nameof(IsOfficer));
        Raise(nameof(RosterNameBrush));
    }

    internal void SetPreferScHandle(bool preferScHandle)
    {
        if (_preferScHandle == preferScHandle) return;
        _preferScHandle = preferScHandle;
        Raise(nameof(RosterDisplayName));
    }

    internal void SetDisplayName(string displayName)
    {
        // Null is stored as "", so a null label compares equal to an empty one.
        var next = displayName ?? "";
        if (string.Equals(_displayName, next, StringComparison.Ordinal)) return;
        _displayName = next;
        Raise(nameof(DisplayName));
        Raise(nameof(RosterDisplayName));
    }

    public double? HeartRate
    {
        get => _heartRate;
        // No text shown here reads the heart rate. A change only re-raises TelemetryOn.
        private set
        {
            if (!Set(ref _heartRate, value)) return;
            Raise(nameof(TelemetryOn));
        }
    }

    public double? HealthPercent
    {
        get => _healthPercent;
        private set
        {
            if (!Set(ref _healthPercent, value)) return;
            Raise(nameof(HealthText));
            Raise(nameof(HealthBrush));
            Raise(nameof(HealthLineText));
            Raise(nameof(HealthLineBrush));
            Raise(nameof(TelemetryOn));
        }
    }

    /// <summary>
    /// Derived in UpdateVitals from whether any vital is present. A flip re-raises the health and
    /// telemetry texts, which branch on it.
    /// </summary>
    public bool TelemetryOn
    {
        get => _telemetryOn;
        private set
        {
            if (!Set(ref _telemetryOn, value)) return;
            Raise(nameof(HealthText));
            Raise(nameof(HealthBrush));
            Raise(nameof(HealthLineText));
            Raise(nameof(HealthLineBrush));
            Raise(nameof(SessionBadgeText));
            Raise(nameof(HasSessionBadge));
            Raise(nameof(SessionBadgeBrush));
            Raise(nameof(TelemetryText));
        }
    }

    public int NetCount
    {
        get => _netCount;
        private set
        {
            if (!Set(ref _netCount, value)) return;
            Raise(nameof(MembershipText));
            Raise(nameof(HasNet));
        }
    }

    public bool HasNet => NetCount > 0;
    /// <summary>
    /// Zero or negative counts read "NO NET". E.g. 3 gives "3 NETS".
    /// </summary>
    public string MembershipText =>
        NetCount <= 0 ? "NO NET" :
        NetCount == 1 ? "1 NET" :
        $"{NetCount} NETS";

    // Fallback lifecycle: 0 NONE, 1 ALIVE, 2 DOWNED, 3 KIA.
    public byte FallbackLifeState => _fallbackLifeState;

    public void SetFallbackLifeState(byte state)
    {
        // Out-of-range values collapse to 0, e.g. 7 is treated as no state.
        var next = state > 3 ? (byte)0 : state;
        if (_fallbackLifeState == next) return;
        _fallbackLifeState = next;
        Raise(nameof(FallbackLifeState));
        Raise(nameof(HealthText));
        Raise(nameof(HealthBrush));
        Raise(nameof(HealthLineText));
        Raise(nameof(HealthLineBrush));
        Raise(nameof(TelemetryText));
    }

    /// <summary>
    /// The percentage is shown only when telemetry is on and a health value exists. A heart rate
    /// alone turns TelemetryOn true, but with HealthPercent null the fallback text is used. E.g.
    /// 72.6 gives "73%".
    /// </summary>
    public string HealthText =>
        TelemetryOn && HealthPercent is { } health
            ? health.ToString("F0", CultureInfo.InvariantCulture) + "%"
            : FallbackLifeState switch { 1 => "ALIVE", 2 => "DOWNED", 3 => "KIA", _ => "—" };

    /// <summary>
    /// Below 30 is red, below 60 amber, otherwise green, e.g. 29.9 is red and 59.99 is amber.
    /// </summary>
    public Brush HealthBrush =>
        TelemetryOn && HealthPercent is { } p
            ? p < 30 ? UiBrushes.Red : p < 60 ? UiBrushes.Amber : UiBrushes.Green
            : FallbackLifeState switch { 1 => UiBrushes.Green, 2 => UiBrushes.Amber, 3 => UiBrushes.Red, _ => UiBrushes.Muted };

    /// <summary>
    /// Differs from HealthText only when telemetry is off and the fallback is 0: it shows "NO
    /// TELEMETRY" instead of a dash.
    /// </summary>
    public string HealthLineText
    {
        get
        {
            if (TelemetryOn) return HealthText;
            return FallbackLifeState switch
            {
                1 => "ALIVE",
                2 => "DOWNED",
                3 => "KIA",
                _ => "NO TELEMETRY",
            };
        }
    }

    public Brush HealthLineBrush =>
        TelemetryOn || FallbackLifeState != 0 ? HealthBrush : UiBrushes.Muted;

    public string TelemetryText => TelemetryOn ? "TELEMETRY ON" : FallbackLifeState != 0 ? HealthLineText : "NO TELEMETRY";

    // ---- Ship status (peer monitoring) ----

    public int? ShieldPercent => _shieldPercent;
    public int? HullPercent => _hullPercent;
    public byte FallbackShipState => _fallbackShipState;

    /// <summary>Player-local shield state (0 none, 1 ok, 2 low, 3 critical).</summary>
    public byte FallbackShieldState => (byte)((_contextFlags >> 6) & 0x03);
    public byte FlightFlags => _flightFlags;
    public byte QtFuelPercent => _qtFuelPercent;
    public byte H2FuelPercent => _h2FuelPercent;
    public byte QtProgressPct => _qtProgressPct;
    public ushort QtEtaSeconds => _qtEtaSeconds;
    public byte ThreatFlags => _threatFlags;

    /// <summary>Normalized SC LOCATION_ID hash for same-server detection.</summary>
    public uint ShardHash => _shardHash;

    public DateTimeOffset? LocationUpdatedUtc => _locationUpdatedUtc;

    /// <summary>
    /// All six values are replaced together. Omitted optional arguments reset progress to 255, the
    /// ETA to 0 and the threat flags to 0, so a call without threat flags clears the CrimeStat and
    /// admin bits.
    /// </summary>
    public void SetFlightTelemetry(byte flightFlags, byte qtFuelPercent, byte h2FuelPercent, byte qtProgressPct = byte.MaxValue, ushort qtEtaSeconds = 0, byte threatFlags = 0)
    {
        if (_flightFlags == flightFlags && _qtFuelPercent == qtFuelPercent
            && _h2FuelPercent == h2FuelPercent && _qtProgressPct == qtProgressPct
            && _qtEtaSeconds == qtEtaSeconds && _threatFlags == threatFlags)
            return;
        _flightFlags = flightFlags;
        _qtFuelPercent = qtFuelPercent;
        _h2FuelPercent = h2FuelPercent;
        _qtProgressPct = qtProgressPct;
        _qtEtaSeconds = qtEtaSeconds;
        _threatFlags = threatFlags;
        Raise(nameof(FlightFlags));
        Raise(nameof(QtFuelPercent));
        Raise(nameof(H2FuelPercent));
        Raise(nameof(QtProgressPct));
        Raise(nameof(QtEtaSeconds));
        Raise(nameof(QtDestinationCompactText));
        Raise(nameof(QtEtaCompactText));
        Raise(nameof(HasQtEtaCompact));
        Raise(nameof(QtRouteCompactText));
        Raise(nameof(ThreatFlags));
        Raise(nameof(HasCrimeStat));
        Raise(nameof(IsCrimeStatHostile));
        Raise(nameof(CrimeStatBadgeText));
        Raise(nameof(CrimeStatBadgeBrush));
        Raise(nameof(CrimeStatTooltip));
        Raise(nameof(IsAdmin));
        Raise(nameof(RosterNameBrush));
        Raise(nameof(IsInNavMode));
        Raise(nameof(HasShipStatus));
        Raise(nameof(ShieldText));
        Raise(nameof(ShieldBrush));
    }

    // ---- CrimeStat / admin tags ----
    public bool HasCrimeStat => (_threatFlags & (CrimeStatHostileFlagBit | CrimeStatMinorFlagBit)) != 0;
    public bool IsCrimeStatHostile => (_threatFlags & CrimeStatHostileFlagBit) != 0;

    /// <summary>
    /// The hostile bit gives "CS3+", the minor bit alone gives "CS", and no bit gives "".
    /// </summary>
    public string CrimeStatBadgeText => IsCrimeStatHostile ? "CS3+" : HasCrimeStat ? "CS" : "";

    /// <summary>
    /// Does not check HasCrimeStat, so it returns amber even when no bit is set.
    /// </summary>
    public Brush CrimeStatBadgeBrush => IsCrimeStatHostile ? UiBrushes.Red : UiBrushes.Amber;

    public string CrimeStatTooltip => IsCrimeStatHostile
        ? "CrimeStat 3+ (Wanted — station turrets & bounty hunters hostile)"
        : "CrimeStat 1–2 (Minor infraction)";

    // ---- Situational awareness ----

    public string Location => _location;
    public string QtDestination => _qtDestination;
    public byte ContextFlags => _contextFlags;

    /// <summary>
    /// Bit 0x20 of the context flags. SetGameContext also uses it for route-change detection and
    /// the timestamp rule.
    /// </summary>
    public bool IsInQt => (_contextFlags & 0x20) != 0;

    /// <summary>Compact QT route text for the peer HUD — destination only.</summary>
    public string QtDestinationCompactText =>
        !string.IsNullOrWhiteSpace(_qtDestination) ? ("→ " + _qtDestination) : "IN TRANSIT";

    /// <summary>QT ETA/progress suffix.</summary>
    public string QtEtaCompactText
    {
        get
        {
            if (_qtEtaSeconds > 0)
            {
                var eta = _qtEtaSeconds < 60
                    ? $"{_qtEtaSeconds}S"
                    : $"{_qtEtaSeconds / 60}M {_qtEtaSeconds % 60:00}S";
                return "· " + eta;
            }

            if (_qtProgressPct is > 0 and <= 100)
                return $"· {_qtProgressPct}%";

            return "";
        }
    }

    public bool HasQtEtaCompact => !string.IsNullOrEmpty(QtEtaCompactText);

    /// <summary>
    /// E.g. destination "DEST" with a 125-second ETA gives "→ DEST · 2M 05S".
    /// </summary>
    public string QtRouteCompactText => HasQtEtaCompact
        ? (QtDestinationCompactText + " " + QtEtaCompactText)
        : QtDestinationCompactText;

    /// <summary>Space security tag from the context flags.</summary>
    public string SpaceTagText => (_contextFlags & 0x07) switch
    {
        1 => "ARM",
        2 => "COMBAT",
        3 => "MON",
        4 => "UNMON",
        _ => "",
    };

    /// <summary>
    /// The tag is suppressed during IsInQt even when the bits are set.
    /// </summary>
    public bool HasSpaceTag => !IsInQt && !string.IsNullOrEmpty(SpaceTagText);

    public Brush SpaceTagBrush => (_contextFlags & 0x07) switch
    {
        1 => UiBrushes.Green,
        2 => UiBrushes.Amber,
        3 => UiBrushes.Cyan,
        4 => UiBrushes.Red,
        _ => UiBrushes.Muted,
    };

    /// <summary>SC session badge — MENU / LOAD only (no duration).</summary>
    public string SessionBadgeText => ((_contextFlags >> 3) & 0x03) switch
    {
        2 => "MENU",
        3 => "LOAD",
        _ => "",
    };

    public bool HasSessionBadge => !string.IsNullOrEmpty(SessionBadgeText);

    public Brush SessionBadgeBrush => ((_contextFlags >> 3) & 0x03) switch
    {
        2 => UiBrushes.Amber,
        3 => UiBrushes.Cyan,
        _ => UiBrushes.Muted,
    };

    /// <summary>
    /// Location text is hidden while IsInQt, where the route text takes its place.
    /// </summary>
    public bool HasLocationText =>
        !IsInQt && !string.IsNullOrWhiteSpace(_location);

    public bool HasContextRow => IsInQt || HasLocationText || HasSpaceTag;

    /// <summary>
    /// True when both shards are known for an online remote peer.
    /// SAME = shard match; DIFF = mismatch. No server telemetry = silent (no dot).
    /// </summary>
    public bool HasServerMatchBadge =>
        !IsSelf && IsOnline && _referenceSelfShardHash != 0 && _shardHash != 0;

    /// <summary>
    /// Also false whenever the badge itself is hidden, so ServerMatchBadgeText reads "DIFF SERVER"
    /// in that case too.
    /// </summary>
    public bool IsSameServer =>
        HasServerMatchBadge && _shardHash == _referenceSelfShardHash;

    public string ServerMatchBadgeText => IsSameServer ? "SAME SERVER" : "DIFF SERVER";

    public Brush ServerMatchBadgeBrush => IsSameServer ? UiBrushes.GreenBright : UiBrushes.Amber;

    public string ServerMatchTooltip => IsSameServer
        ? "On the same Star Citizen server shard as you — map markers, pins, cargo routes, and alerts are synced."
        : "On a DIFFERENT Star Citizen server shard than you — filtered out of your map and shared tactical data when SAME SHARD is active.";

    /// <summary>
    /// Captures the local shard hash that this peer's shard is compared against.
    /// </summary>
    public void SetReferenceSelfShardHash(uint selfShardHash)
    {
        // Passing 0 hides the badge, because HasServerMatchBadge requires a non-zero reference.
        if (_referenceSelfShardHash == selfShardHash) return;
        _referenceSelfShardHash = selfShardHash;
        RaiseServerMatchProperties();
    }

    private void RaiseServerMatchProperties()
    {
        Raise(nameof(HasServerMatchBadge));
        Raise(nameof(IsSameServer));
        Raise(nameof(ServerMatchBadgeText));
        Raise(nameof(ServerMatchBadgeBrush));
        Raise(nameof(ServerMatchTooltip));
    }

    public void SetGameContext(string location, string qtDestination, byte contextFlags, uint shardHash = 0)
    {
        // Both strings are stored trimmed and upper-cased, or null when blank, so case or padding
        // differences alone are not treated as changes.
        var liveLoc = string.IsNullOrWhiteSpace(location) ? null : location.Trim().ToUpperInvariant();
        var liveDest = string.IsNullOrWhiteSpace(qtDestination) ? null : qtDestination.Trim().ToUpperInvariant();

        if (string.Equals(_location, liveLoc, StringComparison.Ordinal)
            && string.Equals(_qtDestination, liveDest, StringComparison.Ordinal)
            && _contextFlags == contextFlags
            && _shardHash == shardHash)
            return;

        // Computed before the fields are overwritten because it compares old against new values.
        // Only location, destination and the 0x20 bit count; other flag bits and the shard hash do
        // not.
        var routeChanged = !string.Equals(_location, liveLoc, StringComparison.Ordinal)
            || !string.Equals(_qtDestination, liveDest, StringComparison.Ordinal)
            || ((_contextFlags & 0x20) != (contextFlags & 0x20));

        _location = liveLoc;
        _qtDestination = liveDest;
        _contextFlags = contextFlags;
        _shardHash = shardHash;

        // With no location and no 0x20 bit the timestamp is cleared. Otherwise it is refreshed on
        // a route change or when unset, and otherwise kept. E.g. a shard-hash-only update keeps
        // the earlier time.
        if (liveLoc is null && (contextFlags & 0x20) == 0)
            _locationUpdatedUtc = null;
        else if (routeChanged || _locationUpdatedUtc is null)
            _locationUpdatedUtc = DateTimeOffset.UtcNow;

        Raise(nameof(Location));
        Raise(nameof(ShardHash));
        RaiseServerMatchProperties();
        Raise(nameof(LocationUpdatedUtc));
        Raise(nameof(QtDestination));
        Raise(nameof(ContextFlags));
        Raise(nameof(IsInQt));
        Raise(nameof(QtDestinationCompactText));
        Raise(nameof(QtEtaCompactText));
        Raise(nameof(HasQtEtaCompact));
        Raise(nameof(QtRouteCompactText));
        Raise(nameof(SpaceTagText));
        Raise(nameof(HasSpaceTag));
        Raise(nameof(SpaceTagBrush));
        Raise(nameof(SessionBadgeText));
        Raise(nameof(HasSessionBadge));
        Raise(nameof(SessionBadgeBrush));
        Raise(nameof(HasLocationText));
        Raise(nameof(HasContextRow));
        Raise(nameof(FallbackShieldState));
        Raise(nameof(HasShipStatus));
        Raise(nameof(ShieldText));
        Raise(nameof(ShieldBrush));
    }

    /// <summary>
    /// True when the peer reports flight velocity.
    /// </summary>
    public bool HasFlightTelemetry => (_flightFlags & 0x01) != 0; // FLIGHT_FLAG_HAS_VELOCITY

    /// <summary>True when the pilot has toggled SC Shield OFF — NAV MODE (not a breach).</summary>
    public bool IsInNavMode => HasFlightTelemetry && (_flightFlags & 0x04) != 0;
    // 0x04 = FLIGHT_FLAG_NAV_MODE

    public bool HasShipStatus =>
        _shieldPercent is not null || _hullPercent is not null ||
        _fallbackShipState != 0 || FallbackShieldState != 0 || HasFlightTelemetry;

    /// <summary>
    /// Values above 3 collapse to 0, which drops this source from HasShipStatus.
    /// </summary>
    public void SetFallbackShipState(byte state)
    {
        var next = state <= 3 ? state : (byte)0;
        if (_fallbackShipState == next) return;
        _fallbackShipState = next;
        Raise(nameof(FallbackShipState));
        Raise(nameof(HasShipStatus));
        Raise(nameof(HullText));
        Raise(nameof(HullBrush));
    }

    /// <summary>
    /// Priority runs percent, then NAV, then the fallback shield state. With none of these, flight
    /// telemetry alone gives "OFF", e.g. flags 0x01 and no shield data, and otherwise the result is
    /// "—".
    /// </summary>
    public string ShieldText =>
        _shieldPercent is { } s ? s.ToString(CultureInfo.InvariantCulture) + "%" :
        IsInNavMode ? "NAV" :
        FallbackShieldState switch { 1 => "OK", 2 => "LOW", 3 => "CRIT", _ => HasFlightTelemetry ? "OFF" : "—" };

    public string HullText =>
        _hullPercent is { } h ? h.ToString(CultureInfo.InvariantCulture) + "%" :
        _fallbackShipState switch { 1 => "OK", 2 => "SOFT DEATH", 3 => "DESTROYED", _ => "—" };

    /// <summary>
    /// Follows the same priority as ShieldText, so text and colour always come from the same
    /// source.
    /// </summary>
    public Brush ShieldBrush =>
        _shieldPercent is { } s ? UiBrushes.ForPercent(s, 50, 20) :
        IsInNavMode ? UiBrushes.Cyan :
        FallbackShieldState switch { 1 => UiBrushes.Green, 2 => UiBrushes.Amber, 3 => UiBrushes.Red, _ => UiBrushes.Muted };

    public Brush HullBrush =>
        _hullPercent is { } h ? UiBrushes.ForPercent(h, 60, 30) :
        _fallbackShipState switch { 1 => UiBrushes.Green, 2 => UiBrushes.Amber, 3 => UiBrushes.Red, _ => UiBrushes.Muted };

    /// <summary>
    /// Each value is clamped to 0..100, e.g. 130 gives 100 and -5 gives 0. Null stays null, meaning
    /// unknown, and falls through to the fallback states.
    /// </summary>
    public void SetShipStatus(int? shieldPercent, int? hullPercent)
    {
        var shield = shieldPercent is {} sp ? (int?)Math.Clamp(sp, 0, 100) : null;
        var hull = hullPercent is {} hp ? (int?)Math.Clamp(hp, 0, 100) : null;
        if (_shieldPercent == shield && _hullPercent == hull) return;
        _shieldPercent = shield;
        _hullPercent = hull;
        Raise(nameof(ShieldPercent));
        Raise(nameof(HullPercent));
        Raise(nameof(HasShipStatus));
        Raise(nameof(ShieldText));
        Raise(nameof(HullText));
        Raise(nameof(ShieldBrush));
        Raise(nameof(HullBrush));
    }

    /// <summary>
    /// Assignment order matters. HealthPercent raises HealthText while TelemetryOn may still be
    /// stale, and the TelemetryOn setter raises it again when it flips, so views end with values
    /// from all three fields.
    /// </summary>
    public void UpdateVitals(double? heartRate, double? healthPercent)
    {
        var health = healthPercent is { } hp
            ? (double?)Math.Clamp(hp, 0, 100)
            : null;
        var telemetryOn = heartRate.HasValue || health.HasValue;

        HeartRate = heartRate;
        HealthPercent = health;
        TelemetryOn = telemetryOn;
    }

    public void SetNetCount(int count) => NetCount = count;

    /// <summary>
    /// Only identity, relay ids, the remembered handle and the volume persist; telemetry and the
    /// live handle are rebuilt at runtime. The "N" format has no hyphens and round-trips through
    /// TryParseRelayId on reload.
    /// </summary>
    public VoipPlayerData ToData() =>
        new()
        {
            Id = Id,
            Name = Name,
            IsSelf = IsSelf,
            DiscordId = DiscordId,
            RelayId = RelayId?.ToString("N"),
            LastRelayId = LastRelayId?.ToString("N"),
            LastScHandle = _lastScHandle,
            Volume = Volume,
        };
}
