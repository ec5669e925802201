/*
 * Tests UpdateService, covering a check that offers a newer version with a download URL,
 * downloading it with progress reports, and a failed check that returns a message instead of
 * throwing.
 */
using DraroDor.Services;
using Xunit;

namespace DraroDor.Tests;

[Collection("stub")]
public sealed class UpdateTests
{
    /// <summary>
    /// Records every reported percentage so the test can inspect the whole sequence.
    /// </summary>
    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task Newer_version_is_offered_and_downloads_with_progress()
    {
        var service = new UpdateService();

        var check = await service.CheckForUpdateAsync(null);
        Assert.True(check.HasUpdate);
        Assert.Equal("يتوفر تحديث جديد بالإصدار 1.1.0", check.Message);

        var progress = new Recorder();
        var path = await service.DownloadUpdateAsync(check.DownloadUrl!, progress);

        Assert.Equal("DraroDorSetup.exe", Path.GetFileName(path));
        Assert.Equal(190_000, new FileInfo(path).Length);
        // Progress must end at 100 after more than one report for the 190,000-byte download.
        Assert.Equal(100, progress.Values[^1]);
        Assert.True(progress.Values.Count > 1);
    }

    [Fact]
    public async Task Failed_check_gives_the_failure_message()
    {
        var key = Environment.GetEnvironmentVariable("DRARODOR_SUPABASE_ANON_KEY");
        // Clearing the anon key makes the check fail. The finally block restores it for the other
        // classes sharing these settings.
        Environment.SetEnvironmentVariable("DRARODOR_SUPABASE_ANON_KEY", null);
        try
        {
            var check = await new UpdateService().CheckForUpdateAsync("token");
            Assert.False(check.HasUpdate);
            Assert.Equal("تعذر التحقق من التحديثات.", check.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRARODOR_SUPABASE_ANON_KEY", key);
        }
    }
}
