/*
 * An exception that carries only a message, with no extra data.
 */
namespace Dalsavan.Application.Backend;

public sealed class BackendApiException : Exception
{
    public BackendApiException(string message) : base(message)
    {
    }
}
