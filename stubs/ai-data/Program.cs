// Stand-in for the UEX and wiki data APIs: serves AiDataStandIn with the files in
// data/ on 127.0.0.1 until Enter (or Ctrl+C without a console) stops it.
// Usage: dotnet run --project stubs/ai-data -- [port]
using AiStandIns;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 8792;
using var server = new AiDataStandIn(Path.Combine(AppContext.BaseDirectory, "data"), port);
Console.WriteLine($"Data stand-in: UEX {server.BaseUrl}/uex, wiki {server.BaseUrl}/wiki. Press Enter to stop.");
if (Console.ReadLine() is null)
    await Task.Delay(Timeout.Infinite);
