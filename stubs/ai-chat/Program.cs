// Stand-in for an OpenAI-compatible chat endpoint: serves AiChatStandIn on 127.0.0.1 until Enter
// (or Ctrl+C without a console) stops it. Usage: dotnet run --project stubs/ai-chat -- [port] [api key]
using AiStandIns;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 8791;
using var server = new AiChatStandIn(port, args.Length > 1 ? args[1] : null);
Console.WriteLine($"Chat stand-in on {server.BaseUrl} (answers from the request). Press Enter to stop.");
if (Console.ReadLine() is null)
    await Task.Delay(Timeout.Infinite);
