/*
 * Checks that LocalizationService.T follows the static language set by SetLanguage, Arabic by
 * default, including formatted strings with arguments. Finally resets Arabic because other classes
 * share this state.
 */
using DraroDor.Services;
using Xunit;

namespace DraroDor.Tests;

[Collection("stub")]
public sealed class LocalizationTests
{
    [Fact]
    public void Live_label_follows_the_language()
    {
        Assert.Equal("البث المباشر", LocalizationService.T("Live"));
        LocalizationService.SetLanguage("en");
        try
        {
            Assert.Equal("Live TV", LocalizationService.T("Live"));
            Assert.Equal("Page 2 of 5", LocalizationService.T("PageOf", 2, 5));
            Assert.Equal("Unknown", LocalizationService.T("Unknown"));
        }
        finally
        {
            LocalizationService.SetLanguage("ar");
        }
    }
}
