/*
 * Looks up Arabic subtitle download links for films and episodes through the OpenSubtitles REST
 * API, and turns subtitle text into timed cues. A lookup builds a cache key and returns a cached
 * link or cached miss if one exists. Otherwise it searches by TMDB id, takes the first file id in
 * the results, posts that id to the download endpoint and caches the link it gets back. The
 * in-memory cache is filled from a JSON file once, in the constructor, and the whole cache is
 * rewritten to that file after each new result. A semaphore lets only one write run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DraroDor.Services;

public sealed class ExternalSubtitleService
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    /// <summary>
    /// Maps a key such as "movie:123" or "tv:123:s2:e5" to a download link, or to the "__NONE__"
    /// marker for a lookup that found nothing; keys compare case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _urlCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _cacheFilePath;
    /// <summary>
    /// Lets only one disk write run at a time, because saves are started without awaiting and can
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("DRARODOR_OPENSUBTITLES_URL") ?? "https://api.opensubtitles.com/api/v1";

    public ExternalSubtitleService(string openSubtitlesApiKey, string userAgent = "DraroDor v1.0", HttpClient? httpClient = null)
    {
        if (string.IsNullOrWhiteSpace(openSubtitlesApiKey))
            throw new ArgumentException("مفتاح OpenSubtitles API مطلوب.", nameof(openSubtitlesApiKey));

        _apiKey = openSubtitlesApiKey.Trim();
        _httpClient = httpClient ?? new HttpClient();

        // An injected client that already has an Api-Key header keeps its own value; otherwise the
        // trimmed key is added once.
        if (!_httpClient.DefaultRequestHeaders.Contains("Api-Key"))
            _httpClient.DefaultRequestHeaders.Add("Api-Key", _apiKey);

        // The User-Agent is cleared and replaced only when it does not already contain the given
        // agent text, so reusing the same client does not pile up values.
        if (!_httpClient.DefaultRequestHeaders.UserAgent.ToString().Contains(userAgent, StringComparison.OrdinalIgnoreCase))
        {
            _httpClient.DefaultRequestHeaders.UserAgent.Clear();
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        }

        // Persist to LocalApplicationData for permanent caching
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var cacheDir = Path.Combine(localAppData, "DraroDor");
        Directory.CreateDirectory(cacheDir);
        _cacheFilePath = Path.Combine(cacheDir, "opensubtitles_ar_cache.json");
        // Runs synchronously, so the disk cache is in memory before any lookup can read it.
        LoadCacheFromDisk();
    }

    public async Task<string?> FindArabicSubtitleDownloadLinkAsync(
        int tmdbId,
        string mediaType,
        int? season = null,
        int? episode = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative id returns null without touching the cache or the network.
        if (tmdbId <= 0)
            return null;

        bool isSeriesType = IsSeriesType(mediaType);
        // For tmdbId 123, a "tv" type with season 2 and episode 5 gives "tv:123:s2:e5"; a series
        // with no episode gives "tv:123"; any other type gives "movie:123".
        string cacheKey = isSeriesType && season.HasValue && episode.HasValue
            ? $"tv:{tmdbId}:s{season.Value}:e{episode.Value}"
            : $"{(isSeriesType ? "tv" : "movie")}:{tmdbId}";

        // A cached blank value counts as absent, so the lookup runs again.
        if (_urlCache.TryGetValue(cacheKey, out var cachedValue) && !string.IsNullOrWhiteSpace(cachedValue))
        {
            // "__NONE__" is a cached miss: it returns null without making a request.
            return cachedValue == "__NONE__" ? null : cachedValue;
        }

        string searchUrl;
        if (isSeriesType && season.HasValue && episode.HasValue)
        {
            searchUrl = $"{BaseUrl}/subtitles?tmdb_id={tmdbId}&season_number={season.Value}&episode_number={episode.Value}&languages=ar";
        }
        else
        {
            searchUrl = $"{BaseUrl}/subtitles?tmdb_id={tmdbId}&languages=ar";
        }

        try
        {
            using var searchResp = await _httpClient.GetAsync(searchUrl, cancellationToken);
            // A failed search status is not cached, so the next call for the same key tries again.
            if (!searchResp.IsSuccessStatusCode)
                return null;

            string json = await searchResp.Content.ReadAsStringAsync(cancellationToken);
            string? fileId = ExtractFirstFileId(json);
            if (string.IsNullOrWhiteSpace(fileId))
            {
                _urlCache[cacheKey] = "__NONE__";
                // Saving starts without being awaited, so this call can return before the file is
                // written.
                _ = SaveCacheToDiskAsync();
                return null;
            }

            string? downloadLink = await RequestDownloadLinkAsync(fileId, cancellationToken);
            // A download answer without a link is cached as a miss; a failed download status
            // throws in RequestDownloadLinkAsync and, like a failed search, caches nothing.
            _urlCache[cacheKey] = string.IsNullOrWhiteSpace(downloadLink) ? "__NONE__" : downloadLink;
            _ = SaveCacheToDiskAsync();
            return downloadLink;
        }
        catch
        {
            // Any exception returns null and caches nothing. This covers cancellation, malformed
            // JSON, a file id that is not numeric and a failed download status.
            return null;
        }
    }

    private async Task<string?> RequestDownloadLinkAsync(string fileId, CancellationToken cancellationToken)
    {
        // The id is parsed to a long so the body carries a JSON number, e.g. {"file_id":123}. A
        // non-numeric id throws here, and the caller's catch handles it.
        var body = JsonSerializer.Serialize(new
        {
            file_id = long.Parse(fileId, CultureInfo.InvariantCulture)
        });

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        // Replacing the header drops the charset parameter that StringContent adds, leaving plain
        // application/json.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        using var resp = await _httpClient.PostAsync($"{BaseUrl}/download", content, cancellationToken);
        resp.EnsureSuccessStatusCode();

        string json = await resp.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("link", out var linkElement) && linkElement.ValueKind == JsonValueKind.String)
        {
            return linkElement.GetString();
        }

        return null;
    }

    /// <summary>
    /// Returns the file_id of the first file in the first "data" item that has a non-empty
    /// attributes.files array. Numeric ids become invariant-culture strings and string ids pass
    /// through. Any other value kind makes GetString throw, which the caller turns into null.
    /// </summary>
    private static string? ExtractFirstFileId(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var item in dataElement.EnumerateArray())
        {
            if (item.TryGetProperty("attributes", out var attributes) &&
                attributes.TryGetProperty("files", out var filesArray) &&
                filesArray.ValueKind == JsonValueKind.Array &&
                filesArray.GetArrayLength() > 0)
            {
                var fileNode = filesArray[0];
                if (fileNode.TryGetProperty("file_id", out var idNode))
                {
                    return idNode.ValueKind == JsonValueKind.Number ? idNode.GetInt64().ToString(CultureInfo.InvariantCulture) : idNode.GetString();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Has no catch, so HTTP errors and cancellation reach the caller.
    /// </summary>
    public async Task<List<SubtitleCue>> DownloadAndParseCuesAsync(string subtitleUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(subtitleUrl))
            return new List<SubtitleCue>();

        byte[] bytes = await _httpClient.GetByteArrayAsync(subtitleUrl, cancellationToken);
        // The bytes are decoded as UTF-8 whatever their real encoding.
        string srtContent = Encoding.UTF8.GetString(bytes);
        return ParseSubtitles(srtContent);
    }

    public static List<SubtitleCue> ParseSubtitles(string subtitleText)
    {
        var cues = new List<SubtitleCue>();
        if (string.IsNullOrWhiteSpace(subtitleText))
            return cues;

        // Line endings are unified first, so a leading byte-order mark is trimmed only at the very
        // start of the text.
        string normalized = subtitleText
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .TrimStart('\uFEFF');

        // Cues are separated by one or more blank lines.
        var blocks = Regex.Split(normalized, @"\n{2,}");
        // Groups 1–4 are the start time (hours, minutes, seconds, milliseconds) and groups 5–8 the
        // end time. Hours are optional, and a comma or a dot may precede the milliseconds.
        var timeRegex = new Regex(@"(?:(\d{1,2}):)?(\d{2}):(\d{2})[,.](\d{3})\s*-->\s*(?:(\d{1,2}):)?(\d{2}):(\d{2})[,.](\d{3})", RegexOptions.Compiled);

        foreach (var block in blocks)
        {
            var lines = block.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2)
                continue;

            int timeLineIndex = -1;
            Match? timeMatch = null;
            // Only the first three lines are searched, which allows an index or cue-id line before
            // the timing line.
            for (int i = 0; i < Math.Min(lines.Length, 3); i++)
            {
                var match = timeRegex.Match(lines[i]);
                if (match.Success)
                {
                    timeLineIndex = i;
                    timeMatch = match;
                    break;
                }
            }

            // Blocks with no timing line, or with no line after it, are skipped.
            if (timeMatch == null || timeLineIndex < 0 || timeLineIndex + 1 >= lines.Length)
                continue;

            TimeSpan start = ParseTimeMatch(timeMatch, 0);
            TimeSpan end = ParseTimeMatch(timeMatch, 4);

            var sb = new StringBuilder();
            for (int i = timeLineIndex + 1; i < lines.Length; i++)
            {
                // Markup tags such as <i> are removed before the text is kept.
                string line = Regex.Replace(lines[i], @"<[^>]+>", string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(line))
                {
                    if (sb.Length > 0)
                        sb.AppendLine();
                    sb.Append(line);
                }
            }

            string text = sb.ToString().Trim();
            // Blocks whose text is empty after tag removal yield no cue.
            if (!string.IsNullOrWhiteSpace(text))
            {
                cues.Add(new SubtitleCue { Start = start, End = end, Text = text });
            }
        }

        return cues;
    }

    /// <summary>
    /// Offset 0 reads the start groups and offset 4 the end groups. For "01:02.500" the hours group
    /// is empty and becomes 0, giving 1 minute 2.5 seconds.
    /// </summary>
    private static TimeSpan ParseTimeMatch(Match m, int offset)
    {
        int hours = int.TryParse(m.Groups[offset + 1].Value, out int h) ? h : 0;
        int minutes = int.Parse(m.Groups[offset + 2].Value, CultureInfo.InvariantCulture);
        int seconds = int.Parse(m.Groups[offset + 3].Value, CultureInfo.InvariantCulture);
        int milliseconds = int.Parse(m.Groups[offset + 4].Value, CultureInfo.InvariantCulture);
        return new TimeSpan(0, hours, minutes, seconds, milliseconds);
    }

    /// <summary>
    /// Only "tv", "anime" and "series", in any case, count as series; anything else, null included,
    /// is treated as a movie.
    /// </summary>
    private static bool IsSeriesType(string mediaType)
    {
        return string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mediaType, "anime", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mediaType, "series", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any read or JSON error is ignored and the cache stays as it was.
    /// </summary>
    private void LoadCacheFromDisk()
    {
        try
        {
            if (!File.Exists(_cacheFilePath))
                return;

            string json = File.ReadAllText(_cacheFilePath, Encoding.UTF8);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict != null)
            {
                foreach (var kvp in dict)
                {
                    _urlCache[kvp.Key] = kvp.Value;
                }
            }
        }
        catch { }
    }

    private async Task SaveCacheToDiskAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            // Copies the concurrent dictionary into a plain one as a snapshot, then serializes it,
            // so the whole cache replaces the file on each save.
            string json = JsonSerializer.Serialize(new Dictionary<string, string>(_urlCache, StringComparer.OrdinalIgnoreCase), new JsonSerializerOptions
            {
                WriteIndented = false
            });
            await File.WriteAllTextAsync(_cacheFilePath, json, Encoding.UTF8);
        }
        catch { }
        finally
        {
            _saveLock.Release();
        }
    }
}
