namespace Dalsavan.Desktop.Services;

/// <summary>Asks the user for a store's sign-in code; null when cancelled.</summary>
public interface IProviderLoginPrompt
{
    Task<string?> PromptAsync(ProviderLoginPrompt prompt, CancellationToken cancellationToken = default);
}
