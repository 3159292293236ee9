/*
 * Power-of-two flags combinable with bitwise OR; None means no capability.
 */
namespace Dalsavan.Application.Providers;

[Flags]
public enum ProviderCapabilities
{
    None = 0,
    Library = 1,
    Launch = 2,
    Install = 4,
    Uninstall = 8,
    ManageAccount = 16
}
