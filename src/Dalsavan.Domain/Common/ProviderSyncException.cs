namespace Dalsavan.Domain.Common;

/// <summary>
/// Base for the errors a store provider raises while reading or changing its library.
/// </summary>
public class ProviderSyncException(string? message, Exception? innerException = null)
    : Exception(message, innerException);
