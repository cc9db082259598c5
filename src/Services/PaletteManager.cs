/*
 * Keeps the palette list in memory, loads it from palettes.json when constructed, and writes the
 * whole list back after every change. Each mutator edits the list, raises PropertyChanged for
 * Palettes and then calls Save, so listeners hear of a change before it reaches disk. MainPalette,
 * AdditionalPalettes and FastSwitchPalettes are worked out from the IsMain and IsAdditional flags
 * on each read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CustomVKBw.Models;
using System.Runtime.CompilerServices;

namespace CustomVKBw.Services;

public class PaletteManager : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private List<SymbolPalette> _palettes = new();

    /// <summary>
    /// Replacing the list raises PropertyChanged named Palettes (filled in by CallerMemberName) and
    /// saves. Adding to or editing the returned list does neither, so such edits need a call to
    /// NotifyChanged.
    /// </summary>
    public List<SymbolPalette> Palettes
    {
        get => _palettes;
        set
        {
            _palettes = value;
            OnPropertyChanged();
            Save();
        }
    }

    public SymbolPalette? MainPalette => _palettes.FirstOrDefault(p => p.IsMain);
    /// <summary>
    /// Take(2) caps the result at two, even if a loaded file flags more palettes as additional.
    /// </summary>
    public List<SymbolPalette> AdditionalPalettes => _palettes.Where(p => p.IsAdditional).Take(2).ToList();
    /// <summary>
    /// Lists the main palette first, then up to two additional palettes, so it has at most three
    /// entries; with no main palette, only the additional ones appear.
    /// </summary>
    public List<SymbolPalette> FastSwitchPalettes
    {
        get
        {
            var list = new List<SymbolPalette>();
            var main = MainPalette; if (main != null) list.Add(main);
            list.AddRange(AdditionalPalettes);
            return list;
        }
    }

    private static string StoragePath => AppStorage.GetFilePath("palettes.json");

    public PaletteManager()
    {
        Load();
    }

    /// <summary>
    /// Stored base characters of system palettes are replaced by the factory values matched by
    /// Name, so edits to them do not survive a reload. Custom characters and flags are kept. A
    /// missing, empty, null or malformed file restores the factory defaults, and that also writes a
    /// new file; a file that could not be read is first copied to palettes.json.bak, so the user's
    /// palettes are not erased.
    /// </summary>
    private void Load()
    {
        try
        {
            if (File.Exists(StoragePath))
            {
                var loaded = JsonSerializer.Deserialize<List<SymbolPalette>>(File.ReadAllText(StoragePath));
                if (loaded != null && loaded.Count > 0)
                {
                    // ToDictionary keys on Name, which the presets keep unique. A system palette
                    // whose Name has no preset keeps its stored characters.
                    var presets = FactoryPresets().ToDictionary(p => p.Name, p => p.BaseCharacters);
                    foreach (var p in loaded)
                    {
                        if (p.IsSystem && presets.TryGetValue(p.Name, out var correct))
                            p.BaseCharacters = correct;
                    }
                    _palettes = loaded;
                    return;
                }
            }
        }
        catch
        {
            try { File.Copy(StoragePath, StoragePath + ".bak", overwrite: true); } catch { }
        }

        RestoreFactoryDefaults();
    }

    /// <summary>
    /// Serializes the whole list indented and overwrites the file. Any failure is swallowed, so the
    /// in-memory list can differ from disk until a later Save succeeds.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);
            var json = JsonSerializer.Serialize(_palettes, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(StoragePath, json);
        }
        catch { }
    }

    public void AddPalette(SymbolPalette palette)
    {
        _palettes.Add(palette);
        OnPropertyChanged(nameof(Palettes));
        Save();
    }

    public void DeletePalette(System.Guid id)
    {
        _palettes.RemoveAll(p => p.Id == id);
        OnPropertyChanged(nameof(Palettes));
        Save();
    }

    /// <summary>
    /// Clearing IsAdditional on the new main keeps it out of both lists. An id that matches nothing
    /// leaves no palette marked main.
    /// </summary>
    public void SetMain(System.Guid id)
    {
        foreach (var p in _palettes)
        {
            if (p.Id == id) { p.IsMain = true; p.IsAdditional = false; }
            else p.IsMain = false;
        }
        OnPropertyChanged(nameof(Palettes));
        Save();
    }

    /// <summary>
    /// The two-slot limit is counted over the whole list and applies only to turning the flag on;
    /// turning it off is always allowed. The main palette and unknown ids return without a save or
    /// notification.
    /// </summary>
    public void ToggleAdditional(System.Guid id)
    {
        var p = _palettes.FirstOrDefault(x => x.Id == id);
        if (p == null || p.IsMain) return;

        if (!p.IsAdditional)
        {
            int current = _palettes.Count(x => x.IsAdditional);
            if (current >= 2) return;
        }
        p.IsAdditional = !p.IsAdditional;
        OnPropertyChanged(nameof(Palettes));
        Save();
    }

    /// <summary>
    /// Call this after changing a palette object in place, since SymbolPalette raises no change
    /// events of its own.
    /// </summary>
    public void NotifyChanged()
    {
        OnPropertyChanged(nameof(Palettes));
        Save();
    }

    /// <summary>
    /// Discards every palette, custom ones included, and takes new presets with new Ids. The main
    /// palette follows the UI language: ru or kk picks preset_kazakh_cyr, tr picks preset_turkish,
    /// and any other language (for example de) takes index 0, which is also preset_kazakh_cyr.
    /// </summary>
    public void RestoreFactoryDefaults()
    {
        _palettes = FactoryPresets();
        var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        bool assigned = false;
        if (lang is "ru" or "kk")
        {
            int idx = _palettes.FindIndex(p => p.Name == "preset_kazakh_cyr");
            if (idx >= 0) { _palettes[idx].IsMain = true; assigned = true; }
        }
        else if (lang == "tr")
        {
            int idx = _palettes.FindIndex(p => p.Name == "preset_turkish");
            if (idx >= 0) { _palettes[idx].IsMain = true; assigned = true; }
        }
        if (!assigned && _palettes.Count > 0) _palettes[0].IsMain = true;

        OnPropertyChanged(nameof(Palettes));
        Save();
    }

    /// <summary>
    /// Returns fresh objects on each call, so Load can use it as a lookup without touching the live
    /// list.
    /// </summary>
    private static List<SymbolPalette> FactoryPresets() => new()
    {
        new() { Name = "preset_kazakh_cyr", BaseCharacters = "әғқңөұүһі", IsSystem = true },
        new() { Name = "preset_kazakh_lat", BaseCharacters = "äöüūğşñ", IsSystem = true },
        new() { Name = "preset_turkish", BaseCharacters = "çğıöşü", IsSystem = true },
        new() { Name = "preset_german", BaseCharacters = "äöüß", IsSystem = true },
        new() { Name = "preset_french", BaseCharacters = "àâçéèêëîïôùûüœÿ", IsSystem = true },
        new() { Name = "preset_spanish", BaseCharacters = "ñáé¿¡", IsSystem = true },
        new() { Name = "preset_vietnamese", BaseCharacters = "ăâêôơư", IsSystem = true },
        new() { Name = "preset_polish", BaseCharacters = "ąćęłńóśźż", IsSystem = true },
        new() { Name = "preset_romanian", BaseCharacters = "ăâîșț", IsSystem = true },
        new() { Name = "preset_scandinavian", BaseCharacters = "åäöæø", IsSystem = true },
        new() { Name = "preset_middle_east", BaseCharacters = "پچژگڤۆ", IsSystem = true },
        new() { Name = "preset_african_latin", BaseCharacters = "ƊɗƁɓƆɔƐɛƔɣ", IsSystem = true },
        new() { Name = "preset_indigenous", BaseCharacters = "ŁłɁɂƎǝ", IsSystem = true },
        new() { Name = "preset_ipa", BaseCharacters = "əʃʒŋɔɲθðæɛɾʁ", IsSystem = true },
        new() { Name = "preset_math", BaseCharacters = "±×÷∞≠≤≥√αβγΔθπΣΩ", IsSystem = true },
        new() { Name = "preset_typography", BaseCharacters = "€£¥₸₴₺§©®™—–«»", IsSystem = true },
    };

    /// <summary>
    /// Other members pass nameof(Palettes) explicitly, because otherwise CallerMemberName would
    /// supply their own names.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
