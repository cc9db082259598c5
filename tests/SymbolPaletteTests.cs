/*
 * Checks how SymbolPalette splits stored strings into symbols. AppendSymbol keeps multi-character
 * symbols whole, older strings without that form split into one symbol per character, and
 * characters outside the Basic Multilingual Plane stay as one symbol.
 */
using CustomVKBw.Models;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Custom symbols are stored in one string: multi-character symbols stay whole.
/// </summary>
public class SymbolPaletteTests
{
    private static string[] Symbols(string stored) => new SymbolPalette { CustomCharacters = stored }.CustomSymbolsArray;

    [Fact]
    public void MultiCharacterSymbolsStayWhole()
    {
        var lone = SymbolPalette.AppendSymbol("", "->");
        Assert.Equal(new[] { "->" }, Symbols(lone));

        Assert.Equal(new[] { "->", "x", "<=>" }, Symbols(SymbolPalette.AppendSymbol(SymbolPalette.AppendSymbol(lone, "x"), "<=>")));
    }

    [Fact]
    public void OlderStringsHoldOneSymbolACharacter()
    {
        Assert.Equal(new[] { "a", "b" }, Symbols("ab"));
        // Appending to an older string keeps its existing characters as single symbols.
        Assert.Equal(new[] { "a", "b", "cd" }, Symbols(SymbolPalette.AppendSymbol("ab", "cd")));
    }

    [Fact]
    public void SymbolsOutsideTheBasicPlaneAreNotSplit()
    {
        // The emoji is a surrogate pair in UTF-16 but still counts as one symbol.
        Assert.Equal(new[] { "a", "😀" }, new SymbolPalette { BaseCharacters = "a😀" }.BaseSymbolsArray);
        Assert.Equal(new[] { "😀", "b" }, Symbols("😀b"));
    }
}
