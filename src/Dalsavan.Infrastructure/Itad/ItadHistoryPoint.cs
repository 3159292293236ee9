using System;

namespace Dalsavan.Infrastructure.Itad;

/// <summary>
/// Historical price point for a game.
/// </summary>
public sealed record ItadHistoryPoint(
    DateTimeOffset Timestamp,
    decimal Price,
    decimal Regular,
    string ShopName,
    string Currency);
