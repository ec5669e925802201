/*
 * Checks M3uService turning playlist text, or a file path, into channel records with name, logo,
 * group, kind and stream URL.
 */
using DraroDor.Services;
using Xunit;

namespace DraroDor.Tests;

public sealed class M3uTests
{
    /// <summary>
    /// The entries cover a VLC option line between entry and URL, a URL with no entry, an entry
    /// with no URL followed by another entry, and a name containing a comma.
    /// </summary>
    private const string Playlist = """
        #EXTM3U
        #EXTINF:-1 tvg-logo="http://logo/a.png" group-title="General",قناة الدراما
        http://stream/a.m3u8
        #EXTINF:-1 group-title="Sports",beIN Sports 1
        #EXTVLCOPT:http-user-agent=x
        http://stream/b.m3u8
        #EXTINF:-1 group-title="News",Sky News Arabia
        http://stream/news.m3u8
        http://stream/orphan.m3u8
        #EXTINF:-1,Dropped
        #EXTINF:-1,Kept, with comma
        http://stream/c.m3u8
        """;

    [Fact]
    public void Playlist_becomes_channels_without_news()
    {
        var channels = new M3uService().ParseM3u(Playlist);

        // News entries are dropped, and the name is the text after the last comma, so "Kept, with
        // comma" becomes "with comma".
        Assert.Equal(["قناة الدراما", "beIN Sports 1", "with comma"], channels.Select(c => c.Name));
        Assert.Equal("http://logo/a.png", channels[0].LogoUrl);
        Assert.Equal("General", channels[0].RawGroup);
        // General and ungrouped entries share one kind, while Sports maps to another.
        Assert.Equal(["تلفزيونية", "رياضية", "تلفزيونية"], channels.Select(c => c.Kind));
        Assert.Equal("http://stream/b.m3u8", channels[1].StreamUrl);
    }

    [Fact]
    public async Task Source_is_read_from_a_file_and_a_missing_one_throws()
    {
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, Playlist);
        var service = new M3uService();

        Assert.Equal(3, (await service.LoadFromSourceAsync(path)).Count);
        // A blank source yields an empty list instead of an error, while a missing file throws.
        Assert.Empty(await service.LoadFromSourceAsync(" "));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.LoadFromSourceAsync(path + ".missing"));
    }
}
