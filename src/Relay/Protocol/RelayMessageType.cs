namespace dorvonix.Relay.Protocol;

/// <summary>
/// One-byte message type, the fourth byte of every relay datagram (after Magic0, Magic1 and Version).
/// Values are wire-stable—never renumber, only add or deprecate.
/// </summary>
public enum RelayMessageType : byte
{
    // ── Core membership ────────────────────────────────────────────────────
    Register = 1,
    /// <summary>
    /// Register is answered by either RegisterAck or RegisterReject. The Register cases are listed
    /// in RelayRejectReason.
    /// </summary>
    RegisterAck = 2,
    RegisterReject = 3,
    Heartbeat = 4,
    UpdateNets = 5,
    Voice = 6,
    Bye = 7,
    PeerInfo = 8,
    PeerLeft = 9,
    Telemetry = 10,
    // ── Admin ──────────────────────────────────────────────────────────────
    AdminLogin = 11,
    /// <summary>
    /// The signed nonce proof for admin login is value 40, further down, because new values are
    /// appended rather than renumbered.
    /// </summary>
    AdminLoginResult = 12,
    // ── Session/network directory ──────────────────────────────────────────
    DirectoryRequest = 13,
    DirectoryAck = 14,
    /// <summary>
    /// Begin, Net and End are numbered in the order they bracket a directory snapshot. The chunked
    /// form of SnapshotNet is 30.
    /// </summary>
    DirectorySnapshotBegin = 15,
    DirectorySnapshotNet = 16,
    DirectorySnapshotEnd = 17,
    DirectoryUpsertNet = 18,
    DirectoryDeleteNet = 19,
    /// <summary>
    /// Seeding closes with Commit rather than End. The chunked form of SeedNet is 32.
    /// </summary>
    DirectorySeedBegin = 20,
    DirectorySeedNet = 21,
    DirectorySeedCommit = 22,
    DirectoryResult = 23,
    DirectorySelfMembership = 24,
    /// <summary>
    /// Self-directed speaker priority is a separate value, 39 (DirectorySelfBoss).
    /// </summary>
    DirectoryPrioritySpeaker = 25,
    // ── Telemetry sharing ──────────────────────────────────────────────────
    TelemetryBatchRequest = 26,
    /// <summary>
    /// These are distinct from the single Telemetry message at 10 and do not share its number.
    /// </summary>
    TelemetryBatch = 27,
    TelemetryIdentity = 28,
    // ── Observability ──────────────────────────────────────────────────────
    RelayHealth = 29,
    // ── Chunked directory frames ───────────────────────────────────────────
    DirectorySnapshotNetChunk = 30,
    /// <summary>
    /// These are the chunked counterparts of DirectoryUpsertNet (18) and DirectorySeedNet (21).
    /// </summary>
    DirectoryUpsertNetChunk = 31,
    DirectorySeedNetChunk = 32,
    // ── Video overlay ──────────────────────────────────────────────────────
    VideoPublishWake = 33,
    /// <summary>
    /// This is the control-channel value. RelayVideoMessageType.Frame (9) belongs to a separate
    /// enum with its own numbering.
    /// </summary>
    VideoFrame = 34,
    VideoControl = 35,

    // ── Shared starmap pins ─────────────────────────────────────────────────
    /// <summary>Client→server and server→client shared star-system pin controls.</summary>
    StarmapPin = 36,

    // ── Tactical threat broadcast ───────────────────────────────────────────
    /// <summary>Client→server authenticated danger alert; server→client sender-enriched alert.</summary>
    TacticalEvent = 37,

    // ── Reliable directory membership video ─────────────────────────────────
    /// <summary>Server→client whether a listed member is publishing an eligible video frame.</summary>
    DirectoryMemberVideo = 38,
    /// <summary>Server→client self-directed directory speaker priority.</summary>
    DirectorySelfBoss = 39,
    // ── Reconnect security ───────────────────────────────────────────────────
    /// <summary>Client→server signed response to an admin-login nonce challenge.</summary>
    AdminLoginProof = 40,

    // ── Reliable statistics transfer ────────────────────────────────────────
    /// <summary>Client→server compact statistics page request.</summary>
    StatisticsRequest = 41,
    /// <summary>Server→client compact statistics page.</summary>
    StatisticsChunk = 42,
    /// <summary>Admin of the sole target network clears archived relay statistics.</summary>
    StatisticsReset = 43,

    // ── Session cargo route assistance ──────────────────────────────────────
    /// <summary>Cargo-hauler identity, snapshot, clear, voice call-outs, or admin clear.</summary>
    CargoRoute = 44,

    // ── Officer assignments ─────────────────────────────────────────────────
    /// <summary>Admin sets one member's display-only officer title (empty string clears).</summary>
    DirectorySetOfficer = 45,

    // ── Post-auth directory key refresh ──────────────────────────────────────
    /// <summary>Server->client replay of officer titles already stored at welcome time.</summary>
    DirectorySnapshotOfficers = 46,
}
