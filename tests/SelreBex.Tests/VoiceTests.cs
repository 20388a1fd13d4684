/*
 * Holds two test classes. RelayVoiceClientTests starts a RelayServer on a loopback port for each
 * test, with its own scope and a fixed room key. It connects RelayVoiceClient instances and waits
 * on TaskCompletionSource signals set from client events. Dispose closes the clients, the server
 * and the scope's directory folder. VoiceAudioTests checks the audio parts on their own without
 * any network: jitter buffer ordering, loss handling and size bound, AGC gain limits, stereo
 * channel selection and the soft limiter curve.
 */
using System.IO;
using dorvonix.Relay.Protocol;
using dorvonix.Relay.Services;
using dorvonix.Services.Voice;
using Xunit;

namespace dorvonix.Tests;

/// <summary>
/// The real voice client against the real relay on 127.0.0.1. No audio devices are needed: the
/// client logs their absence and keeps the network path running.
/// </summary>
public sealed class RelayVoiceClientTests : IDisposable
{
    private const string Room = "TEST-ROOM";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Twelve hex characters of a GUID give each test its own relay scope, so the directory files
    /// of different tests do not mix.
    /// </summary>
    private readonly string _scope = "test-" + Guid.NewGuid().ToString("N")[..12];
    private readonly RelayServer _server;
    private readonly List<RelayVoiceClient> _clients = [];

    public RelayVoiceClientTests()
    {
        // Port 0 lets the server choose; the test reads it back through _server.Port. The admin
        // password "pw" is the one the admin login test uses.
        _server = new RelayServer(_scope) { AdminPassword = "pw" };
        Assert.True(_server.Start(0, Room, out var message), message);
    }

    public void Dispose()
    {
        foreach (var client in _clients)
            client.Dispose();
        _server.Dispose();
        // The whole folder that holds the scope's directory file is deleted. IOException, which
        // includes a folder that is already missing, is caught so Dispose does not fail.
        try { Directory.Delete(Path.GetDirectoryName(RelayDirectoryStore.ResolveFilePath(_scope))!, true); }
        catch (IOException) { }
    }

    private RelayVoiceClient NewClient()
    {
        var client = new RelayVoiceClient();
        _clients.Add(client);
        return client;
    }

    /// <summary>
    /// Each call makes a new client id, so two clients built from this method never share one.
    /// </summary>
    private RelayClientOptions Options(string name, string room = Room) =>
        new("127.0.0.1", _server.Port, room, Guid.NewGuid(), name);

    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting test code from running inline on the client's
    /// event thread when an event handler calls TrySetResult.
    /// </summary>
    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task TwoClientsSeeEachOtherAndVoiceRaisesTalkingAtTheListener()
    {
        // Both clients join with the wire id of the net "ALPHA", so audio sent on it reaches the
        // other client.
        var net = RelayWire.NetId("ALPHA");
        var a = NewClient();
        var b = NewClient();
        var aOptions = Options("ALPHA-1");
        var bOptions = Options("ALPHA-2");
        var aSeesB = Signal<string>();
        var bSeesA = Signal<string>();
        var talkStart = Signal<(Guid, uint)>();
        var talkEnd = Signal<(Guid, uint)>();
        var bSnapshots = 0;
        a.PeerJoined += (id, name, _) => { if (id == bOptions.ClientId) aSeesB.TrySetResult(name); };
        b.PeerJoined += (id, name, _) => { if (id == aOptions.ClientId) bSeesA.TrySetResult(name); };
        // The first event with talking true fills talkStart and the first with talking false fills
        // talkEnd. TrySetResult ignores every later event.
        b.TalkingChanged += (id, wireNet, talking) => (talking ? talkStart : talkEnd).TrySetResult((id, wireNet));
        b.DirectoryReceived += _ => Interlocked.Increment(ref bSnapshots);

        // ConnectAsync returns null on success and refusal text otherwise, as the
        // refused-connection test shows.
        Assert.Null(await a.ConnectAsync(aOptions, [net], CancellationToken.None));
        Assert.Null(await b.ConnectAsync(bOptions, [net], CancellationToken.None));
        Assert.Equal("ALPHA-2", await aSeesB.Task.WaitAsync(Wait));
        Assert.Equal("ALPHA-1", await bSeesA.Task.WaitAsync(Wait));

        // Push-to-talk keys the net; each 20 ms microphone frame goes out as sealed Opus.
        a.SetTransmitNets([net]);
        // One frame of a 440 Hz sine at 48 kHz with amplitude 8000 is reused for ten frames sent
        // 20 ms apart.
        var pcm = new short[VoiceFormat.SamplesPerFrame];
        for (int index = 0; index < pcm.Length; index++)
            pcm[index] = (short)(8000 * Math.Sin(index * 2 * Math.PI * 440 / 48000));
        for (int frame = 0; frame < 10; frame++)
        {
            a.OnCaptureFrame(pcm, 0.17);
            await Task.Delay(20);
        }
        // An empty transmit set unkeys the net, which should raise the talking-ended event at B.
        a.SetTransmitNets([]);

        Assert.Equal((aOptions.ClientId, net), await talkStart.Task.WaitAsync(Wait));
        Assert.Equal((aOptions.ClientId, net), await talkEnd.Task.WaitAsync(Wait));
        var stats = b.GetStats();
        Assert.Equal((0, 0), (stats.DecryptErrors, stats.DecodeErrors));
        // B counts exactly one peer, A, and decrypted and decoded every frame without error.
        Assert.Equal(1, stats.Peers);
        // The join snapshot was acknowledged, so the relay's once-a-second retry sent it no more.
        await Task.Delay(1200);
        // Volatile.Read pairs with the Interlocked.Increment in the handler, so the count written
        // from the client's thread is seen here.
        Assert.Equal(1, Volatile.Read(ref bSnapshots));
    }

    private async Task<(RelayVoiceClient A, RelayVoiceClient B, Guid AId, Guid BId)> JoinPairAsync(Action<RelayVoiceClient, RelayVoiceClient>? wire = null)
    {
        var a = NewClient();
        var b = NewClient();
        var aOptions = Options("BRAVO-1");
        var bOptions = Options("BRAVO-2");
        // Handlers are attached before either client connects, so no directory event sent on join
        // is missed.
        wire?.Invoke(a, b);
        Assert.Null(await a.ConnectAsync(aOptions, [], CancellationToken.None));
        Assert.Null(await b.ConnectAsync(bOptions, [], CancellationToken.None));
        return (a, b, aOptions.ClientId, bOptions.ClientId);
    }

    [Fact]
    public async Task AdminLoginLargeDirectoryNetAndStatisticsReachTheClients()
    {
        var netAtA = Signal<RelayDirectoryNet>();
        var netAtB = Signal<RelayDirectoryNet>();
        var result = Signal<byte>();
        var statistics = Signal<string>();
        var (a, b, aId, bId) = await JoinPairAsync((a, b) =>
        {
            a.DirectoryReceived += snapshot => { if (snapshot.Nets.Find(net => net.Name == "ALPHA") is { } net) netAtA.TrySetResult(net); };
            b.DirectoryReceived += snapshot => { if (snapshot.Nets.Find(net => net.Name == "ALPHA") is { } net) netAtB.TrySetResult(net); };
            a.DirectoryResultReceived += (status, _, _) => result.TrySetResult(status);
            b.StatisticsReceived += json => statistics.TrySetResult(json);
        });
        // The wrong password is tried first and is Denied; the right one then gives Admin to the
        // other client.
        Assert.Equal(RelayAdminResult.Denied, await b.LoginAdminAsync("wrong", CancellationToken.None));
        Assert.Equal(RelayAdminResult.Admin, await a.LoginAdminAsync("pw", CancellationToken.None));

        // 40 members travel in chunks both ways: the upsert and the snapshot sent back.
        var net = new RelayDirectoryNet { Id = Guid.NewGuid(), Name = "ALPHA" };
        net.Members.Add(new RelayDirectoryMember { ClientId = aId, Name = "BRAVO-1" });
        net.Members.Add(new RelayDirectoryMember { ClientId = bId, Name = "BRAVO-2" });
        for (int index = 0; index < 38; index++)
            net.Members.Add(new RelayDirectoryMember { ClientId = Guid.NewGuid(), Name = $"M{index:00}" });
        Assert.True(a.SendDirectoryUpsert(net));

        Assert.Equal(RelayProtocol.DirectoryOk, await result.Task.WaitAsync(Wait));
        Assert.Equal(40, (await netAtA.Task.WaitAsync(Wait)).Members.Count);
        var atB = await netAtB.Task.WaitAsync(Wait);
        // Sorting both id lists makes the check ignore the order in which the chunks were
        // rejoined.
        Assert.Equal(net.Members.Select(member => member.ClientId).Order(), atB.Members.Select(member => member.ClientId).Order());

        Assert.True(b.SendStatisticsRequest());
        // Statistics arrive as JSON text, checked only for its opening brace.
        Assert.StartsWith("{", await statistics.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task TakenCallsignAndWrongRoomKeyAreRefused()
    {
        Assert.Null(await NewClient().ConnectAsync(Options("VIPER"), [], CancellationToken.None));

        // "viper" differs from "VIPER" only in case, so callsigns are compared without regard to
        // case.
        var taken = await NewClient().ConnectAsync(Options("viper"), [], CancellationToken.None);
        var wrongRoom = await NewClient().ConnectAsync(Options("SCOUT", "OTHER-ROOM"), [], CancellationToken.None);

        Assert.Equal("CALLSIGN IN USE", taken);
        Assert.Equal("ROOM KEY REJECTED", wrongRoom);
        // Neither refused client may remain registered, so only the first peer is left on the
        // server.
        Assert.Single(_server.Snapshot().Peers);
    }
}

/// <summary>The rules the voice path rests on: jitter buffer, AGC, channel selection, limiter.</summary>
public class VoiceAudioTests
{
    /// <summary>
    /// The one-byte payload holds the low byte of the sequence so Drain can tell frames apart;
    /// Drain records -1 when Pop gives no payload.
    /// </summary>
    private static byte[] Packet(uint sequence) => [(byte)sequence];

    private static List<(VoiceJitterBuffer.FrameKind Kind, int Payload)> Drain(VoiceJitterBuffer buffer, int ticks)
    {
        var frames = new List<(VoiceJitterBuffer.FrameKind, int)>();
        for (int tick = 0; tick < ticks; tick++)
        {
            var kind = buffer.Pop(out _, out var payload);
            frames.Add((kind, payload?[0] ?? -1));
        }
        return frames;
    }

    [Fact]
    public void JitterBufferPlaysInSequenceAfterPrefillConcealsOrSkipsLossAndBoundsDelay()
    {
        static VoiceJitterBuffer Filled(IEnumerable<uint> sequences)
        {
            var filled = new VoiceJitterBuffer();
            foreach (var sequence in sequences)
                filled.Push(sequence, 7, Packet(sequence));
            return filled;
        }

        // Reorder: out-of-order packets play in sequence after the prefill; a late one is refused.
        var buffer = Filled([12]);
        // Packet 12 alone is still inside the prefill, so the first Pop gives nothing.
        Assert.Equal(VoiceJitterBuffer.FrameKind.None, buffer.Pop(out _, out _));
        buffer.Push(10, 7, Packet(10));
        buffer.Push(11, 7, Packet(11));
        Assert.Equal([(VoiceJitterBuffer.FrameKind.Packet, 10), (VoiceJitterBuffer.FrameKind.Packet, 11),
            (VoiceJitterBuffer.FrameKind.Packet, 12), (VoiceJitterBuffer.FrameKind.None, -1)], Drain(buffer, 4));
        // Packet 11 has already played, so pushing it again is refused and counted as late.
        Assert.False(buffer.Push(11, 7, Packet(11)));
        Assert.Equal(1, buffer.LatePackets);
        Assert.Equal(0, buffer.LostFrames + buffer.PlcFrames + buffer.FecRecovered);

        // Burst: a single packet plays once the prefill ticks have passed.
        var frames = Drain(Filled([1]), VoiceJitterBuffer.PrefillFrames);
        // A lone packet is held for the prefill: every tick before the last gives None.
        Assert.Equal((VoiceJitterBuffer.FrameKind.Packet, 1), frames[^1]);
        Assert.All(frames.SkipLast(1), frame => Assert.Equal(VoiceJitterBuffer.FrameKind.None, frame.Kind));

        // Loss: slot 3 has no neighbour yet and is concealed; slot 4 is rebuilt from packet 5's FEC.
        buffer = Filled([1, 2, 5, 6]);
        Assert.Equal([(VoiceJitterBuffer.FrameKind.Packet, 1), (VoiceJitterBuffer.FrameKind.Packet, 2),
            (VoiceJitterBuffer.FrameKind.Conceal, -1), (VoiceJitterBuffer.FrameKind.Fec, 5),
            (VoiceJitterBuffer.FrameKind.Packet, 5), (VoiceJitterBuffer.FrameKind.Packet, 6)], Drain(buffer, 6));
        Assert.Equal((1, 1, 1), (buffer.LostFrames, buffer.PlcFrames, buffer.FecRecovered));

        // A gap too long to conceal is skipped.
        buffer = Filled([1, 2, 3, 10]);
        Assert.Equal((VoiceJitterBuffer.FrameKind.Packet, 10), Drain(buffer, 4)[3]);
        Assert.Equal((6, 0), (buffer.LostFrames, buffer.PlcFrames));

        // Overflow: the delay is bounded by dropping the oldest frames.
        buffer = Filled(Enumerable.Range(1, VoiceJitterBuffer.MaxFrames + 2).Select(sequence => (uint)sequence));
        Assert.Equal(VoiceJitterBuffer.MaxFrames, buffer.Count);
        Assert.Equal(2, buffer.LostFrames);
        Assert.Equal((VoiceJitterBuffer.FrameKind.Packet, 3), Drain(buffer, 1)[0]);
    }

    private static float[] Tone(float amplitude, int length = 960)
    {
        var samples = new float[length];
        for (int index = 0; index < length; index++)
            samples[index] = amplitude * MathF.Sin(index * 2 * MathF.PI * 440 / 48000);
        return samples;
    }

    private static float Rms(ReadOnlySpan<float> samples)
    {
        double sum = 0;
        foreach (var sample in samples) sum += sample * sample;
        return (float)Math.Sqrt(sum / samples.Length);
    }

    private static VoiceAgcProcessor CaptureAgc() => new(0.18f, 0.35f, 4f, 0.008f, 0.9f, 0.035f, 0.3f, 3f);

    [Fact]
    public void AgcLiftsQuietVoiceWithinMaxGainNeverBoostsSilenceCapsPeaksAndStandsAsideWhenDisabled()
    {
        var agc = CaptureAgc();
        // Noise under the gate leaves the gain at unity however long it lasts.
        for (int round = 0; round < 100; round++)
            agc.ProcessInPlace(Tone(0.005f), 0.02f, enabled: true);
        Assert.Equal(1f, agc.CurrentGain);

        // Quiet speech is lifted towards the target: RMS 0.0141 would need 12.7x; the gain stops at 4.
        var block = Tone(0.02f);
        for (int round = 0; round < 200; round++)
        {
            block = Tone(0.02f);
            agc.ProcessInPlace(block, 0.02f, enabled: true);
        }
        Assert.Equal(4f, agc.CurrentGain, 2);
        // With the gain held at 4, the output RMS is 0.02 × 4 / √2, about 0.057.
        Assert.Equal(0.02f * 4 / MathF.Sqrt(2), Rms(block), 3);

        // Silence lets the raised gain drift back to unity.
        for (int round = 0; round < 1000; round++)
            agc.ProcessInPlace(Tone(0.005f), 0.02f, enabled: true);
        Assert.Equal(1f, agc.CurrentGain, 2);

        // A loud block after a boosted one has its peak held at the ceiling at once.
        for (int round = 0; round < 100; round++)
            agc.ProcessInPlace(Tone(0.02f), 0.02f, enabled: true);
        var loud = Tone(0.8f);
        agc.ProcessInPlace(loud, 0.02f, enabled: true);
        Assert.True(loud.Max(MathF.Abs) <= 0.9f + 1e-4f);

        // Disabled, it leaves the audio untouched and resets the gain.
        block = Tone(0.02f);
        agc.ProcessInPlace(block, 0.02f, enabled: false);
        // Equal compares the arrays sample by sample, so disabled processing must change no
        // sample.
        Assert.Equal(Tone(0.02f), block);
        Assert.Equal(1f, agc.CurrentGain);
    }

    [Fact]
    public void ChannelSelectorTakesTheLiveSideOfAOneSidedStereoMic()
    {
        var voice = Tone(0.3f);
        var interleaved = new float[voice.Length * 2];
        // Only the left channel carries voice; the right channel stays at zero.
        for (int frame = 0; frame < voice.Length; frame++)
            interleaved[frame * 2] = voice[frame];
        var fixedMono = new float[voice.Length];
        var averagedMono = new float[voice.Length];

        new StereoChannelSelector(2).MixToMono(interleaved, voice.Length, fixedMono, 0.02f, autoFixSilentStereo: true);
        new StereoChannelSelector(2).MixToMono(interleaved, voice.Length, averagedMono, 0.02f, autoFixSilentStereo: false);

        Assert.Equal(voice, fixedMono);
        // Averaging a live channel with a silent one halves every sample, so the RMS halves; with
        // the fix on, the live channel passes unchanged.
        Assert.Equal(Rms(voice) / 2, Rms(averagedMono), 4);
    }

    [Fact]
    public void SoftLimiterPassesNormalLevelsAndBendsPeaksUnderFullScale()
    {
        // Levels of 0.5 and -0.8 pass unchanged.
        Assert.Equal(0.5f, SoftLimiter.Limit(0.5f));
        Assert.Equal(-0.8f, SoftLimiter.Limit(-0.8f));
        var previous = SoftLimiter.Limit(0.8f);
        foreach (var input in new[] { 0.9f, 1.2f, 2f, 10f })
        {
            var output = SoftLimiter.Limit(input);
            // Above that, the output rises with every larger input yet stays at or below 1, and a
            // negative input gives the mirrored output.
            Assert.True(output > previous && output <= 1f, $"{input} -> {output}");
            Assert.Equal(-output, SoftLimiter.Limit(-input));
            previous = output;
        }
    }
}
