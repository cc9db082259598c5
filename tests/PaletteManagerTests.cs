/*
 * Exercises PaletteManager against palettes.json: choosing the main palette, the limit on
 * additional palettes for fast switching, deleting, factory defaults by UI language, and reading
 * back a saved or broken file. Most checks load a new PaletteManager, so they test what was
 * written to disk and not only the in-memory list. The factory set holds 16 system palettes.
 */
using System.Globalization;
using CustomVKBw.Models;
using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Job 6: managing palettes in Settings, tab Sets, and how palettes.json is read back.
/// </summary>
public class PaletteManagerTests : TestData
{
    [Fact]
    public void SetMainLeavesOneMainThatIsNotAdditional()
    {
        var pm = new PaletteManager();
        var target = pm.Palettes[3];
        pm.ToggleAdditional(target.Id);

        // Making an additional palette main must also clear its additional flag.
        pm.SetMain(target.Id);

        var main = Assert.Single(new PaletteManager().Palettes, p => p.IsMain);
        Assert.Equal(target.Id, main.Id);
        Assert.False(main.IsAdditional);
    }

    [Fact]
    public void AtMostTwoAdditionalPalettesFollowTheMainOne()
    {
        var pm = new PaletteManager();
        var main = pm.MainPalette!;
        var (a, b, c) = (pm.Palettes[1], pm.Palettes[2], pm.Palettes[3]);

        // Toggling the main palette is ignored, and once a and b are additional, c is refused.
        pm.ToggleAdditional(main.Id);
        pm.ToggleAdditional(a.Id);
        pm.ToggleAdditional(b.Id);
        pm.ToggleAdditional(c.Id);

        Assert.False(main.IsAdditional);
        Assert.False(c.IsAdditional);
        // FastSwitchPalettes lists the main palette first, then the additional ones in the order
        // they were added.
        Assert.Equal(new[] { main.Id, a.Id, b.Id }, pm.FastSwitchPalettes.Select(p => p.Id));

        // Freeing a's slot lets c in, and the order read back from the file is main, b, c.
        pm.ToggleAdditional(a.Id);
        pm.ToggleAdditional(c.Id);
        Assert.Equal(new[] { main.Id, b.Id, c.Id }, new PaletteManager().FastSwitchPalettes.Select(p => p.Id));
    }

    [Fact]
    public void DeletedPaletteIsGoneFromTheFile()
    {
        var pm = new PaletteManager();
        var doomed = pm.Palettes[5];

        pm.DeletePalette(doomed.Id);

        // The 16 factory palettes minus the deleted one leave 15.
        Assert.Equal(15, pm.Palettes.Count);
        Assert.DoesNotContain(new PaletteManager().Palettes, p => p.Id == doomed.Id);
    }

    [Fact]
    public void FactoryDefaultsPickTheMainPaletteByUiLanguage()
    {
        var pm = new PaletteManager();
        pm.AddPalette(new SymbolPalette { Name = "Mine", CustomCharacters = "x" });

        // The UI culture decides which preset becomes main: tr-TR gives preset_turkish, while
        // de-DE gives the first palette in the list.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("tr-TR");
        // The user palette Mine is removed, leaving only the 16 system palettes.
        pm.RestoreFactoryDefaults();
        Assert.Equal(16, pm.Palettes.Count);
        Assert.All(pm.Palettes, p => Assert.True(p.IsSystem));
        Assert.Equal("preset_turkish", Assert.Single(pm.Palettes, p => p.IsMain).Name);

        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        pm.RestoreFactoryDefaults();
        Assert.Equal(pm.Palettes[0].Id, Assert.Single(pm.Palettes, p => p.IsMain).Id);
    }

    [Fact]
    public void LoadRestoresFactoryLettersOfSystemPalettesAndKeepsCustomOnes()
    {
        var pm = new PaletteManager();
        var german = pm.Palettes.Single(p => p.Name == "preset_german");
        var factory = german.BaseCharacters;
        // On load, the stored base letters of a system palette are replaced by the factory ones,
        // while its custom letters and a user palette's base letters are kept as saved.
        german.BaseCharacters = "q";
        german.CustomCharacters = "ẞ";
        pm.AddPalette(new SymbolPalette { Name = "Mine", BaseCharacters = "ab" });

        var loaded = new PaletteManager().Palettes;

        var reloaded = loaded.Single(p => p.Name == "preset_german");
        Assert.Equal(factory, reloaded.BaseCharacters);
        Assert.Equal("ẞ", reloaded.CustomCharacters);
        Assert.Equal("ab", loaded.Single(p => p.Name == "Mine").BaseCharacters);
    }

    [Fact]
    public void MalformedFileFallsBackToFactoryPresets()
    {
        Directory.CreateDirectory(AppStorage.DataDir);
        // This content does not parse, so the manager falls back to the factory presets, and a
        // second load also yields 16 palettes.
        File.WriteAllText(AppStorage.GetFilePath("palettes.json"), "[{ not json");

        var pm = new PaletteManager();

        Assert.Equal(16, pm.Palettes.Count);
        Assert.Single(pm.Palettes, p => p.IsMain);
        Assert.Equal(16, new PaletteManager().Palettes.Count);
        // The unreadable file is kept, so the user's palettes are not erased by the defaults.
        Assert.Equal("[{ not json", File.ReadAllText(AppStorage.GetFilePath("palettes.json.bak")));
    }
}
