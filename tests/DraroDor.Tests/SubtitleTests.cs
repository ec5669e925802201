/*
 * Tests ExternalSubtitleService against the fixture's local server. It covers finding an Arabic
 * subtitle link for a movie or episode, downloading that file into timed cues, and parsing loosely
 * formatted subtitle text offline.
 */
using DraroDor.Services;
using Xunit;

namespace DraroDor.Tests;

[Collection("stub")]
public sealed class SubtitleTests(StubFixture fixture)
{
    [Fact]
    public async Task Arabic_subtitle_is_found_downloaded_and_parsed()
    {
        var service = new ExternalSubtitleService("test-os-key");

        // A refused download is not kept as a miss, so the next lookup finds the file.
        fixture.Stub.DownloadQuotaReached = true;
        var refused = await service.FindArabicSubtitleDownloadLinkAsync(550, "movie");
        // The quota flag is cleared before asserting, so a failed assert cannot leave later
        // lookups refused.
        fixture.Stub.DownloadQuotaReached = false;
        Assert.Null(refused);

        var link = await service.FindArabicSubtitleDownloadLinkAsync(550, "movie");
        Assert.EndsWith("/files/subtitles/9001.srt", link);

        var cues = await service.DownloadAndParseCuesAsync(link!);
        Assert.Equal(2, cues.Count);
        Assert.Equal(TimeSpan.FromSeconds(1), cues[0].Start);
        Assert.Equal(TimeSpan.FromMilliseconds(3500), cues[0].End);
        Assert.Equal("هذه ترجمة تجريبية", cues[1].Text);
    }

    [Fact]
    public async Task Episode_lookups_are_keyed_by_season_and_episode()
    {
        var service = new ExternalSubtitleService("test-os-key");

        // Anime uses the same season and episode lookup as tv. Episode 2 has no file and id 0
        // finds nothing, both giving null.
        Assert.EndsWith("/9002.srt", await service.FindArabicSubtitleDownloadLinkAsync(1399, "anime", 1, 1));
        Assert.Null(await service.FindArabicSubtitleDownloadLinkAsync(1399, "tv", 1, 2));
        Assert.Null(await service.FindArabicSubtitleDownloadLinkAsync(0, "movie"));
    }

    [Fact]
    public void Parser_accepts_loose_timings_and_skips_unusable_blocks()
    {
        // The blocks test a byte order mark, minutes-only timing, a block without timing, one
        // whose text is only empty tags, and a final unnumbered block with hours and no trailing
        // newline. Only the first and last survive.
        var text = "\uFEFF1\r\n01:02.500 --> 01:04.000\r\n<b>أول</b>\r\nسطر\r\n\r\n"
                 + "no timing here\r\nfoo\r\n\r\n"
                 + "3\n00:00:05,000 --> 00:00:06,000\n<i></i>\n\n"
                 + "01:00:00,000 --> 01:00:01,250\nأخير";

        var cues = ExternalSubtitleService.ParseSubtitles(text);

        Assert.Equal(2, cues.Count);
        // 01:02.500 parses as 1 minute 2.5 seconds, and tags are stripped with the two lines
        // joined by Environment.NewLine.
        Assert.Equal(new TimeSpan(0, 0, 1, 2, 500), cues[0].Start);
        Assert.Equal("أول" + Environment.NewLine + "سطر", cues[0].Text);
        Assert.Equal(new TimeSpan(0, 1, 0, 1, 250), cues[1].End);
    }
}
