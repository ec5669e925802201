/*
 * Reads catalogue pages from the TMDB API: discovery for the movie, tv and anime sections, and
 * search by title. The base URL and the API key come from the environment settings
 * DRARODOR_TMDB_URL and DRARODOR_TMDB_API_KEY, which SeriesDetailsWindow reads here too.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using DraroDor.Models;

namespace DraroDor.Services;

public sealed class TmdbPage
{
    public int Page { get; init; }
    public int TotalPages { get; init; }
    public List<MediaItem> Items { get; init; } = [];
}

public sealed class TmdbService
{
    private const string ImageBaseUrl = "https://image.tmdb.org/t/p/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string BaseUrl => (Environment.GetEnvironmentVariable("DRARODOR_TMDB_URL") ?? "https://api.themoviedb.org/3").TrimEnd('/');
    public static string ApiKey => Environment.GetEnvironmentVariable("DRARODOR_TMDB_API_KEY") ?? string.Empty;

    /// <summary>
    /// "tv" and "anime" use the tv discovery, anime filtered to the Animation genre (16); any
    /// other section is treated as movies.
    /// </summary>
    public Task<TmdbPage> DiscoverAsync(string section, int page, CancellationToken ct)
    {
        var path = section switch
        {
            "tv" => "discover/tv?",
            "anime" => "discover/tv?with_genres=16&",
            _ => "discover/movie?"
        };
        return GetPageAsync(path, page, ct);
    }

    public Task<TmdbPage> SearchAsync(string query, string mediaType, int page, CancellationToken ct)
        => GetPageAsync($"search/{(mediaType == "tv" ? "tv" : "movie")}?query={Uri.EscapeDataString(query)}&", page, ct);

    /// <summary>
    /// A non-success status throws, and the caller shows the message.
    /// </summary>
    private static async Task<TmdbPage> GetPageAsync(string pathAndQuery, int page, CancellationToken ct)
    {
        var url = $"{BaseUrl}/{pathAndQuery}api_key={Uri.EscapeDataString(ApiKey)}&language=ar-SA&page={page}";
        using var res = await Http.GetAsync(url, ct);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;

        var items = new List<MediaItem>();
        if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in results.EnumerateArray())
                items.Add(ToMediaItem(r));
        }

        return new TmdbPage
        {
            Page = root.TryGetProperty("page", out var p) && p.TryGetInt32(out var pageNum) ? pageNum : page,
            TotalPages = root.TryGetProperty("total_pages", out var t) && t.TryGetInt32(out var total) ? total : 1,
            Items = items
        };
    }

    /// <summary>
    /// Films carry title and release_date, series name and first_air_date; the year is the first
    /// four characters of the date.
    /// </summary>
    private static MediaItem ToMediaItem(JsonElement r)
    {
        var date = Text(r, "release_date") ?? Text(r, "first_air_date") ?? string.Empty;
        return new MediaItem
        {
            Id = r.TryGetProperty("id", out var id) && id.TryGetInt32(out var idNum) ? idNum : 0,
            MediaType = Text(r, "media_type"),
            DisplayTitle = Text(r, "title") ?? Text(r, "name") ?? string.Empty,
            Year = date.Length >= 4 ? date[..4] : date,
            RatingText = r.TryGetProperty("vote_average", out var v) && v.TryGetDouble(out var vote)
                ? vote.ToString("0.0", CultureInfo.InvariantCulture)
                : "0.0",
            PosterUrl = ImageUrl(Text(r, "poster_path"), "w500"),
            BackdropUrl = ImageUrl(Text(r, "backdrop_path"), "w1280"),
            Overview = Text(r, "overview") ?? string.Empty
        };
    }

    private static string? Text(JsonElement r, string name)
        => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(el.GetString())
            ? el.GetString()
            : null;

    private static string? ImageUrl(string? path, string size)
        => path is null ? null : ImageBaseUrl + size + path;
}
