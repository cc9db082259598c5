/*
 * A palette holds built-in characters and user-added symbols, and splits each into display units.
 * Custom symbols may be longer than one character, so they are stored as one string joined by a
 * control-character separator. JoinSymbols writes that form, CustomSymbolsArray reads it back, and
 * AppendSymbol goes through both.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CustomVKBw.Models;

public class SymbolPalette
{
    public System.Guid Id { get; set; } = System.Guid.NewGuid();
    public string Name { get; set; } = "";
    public string BaseCharacters { get; set; } = "";
    public string CustomCharacters { get; set; } = "";
    public bool IsMain { get; set; }
    public bool IsAdditional { get; set; }
    public bool IsSystem { get; set; }

    public static readonly System.Guid CustomEmptyID = System.Guid.Empty;

    /// <summary>
    /// Built anew on each access with the shared CustomEmptyID rather than the fresh Guid other
    /// palettes get, so every copy has the same Id.
    /// </summary>
    public static SymbolPalette CustomEmpty => new()
    {
        Id = CustomEmptyID,
        Name = "Custom",
        BaseCharacters = "",
        CustomCharacters = "",
        IsMain = false,
        IsAdditional = false,
        IsSystem = false
    };

    /// <summary>
    /// Enumerates runes so that a surrogate pair becomes one entry; JsonIgnore keeps this computed
    /// view out of the stored file.
    /// </summary>
    [JsonIgnore]
    public string[] BaseSymbolsArray =>
        string.IsNullOrEmpty(BaseCharacters)
            ? System.Array.Empty<string>()
            : BaseCharacters.EnumerateRunes().Select(r => r.ToString()).ToArray();

    [JsonIgnore]
    public string[] CustomSymbolsArray
    {
        get
        {
            if (string.IsNullOrEmpty(CustomCharacters)) return System.Array.Empty<string>();
            // When the separator is present, the text is split on it and empty entries are
            // dropped. Otherwise each character (a surrogate pair counts as one) is one symbol,
            // which is the form that older stored strings use.
            if (CustomCharacters.Contains(SymbolSeparator))
                return CustomCharacters.Split(SymbolSeparator, System.StringSplitOptions.RemoveEmptyEntries);
            return CustomCharacters.EnumerateRunes().Select(r => r.ToString()).ToArray();
        }
    }

    public const char SymbolSeparator = '\x1F';

    public static string JoinSymbols(IEnumerable<string> symbols)
    {
        var list = symbols as IList<string> ?? symbols.ToList();
        // A lone symbol longer than one char gets a trailing separator, because without one
        // CustomSymbolsArray would split it back into runes. So ["ab"] becomes "ab" plus the
        // separator and reads back as ["ab"], while ["a"] stays "a".
        if (list.Count == 1 && list[0].Length > 1)
            return list[0] + SymbolSeparator;
        return string.Join(SymbolSeparator.ToString(), list);
    }

    public static string AppendSymbol(string existing, string symbol)
    {
        if (string.IsNullOrEmpty(existing))
            return JoinSymbols(new[] { symbol });
        // Reparses the existing text first, so a legacy rune-form string "ab" plus the symbol "xy"
        // is rewritten in separator form as a, b, xy.
        return JoinSymbols(new SymbolPalette { CustomCharacters = existing }.CustomSymbolsArray.Append(symbol));
    }

    [JsonIgnore]
    public string CleanPreviewText
    {
        get
        {
            // Custom symbols are spaced apart, but the base characters stay one unbroken run: base
            // äö with custom a, bc gives "äö a bc".
            var custom = string.Join(" ", CustomSymbolsArray);
            if (string.IsNullOrEmpty(BaseCharacters))
                return custom;
            if (string.IsNullOrEmpty(custom))
                return BaseCharacters;
            return $"{BaseCharacters} {custom}";
        }
    }
}
