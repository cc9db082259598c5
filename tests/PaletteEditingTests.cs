using CustomVKBw.Models;
using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Jobs 3 and 4: editing the active palette, and the temporary palette with its Save bar.
/// </summary>
public class PaletteEditingTests : TestData
{
    [Fact]
    public void AddedAndDeletedSymbolsAreStoredInPalettesJson()
    {
        var vm = StartApp();
        var id = vm.ActivePalette.Id;

        vm.AddSymbol("->", isCustom: true);
        vm.AddSymbol("x", isCustom: true);
        vm.DeleteCharacter("x");

        // The multi-character symbol left alone still reads back whole.
        var stored = new PaletteManager().Palettes.Single(p => p.Id == id);
        Assert.Equal(new[] { "->" }, stored.CustomSymbolsArray);
        Assert.False(stored.IsSystem);
    }

    [Fact]
    public void TemporarySymbolsAreSavedAsANewActivePalette()
    {
        var vm = StartApp();
        vm.ActivePaletteID = "customEmpty";

        vm.AddSymbol("→", isCustom: true);
        vm.AddSymbol("=>", isCustom: true);
        Assert.Equal(new[] { "→", "=>" }, vm.ActivePalette.CustomSymbolsArray);
        Assert.All(vm.PaletteManager.Palettes, p => Assert.DoesNotContain("=>", p.CustomCharacters));

        vm.SaveCustomPalette("Arrows");

        var saved = new PaletteManager().Palettes.Single(p => p.Name == "Arrows");
        Assert.Equal(new[] { "→", "=>" }, saved.CustomSymbolsArray);
        Assert.Equal(saved.Id, vm.ActivePalette.Id);
        Assert.Equal("", vm.TemporaryCustomCharacters);
        Assert.False(vm.IsCustomTemporary);
    }

    [Fact]
    public void DeletingABaseCharacterClearsIsSystem()
    {
        var vm = StartApp();
        var active = vm.ActivePalette;
        var first = active.BaseSymbolsArray[0];

        vm.DeleteCharacter(first);

        Assert.DoesNotContain(first, vm.ActivePalette.BaseSymbolsArray);
        Assert.False(vm.ActivePalette.IsSystem);
        // No longer a system palette, so a reload keeps the edit instead of the factory letters.
        Assert.DoesNotContain(first, new PaletteManager().Palettes.Single(p => p.Id == active.Id).BaseCharacters);
    }
}
