/*
 * Drives the keyboard view model through StartApp to check three things: the active palette
 * survives a restart, an active id that matches no palette falls back in a fixed order, and
 * general settings round-trip through settings.json. The last of these includes files written
 * before a setting existed. A second StartApp stands for a restart and must see what the first one
 * stored.
 */
using CustomVKBw.Models;
using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Jobs 5 and 7: switching palettes, and the general settings kept in settings.json.
/// </summary>
public class KeyboardViewModelTests : TestData
{
    [Fact]
    public void SwitchedPaletteStaysActiveAfterRestart()
    {
        var vm = StartApp();
        var other = vm.PaletteManager.Palettes[4];

        vm.SetActivePalette(other);

        Assert.Equal(other.Id, vm.ActivePalette.Id);
        Assert.Equal(other.Id, StartApp().ActivePalette.Id);
    }

    [Fact]
    public void UnknownActiveIdFallsBackToMainThenFastSwitchThenCustomEmpty()
    {
        var vm = StartApp();
        var main = vm.PaletteManager.MainPalette!;
        var extra = vm.PaletteManager.Palettes[2];
        vm.PaletteManager.ToggleAdditional(extra.Id);

        // An id that matches no palette falls back first to the main palette.
        vm.ActivePaletteID = Guid.NewGuid().ToString();
        Assert.Equal(main.Id, vm.ActivePalette.Id);

        // A random Guid matches no palette, so nothing is main and the first additional palette is
        // used next.
        vm.PaletteManager.SetMain(Guid.NewGuid());
        Assert.Equal(extra.Id, vm.ActivePalette.Id);

        // Toggling removes the last additional palette, leaving only the custom empty palette,
        // which is marked temporary.
        vm.PaletteManager.ToggleAdditional(extra.Id);
        Assert.Equal(SymbolPalette.CustomEmptyID, vm.ActivePalette.Id);
        Assert.True(vm.IsCustomTemporary);
    }

    [Fact]
    public void GeneralSettingsAreReadBackFromSettingsJson()
    {
        var vm = StartApp();

        vm.KeyboardSize = "Full";
        vm.SeparateCustomSymbols = false;
        vm.AutoHideAfterInput = true;
        // Setting AppLanguage to ru is expected to make ru the current language too after the
        // restart.
        vm.Localization.AppLanguage = "ru";
        vm.SaveSettings();

        var restarted = StartApp();
        Assert.Equal("Full", restarted.KeyboardSize);
        Assert.False(restarted.SeparateCustomSymbols);
        Assert.True(restarted.AutoHideAfterInput);
        Assert.Equal("ru", restarted.Localization.AppLanguage);
        Assert.Equal("ru", restarted.Localization.CurrentLanguage);
    }

    [Fact]
    public void SettingsWrittenBeforeSeparateCustomSymbolsKeepItOn()
    {
        Directory.CreateDirectory(AppStorage.DataDir);
        // The file has no SeparateCustomSymbols or language entry, and these must read back as
        // true and auto.
        File.WriteAllText(AppStorage.GetFilePath("settings.json"), """{ "KeyboardSize": "Full", "AutoHideAfterInput": true }""");

        var vm = StartApp();

        Assert.Equal("Full", vm.KeyboardSize);
        Assert.True(vm.SeparateCustomSymbols);
        Assert.Equal("auto", vm.Localization.AppLanguage);
    }
}
