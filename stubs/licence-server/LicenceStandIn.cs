// Stands in for the licensing server (licensing.example) that BetaLicenseService asks. It speaks
// plain HTTP on 127.0.0.1 and refuses every key: each request gets
// 200 {"valid": false, "status": "invalid"}. It accepts no key, ever.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenceServerStandIn;

public sealed class LicenceStandIn : IDisposable
{
    private const string Refusal = "{\"valid\":false,\"status\":\"invalid\",\"localHostDisabled\":true}";

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Listens on 127.0.0.1:port; port 0 picks a free one.</summary>
    public LicenceStandIn(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = AnswerAsync(client);
        }
    }

    private static async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                NetworkStream stream = client.GetStream();
                // Read the headers, then the body (Content-Length or chunked), and ignore both.
                var buffer = new byte[8192];
                var request = new StringBuilder();
                int headerEnd;
                while ((headerEnd = request.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
                {
                    int n = await stream.ReadAsync(buffer, timeout.Token);
                    if (n == 0) return;
                    request.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }
                string head = request.ToString(0, headerEnd);
                int length = head.Split("\r\n")
                    .Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => int.Parse(l["Content-Length:".Length..].Trim()))
                    .FirstOrDefault();
                bool chunked = head.Contains("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase);
                while (chunked
                    ? !request.ToString().EndsWith("0\r\n\r\n", StringComparison.Ordinal)
                    : request.Length - headerEnd - 4 < length)
                {
                    int n = await stream.ReadAsync(buffer, timeout.Token);
                    if (n == 0) return;
                    request.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }

                byte[] body = Encoding.UTF8.GetBytes(Refusal);
                string response = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response), timeout.Token);
                await stream.WriteAsync(body, timeout.Token);
            }
            catch
            {
                // A broken request just ends this connection.
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
