/*
 * Checks UpdateManager's once-a-week background check, which is driven by the time stored in
 * last_update_check.txt. It also checks how the private appcast parser picks an update from an RSS
 * feed that uses the sparkle namespace.
 */
using System.Reflection;
using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Job 10: the weekly background check and the appcast's choice of update.
/// </summary>
public class UpdateTests : TestData
{
    private static UpdateManager.UpdateInfo? Parse(string items)
    {
        var xml = $"""
            <rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel>{items}</channel></rss>
            """;
        // ParseAppcast is private and static, so it is found by reflection and invoked with no
        // instance; if it is renamed, GetMethod returns null and the test fails.
        var parse = typeof(UpdateManager).GetMethod("ParseAppcast", BindingFlags.NonPublic | BindingFlags.Static)!;
        return (UpdateManager.UpdateInfo?)parse.Invoke(null, new object[] { xml });
    }

    [Fact]
    public void BackgroundCheckRunsOnceAWeek()
    {
        var updates = new UpdateManager();
        var record = AppStorage.GetFilePath("last_update_check.txt");
        // With no stored check time a check is due, and just after RecordCheckTime it is not.
        Assert.True(updates.ShouldCheckInBackground());

        updates.RecordCheckTime();
        Assert.False(updates.ShouldCheckInBackground());

        // A time 8 days back is past the one-week interval.
        File.WriteAllText(record, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 8 * 24 * 3600).ToString());
        Assert.True(updates.ShouldCheckInBackground());

        // Text that is not a number counts as no record, so a check is due.
        File.WriteAllText(record, "yesterday");
        Assert.True(updates.ShouldCheckInBackground());
    }

    [Fact]
    public void NewestWindowsVersionAboveTheRunningOneWins()
    {
        // A version is read from either a sparkle:version element or the enclosure attribute. The
        // macos item is skipped even at 9.0, an item with no os still counts, and 2.5 beats 2.0.
        var update = Parse("""
            <item><sparkle:version>9.0</sparkle:version><enclosure url="https://example.test/mac.zip" sparkle:os="macos"/></item>
            <item><enclosure url="https://example.test/2.0.exe" sparkle:version="2.0" sparkle:os="windows"/></item>
            <item><sparkle:version>2.5</sparkle:version><enclosure url="https://example.test/2.5.exe"/></item>
            <item><enclosure url="https://example.test/old.exe" sparkle:version="0.9" sparkle:os="windows"/></item>
            """);

        Assert.Equal(("2.5", "https://example.test/2.5.exe"), (update!.Version, update.DownloadUrl));
    }

    [Fact]
    public void FeedWithNothingNewerGivesNoUpdate()
    {
        var running = typeof(UpdateManager).Assembly.GetName().Version!.ToString();

        // An equal version is not newer, and the 99.0 item is for macos only, so no update is
        // returned.
        Assert.Null(Parse($"""
            <item><enclosure url="https://example.test/same.exe" sparkle:version="{running}"/></item>
            <item><enclosure url="https://example.test/mac.zip" sparkle:version="99.0" sparkle:os="macos"/></item>
            """));
    }
}
