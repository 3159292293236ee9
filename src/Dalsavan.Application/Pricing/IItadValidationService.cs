/*
 * Checks an API key, returning a success flag and a message.
 */
namespace Dalsavan.Application.Pricing;

public interface IItadValidationService
{
    Task<(bool Ok, string Message)> ValidateAsync(string apiKey, CancellationToken cancellationToken = default);
}
