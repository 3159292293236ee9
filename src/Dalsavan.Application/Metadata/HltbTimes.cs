namespace Dalsavan.Application.Metadata;

/// <summary>Main story, main plus extras, and completionist play times.</summary>
public sealed record HltbTimes(
    int GameId,
    string Name,
    int? ReleaseYear,
    double? MainHours,
    double? ExtraHours,
    double? CompletionistHours,
    string Url);

/// <summary>A service failure surfaced with a user-readable message.</summary>
public sealed class HltbApiException(string message) : Exception(message);
