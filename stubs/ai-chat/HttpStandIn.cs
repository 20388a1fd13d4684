// Shared by the web-service stand-ins (AiChatStandIn here, AiDataStandIn in stubs/ai-data): an
// HttpListener on 127.0.0.1 that hands every request to the stand-in.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AiStandIns;

public abstract class HttpStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Listens on 127.0.0.1 at <paramref name="port"/>, or at a free port when it is 0.</summary>
    protected HttpStandIn(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Origin = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Origin + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>http://127.0.0.1:{port}, without a trailing slash.</summary>
    protected string Origin { get; }

    protected abstract Task HandleAsync(HttpListenerContext context);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    protected static async Task WriteAsync(HttpListenerResponse response, int status, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
