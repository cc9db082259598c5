/*
 * Checks that starting the app copies files from the old CustomVKBw folder under the app data root
 * into the current data folder. Files already present are kept, and the old files stay where they
 * are.
 */
using CustomVKBw.Models;
using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Job 1, upgrade: the first start copies the old CustomVKBw folder's files into the new one.
/// </summary>
public class MigrationTests : TestData
{
    [Fact]
    public void StartCopiesOldFilesWithoutOverwriting()
    {
        var legacy = Path.Combine(AppDataRoot, "CustomVKBw");
        Directory.CreateDirectory(Path.Combine(legacy, "secure"));
        File.WriteAllText(Path.Combine(legacy, "secure", "licenseKey.dat"), "old");
        // Saves through PaletteManager to get a real palettes.json, then moves it into the old
        // folder so that only the old copy exists before the start.
        var old = new PaletteManager();
        old.AddPalette(new SymbolPalette { Name = "From the old folder", CustomCharacters = "x" });
        File.Move(AppStorage.GetFilePath("palettes.json"), Path.Combine(legacy, "palettes.json"));
        File.WriteAllText(Path.Combine(legacy, "hotkeys.json"), "old");
        File.WriteAllText(AppStorage.GetFilePath("hotkeys.json"), "new");

        var vm = StartApp();

        Assert.Contains(vm.PaletteManager.Palettes, p => p.Name == "From the old folder");
        Assert.Equal("new", File.ReadAllText(AppStorage.GetFilePath("hotkeys.json")));
        // The licence key file under secure is expected not to be copied.
        Assert.False(File.Exists(Path.Combine(AppStorage.DataDir, "secure", "licenseKey.dat")));
        Assert.True(File.Exists(Path.Combine(legacy, "palettes.json")));
    }
}
