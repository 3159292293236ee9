/*
 * Contracts for linking an external provider account in two steps: begin, which may return a
 * sign-in address to open, then complete with the returned authorization code. A terminal path is
 * the alternative.
 */
using Dalsavan.Application.Providers;

namespace Dalsavan.Application.Accounts;

/// <summary>Describes an external sign-in that can be separated into an open-site step and a return-code step.</summary>
public sealed record ProviderLoginStartResult(
    bool Success,
    string Message,
    Uri? AuthorizationUrl = null,
    string? Error = null)
{
    public static ProviderLoginStartResult Ready(string message, Uri? authorizationUrl = null) =>
        new(Success: true, message, authorizationUrl);

    /// <summary>
    /// Failed always leaves AuthorizationUrl null.
    /// </summary>
    public static ProviderLoginStartResult Failed(string message, string? error = null) =>
        new(Success: false, message, null, error);
}

public interface IProviderAccountConnector
{
    string ProviderId { get; }

    /// <summary>
    /// Default member: implementations that don't override it report terminal fallback as
    /// supported.
    /// </summary>
    bool SupportsTerminalFallback => true;

    Task<ProviderLoginStartResult> BeginConnectAsync(
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<ProviderActionResult> CompleteConnectAsync(
        string authorizationCode,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<ProviderActionResult> ConnectInTerminalAsync(CancellationToken cancellationToken = default);
}
