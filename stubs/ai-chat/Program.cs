// Runs the chat stand-in by hand: dotnet run --project stubs/ai-chat -- [port] [api key]
using dorvonix.Stubs;

using var stub = new AiChatStub(args.Length > 0 ? int.Parse(args[0]) : 0, args.Length > 1 ? args[1] : null);
Console.WriteLine($"Chat stand-in listening; set the LLM base URL to {stub.BaseUrl}");
Thread.Sleep(Timeout.Infinite);
