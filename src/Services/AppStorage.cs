/*
 * Resolves data file paths under a per-user application-data folder and carries files over from an
 * older folder.
 */
using System;
using System.IO;

namespace CustomVKBw.Services;

/// <summary>
/// Well-known data file locations shared by the app's services.
/// </summary>
public static class AppStorage
{
    public static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyGlifi");

    private static readonly string LegacyDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CustomVKBw");

    public static string GetFilePath(string fileName) => Path.Combine(DataDir, fileName);

    /// <summary>
    /// Copies only the top-level files of the old folder and skips any file already present, so
    /// running it again changes nothing. Any I/O error ends the copy part-way and is swallowed. The
    /// data folder is created even when there is nothing to migrate.
    /// </summary>
    public static void MigrateLegacyData()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            if (!Directory.Exists(LegacyDir)) return;

            foreach (var src in Directory.GetFiles(LegacyDir))
            {
                var dst = Path.Combine(DataDir, Path.GetFileName(src));
                if (File.Exists(dst)) continue;
                File.Copy(src, dst);
            }
        }
        catch { }
    }
}
