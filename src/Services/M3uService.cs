/*
 * Loads an M3U live-TV playlist from a web address or a local file and turns it into channel
 * records. Channels whose name or group contains a news keyword are dropped. Each #EXTINF line
 * opens a pending channel with its name, logo, group and a sports-or-general kind. The next line
 * that is not a # directive supplies its stream URL and closes it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DraroDor.Services;

public sealed class LiveChannel
{
    public string Name { get; set; } = string.Empty;
    public string StreamUrl { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
    public string RawGroup { get; set; } = string.Empty;
    /// <summary>
    /// Starts at the general TV label; ParseM3u overwrites it with the result of DetectKind.
    /// </summary>
    public string Kind { get; set; } = "تلفزيونية";
}

public sealed class M3uService
{
    /// <summary>
    /// One client with a 15-second timeout is shared by every instance.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Matched as lowercase substrings of name and group together, so "Sky News HD" or a group
    /// "News" is dropped.
    /// </summary>
    private static readonly string[] NewsKeywords =
    {
        "news", "أخبار", "اخبار", "إخبارية", "اخبارية", "الحدث", "العربية", "الجزيرة", "سكاي", "sky news", "bbc", "france 24", "al24", "al alam", "مباشر", "mubasher"
    };

    public async Task<List<LiveChannel>> LoadFromSourceAsync(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return new List<LiveChannel>();

        string content;
        // Only absolute http or https addresses are downloaded; any other text is tried as a file
        // path.
        var isUrl = Uri.TryCreate(source, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        if (isUrl)
        {
            // Network errors and timeouts reach the caller.
            content = await _http.GetStringAsync(uri);
        }
        else if (System.IO.File.Exists(source))
        {
            content = await System.IO.File.ReadAllTextAsync(source);
        }
        else
        {
            // Input that is neither a web address nor an existing file throws rather than
            // returning an empty list.
            throw new System.IO.FileNotFoundException("المصدر غير صالح أو الملف غير موجود.", source);
        }

        return ParseM3u(content);
    }

    public List<LiveChannel> ParseM3u(string m3uContent)
    {
        var channels = new List<LiveChannel>();
        if (string.IsNullOrWhiteSpace(m3uContent))
            return channels;

        var lines = m3uContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        LiveChannel? current = null;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrEmpty(line))
                continue;

            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                current = new LiveChannel();
                // The name is the text after the last comma, so a name that itself contains commas
                // keeps only its final part.
                var commaIndex = line.LastIndexOf(',');
                if (commaIndex >= 0 && commaIndex + 1 < line.Length)
                    current.Name = line[(commaIndex + 1)..].Trim();

                var logoMatch = Regex.Match(line, @"tvg-logo=""([^""]*)""", RegexOptions.IgnoreCase);
                if (logoMatch.Success)
                    current.LogoUrl = logoMatch.Groups[1].Value.Trim();

                var groupMatch = Regex.Match(line, @"group-title=""([^""]*)""", RegexOptions.IgnoreCase);
                if (groupMatch.Success)
                    current.RawGroup = groupMatch.Groups[1].Value.Trim();

                current.Kind = DetectKind(current.Name, current.RawGroup);
                continue;
            }

            // Other # lines are skipped without clearing the pending channel. A URL line with no
            // pending channel is ignored, and a second #EXTINF before a URL replaces the first.
            if (!line.StartsWith("#") && current != null)
            {
                current.StreamUrl = line;
                if (!string.IsNullOrWhiteSpace(current.Name) && !string.IsNullOrWhiteSpace(current.StreamUrl))
                {
                    if (!IsNewsChannel(current.Name, current.RawGroup))
                    {
                        channels.Add(current);
                    }
                }
                // The pending channel is cleared whether it was kept or not, so each #EXTINF
                // claims at most one URL.
                current = null;
            }
        }

        return channels;
    }

    private static bool IsNewsChannel(string name, string group)
    {
        // The space stops a name end and group start from joining into a false keyword match.
        var haystack = (name + " " + group).ToLowerInvariant();
        foreach (var keyword in NewsKeywords)
        {
            if (haystack.Contains(keyword.ToLowerInvariant()))
                return true;
        }
        return false;
    }

    private static string DetectKind(string name, string group)
    {
        var haystack = (name + " " + group).ToLowerInvariant();
        // Any of these substrings marks the channel as sports; everything else keeps the general
        // TV label.
        if (haystack.Contains("sport") || haystack.Contains("رياض") || haystack.Contains("كورة") || haystack.Contains("bein") || haystack.Contains("ssc"))
            return "رياضية";
        return "تلفزيونية";
    }
}
