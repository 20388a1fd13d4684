// Runs the data stand-in by hand: dotnet run --project stubs/ai-data -- [port]
using dorvonix.Stubs;

using var stub = new AiDataStub(Path.Combine(AppContext.BaseDirectory, "data"), args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"Data stand-in listening: UEX {stub.BaseUrl}/uex, wiki {stub.BaseUrl}/wiki, SC Trade Tools {stub.BaseUrl}/sctt");
Thread.Sleep(Timeout.Infinite);
