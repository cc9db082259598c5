/*
 * Central view model for the on-screen keyboard: it owns visibility, size and active-palette
 * state, persists most of it to settings.json, and edits palettes held by PaletteManager. The
 * active palette is never stored as an object; it is recomputed from ActivePaletteID on each read,
 * so every change to the ID, the temporary characters or the palette list is followed by a
 * PropertyChanged for ActivePalette. Global hotkeys arrive through its own GlobalHotkeyManager,
 * are moved onto the UI dispatcher and mapped to toggling or fast-switching. Settings are loaded
 * once in the constructor by writing fields directly, and saved after each persisted setter.
 */
using CustomVKBw.Helpers;
using static CustomVKBw.Helpers.Design;
using CustomVKBw.Models;
using CustomVKBw.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using LicenseManager = CustomVKBw.Services.LicenseManager;

namespace CustomVKBw.ViewModels;

public class KeyboardViewModel : INotifyPropertyChanged
{
    public PaletteManager PaletteManager { get; }
    public LocalizationManager Localization { get; }
    public HotkeySettings HotkeySettings { get; }
    /// <summary>
    /// Created here rather than passed in; it raises nothing until Initialize attaches it to a
    /// window handle and RegisterHotkeys is called.
    /// </summary>
    public GlobalHotkeyManager HotkeyManager { get; } = new();
    public LicenseManager LicenseManager { get; }
    public UpdateManager UpdateManager { get; }

    private bool _isKeyboardVisible;
    private string _keyboardSize = "Compact";
    private string _activePaletteID = "";
    private string _temporaryCustomCharacters = "";

    public bool IsKeyboardVisible
    {
        get => _isKeyboardVisible;
        // Not saved, so visibility is not restored on the next launch.
        set { _isKeyboardVisible = value; OnPropertyChanged(nameof(IsKeyboardVisible)); }
    }

    public string KeyboardSize
    {
        get => _keyboardSize;
        // CurrentSize is derived from KeyboardSize, so it needs its own notification.
        set { _keyboardSize = value; OnPropertyChanged(nameof(KeyboardSize)); OnPropertyChanged(nameof(CurrentSize)); SaveSettings(); }
    }

    public string ActivePaletteID
    {
        get => _activePaletteID;
        set { _activePaletteID = value; OnPropertyChanged(nameof(ActivePaletteID)); OnPropertyChanged(nameof(ActivePalette)); SaveSettings(); }
    }

    public string TemporaryCustomCharacters
    {
        get => _temporaryCustomCharacters;
        // Also notifies ActivePalette because the temporary palette shows these characters.
        set { _temporaryCustomCharacters = value; OnPropertyChanged(nameof(TemporaryCustomCharacters)); OnPropertyChanged(nameof(ActivePalette)); SaveSettings(); }
    }

    private bool _separateCustomSymbols = true;
    public bool SeparateCustomSymbols
    {
        get => _separateCustomSymbols;
        set { _separateCustomSymbols = value; OnPropertyChanged(nameof(SeparateCustomSymbols)); SaveSettings(); }
    }

    private bool _autoHideAfterInput = false;
    public bool AutoHideAfterInput
    {
        get => _autoHideAfterInput;
        set { _autoHideAfterInput = value; OnPropertyChanged(nameof(AutoHideAfterInput)); SaveSettings(); }
    }

    private bool _isShiftPressed = false;
    public bool IsShiftPressed
    {
        get => _isShiftPressed;
        set { _isShiftPressed = value; OnPropertyChanged(nameof(IsShiftPressed)); }
    }

    public SizeProfile CurrentSize => Design.GetSize(KeyboardSize);

    public SymbolPalette ActivePalette
    {
        get
        {
            // Resolution order: a GUID matching a loaded palette; then the temporary custom ID or
            // the literal "customEmpty"; then the main palette, the first fast-switch palette, and
            // finally an empty custom palette. For example "customEmpty" fails Guid.TryParse and
            // lands in the second branch, while a GUID found in no palette and unequal to
            // CustomEmptyID falls through to the main palette.
            if (Guid.TryParse(_activePaletteID, out var guid))
            {
                var found = PaletteManager.Palettes.FirstOrDefault(p => p.Id == guid);
                if (found != null) return found;
            }

            if (_activePaletteID == SymbolPalette.CustomEmptyID.ToString() || _activePaletteID == "customEmpty")
            {
                var tempCustom = SymbolPalette.CustomEmpty;
                // Assigned on each read, so the returned palette reflects the current
                // TemporaryCustomCharacters.
                tempCustom.CustomCharacters = _temporaryCustomCharacters;
                return tempCustom;
            }

            return PaletteManager.MainPalette
                   ?? PaletteManager.FastSwitchPalettes.FirstOrDefault()
                   ?? SymbolPalette.CustomEmpty;
        }
    }

    public bool IsCustomTemporary => ActivePalette.Id == SymbolPalette.CustomEmptyID || _activePaletteID == "customEmpty";

    public event PropertyChangedEventHandler? PropertyChanged;

    public KeyboardViewModel(
        PaletteManager paletteManager,
        LocalizationManager localization,
        HotkeySettings hotkeySettings,
        LicenseManager licenseManager,
        UpdateManager updateManager)
    {
        PaletteManager = paletteManager;
        Localization = localization;
        HotkeySettings = hotkeySettings;
        LicenseManager = licenseManager;
        UpdateManager = updateManager;

        // Runs before the hotkey and palette subscriptions and assigns fields directly, so loading
        // triggers no saves or notifications.
        LoadSettings();

        HotkeyManager.OnHotkeyActivated += HandleHotkey;
        PaletteManager.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ActivePalette));

        // Only when no stored ID was loaded; assigning the field bypasses the setter, so this
        // default is not written to disk until another setting is saved.
        if (string.IsNullOrEmpty(_activePaletteID))
        {
            var main = PaletteManager.MainPalette;
            if (main != null)
            {
                _activePaletteID = main.Id.ToString();
            }
        }
    }

    public void ToggleKeyboard()
    {
        IsKeyboardVisible = !IsKeyboardVisible;
    }

    private void HandleHotkey(string identifier)
    {
        // Invoke runs the switch on the application's dispatcher thread and blocks until it
        // finishes, so property changes and saves happen there.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Identifiers other than these four are ignored.
            switch (identifier)
            {
                case "K":
                    ToggleKeyboard();
                    break;
                case "1":
                    ActivateFastSwitch(0);
                    break;
                case "2":
                    ActivateFastSwitch(1);
                    break;
                case "3":
                    ActivateFastSwitch(2);
                    break;
            }
        });
    }

    private void ActivateFastSwitch(int index)
    {
        var palettes = PaletteManager.FastSwitchPalettes;
        // Missing slots are ignored: with two fast-switch palettes, hotkey "3" gives index 2, 2 <
        // 2 fails, and the active palette stays unchanged.
        if (index < palettes.Count)
        {
            ActivePaletteID = palettes[index].Id.ToString();
        }
    }

    public void SetActivePalette(SymbolPalette palette) => ActivePaletteID = palette.Id.ToString();

    /// <summary>
    /// Renotifies <see cref="ActivePalette"/> after the in-memory palette object
    /// has been mutated in place.
    /// </summary>
    public void OnActivePaletteChanged() => OnPropertyChanged(nameof(ActivePalette));

    /// <summary>
    /// Tries the custom symbols first and stops there if the letter was found; only otherwise does
    /// it remove from the base characters, and either way only the first match goes.
    /// </summary>
    public void DeleteCharacter(string letter)
    {
        var ap = ActivePalette;
        var custom = ap.CustomSymbolsArray.ToList();
        if (custom.Remove(letter))
        {
            var newCustom = SymbolPalette.JoinSymbols(custom);
            if (IsCustomTemporary)
            {
                TemporaryCustomCharacters = newCustom;
            }
            else
            {
                // Writes back to the instance in PaletteManager's list, found by Id, rather than
                // to the object ActivePalette returned.
                var target = PaletteManager.Palettes.FirstOrDefault(p => p.Id == ap.Id);
                if (target != null) { target.CustomCharacters = newCustom; PaletteManager.NotifyChanged(); }
            }
            OnPropertyChanged(nameof(ActivePalette));
            return;
        }

        var baseTarget = PaletteManager.Palettes.FirstOrDefault(p => p.Id == ap.Id);
        if (baseTarget != null)
        {
            // Ordinal search finds the first exact occurrence: base "αβα" and letter "α" give
            // index 0, leaving "βα".
            int idx = baseTarget.BaseCharacters.IndexOf(letter, StringComparison.Ordinal);
            if (idx >= 0)
            {
                baseTarget.BaseCharacters = baseTarget.BaseCharacters.Remove(idx, letter.Length);
                // Any edit to a stored palette clears IsSystem, here and in AddSymbol.
                baseTarget.IsSystem = false;
                PaletteManager.NotifyChanged();
            }
        }
        OnPropertyChanged(nameof(ActivePalette));
    }

    /// <summary>
    /// For the temporary palette isCustom is ignored and every symbol goes to the custom
    /// characters; a stored palette with empty base characters also receives the symbol as custom.
    /// </summary>
    public void AddSymbol(string symbol, bool isCustom)
    {
        var ap = ActivePalette;
        if (IsCustomTemporary)
        {
            TemporaryCustomCharacters = SymbolPalette.AppendSymbol(TemporaryCustomCharacters, symbol);
        }
        else
        {
            var target = PaletteManager.Palettes.FirstOrDefault(p => p.Id == ap.Id);
            if (target != null)
            {
                if (isCustom || string.IsNullOrEmpty(ap.BaseCharacters))
                    target.CustomCharacters = SymbolPalette.AppendSymbol(target.CustomCharacters, symbol);
                else
                    target.BaseCharacters += symbol;

                target.IsSystem = false;
                PaletteManager.NotifyChanged();
            }
        }
        OnPropertyChanged(nameof(ActivePalette));
    }

    public void SaveCustomPalette(string name, bool setAsMain = false)
    {
        // Captures the temporary characters into a palette with no base characters before the
        // temporary set is cleared below.
        var newPalette = new SymbolPalette { Name = name, BaseCharacters = "", CustomCharacters = TemporaryCustomCharacters };
        PaletteManager.AddPalette(newPalette);

        if (setAsMain)
        {
            PaletteManager.SetMain(newPalette.Id);
        }

        // Switches to the new palette before clearing the temporary characters, so the clear does
        // not change what the active palette shows; each of these two setters saves settings.
        ActivePaletteID = newPalette.Id.ToString();
        TemporaryCustomCharacters = "";
    }

    private static string SettingsPath => AppStorage.GetFilePath("settings.json");

    private void LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json);
                if (settings != null)
                {
                    // Missing string fields come back null and fall back individually to their
                    // defaults.
                    _keyboardSize = settings.KeyboardSize ?? "Compact";
                    _activePaletteID = settings.ActivePaletteID ?? "";
                    _temporaryCustomCharacters = settings.TemporaryCustomCharacters ?? "";
                    _separateCustomSymbols = settings.SeparateCustomSymbols;
                    _autoHideAfterInput = settings.AutoHideAfterInput;
                    // The interface language is stored in this file and pushed into
                    // LocalizationManager here.
                    Localization.AppLanguage = settings.AppLanguage ?? "auto";
                }
            }
        }
        catch
        {
            // First-launch or unreadable file — defaults stay in place.
        }
    }

    /// <summary>
    /// Writes every persisted field at once, replacing the previous file; it is called after each
    /// persisted setter.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var settings = new AppSettings
            {
                KeyboardSize = _keyboardSize,
                ActivePaletteID = _activePaletteID,
                TemporaryCustomCharacters = _temporaryCustomCharacters,
                SeparateCustomSymbols = _separateCustomSymbols,
                AutoHideAfterInput = _autoHideAfterInput,
                AppLanguage = Localization.AppLanguage
            };
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // Best effort.
        }
    }

    private class AppSettings
    {
        public string? KeyboardSize { get; set; }
        public string? ActivePaletteID { get; set; }
        public string? TemporaryCustomCharacters { get; set; }
        // Defaults to true to match the property initializer above — without this the
        // JSON deserializer would overwrite `true` with bool's default `false` on launches
        // where the JSON file pre-dates this field.
        public bool SeparateCustomSymbols { get; set; } = true;
        /// <summary>
        /// Missing from older files, this reads as false, matching the field's own default.
        /// </summary>
        public bool AutoHideAfterInput { get; set; }
        public string? AppLanguage { get; set; }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
