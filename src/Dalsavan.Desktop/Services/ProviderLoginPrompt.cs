/*
 * Immutable record bundling a provider's login instructions and authorization address, with three
 * optional strings defaulting to null.
 */
using System;

namespace Dalsavan.Desktop.Services;

public sealed record ProviderLoginPrompt(
    string ProviderName,
    string Instructions,
    Uri AuthorizationUrl,
    string? Placeholder = null,
    string? Hint = null,
    string? LinkExample = null);
