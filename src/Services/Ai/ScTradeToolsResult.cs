namespace dorvonix.Services.Ai;

public sealed record ScTradeToolsResult(string Text, bool Success)
{
    /// <summary>No text and Success false: nothing to add to the prompt.</summary>
    public static ScTradeToolsResult Empty { get; } = new("", false);
}
