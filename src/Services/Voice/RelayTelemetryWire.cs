/*
 * Encodes and decodes a compact telemetry datagram. Write lays out a 7-byte header, two short
 * UTF-8 texts, optional sections chosen by flag bits, and a trailing block of context, flight and
 * quantum fields. TryRead walks the same layout with a running offset. Both sides must keep the
 * same section order, because only the flag bits and the length byte before each text mark where a
 * section starts. Every text is capped at 32 UTF-8 bytes, and a separate record holds connection
 * settings.
 */
using System.Net.Sockets;

namespace dorvonix.Services.Voice;

// Shared tactical-server telemetry wire ---------------------------------
public static class RelayTelemetryWire
{
	public const byte Version = 1;
	public const byte FlagHasVitals = 1;
	public const byte FlagShipStatus = 2;
	public const byte FlagScIdentity = 4;
	public const byte FlagScVehicleId = 8;
	/// <summary>
	/// Byte 1 packs the four section flags into its low bits, a two-bit life state into bits 4-5
	/// and a two-bit ship state into bits 6-7; for example, 0x93 sets vitals and ship status, with
	/// life state (0x93&gt;&gt;4)&amp;3 = 1 and ship state (0x93&gt;&gt;6)&amp;3 = 2.
	/// </summary>
	public const int LifeStateShift = 4;
	public const int ShipStateShift = 6;
	public const byte LifeStateMask = 0b11;
	public const int MaxTextBytes = 32;
	public const int MaxPayloadBytes = 296;

	/// <summary>
	/// Parses a datagram: version, flags, little-endian heart rate at 2, health at 4, ship and
	/// role lengths at 5 and 6, then both texts. Only a bad header, oversized text or a cut
	/// ship-status pair rejects it. Later sections are read only while bytes remain.
	/// </summary>
	public static bool TryRead(ReadOnlySpan<byte> source, out RelayTelemetry telemetry)
	{
		// These defaults keep the out value set on failure. 255 marks QT fuel, H2 fuel and QT
		// progress as unknown.
		telemetry = new RelayTelemetry(false, null, null, null, null, null, null, null, null, null, 0, 0, null, null, 0, 0, 0, 255, 255, 255, 0, 0);
		if (source.Length < 7 || source[0] != Version) return false;
		var shipLength = source[5];
		var roleLength = source[6];
		// Offset is where the optional sections begin: a 6-byte ship text and an empty role give
		// offset 13, and a datagram that ends before its declared texts do is rejected.
		var offset = 7 + shipLength + roleLength;
		if (shipLength > MaxTextBytes || roleLength > MaxTextBytes || source.Length < offset)
		{
			return false;
		}

		var flags = source[1];
		var hasVitals = (flags & FlagHasVitals) != 0;
		var hasShipStatus = (flags & FlagShipStatus) != 0;
		var hasIdentity = (flags & FlagScIdentity) != 0;
		var hasVehicle = (flags & FlagScVehicleId) != 0;
		var lifeState = (byte)((flags >> LifeStateShift) & LifeStateMask);
		var shipStateHint = (byte)((flags >> ShipStateShift) & 0b11);
		var tail = offset;
		// A set ship-status flag with fewer than two bytes left fails the whole read, while later
		// sections that are cut short are skipped and keep their defaults.
		if (hasShipStatus && source.Length < tail + 2) return false;
		// Heart rate and health are read even without the vitals flag and are dropped further
		// down.
		var rawHeartRate = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source[2..]);
		var rawHealth = source[4];
		var ship = DecodeText(source.Slice(7, shipLength));
		var role = DecodeText(source.Slice(7 + shipLength, roleLength));
		int? shield = null, hull = null;
		string? scHandle = null, scGeid = null, scVehicleId = null, location = null, qtDestination = null;
		byte contextFlags = 0;
		uint shardHash = 0;
		byte flightFlags = 0, qtFuelPercent = 255, h2FuelPercent = 255, qtProgressPct = 255;
		ushort qtEtaSeconds = 0;
		byte threatFlags = 0;
		if (hasShipStatus)
		{
			var encodedShield = source[tail];
			var encodedHull = source[tail + 1];
			// 255 on the wire marks an absent value, so it stays null; Write sends 255 for a null
			// shield or hull.
			if (encodedShield != byte.MaxValue) shield = encodedShield;
			if (encodedHull != byte.MaxValue) hull = encodedHull;
			tail += 2;
		}
		// Two bytes is the least an identity section can take: the handle length and the GEID
		// length. If the section is truncated, both texts stay null but the read still succeeds.
		if (hasIdentity && source.Length >= tail + 2)
		{
			var scHandleLength = source[tail++];
			// The extra byte reserves the GEID length that follows the handle.
			if (scHandleLength <= MaxTextBytes && source.Length >= tail + scHandleLength + 1)
			{
				scHandle = DecodeText(source.Slice(tail, scHandleLength));
				tail += scHandleLength;
				var scGeidLength = source[tail++];
				if (scGeidLength <= MaxTextBytes && source.Length >= tail + scGeidLength)
				{
					scGeid = DecodeText(source.Slice(tail, scGeidLength));
					tail += scGeidLength;
				}
			}
		}
		if (hasVehicle && source.Length >= tail + 1)
		{
			var scVehicleIdLength = source[tail++];
			if (scVehicleIdLength <= MaxTextBytes && source.Length >= tail + scVehicleIdLength)
			{
				scVehicleId = DecodeText(source.Slice(tail, scVehicleIdLength));
				tail += scVehicleIdLength;
			}
		}
		// The trailing block is read in nested stages, each only if its bytes are present, so a
		// shorter datagram still parses with defaults for the missing tail: 3 bytes for context
		// flags, the location length and the destination length, then 4 for the shard hash, 3 for
		// flight flags and fuels, and 4 for progress, ETA and threat flags.
		if (source.Length >= tail + 3)
		{
			contextFlags = source[tail++];
			var locationLength = source[tail++];
			if (locationLength <= MaxTextBytes && source.Length >= tail + locationLength + 1)
			{
				location = DecodeText(source.Slice(tail, locationLength));
				tail += locationLength;
				var qtDestinationLength = source[tail++];
				if (qtDestinationLength <= MaxTextBytes && source.Length >= tail + qtDestinationLength)
				{
					qtDestination = DecodeText(source.Slice(tail, qtDestinationLength));
					tail += qtDestinationLength;
					if (source.Length >= tail + 4)
					{
						shardHash = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source[tail..]);
						tail += 4;
						if (source.Length >= tail + 3)
						{
							flightFlags = source[tail++];
							qtFuelPercent = source[tail++];
							h2FuelPercent = source[tail++];
							if (source.Length >= tail + 4)
							{
								qtProgressPct = source[tail++];
								qtEtaSeconds = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source[tail..]);
								tail += 2;
								threatFlags = source[tail++];
							}
						}
					}
				}
			}
		}
		// Heart rate and health count only when the vitals flag is set; heart rate 0 and health 255
		// mean not reported.
		var heartRate = hasVitals && rawHeartRate > 0 ? rawHeartRate : (int?)null;
		var healthPercent = hasVitals && rawHealth != byte.MaxValue ? rawHealth : (int?)null;
		telemetry = new RelayTelemetry(
			hasVitals,
			heartRate,
			healthPercent,
			ship,
			role,
			shield,
			hull,
			hasIdentity ? scHandle : null,
			hasIdentity ? scGeid : null,
			hasVehicle ? scVehicleId : null,
			lifeState,
			shipStateHint,
			location,
			qtDestination,
			contextFlags,
			shardHash,
			flightFlags,
			qtFuelPercent,
			h2FuelPercent,
			qtProgressPct,
			qtEtaSeconds,
			threatFlags);
		return true;
	}

	/// <summary>
	/// Writes the record TryRead parses: heart rate into the body-id slot, health into the pilot
	/// id, ship and role as the two texts, shield and hull as the ship-status pair, SC handle and
	/// GEID as the identity texts, the vehicle id, then the context, flight and quantum fields in
	/// the trailing block. Returns the length, at most MaxPayloadBytes, or 0 if it does not fit.
	/// </summary>
	public static int Write(Span<byte> destination, RelayTelemetry telemetry)
	{
		var ship = EncodeText(telemetry.Ship);
		var role = EncodeText(telemetry.CrewRole);
		var scHandle = EncodeText(telemetry.ScHandle);
		var scGeid = EncodeText(telemetry.ScGeid);
		var scVehicleId = EncodeText(telemetry.ScVehicleId);
		var location = EncodeText(telemetry.Location);
		var qtDestination = EncodeText(telemetry.QtDestination);
		// Ship status is sent when either percent is known, and the missing one goes out as 255.
		var hasShipStatus = telemetry.ShieldPercent is not null || telemetry.HullPercent is not null;
		// Null and empty text both encode to zero bytes, so the identity and vehicle sections are
		// sent only when they carry text.
		var hasIdentity = scHandle.Length > 0 || scGeid.Length > 0;
		var hasVehicle = scVehicleId.Length > 0;
		// Needed mirrors every write below, so none of them can run past destination; a ship
		// 'Cutter' with no role, no optional sections, and empty location and destination needs
		// 7+6+0+3+0+0+4+3+4 = 27 bytes.
		var needed = 7 + ship.Length + role.Length
			+ (hasShipStatus ? 2 : 0)
			+ (hasIdentity ? 2 + scHandle.Length + scGeid.Length : 0)
			+ (hasVehicle ? 1 + scVehicleId.Length : 0)
			+ 3 + location.Length + qtDestination.Length + 4 + 3 + 4;
		if (destination.Length < needed) return 0;

		destination[0] = Version;
		destination[1] = (byte)((telemetry.HasVitals ? FlagHasVitals : 0)
			| (hasShipStatus ? FlagShipStatus : 0)
			| (hasIdentity ? FlagScIdentity : 0)
			| (hasVehicle ? FlagScVehicleId : 0)
			| ((telemetry.FallbackLifeState & LifeStateMask) << LifeStateShift)
			| ((telemetry.FallbackShipState & 0b11) << ShipStateShift));
		// 0 and 255 mark a heart rate and a health value that were not reported.
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination[2..],
			(ushort)Math.Clamp(telemetry.HeartRate ?? 0, 0, ushort.MaxValue));
		// Clamping to 0-100 keeps a real health value from matching the 255 marker; in the same
		// way, a heart rate of 0 or below is sent as 0 and reads back as null.
		destination[4] = telemetry.HealthPercent is { } health ? (byte)Math.Clamp(health, 0, 100) : byte.MaxValue;
		destination[5] = (byte)ship.Length;
		destination[6] = (byte)role.Length;
		var offset = 7;
		offset += WriteBytes(destination, offset, ship);
		offset += WriteBytes(destination, offset, role);
		if (hasShipStatus)
		{
			destination[offset++] = telemetry.ShieldPercent is { } shield ? (byte)Math.Clamp(shield, 0, 100) : byte.MaxValue;
			destination[offset++] = telemetry.HullPercent is { } hull ? (byte)Math.Clamp(hull, 0, 100) : byte.MaxValue;
		}
		if (hasIdentity)
		{
			destination[offset++] = (byte)scHandle.Length;
			offset += WriteBytes(destination, offset, scHandle);
			destination[offset++] = (byte)scGeid.Length;
			offset += WriteBytes(destination, offset, scGeid);
		}
		if (hasVehicle)
		{
			destination[offset++] = (byte)scVehicleId.Length;
			offset += WriteBytes(destination, offset, scVehicleId);
		}
		// The trailing block is always written in full, so TryRead finds every one of its stages.
		destination[offset++] = telemetry.ContextFlags;
		destination[offset++] = (byte)location.Length;
		offset += WriteBytes(destination, offset, location);
		destination[offset++] = (byte)qtDestination.Length;
		offset += WriteBytes(destination, offset, qtDestination);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], telemetry.ShardHash);
		offset += 4;
		destination[offset++] = telemetry.FlightFlags;
		destination[offset++] = telemetry.QtFuelPercent;
		destination[offset++] = telemetry.H2FuelPercent;
		destination[offset++] = telemetry.QtProgressPct;
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], telemetry.QtEtaSeconds);
		offset += 2;
		destination[offset++] = telemetry.ThreatFlags;
		return offset;
	}

	/// <summary>
	/// Returns the byte count so callers can advance their offset in one step; the size check in
	/// Write has already ensured the copy fits.
	/// </summary>
	static int WriteBytes(Span<byte> destination, int offset, byte[] bytes)
	{
		bytes.CopyTo(destination[offset..]);
		return bytes.Length;
	}

	static byte[] EncodeText(string? text)
	{
		var value = (text ?? "").Trim();
		if (value.Length > MaxTextBytes) value = value[..MaxTextBytes];
		// Cutting to 32 chars first bounds this loop, since each char takes at least one UTF-8
		// byte. For example, 20 two-byte chars are 40 bytes, so the loop drops chars until 16
		// remain, at 32 bytes.
		while (value.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(value) > MaxTextBytes)
		{
			value = value[..^1];
		}
		return System.Text.Encoding.UTF8.GetBytes(value);
	}

	/// <summary>
	/// Encoding.UTF8 replaces invalid byte sequences with a replacement character instead of
	/// throwing, so malformed text on the wire does not fail the read.
	/// </summary>
	static string DecodeText(ReadOnlySpan<byte> bytes) => bytes.Length == 0 ? "" : System.Text.Encoding.UTF8.GetString(bytes);
}

/// <summary>
/// Holds the relay host, port, room code and client identity for a connection; Playback is true
/// when not given.
/// </summary>
public sealed record RelayClientOptions(string Host, int Port, string RoomCode, Guid ClientId, string DisplayName, bool Playback = true);
