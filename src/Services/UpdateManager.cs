/*
 * Reads an appcast XML feed and reports the newest Windows download whose version is above the
 * running assembly's version. A small text file holding a Unix timestamp limits background checks
 * to one a week. ShouldCheckInBackground reads it and RecordCheckTime writes it, so a check on its
 * own does not reset the interval.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace CustomVKBw.Services;

public class UpdateManager
{
    private const string AppcastUrl = "https://glyphapp.example/appcast.xml";
    private const string SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    /// <summary>
    /// Seven days in seconds: 60 × 60 × 24 × 7 = 604800.
    /// </summary>
    private const long CheckIntervalSeconds = 60L * 60 * 24 * 7;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public record UpdateInfo(string Version, string DownloadUrl, string? ReleaseNotesUrl);

    private static string LastCheckFile => AppStorage.GetFilePath("last_update_check.txt");

    /// <summary>
    /// Network and XML errors are not caught here and reach the caller. A null result means no
    /// newer Windows build was found.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
        => ParseAppcast(await Http.GetStringAsync(AppcastUrl));

    public bool ShouldCheckInBackground()
    {
        try
        {
            if (!File.Exists(LastCheckFile)) return true;
            var last = File.ReadAllText(LastCheckFile).Trim();
            // A missing, unparsable or unreadable file means check now. For example, last 1000000
            // and now 1604800 give 604800 elapsed, which meets the interval. A clock set backwards
            // gives a negative gap, so it waits.
            return !long.TryParse(last, out var lastUnix)
                || (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - lastUnix) >= CheckIntervalSeconds;
        }
        catch { return true; }
    }

    public void RecordCheckTime()
    {
        try
        {
            Directory.CreateDirectory(AppStorage.DataDir);
            File.WriteAllText(LastCheckFile, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        }
        catch { }
    }

    public void OpenDownloadUrl(UpdateInfo update)
    {
        var url = string.IsNullOrWhiteSpace(update.DownloadUrl)
            ? "https://glyphapp.example"
            : update.DownloadUrl;
        // UseShellExecute opens the URL in the system's default handler instead of running it as a
        // program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }

    private static UpdateInfo? ParseAppcast(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var nsMgr = new XmlNamespaceManager(doc.NameTable);
        nsMgr.AddNamespace("sparkle", SparkleNs);

        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        UpdateInfo? result = null;
        Version? newest = null;

        var items = doc.SelectNodes("//item");
        if (items == null) return null;

        foreach (XmlNode item in items)
        {
            var enclosures = item.SelectNodes("enclosure");
            if (enclosures == null) continue;

            var itemVersionNode = item.SelectSingleNode("sparkle:version", nsMgr)
                               ?? item.SelectSingleNode("sparkle:shortVersionString", nsMgr);
            var itemLinkNode = item.SelectSingleNode("link");
            var itemNotesNode = item.SelectSingleNode("sparkle:releaseNotesLink", nsMgr);

            foreach (XmlNode enc in enclosures)
            {
                // Tries the literal sparkle: prefix first, then the namespace URI so that other
                // prefixes still match. An enclosure with no os attribute counts as Windows.
                var os = enc.Attributes?["sparkle:os"]?.Value
                      ?? enc.Attributes?.GetNamedItem("os", SparkleNs)?.Value;
                if (os != null && !os.Equals("windows", StringComparison.OrdinalIgnoreCase)) continue;

                // Enclosure attributes take priority over the item's own version element. A value
                // that Version cannot parse, such as 2.0-beta, skips the enclosure.
                var versionStr = enc.Attributes?["sparkle:version"]?.Value
                              ?? enc.Attributes?.GetNamedItem("version", SparkleNs)?.Value
                              ?? enc.Attributes?["sparkle:shortVersionString"]?.Value
                              ?? enc.Attributes?.GetNamedItem("shortVersionString", SparkleNs)?.Value
                              ?? itemVersionNode?.InnerText?.Trim();
                var url = enc.Attributes?["url"]?.Value ?? itemLinkNode?.InnerText?.Trim();

                if (string.IsNullOrEmpty(versionStr) || string.IsNullOrEmpty(url)) continue;
                if (!Version.TryParse(versionStr, out var v) || v <= currentVersion) continue;

                // The strict comparison keeps the first entry seen among equal versions; the
                // reported Version is the text exactly as written in the feed.
                if (newest == null || v > newest)
                {
                    result = new UpdateInfo(versionStr, url, itemNotesNode?.InnerText?.Trim());
                    newest = v;
                }
            }
        }

        return result;
    }
}
