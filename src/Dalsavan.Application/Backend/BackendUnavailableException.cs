namespace Dalsavan.Application.Backend;

/// <summary>
/// Thrown when the backend cannot be reached.
/// </summary>
public sealed class BackendUnavailableException : Exception
{
    /// <summary>
    /// Kept apart from BackendApiException so callers can tell an unreachable backend from a
    /// rejected request.
    /// </summary>
    public BackendUnavailableException(string message) : base(message)
    {
    }
}
