/*
 * Pairs a text result with a flag saying whether it succeeded.
 */
namespace dorvonix.Services.Ai;

public sealed record ShipComponentResult(string Text, bool Success)
{
    public string Text { get; init; } = Text;
    public bool Success { get; init; } = Success;

    /// <summary>
    /// One shared instance with empty text, marked as failed.
    /// </summary>
    public static ShipComponentResult Empty { get; } = new ShipComponentResult("", false);
}
