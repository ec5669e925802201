/*
 * Exercises TmdbService against the local server that the shared "stub" collection fixture points
 * it at. It checks how discover and search pages become display items for movies, series and
 * anime, and that a refused request surfaces as an exception.
 */
using DraroDor.Services;
using Xunit;

namespace DraroDor.Tests;

[Collection("stub")]
public sealed class CatalogueTests
{
    private readonly TmdbService _tmdb = new();

    [Fact]
    public async Task Discover_reads_movie_pages_into_items()
    {
        var first = await _tmdb.DiscoverAsync("movie", 1, CancellationToken.None);

        Assert.Equal(1, first.Page);
        Assert.Equal(2, first.TotalPages);
        // Each item exposes display-ready values: the localized title, the year as text, the
        // rating as one-decimal text and a full w500 poster URL built from the poster path.
        var item = first.Items[0];
        Assert.Equal(550, item.Id);
        Assert.Equal("نادي القتال", item.DisplayTitle);
        Assert.Equal("1999", item.Year);
        Assert.Equal("8.4", item.RatingText);
        Assert.Equal("https://image.tmdb.org/t/p/w500/p550.jpg", item.PosterUrl);
        // Discover results carry no media type, so it is expected to be null here.
        Assert.Null(item.MediaType);

        var second = await _tmdb.DiscoverAsync("movie", 2, CancellationToken.None);
        Assert.Equal(2, second.Page);
        // Page 2 holds two items in server order. One lacks a backdrop and the other a poster, and
        // both come back as null URLs rather than empty ones.
        Assert.Equal([27205, 129], second.Items.Select(i => i.Id));
        Assert.Null(second.Items[0].BackdropUrl);
        Assert.Null(second.Items[1].PosterUrl);
    }

    [Fact]
    public async Task Discover_series_use_names_and_anime_keeps_the_animation_genre()
    {
        var tv = await _tmdb.DiscoverAsync("tv", 1, CancellationToken.None);
        // Series take their display title from the name rather than a title field.
        Assert.Equal("صراع العروش", tv.Items[0].DisplayTitle);
        Assert.Equal("2011", tv.Items[0].Year);

        var anime = await _tmdb.DiscoverAsync("anime", 1, CancellationToken.None);
        // Anime results keep the animation genre and fit on a single page of two ids.
        Assert.Equal([1429, 37854], anime.Items.Select(i => i.Id));
        Assert.Equal(1, anime.TotalPages);
    }

    [Fact]
    public async Task Search_matches_titles_within_the_chosen_type()
    {
        var movies = await _tmdb.SearchAsync("الم", "movie", 1, CancellationToken.None);
        Assert.Equal([603, 129], movies.Items.Select(i => i.Id));

        var series = await _tmdb.SearchAsync("ون بيس", "tv", 1, CancellationToken.None);
        Assert.Equal(37854, Assert.Single(series.Items).Id);

        Assert.Empty((await _tmdb.SearchAsync("لا شيء", "movie", 1, CancellationToken.None)).Items);
    }

    [Fact]
    public async Task Refused_request_throws_for_the_view_to_show()
    {
        var key = Environment.GetEnvironmentVariable("DRARODOR_TMDB_API_KEY");
        // With the API key unset the request is refused and DiscoverAsync must throw
        // HttpRequestException. The finally block restores the key because the collection's
        // classes share these environment settings.
        Environment.SetEnvironmentVariable("DRARODOR_TMDB_API_KEY", null);
        try
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => _tmdb.DiscoverAsync("movie", 1, CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRARODOR_TMDB_API_KEY", key);
        }
    }
}
