using System;

namespace Dalsavan.Infrastructure.Itad;

/// <summary>
/// Historical lowest price for a game with context.
/// </summary>
public sealed record ItadHistoryLow(
    decimal Price,
    string Currency,
    string ShopName,
    DateTimeOffset? Timestamp);
