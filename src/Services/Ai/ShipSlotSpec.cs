/*
 * Immutable record grouping a slot category, size, count and stock name.
 */
namespace dorvonix.Services.Ai;

public sealed record ShipSlotSpec(string Category, int Size, int Count, string StockName);
