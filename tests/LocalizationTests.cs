using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Job 7, language: the strings follow AppLanguage, and an unknown key shows as itself.
/// </summary>
public class LocalizationTests
{
    [Fact]
    public void LanguagePicksTheStringTable()
    {
        var loc = new LocalizationManager { AppLanguage = "ru" };
        Assert.Equal("Выход", loc.String("quit"));

        loc.AppLanguage = "en";
        Assert.Equal("Quit", loc.String("quit"));

        // A licence server's own message is passed through as it came.
        Assert.Equal("License key not found.", loc.String("License key not found."));
    }
}
