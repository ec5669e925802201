namespace DraroDor.Models;

/// <summary>
/// One film or series from a TMDB result list, as the views show it. TmdbService fills it; the
/// views only set MediaType, from the section, when TMDB gives none.
/// </summary>
public sealed class MediaItem
{
    public int Id { get; init; }
    public string? MediaType { get; set; }
    public string DisplayTitle { get; init; } = string.Empty;
    public string Year { get; init; } = string.Empty;
    public string RatingText { get; init; } = string.Empty;
    public string? PosterUrl { get; init; }
    public string? BackdropUrl { get; init; }
    public string Overview { get; init; } = string.Empty;
}
