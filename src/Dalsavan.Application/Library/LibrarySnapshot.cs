using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Library;

/// <summary>
/// The merged library at one moment: the providers as they reported themselves, the games merged
/// across stores and the owned add-ons. Warnings name the providers whose library could not be
/// read.
/// </summary>
public sealed record LibrarySnapshot(
    IReadOnlyList<ProviderInfo> Providers,
    IReadOnlyList<Game> Games,
    IReadOnlyList<OwnedAddon> Addons,
    DateTimeOffset SyncedAt,
    IReadOnlyList<string>? Warnings = null);
