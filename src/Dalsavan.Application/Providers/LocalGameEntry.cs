/*
 * Immutable record describing a local game's executable, launch arguments and addition time.
 */
namespace Dalsavan.Application.Providers;

public sealed record LocalGameEntry(
    string Id,
    string Title,
    string ExecutablePath,
    string Arguments,
    DateTimeOffset AddedAt);
