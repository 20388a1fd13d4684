// Stand-in for the licensing server (licensing.example): serves LicenceStandIn on 127.0.0.1
// until Enter (or Ctrl+C without a console) stops it. Usage: dotnet run --project stubs/licence-server -- [port]
using LicenceServerStandIn;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 8790;
using var server = new LicenceStandIn(port);
Console.WriteLine($"Licence stand-in on {server.BaseUrl} (refuses every key). Press Enter to stop.");
if (Console.ReadLine() is null)
    await Task.Delay(Timeout.Infinite);
