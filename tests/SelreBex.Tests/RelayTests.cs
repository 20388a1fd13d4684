/*
 * Runs a RelayServer on loopback and checks what reaches which client. The server is given a free
 * port, a fixed room and an admin password, and the constructor starts it. Its state folder under
 * LocalApplicationData is named by a random scope and is deleted in Dispose. Tests connect either
 * through Connect, which uses the real RelayVoiceClient, or through Join, which uses a RawClient
 * that registers itself. Every client is kept in _owned and disposed before the server. Catch
 * turns one event into a Task, so asserts can await a delivery with a timeout.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using dorvonix.Relay.Protocol;
using dorvonix.Relay.Services;
using dorvonix.Services.Voice;
using Xunit;

namespace dorvonix.Tests;

/// <summary>
/// The relay server on 127.0.0.1 (a free port), driven by the real voice client where it can be
/// and by raw datagrams built with RelayProtocol where a test needs exact packets (voice, which
/// the client only sends from a microphone). The video channel is driven by the real video client
/// in VideoTests.
/// </summary>
public sealed class RelayTests : IDisposable
{
    private const string Room = "TEST-ROOM";
    private const string AdminPassword = "pw";
    /// <summary>
    /// The random scope keeps each test's persisted server state apart and tells Dispose which
    /// folder to remove.
    /// </summary>
    private readonly string _scope = "test-" + Guid.NewGuid().ToString("N");
    private readonly RelayServer _server;
    private readonly List<IDisposable> _owned = [];

    public RelayTests()
    {
        _server = new RelayServer(_scope) { AdminPassword = AdminPassword };
        // Port 0 makes the server take any free port, which Options and Join later read back
        // through _server.Port.
        Assert.True(_server.Start(0, Room, out var message), message);
    }

    public void Dispose()
    {
        // Clients are closed before the server so they stop sending to a socket that is going
        // away.
        foreach (var item in _owned) item.Dispose();
        _server.Dispose();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dorvonix-relay", "servers", _scope);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Voice_ReachesTheOtherMembersOfItsNetOnly_AndHealthCountsTheSpeaker()
    {
        // ALPHA and BRAVO share net 1 and CHARLIE is alone on net 2, so voice on net 1 should
        // reach BRAVO only.
        var alpha = Join("ALPHA", 1);
        var bravo = Join("BRAVO", 1);
        var charlie = Join("CHARLIE", 2);
        byte[] opus = [1, 2, 3, 4];

        alpha.Send(d => RelayProtocol.WriteClientVoice(d, alpha.Token, 1, 7, 140, RelayProtocol.FlagEncrypted, opus));

        var heard = bravo.Receive(RelayMessageType.Voice);
        Assert.NotNull(heard);
        Assert.True(RelayProtocol.TryReadRelayVoice(heard, out var sender, out var net, out var sequence, out _, out var flags, out var payload));
        // The relay passes on the sender's id, net, sequence 7 and flags unchanged, along with the
        // exact payload bytes.
        Assert.Equal((alpha.Id, 1u, 7u, RelayProtocol.FlagEncrypted), (sender, net, sequence, flags));
        Assert.Equal(opus, payload.ToArray());
        // A short timeout is enough to show silence: the sender gets no echo and the other net
        // gets nothing.
        Assert.Null(alpha.Receive(RelayMessageType.Voice, timeoutMs: 300));
        Assert.Null(charlie.Receive(RelayMessageType.Voice, timeoutMs: 300));

        // Health reports repeat, so the match waits for one that counts the speaker; its client
        // total covers all three sessions on both nets.
        var health = charlie.Receive(RelayMessageType.RelayHealth,
            data => RelayProtocol.TryReadRelayHealth(data, out var h) && h.ActiveSpeakers == 1);
        Assert.NotNull(health);
        Assert.True(RelayProtocol.TryReadRelayHealth(health, out var info));
        Assert.Equal(3, info.Clients);
    }

    [Fact]
    public void PrioritySpeaker_HoldsBackTheOthersOnTheNetWhileTalking()
    {
        var leader = Join("LEAD");
        var member = Join("MEMBER");
        var listener = Join("LISTENER");
        // Upserting a directory net needs an admin session, so LEAD logs in first.
        LoginAdmin(leader);
        // PrioritySpeaker with LEAD as boss makes LEAD's speech hold back the rest of the net.
        var directoryNet = new RelayDirectoryNet { Id = Guid.NewGuid(), Name = "ALPHA", PrioritySpeaker = true, BossClientId = leader.Id };
        directoryNet.Members.Add(new RelayDirectoryMember { ClientId = leader.Id, Name = "LEAD" });
        leader.Send(d => RelayProtocol.WriteDirectoryUpsertNet(d, leader.Token, directoryNet));
        var result = leader.Receive(RelayMessageType.DirectoryResult);
        Assert.True(RelayProtocol.TryReadDirectoryResult(result, out var status, out _, out _));
        Assert.Equal(RelayProtocol.DirectoryOk, status);

        // Clients address the net by a wire id derived from its name, not by the directory Guid.
        var wire = RelayWire.NetId("ALPHA");
        // Each join is confirmed through a PeerInfo seen by the listener, so the server has the
        // membership before any voice is sent.
        foreach (var client in new[] { leader, member })
        {
            client.Send(d => RelayProtocol.WriteUpdateNets(d, client.Token, [wire]));
            Assert.NotNull(listener.Receive(RelayMessageType.PeerInfo,
                data => RelayProtocol.TryReadPeerInfo(data, out var id, out _, out var nets) && id == client.Id && nets.Contains(wire)));
        }
        listener.Send(d => RelayProtocol.WriteUpdateNets(d, listener.Token, [wire]));
        Assert.NotNull(leader.Receive(RelayMessageType.PeerInfo,
            data => RelayProtocol.TryReadPeerInfo(data, out var id, out _, out _) && id == listener.Id));

        leader.Send(d => RelayProtocol.WriteClientVoice(d, leader.Token, wire, 1, 0, 0, [9]));
        Assert.Equal(leader.Id, VoiceSender(listener.Receive(RelayMessageType.Voice)));
        // MEMBER speaks while LEAD's talk is still recent, so the relay drops it.
        member.Send(d => RelayProtocol.WriteClientVoice(d, member.Token, wire, 1, 0, 0, [8]));
        Assert.Null(listener.Receive(RelayMessageType.Voice, timeoutMs: 200));
        // After 600 ms of silence from LEAD, the hold is shown to have lapsed.
        Thread.Sleep(600);
        member.Send(d => RelayProtocol.WriteClientVoice(d, member.Token, wire, 2, 20, 0, [8]));
        Assert.Equal(member.Id, VoiceSender(listener.Receive(RelayMessageType.Voice)));
    }

    [Fact]
    public async Task Telemetry_ReachesBatchClientsAsBatchAndIdentity_AndOthersPerPacket()
    {
        // BRAVO is a real client that takes telemetry as batches plus identity; CHARLIE is raw and
        // gets each packet on its own.
        var batched = await Connect("BRAVO");
        var perPacket = Join("CHARLIE");
        var sender = await Connect("ALPHA");
        // Entries are filtered by sender, since a batch can carry entries for other clients.
        var entry = Catch<RelayTelemetryEntry>(h => batched.TelemetryBatchReceived += entries =>
        {
            foreach (var e in entries.Where(e => e.ClientId == sender.ClientId)) h(e);
        });
        var identity = Catch<(string? Ship, string? Role, string? Location)>(h => batched.TelemetryIdentityReceived +=
            (id, ship, role, _, _, _, location, _, _, _, _, _, _, _, _, _) =>
            {
                if (id == sender.ClientId) h((ship, role, location));
            });
        // A per-packet event on the batched client would mean the server sent it both forms; the
        // test asserts this task never completes.
        var forwarded = Catch<Guid>(h => batched.TelemetryReceived += (id, _) => h(id));

        sender.SendTelemetry(new RelayTelemetry(true, 92, 80, "F7A", "PILOT", 60, 70, Location: "HURSTON"));

        var vitals = await entry.WaitAsync(TimeSpan.FromSeconds(3));
        // The assertion maps the RelayTelemetry arguments: 92 is heart rate, 80 health, 60 shield
        // and 70 hull.
        Assert.Equal((92, 80, 60, 70), (vitals.HeartRate, vitals.HealthPercent, vitals.ShieldPercent, vitals.HullPercent));
        Assert.Equal(("F7A", "PILOT", "HURSTON"), await identity.WaitAsync(TimeSpan.FromSeconds(3)));
        var packet = perPacket.Receive(RelayMessageType.Telemetry);
        Assert.True(RelayProtocol.TryReadRelayTelemetry(packet, out var from, out var payload));
        Assert.Equal(sender.ClientId, from);
        Assert.False(payload.IsEmpty);
        Assert.False(forwarded.IsCompleted);
    }

    [Fact]
    public async Task PinsCargoRoutesAndTacticalEvents_ReachTheRightSessions_AndTheJoinersSnapshot()
    {
        var lead = await Connect("LEAD");
        var member = await Connect("MEMBER");
        var outsider = await Connect("OUTSIDER");
        Assert.Equal(RelayAdminResult.Admin, await lead.LoginAdminAsync(AdminPassword, CancellationToken.None));
        var directoryNet = new RelayDirectoryNet { Id = Guid.NewGuid(), Name = "ALPHA", BossClientId = lead.ClientId };
        directoryNet.Members.Add(new RelayDirectoryMember { ClientId = lead.ClientId, Name = "LEAD" });
        directoryNet.Members.Add(new RelayDirectoryMember { ClientId = member.ClientId, Name = "MEMBER" });
        // The member's directory copy is awaited first, so the server knows the net before scoped
        // data is sent.
        var synced = Catch<RelayDirectorySnapshot>(h => member.DirectoryReceived += h, s => s.Nets.Any(n => n.Id == directoryNet.Id));
        lead.SendDirectoryUpsert(directoryNet);
        var shared = (await synced.WaitAsync(TimeSpan.FromSeconds(3))).Nets.Single();
        Assert.Equal((lead.ClientId, 2), (shared.BossClientId, shared.Members.Count));

        var memberPin = Catch<RelayStarmapPin>(h => member.StarmapPinReceived += (_, pin) => h(pin));
        var outsiderPin = Catch<RelayStarmapPin>(h => outsider.StarmapPinReceived += (_, pin) => h(pin));
        // The pin is scoped to the net by the Guid's string form, so only net members should
        // receive it.
        var pin = new RelayStarmapPin(Guid.NewGuid(), 1, "daymar", "RALLY", "LEAD", directoryNet.Id.ToString());
        Assert.True(lead.SendStarmapPin(RelayStarmapPinAction.Upsert, pin));
        Assert.Equal(pin, await memberPin.WaitAsync(TimeSpan.FromSeconds(3)));

        var leadAlert = Catch<RelayTacticalEvent>(h => lead.TacticalEventReceived += h);
        var hostile = new RelayTacticalEvent(Guid.NewGuid(), (byte)RelayTacticalEventKind.HostileMarked, 0, "daymar", "VEX|F7A", "");
        Assert.True(member.SendTacticalEvent(hostile));
        // The server fills in the reporter with the sender's name, replacing the empty one sent.
        Assert.Equal(hostile with { Reporter = "MEMBER" }, await leadAlert.WaitAsync(TimeSpan.FromSeconds(3)));

        var leadRoute = Catch<(RelayCargoRouteAction Action, RelayCargoRoute Route)>(h => lead.CargoRouteReceived += (a, r) => h((a, r)));
        // The route belongs to OUTSIDER, who is not on the net, yet it still reaches LEAD.
        var route = new RelayCargoRoute(outsider.ClientId, "OUTSIDER", "STANTON", 0,
            [new RelayCargoStop("hurston", "LORVILLE", false, "10 SCU", "")], Revision: 1, ActorId: outsider.ClientId);
        Assert.True(outsider.SendCargoRoute(RelayCargoRouteAction.Upsert, route));
        var (action, received) = await leadRoute.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.Equal((RelayCargoRouteAction.Upsert, outsider.ClientId, "LORVILLE"), (action, received.OwnerId, received.Stops[0].LocationName));
        Assert.False(outsiderPin.IsCompleted);

        var joiner = new RelayVoiceClient();
        _owned.Add(joiner);
        // Handlers are attached before connecting, so the snapshot replayed on join is not missed;
        // pins must not be in that replay.
        var joinerMark = Catch<RelayTacticalEvent>(h => joiner.TacticalEventReceived += h);
        var joinerRoute = Catch<RelayCargoRoute>(h => joiner.CargoRouteReceived += (_, r) => h(r));
        var joinerPin = Catch<RelayStarmapPin>(h => joiner.StarmapPinReceived += (_, p) => h(p));
        Assert.Null(await joiner.ConnectAsync(Options("JOINER"), [], CancellationToken.None));
        Assert.Equal(hostile.EventId, (await joinerMark.WaitAsync(TimeSpan.FromSeconds(3))).EventId);
        Assert.Equal(outsider.ClientId, (await joinerRoute.WaitAsync(TimeSpan.FromSeconds(3))).OwnerId);

        // The match filters on OUTSIDER's route, so only the clear caused by its disconnect
        // completes the task.
        var cleared = Catch<RelayCargoRouteAction>(h => lead.CargoRouteReceived += (a, r) =>
        {
            if (r.OwnerId == outsider.ClientId) h(a);
        });
        outsider.Disconnect();
        Assert.Equal(RelayCargoRouteAction.Clear, await cleared.WaitAsync(TimeSpan.FromSeconds(3)));
        Assert.False(joinerPin.IsCompleted || outsiderPin.IsCompleted);
    }

    private static Guid VoiceSender(byte[]? datagram)
    {
        Assert.NotNull(datagram);
        Assert.True(RelayProtocol.TryReadRelayVoice(datagram, out var sender, out _, out _, out _, out _, out _));
        return sender;
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test code off the client's event thread.
    /// TrySetResult keeps the first matching value and ignores later ones.
    /// </summary>
    private static Task<T> Catch<T>(Action<Action<T>> subscribe, Func<T, bool>? match = null)
    {
        var caught = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value =>
        {
            if (match is null || match(value)) caught.TrySetResult(value);
        });
        return caught.Task;
    }

    /// <summary>
    /// Each client gets a fresh Guid and has playback off, so no audio device is needed.
    /// </summary>
    private RelayClientOptions Options(string name) =>
        new("127.0.0.1", _server.Port, Room, Guid.NewGuid(), name, Playback: false);

    private async Task<RelayVoiceClient> Connect(string name)
    {
        var client = new RelayVoiceClient();
        _owned.Add(client);
        Assert.Null(await client.ConnectAsync(Options(name), [], CancellationToken.None));
        return client;
    }

    /// <summary>
    /// Registration carries the hashed room and the initial nets. The token and nonce from the ack
    /// are needed for every later message and for the admin proof.
    /// </summary>
    private RawClient Join(string name, params uint[] nets)
    {
        var client = new RawClient(_server.Port);
        _owned.Add(client);
        client.Send(d => RelayProtocol.WriteRegister(d, client.Id, RelayProtocol.HashRoom(Room), name, nets));
        var ack = client.Receive(RelayMessageType.RegisterAck);
        Assert.True(RelayProtocol.TryReadRegisterAck(ack, out var token, out _, out var nonce));
        client.Token = token;
        client.Nonce = nonce;
        return client;
    }

    private static void LoginAdmin(RawClient client)
    {
        // The password itself is never sent, only a proof computed from it, the server nonce, the
        // client id and the token.
        var proof = RelayProtocol.ComputeAdminProof(AdminPassword, client.Nonce, client.Id, client.Token);
        client.Send(d => RelayProtocol.WriteAdminLoginProof(d, client.Token, proof));
        Assert.True(RelayProtocol.TryReadAdminLoginResult(client.Receive(RelayMessageType.AdminLoginResult), out var status, out _));
        Assert.Equal(RelayProtocol.AdminOk, status);
    }

    /// <summary>
    /// Returns the number of bytes written; Send treats zero or less as a failed write.
    /// </summary>
    private delegate int Writer(Span<byte> destination);

    /// <summary>A bare relay session over UDP that acknowledges directory snapshots as clients must.</summary>
    private sealed class RawClient(int port) : IDisposable
    {
        /// <summary>
        /// The socket is bound to an ephemeral loopback port and connected to the server, so sends
        /// need no endpoint and only the server's datagrams are received.
        /// </summary>
        private readonly UdpClient _udp = Connected(port);
        public Guid Id { get; } = Guid.NewGuid();
        public uint Token { get; set; }
        public byte[] Nonce { get; set; } = [];

        private static UdpClient Connected(int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Connect(IPAddress.Loopback, port);
            return udp;
        }

        public void Send(Writer write)
        {
            var data = new byte[RelayProtocol.MaxDatagramBytes];
            var length = write(data);
            Assert.True(length > 0);
            _udp.Send(data, length);
        }

        public byte[]? Receive(RelayMessageType type, Func<byte[], bool>? match = null, int timeoutMs = 3000)
        {
            // One deadline covers the whole wait, so skipping unwanted datagrams never extends it.
            var deadline = Environment.TickCount64 + timeoutMs;
            while (true)
            {
                var left = deadline - Environment.TickCount64;
                if (left <= 0) return null;
                // The socket timeout is reset to the time left before each read.
                _udp.Client.ReceiveTimeout = (int)left;
                byte[] data;
                try
                {
                    IPEndPoint? from = null;
                    data = _udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    // A timeout surfaces as SocketException and is reported as null, which the
                    // negative tests rely on.
                    return null;
                }
                // Datagrams without a readable prefix are skipped.
                if (!RelayProtocol.TryReadPrefix(data, out var received)) continue;
                // Snapshot ends are acknowledged even while the client waits for some other type,
                // so the ack is never held back by what the test is looking for.
                if (received == RelayMessageType.DirectorySnapshotEnd && RelayProtocol.TryReadDirectorySnapshotEnd(data, out var version))
                    Send(d => RelayProtocol.WriteDirectoryAck(d, Token, version));
                if (received == type && (match is null || match(data))) return data;
            }
        }

        public void Dispose() => _udp.Dispose();
    }
}
