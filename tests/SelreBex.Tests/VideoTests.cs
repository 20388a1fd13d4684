using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Relay.Services;
using dorvonix.Services.Video;
using dorvonix.Services.Voice;
using Xunit;

namespace dorvonix.Tests;

/// <summary>
/// Leader video on the viewer side: fragments joined back into frames, and a whole watch between
/// two video clients through a relay on 127.0.0.1 (a free port) up to the decoder, which here is
/// the Media Foundation stand-in without a codec.
/// </summary>
public class VideoTests
{
    private static readonly Guid Sender = Guid.NewGuid();
    private static readonly Guid Net = Guid.NewGuid();

    private static byte[] Frame(int length, byte seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

    // One frame as the relay forwards it: relay-form datagrams, read back with the protocol reader.
    private static List<RelayVideoFragment> Fragments(uint frameId, byte[] frame, bool keyframe)
    {
        var list = new List<RelayVideoFragment>();
        int size = RelayProtocol.VideoFragmentPayloadBytes;
        var datagram = new byte[RelayProtocol.RelayVideoFrameHeaderBytes + size];
        int count = (frame.Length + size - 1) / size;
        for (int i = 0; i < count; i++)
        {
            var payload = frame.AsSpan(i * size, Math.Min(size, frame.Length - i * size));
            int n = RelayProtocol.WriteRelayVideoFrame(datagram, Sender, Net, frameId, (ushort)i, (ushort)count,
                keyframe ? VideoFrameAssembler.FlagKeyframe : (byte)0, 1280, 720, payload);
            Assert.True(RelayProtocol.TryReadRelayVideoFrame(datagram.AsSpan(0, n), out var fragment));
            list.Add(fragment);
        }
        return list;
    }

    [Fact]
    public void Fragments_AreJoinedInOrder_AndALossWaitsForTheNextKeyframe()
    {
        var assembler = new VideoFrameAssembler();
        byte[]? Feed(IEnumerable<RelayVideoFragment> fragments, out bool needKeyframe)
        {
            byte[]? result = null;
            needKeyframe = false;
            foreach (var f in fragments)
            {
                result = assembler.Add(f, out var need) ?? result;
                needKeyframe |= need;
            }
            return result;
        }

        // Before any keyframe, a whole delta frame is held back.
        Assert.Null(Feed(Fragments(1, Frame(900, 1), keyframe: false), out var need));
        Assert.True(need);

        // A keyframe arriving out of order comes out whole and in order, and so does the next frame.
        var key = Frame(3000, 2);
        var keyParts = Fragments(2, key, keyframe: true);
        Assert.Equal(key, Feed([keyParts[2], keyParts[0], keyParts[1]], out need));
        Assert.False(need);
        var delta = Frame(1500, 3);
        Assert.Equal(delta, Feed(Fragments(3, delta, keyframe: false), out _));

        // Frame 4 loses a fragment: frame 5 is whole but undecodable, and asks for a keyframe.
        var lost = Fragments(4, Frame(2500, 4), keyframe: false);
        Assert.Null(Feed(lost.Skip(1), out _));
        Assert.Null(Feed(Fragments(5, Frame(800, 5), keyframe: false), out need));
        Assert.True(need);
        // The late fragment of frame 4 changes nothing; the next keyframe resumes the stream.
        Assert.Null(assembler.Add(lost[0], out _));
        var next = Frame(2600, 6);
        Assert.Equal(next, Feed(Fragments(6, next, keyframe: true), out _));
    }

    /// <summary>
    /// A leader watches a teammate over the relay's TCP video channel, refused until it logs in as
    /// admin on the open link: the relay then asks the teammate to publish, its capture (no game
    /// window here) is reported back to the leader as an encoder error, and an encoded frame the
    /// teammate sends is joined on the leader's side and handed to the decoder, which reports that
    /// no codec is available.
    /// </summary>
    [Fact]
    public async Task Watch_ThroughTheRelayTcpVideoChannel_ReachesTheDecoder()
    {
        var scope = "test-" + Guid.NewGuid().ToString("N");
        try
        {
            using var relay = new RelayServer(scope) { AdminPassword = "pw" };
            Assert.True(relay.Start(0, "ROOM", out var message), message);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var teammateVoice = new RelayVoiceClient();
            using var leaderVoice = new RelayVoiceClient();
            var teammateId = Guid.NewGuid();
            Assert.Null(await teammateVoice.ConnectAsync(new RelayClientOptions("127.0.0.1", relay.Port, "ROOM", teammateId, "ALPHA", false), [], cts.Token));
            Assert.Null(await leaderVoice.ConnectAsync(new RelayClientOptions("127.0.0.1", relay.Port, "ROOM", Guid.NewGuid(), "LEAD", false), [], cts.Token));

            using var teammate = new RelayVideoClient(teammateVoice) { AllowPublishing = true, Transport = VideoTransportMode.Tcp };
            using var leader = new RelayVideoClient(leaderVoice) { Transport = VideoTransportMode.Tcp };
            var status = new TaskCompletionSource<(Guid, VideoFeedStatus)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var decoder = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            leader.FeedStatusReceived += (publisher, _, s) => status.TrySetResult((publisher, s));
            leader.ConnectionErrorChanged += e => { if (e?.Contains("DECODER") == true) decoder.TrySetResult(e); };

            leader.StartWatch(Net, teammateId, VideoProfile.Solo);
            Assert.Equal((teammateId, VideoFeedStatus.NotAuthorized), await status.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            status = new TaskCompletionSource<(Guid, VideoFeedStatus)>(TaskCreationOptions.RunContinuationsAsynchronously);
            Assert.Equal(RelayAdminResult.Admin, await leaderVoice.LoginAdminAsync("pw", cts.Token));
            leader.StartWatch(Net, teammateId, VideoProfile.Solo);
            Assert.Equal((teammateId, VideoFeedStatus.EncoderError), await status.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            teammate.SendEncodedFrame(Net, Frame(3000, 7), keyframe: true, hevc: false, 1280, 720);
            Assert.Equal("VIDEO DECODER UNAVAILABLE", await decoder.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dorvonix-relay", "servers", scope);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }
}
