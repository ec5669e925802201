/*
 * Checks the Supabase table app_updates for a version newer than this build and downloads the
 * installer it names. The check never throws: any failure becomes the UpdateCheckFailed message.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DraroDor.Services;

public sealed class UpdateCheckResult
{
    public bool HasUpdate { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? DownloadUrl { get; init; }
}

public sealed class UpdateService
{
    /// <summary>
    /// The version SettingsView shows as the current one.
    /// </summary>
    private static readonly Version CurrentVersion = new(1, 0, 0);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Takes the highest version among the rows, so the newest release wins whatever order the
    /// table returns them in.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(string? accessToken)
    {
        try
        {
            var url = $"{SupabaseConfig.Url.TrimEnd('/')}/rest/v1/app_updates?select=version,download_url";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", string.IsNullOrWhiteSpace(accessToken) ? SupabaseConfig.AnonKey : accessToken);
            using var res = await Http.SendAsync(req);
            res.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            Version? newest = null;
            string? downloadUrl = null;
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                if (row.TryGetProperty("version", out var v) && Version.TryParse(v.GetString(), out var version)
                    && (newest is null || version > newest))
                {
                    newest = version;
                    downloadUrl = row.TryGetProperty("download_url", out var d) ? d.GetString() : null;
                }
            }

            if (newest is null || newest <= CurrentVersion)
                return new UpdateCheckResult { Message = LocalizationService.T("NoUpdatesAvailable") };

            return new UpdateCheckResult
            {
                HasUpdate = true,
                Message = LocalizationService.T("UpdateAvailable", newest.ToString()),
                DownloadUrl = downloadUrl
            };
        }
        catch
        {
            return new UpdateCheckResult { Message = LocalizationService.T("UpdateCheckFailed") };
        }
    }

    /// <summary>
    /// Saves the file under the temporary folder with the name from the URL and reports whole
    /// percents while the server gives a length. Failures reach the caller.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(string url, IProgress<int> progress)
    {
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();

        var name = Path.GetFileName(new Uri(url).LocalPath);
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(name) ? "DraroDorSetup.exe" : name);
        var total = res.Content.Headers.ContentLength;

        await using var source = await res.Content.ReadAsStreamAsync();
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            if (total > 0)
                progress.Report((int)(done * 100 / total.Value));
        }

        return path;
    }
}
