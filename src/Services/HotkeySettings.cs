/*
 * Holds the four hotkey combinations, loads them from hotkeys.json on construction and rewrites
 * the whole file whenever any one of them changes. Each setter raises PropertyChanged before
 * saving, so listeners see the new value even if the write fails. Load assigns the backing fields
 * directly, so reading the file triggers no saves or notifications.
 */
using CustomVKBw.Models;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CustomVKBw.Services;

public class HotkeySettings : INotifyPropertyChanged
{
    /// <summary>
    /// These initializers are the values that remain when the file is missing, unreadable or
    /// deserializes to null.
    /// </summary>
    private HotkeyConfig _toggleKeyboard = HotkeyConfig.DefaultToggle;
    private HotkeyConfig _switchPalette1 = HotkeyConfig.DefaultSwitch1;
    private HotkeyConfig _switchPalette2 = HotkeyConfig.DefaultSwitch2;
    private HotkeyConfig _switchPalette3 = HotkeyConfig.DefaultSwitch3;

    public HotkeyConfig ToggleKeyboard { get => _toggleKeyboard; set { _toggleKeyboard = value; OnPropertyChanged(nameof(ToggleKeyboard)); Save(); } }
    public HotkeyConfig SwitchPalette1 { get => _switchPalette1; set { _switchPalette1 = value; OnPropertyChanged(nameof(SwitchPalette1)); Save(); } }
    public HotkeyConfig SwitchPalette2 { get => _switchPalette2; set { _switchPalette2 = value; OnPropertyChanged(nameof(SwitchPalette2)); Save(); } }
    public HotkeyConfig SwitchPalette3 { get => _switchPalette3; set { _switchPalette3 = value; OnPropertyChanged(nameof(SwitchPalette3)); Save(); } }

    /// <summary>
    /// Resolved through AppStorage on every access rather than cached.
    /// </summary>
    private static string StoragePath => AppStorage.GetFilePath("hotkeys.json");

    public event PropertyChangedEventHandler? PropertyChanged;

    public HotkeySettings()
    {
        Load();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(StoragePath))
            {
                var json = File.ReadAllText(StoragePath);
                // Deserialization finishes before any field is assigned, so a parse failure leaves
                // all four defaults intact; a file holding the JSON literal null yields a null dto
                // and also changes nothing.
                var dto = JsonSerializer.Deserialize<SavedHotkeys>(json);
                if (dto != null)
                {
                    // Fall back to the *Default* constants on a per-field basis —
                    // salvage what we can from a partial JSON instead of silently
                    // reverting all four hotkeys to defaults.
                    _toggleKeyboard = dto.ToggleKeyboard ?? HotkeyConfig.DefaultToggle;
                    _switchPalette1 = dto.SwitchPalette1 ?? HotkeyConfig.DefaultSwitch1;
                    _switchPalette2 = dto.SwitchPalette2 ?? HotkeyConfig.DefaultSwitch2;
                    _switchPalette3 = dto.SwitchPalette3 ?? HotkeyConfig.DefaultSwitch3;
                }
            }
        }
        catch (Exception)
        {
            // Corrupt/unreadable hotkeys.json — defaults stay in place; next Save()
            // will overwrite the broken file with a clean one.
        }
    }

    private void Save()
    {
        try
        {
            // Creates the storage folder on the first save and does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);
            var dto = new SavedHotkeys
            {
                ToggleKeyboard = _toggleKeyboard,
                SwitchPalette1 = _switchPalette1,
                SwitchPalette2 = _switchPalette2,
                SwitchPalette3 = _switchPalette3
            };
            var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
            // Replaces the previous file wholesale, so the stored set matches all four in-memory
            // values after a successful write.
            File.WriteAllText(StoragePath, json);
        }
        catch (Exception)
        {
            // Disk full / permissions — silently drop the save; UI still reflects
            // the in-memory state for the rest of the session.
        }
    }

    /// <summary>
    /// Goes through the setters rather than the fields, so this raises four change notifications
    /// and writes the file four times.
    /// </summary>
    public void RestoreDefaults()
    {
        ToggleKeyboard = HotkeyConfig.DefaultToggle;
        SwitchPalette1 = HotkeyConfig.DefaultSwitch1;
        SwitchPalette2 = HotkeyConfig.DefaultSwitch2;
        SwitchPalette3 = HotkeyConfig.DefaultSwitch3;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Nullable properties let a key missing from the JSON arrive as null, which Load can tell
    /// apart from a stored combination.
    /// </summary>
    private class SavedHotkeys
    {
        public HotkeyConfig? ToggleKeyboard { get; set; }
        public HotkeyConfig? SwitchPalette1 { get; set; }
        public HotkeyConfig? SwitchPalette2 { get; set; }
        public HotkeyConfig? SwitchPalette3 { get; set; }
    }
}
