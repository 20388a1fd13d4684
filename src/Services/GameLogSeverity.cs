/*
 * Declares the five severity values a game log entry can carry.
 */
namespace dorvonix.Services;

public enum GameLogSeverity
{
    Info,
    Good,
    Warn,
    Danger,
    Accent
}
