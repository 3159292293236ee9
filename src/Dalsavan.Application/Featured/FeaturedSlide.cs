/*
 * Immutable data for one featured slide: text, images, accent color, optional call-to-action link,
 * linked game and schedule window.
 */
namespace Dalsavan.Application.Featured;

public sealed record FeaturedSlide(
    Guid Id,
    string Kind,
    string Title,
    string Subtitle,
    string? BannerUrl,
    string? CoverUrl,
    string AccentColor,
    string? CtaLabel,
    string? CtaUrl,
    int? GameIgdbId,
    string? GameTitle,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt);
