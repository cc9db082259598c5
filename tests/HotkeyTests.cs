/*
 * Checks that hotkey bindings set on a HotkeySettings are written to hotkeys.json and read back by
 * a fresh instance, that missing or unreadable entries fall back to defaults, and how HotkeyConfig
 * turns a binding into display text. Each persistence test reads back through a new HotkeySettings
 * rather than the one it changed.
 */
using CustomVKBw.Models;
using CustomVKBw.Services;
using Xunit;

namespace CustomVKBw.Tests;

/// <summary>
/// Job 8: the hotkey bindings kept in hotkeys.json, and how the recorder shows them.
/// </summary>
public class HotkeyTests : TestData
{
    /// <summary>
    /// Reduces a binding to its key code and modifiers, so assertions compare only these two
    /// values.
    /// </summary>
    private static (int, int) Binding(HotkeyConfig c) => (c.KeyCode, c.Modifiers);

    private static readonly HotkeyConfig CtrlF5 = new() { KeyCode = 0x74, Modifiers = HotkeyConfig.MOD_CTRL };

    [Fact]
    public void RecordedBindingIsReadBackAndResetToDefaults()
    {
        var settings = new HotkeySettings();
        // No save call follows, yet the next line expects a new instance to see this binding
        // already stored.
        settings.SwitchPalette2 = CtrlF5;

        Assert.Equal(Binding(CtrlF5), Binding(new HotkeySettings().SwitchPalette2));

        settings.RestoreDefaults();
        Assert.Equal(Binding(HotkeyConfig.DefaultSwitch2), Binding(new HotkeySettings().SwitchPalette2));
    }

    [Fact]
    public void MissingBindingGetsItsDefaultAndCorruptFileGivesAllDefaults()
    {
        Directory.CreateDirectory(AppStorage.DataDir);
        var path = AppStorage.GetFilePath("hotkeys.json");
        // 116 is 0x74, and only ToggleKeyboard is present, so that entry should equal CtrlF5 while
        // the other bindings take their defaults.
        File.WriteAllText(path, """{ "ToggleKeyboard": { "KeyCode": 116, "Modifiers": 2 } }""");

        var partial = new HotkeySettings();
        Assert.Equal(Binding(CtrlF5), Binding(partial.ToggleKeyboard));
        Assert.Equal(Binding(HotkeyConfig.DefaultSwitch1), Binding(partial.SwitchPalette1));

        // Truncated JSON makes the whole file unusable, so every binding falls back, not just one
        // entry.
        File.WriteAllText(path, "{ \"ToggleKeyboard\": ");
        Assert.Equal(Binding(HotkeyConfig.DefaultToggle), Binding(new HotkeySettings().ToggleKeyboard));
    }

    [Fact]
    public void DisplayStringListsModifiersInFixedOrder()
    {
        // The flags are combined out of display order, and MOD_NOREPEAT does not appear in the
        // expected text.
        var all = HotkeyConfig.MOD_WIN | HotkeyConfig.MOD_SHIFT | HotkeyConfig.MOD_ALT | HotkeyConfig.MOD_CTRL | HotkeyConfig.MOD_NOREPEAT;

        Assert.Equal("Ctrl+Alt+Shift+Win+F24", new HotkeyConfig { KeyCode = 0x87, Modifiers = all }.DisplayString);
        Assert.Equal("Alt+Shift+K", HotkeyConfig.DefaultToggle.DisplayString);
        // The expected text shows this key as Key followed by its code in hex.
        Assert.Equal("Win+KeyA0", new HotkeyConfig { KeyCode = 0xA0, Modifiers = HotkeyConfig.MOD_WIN }.DisplayString);
        Assert.Equal("—", HotkeyConfig.Empty.DisplayString);
    }
}
