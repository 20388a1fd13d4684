using System.Diagnostics;
using dorvonix.Calculations;
using dorvonix.Models;
using Google.Protobuf.Reflection;
using Grpc.Core;

namespace dorvonix.Services;

/// <summary>
/// Link to the game's local telemetry server. Start resolves StarCitizen.exe, reads the telemetry
/// schema compiled into it and opens the server-streaming call on 127.0.0.1 on a background task.
/// Each message is decoded into the newest <see cref="TelemetryState"/>; MainViewModel polls the
/// members from its UI tick. When the stream ends, Running drops and the caller decides whether to
/// start again.
/// </summary>
public sealed class TelemetryService : IDisposable
{
    private const string Host = "127.0.0.1";

    private static readonly Marshaller<byte[]> Bytes = Marshallers.Create(b => b, b => b);

    private readonly object _gate = new();
    private readonly List<string> _events = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private volatile bool _running;
    private volatile string _status = "OFFLINE";
    private volatile string? _resolvedExe;
    private volatile TelemetryState? _latest;
    private volatile int _port = 50051;
    private double _fps;

    public bool Running => _running;

    /// <summary>
    /// OFFLINE, CONNECTING, ONLINE, LINK LOST, GAME NOT FOUND, "LINK ERROR: …" (nothing answered on
    /// the candidate ports) or "ERROR: …" (schema or stream failure).
    /// </summary>
    public string Status => _status;

    public string? ResolvedExe => _resolvedExe;

    /// <summary>Newest frame; null before the first one and once the stream has ended.</summary>
    public TelemetryState? LatestState => _latest;

    public int Port => _port;

    /// <summary>Frames received per second, measured over about one second.</summary>
    public double Fps => Volatile.Read(ref _fps);

    /// <summary>
    /// Starts a new stream, ending any current one. A null or non-game path is replaced by the
    /// running game's executable or a found install, in the order the auto-link probe uses.
    /// </summary>
    public void Start(string? exePath)
    {
        Task? previous;
        CancellationTokenSource cts = new();
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = cts;
            previous = _loop;
            _events.Clear();
            _latest = null;
            Volatile.Write(ref _fps, 0);
            _running = true;
            _status = "CONNECTING";
            _loop = Task.Run(() => RunAsync(exePath, previous, cts.Token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _running = false;
            _latest = null;
            _status = "OFFLINE";
        }
    }

    /// <summary>Drains the game event types received since the last call.</summary>
    public IReadOnlyList<string> TakeEvents()
    {
        lock (_gate)
        {
            if (_events.Count == 0) return Array.Empty<string>();
            var taken = _events.ToList();
            _events.Clear();
            return taken;
        }
    }

    public void Dispose()
    {
        Stop();
        Task? loop;
        lock (_gate) loop = _loop;
        // The loop shuts its channel down once cancelled; a short wait lets that finish.
        try { loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }

    private async Task RunAsync(string? exePath, Task? previous, CancellationToken token)
    {
        // A replaced stream finishes closing its channel first.
        if (previous is not null)
        {
            try { await previous.ConfigureAwait(false); } catch { }
        }

        string endStatus = "LINK LOST";
        try
        {
            var exe = StarCitizenLocator.FromRunningProcess()
                ?? (StarCitizenLocator.IsGameExe(exePath) ? exePath : null)
                ?? StarCitizenLocator.Find();
            if (string.IsNullOrWhiteSpace(exe))
            {
                endStatus = "GAME NOT FOUND";
                return;
            }

            _resolvedExe = exe;
            FileDescriptorSet descriptors = ProtoSetExtractor.Load(exe);
            ProtoSchema schema = ProtoSchema.Build(descriptors);
            var method = FindStreamMethod(descriptors, schema.Response.FullName)
                ?? throw new InvalidOperationException("No stream returning TelemetryStreamResponse in the descriptor.");

            string? linkError = null;
            foreach (int port in StarCitizenLocator.ReadCandidatePorts(exe))
            {
                token.ThrowIfCancellationRequested();
                _port = port;
                bool received = await StreamAsync(method, port, schema, token).ConfigureAwait(false);
                if (received) return;
                linkError = $"LINK ERROR: NO TELEMETRY SERVER ON {Host}:{port}";
            }

            endStatus = linkError ?? "LINK ERROR: NO TELEMETRY PORT";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (RpcException ex) when (token.IsCancellationRequested && ex.StatusCode == StatusCode.Cancelled)
        {
        }
        catch (Exception ex)
        {
            App.Log("TELEMETRY", ex);
            endStatus = "ERROR: " + (ex is RpcException rpc ? rpc.Status.Detail : ex.Message);
        }
        finally
        {
            lock (_gate)
            {
                // After Stop or a newer Start the status belongs to them.
                if (!token.IsCancellationRequested)
                {
                    _running = false;
                    _latest = null;
                    Volatile.Write(ref _fps, 0);
                    _status = endStatus;
                }
            }
        }
    }

    /// <summary>
    /// Reads the stream until it ends. False when the server could not be reached before any
    /// frame arrived, so the next candidate port can be tried.
    /// </summary>
    private async Task<bool> StreamAsync(Method<byte[], byte[]> method, int port, ProtoSchema schema, CancellationToken token)
    {
        var channel = new Channel(Host, port, ChannelCredentials.Insecure);
        bool received = false;
        try
        {
            var decoder = new ProtoDecoder();
            var derived = new FlightDerived();
            var invoker = new DefaultCallInvoker(channel);
            using var call = invoker.AsyncServerStreamingCall(method, null, new CallOptions(cancellationToken: token), Array.Empty<byte>());
            long windowStart = Stopwatch.GetTimestamp();
            int windowFrames = 0;
            while (await call.ResponseStream.MoveNext(token).ConfigureAwait(false))
            {
                var raw = decoder.Decode(schema.Response, call.ResponseStream.Current);
                var snapshot = SnapshotMapper.Map(raw, DateTime.UtcNow);
                var state = new TelemetryState(snapshot, derived.Update(snapshot));
                received = true;

                windowFrames++;
                double seconds = Stopwatch.GetElapsedTime(windowStart).TotalSeconds;
                lock (_gate)
                {
                    if (token.IsCancellationRequested) break;
                    _latest = state;
                    _events.AddRange(snapshot.Events);
                    _status = "ONLINE";
                    if (seconds >= 1)
                    {
                        Volatile.Write(ref _fps, windowFrames / seconds);
                        windowStart = Stopwatch.GetTimestamp();
                        windowFrames = 0;
                    }
                }
            }

            return true;
        }
        catch (RpcException ex) when (!received && ex.StatusCode == StatusCode.Unavailable)
        {
            return false;
        }
        catch (RpcException) when (received && !token.IsCancellationRequested)
        {
            // The server went away mid-stream; the link is lost, not misconfigured.
            return true;
        }
        finally
        {
            await channel.ShutdownAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The server-streaming method whose output is TelemetryStreamResponse, addressed as
    /// "/package.Service/Method".
    /// </summary>
    private static Method<byte[], byte[]>? FindStreamMethod(FileDescriptorSet descriptors, string responseType)
    {
        foreach (FileDescriptorProto file in descriptors.File)
        {
            foreach (ServiceDescriptorProto service in file.Service)
            {
                foreach (MethodDescriptorProto method in service.Method)
                {
                    string output = method.OutputType.StartsWith('.') ? method.OutputType : "." + method.OutputType;
                    if (method.ServerStreaming && output == responseType)
                    {
                        string serviceName = string.IsNullOrEmpty(file.Package) ? service.Name : $"{file.Package}.{service.Name}";
                        return new Method<byte[], byte[]>(MethodType.ServerStreaming, serviceName, method.Name, Bytes, Bytes);
                    }
                }
            }
        }

        return null;
    }
}
